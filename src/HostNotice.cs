using BepInEx.Core.Logging.Interpolation;
using Il2CppInterop.Runtime;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BigPuzzleSDK
{
    // <summary>
    // Message boxes at the top of the screen that fade in, stay for a while and fade out again on
    // their own. They are drawn on a canvas of their own with a very high sorting order, so they
    // show above the game's own Canvases.
    // </summary>
    internal static class HostNotice
    {
        // How long a message box stays on screen, and how it fades in and out.
        private const float ShowSeconds = 20f;
        /// <summary>
        /// Full opacity after this many seconds of the box's life. Tick uses it as the length of
        /// the fade-in, so 0.25 s after Show the box is fully visible.
        /// </summary>
        private const float FadeInSeconds = 0.25f;
        /// <summary>
        /// The last second before ShowSeconds: a box 19.5 s old draws at alpha 0.5, and one 20 s
        /// old is destroyed.
        /// </summary>
        private const float FadeOutSeconds = 1f;

        // The width of a box, the gap above the first one, and the gap between two boxes on
        // screen at once.
        private const float Width = 820f;
        /// <summary>
        /// Layout measures from the top edge of the canvas in reference pixels, so the first box
        /// starts 48 units down.
        /// </summary>
        private const float Top = 48f;
        private const float Spacing = 10f;

        // The lines under the title are red.
        private const string LineColor = "#FF5A5A";

        private static GameObject root;
        private static TMP_FontAsset font;
        /// <summary>
        /// Set once Build fails and never cleared, so after one failure Show does nothing rather
        /// than trying again on every call.
        /// </summary>
        private static bool broken;

        // Draws a warning with the lines under it, on top of the game's UI, and lets it fade out
        // again after a few seconds. `title` is the first line; `lines` are the rest, in red.
        // Other messages already on screen move down to make room.
        internal static void Show(string title, params string[] lines)
        {
            // Build makes the shared canvas on first use. If it has failed before or fails now,
            // the message goes nowhere on screen.
            if (broken || !Build()) return;

            try
            {
                // `title` and `lines` are printed as the text they are rather than parsed for
                // formatting tags.
                string content = "<noparse>" + title + "</noparse>";

                if (lines != null)
                {
                    foreach (string line in lines)
                        content += "\n<color=" + LineColor + "><noparse>" + line + "</noparse></color>";
                }

                // Adding before Layout puts the newest box at the bottom of the stack, below the
                // older ones.
                shown.Add(MakeBox(content));
                Layout();
            }
            catch (Exception e)
            {
                // A failed box only logs a warning, so a UI fault never breaks the caller that
                // wanted to warn.
                Plugin.log.LogWarning($"[SDK] could not show an on-screen message ({e.GetType().Name}: {e.Message}); see the log instead.");
            }
        }

        // The messages on screen, with a timer of their own each.
        private static readonly List<Notice> shown = new List<Notice>();

        private class Notice
        {
            public GameObject box;
            public CanvasGroup group;
            public RectTransform rect;
            public float height;
            public float shownAt;
        }

        /// <summary>
        /// Meant to be called every frame: it drives the fades and the expiry of each box.
        /// </summary>
        internal static void Tick()
        {
            if (shown.Count == 0) return;

            bool removed = false;

            // Walks backwards so RemoveAt(i) doesn't shift entries the loop hasn't reached yet.
            for (int i = shown.Count - 1; i >= 0; i--)
            {
                Notice notice = shown[i];
                // Unscaled time keeps the timers running when the game's time scale is zero or
                // changed, for example while paused.
                float age = Time.unscaledTime - notice.shownAt;

                // A box may already have been destroyed by something else. The Unity null check
                // catches that, and the entry is dropped like an expired one.
                if (notice.box == null || age >= ShowSeconds)
                {
                    if (notice.box != null) UnityEngine.Object.Destroy(notice.box);
                    shown.RemoveAt(i);
                    removed = true;
                }
                else
                {
                    // Alpha is the smaller of the two ramps. Example: at age 0.1 s fadeIn is 0.4
                    // and fadeOut is 1, so alpha is 0.4.
                    float fadeIn = Mathf.Clamp01(age / FadeInSeconds);
                    float fadeOut = Mathf.Clamp01((ShowSeconds - age) / FadeOutSeconds);
                    notice.group.alpha = Mathf.Min(fadeIn, fadeOut);
                }
            }

            // Layout runs only when a box has gone, so the ones below move up to close the gap.
            if (removed) Layout();
        }

        // Lays the boxes out one under the other.
        private static void Layout()
        {
            // Anchors are at the top of the canvas, so going down means negative y. Example: boxes
            // 100 and 80 high sit at -48 and -158.
            float offsetTop = -Top;

            foreach (var notice in shown)
            {
                if (notice.rect == null) continue;

                notice.rect.anchoredPosition = new Vector2(0, offsetTop);
                offsetTop -= notice.height + Spacing;
            }
        }

        private static bool Build()
        {
            // Root survives scene loads, so it is made once and then reused. The Unity null check
            // rebuilds it if it was destroyed.
            if (root != null) return true;

            try
            {
                root = new GameObject("BigPuzzleSDK Notice");
                UnityEngine.Object.DontDestroyOnLoad(root);

                Canvas canvas = root.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // Above the game's own canvases and one below the join popup's 32001, so the popup
                // covers these boxes.
                canvas.sortingOrder = 32000;

                CanvasScaler scaler = root.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920, 1080);
                // Scales from 1920x1080, weighing width and height equally, so boxes keep their
                // size relative to any screen.
                scaler.matchWidthOrHeight = 0.5f;

                // The font is looked up once with the canvas and kept, not searched for again on
                // each box.
                font = GameFont();

                return true;
            }
            catch (Exception e)
            {
                broken = true;
                Plugin.log.LogWarning($"[SDK] could not show an on-screen message ({e.GetType().Name}: {e.Message}); see the log instead.");

                // A half-built root is removed so no stray canvas is left behind.
                if (root != null) UnityEngine.Object.Destroy(root);
                root = null;
                return false;
            }
        }

        private static Notice MakeBox(string content)
        {
            const float PadX = 24f;
            const float PadY = 18f;

            GameObject obj = new GameObject("Message");
            obj.transform.SetParent(root.transform, false);

            Image panel = obj.AddComponent<Image>();
            panel.color = new Color(0.07f, 0.07f, 0.09f, 0.88f);
            // The box and its text let clicks pass through to the UI underneath.
            panel.raycastTarget = false;

            CanvasGroup group = obj.AddComponent<CanvasGroup>();
            group.interactable = false;
            group.blocksRaycasts = false;
            // Starts invisible. Tick raises alpha over FadeInSeconds.
            group.alpha = 0;

            RectTransform full = obj.GetComponent<RectTransform>();
            full.anchorMin = new Vector2(0.5f, 1f);
            full.anchorMax = new Vector2(0.5f, 1f);
            full.pivot = new Vector2(0.5f, 1f);

            GameObject textObj = new GameObject("Text");
            textObj.transform.SetParent(obj.transform, false);

            TextMeshProUGUI text = textObj.AddComponent<TextMeshProUGUI>();
            RectTransform rect = textObj.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(PadX, PadY);
            rect.offsetMax = new Vector2(-PadX, -PadY);

            if (font != null) text.font = font;
            text.fontSize = 32;
            text.color = Color.white;
            text.alignment = TextAlignmentOptions.Center;
            text.raycastTarget = false;

            // Measured so the background fits the text.
            text.text = content;

            // Height is the wrapped text height at the inner width of 820 - 48 = 772, plus 36 for
            // padding. For example, 80 units of text give a box 116 high.
            float height = text.GetPreferredValues(content, Width - 2 * PadX, 0).y + 2 * PadY;
            full.sizeDelta = new Vector2(Width, height);

            return new Notice
                {
                    box = obj,
                    group = group,
                    rect = full,
                    height = height,
                    shownAt = Time.unscaledTime
                };
        }

        // The game's own UI font, taken from the first of its TextMeshPro texts in a loaded scene,
        // or TextMeshPro's default font if none is found.
        internal static TMP_FontAsset GameFont()
        {
            try
            {
                // FindObjectsOfTypeAll also returns assets and prefabs. Only objects in a valid
                // scene are taken, so the font comes from live UI.
                foreach (var obj in Resources.FindObjectsOfTypeAll(Il2CppType.Of<TextMeshProUGUI>()))
                {
                    // Il2Cpp objects come back as the base type and need TryCast to reach the
                    // TextMeshPro type.
                    TextMeshProUGUI text = obj?.TryCast<TextMeshProUGUI>();
                    if (text == null || text.font == null || !text.gameObject.scene.IsValid())
                        continue;

                    return text.font;
                }
            }
            catch (Exception)
            {
            }

            try
            {
                // Reading the settings may itself throw if TextMeshPro isn't set up. Null is
                // returned then, and callers keep their default font.
                return TMP_Settings.defaultFontAsset;
            }
            catch (Exception)
            {
            }

            return null;
        }
    }
}

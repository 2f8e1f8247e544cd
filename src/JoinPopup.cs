/*
 * Set stores the lines as pending, and Tick, called again and again, searches for a PasswordMenu
 * that is active in the hierarchy, at most once every 0.2 seconds of unscaled time. When it finds
 * one, Open builds an overlay canvas. That canvas holds a clear full-screen Image that catches
 * every click, a white banner sized to the measured text, and a button wired to OnBack. While the
 * popup is open, each Tick only checks whether the menu or the overlay is gone or inactive, and
 * then Close gives back the password field and resets all the static state, pending lines
 * included. All state is static, so only one popup exists at a time.
 */
using BepInEx.Core.Logging.Interpolation;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BigPuzzleSDK
{
    // <summary>
    // Shows a message over the game's own password screen for as long as it is open. The lines
    // passed to Set are drawn in red under a title, and a copy of the game's own Cancel button is
    // shown under them, ready to press and back out. It closes itself when the screen does.
    // A lobby without a password may skip that screen, and then nothing is shown.
    // </summary>
    internal static class JoinPopup
    {
        // The first line of the message.
        private const string Title = "PuzzleSDK versions don't match host:";

        /// <summary>
        /// Used inside a TextMeshPro color tag; it is the same value HostNotice uses for its red
        /// lines.
        /// </summary>
        private const string LineColor = "#FF5A5A";

        // The lines waiting to be shown once the password screen opens.
        private static string[] pending;

        /// <summary>
        /// cachedMenu is the PasswordMenu found by the scene search, kept across ticks so the
        /// search is not repeated. menu is the one the popup is drawn over, and is null whenever
        /// nothing is open.
        /// </summary>
        private static PasswordMenu cachedMenu;
        private static PasswordMenu menu;
        /// <summary>
        /// The field that Open disables, and whether it was interactable before that, so Close can
        /// put it back.
        /// </summary>
        private static TMP_InputField lockedField;
        private static bool fieldWasInteractable;

        // The transparent dim over the password screen, the message and the copy of its Cancel
        // button: the copy is what actually gets pressed.
        private static GameObject root;
        /// <summary>
        /// True from the end of a successful Open until Close. While it is true, Tick only watches
        /// for the screen to go away.
        /// </summary>
        private static bool open;

        // How often the screens are checked for, and when the lines were set.
        private static float nextCheck;
        /// <summary>
        /// Together these make the six-second "still waiting" log line appear at most once per Set
        /// call.
        /// </summary>
        private static float pendingSince;
        private static bool reportedWaiting;

        // Cleared as soon as the game moves past the password screen (confirmed or cancelled),
        // so it never leaks onto an unrelated screen.
        internal static void Set(string[] lines)
        {
            // A null or empty array cancels anything still pending instead of showing a title with
            // no lines.
            if (lines == null || lines.Length == 0)
            {
                pending = null;
                return;
            }

            pending = lines;
            // Starts the six-second wait that Tick measures from here.
            pendingSince = Time.unscaledTime;
            reportedWaiting = false;

            Plugin.log.LogInfo("[JoinPopup] the password screen will show: " + string.Join(" | ", lines));
        }

        internal static void Clear()
        {
            pending = null;
        }

        // Checked from the SDK's own background loop, since the game's own screens have no
        // reliable hooks of their own.
        internal static void Tick()
        {
            if (open)
            {
                // Any failure while reading the menu, for example if its object is already gone,
                // counts as closed, so the overlay is not kept over a screen that has left.
                bool closed;
                try
                {
                    closed = menu == null || root == null || !menu.gameObject.activeInHierarchy;
                }
                catch (Exception)
                {
                    closed = true;
                }

                if (closed)
                    Close();

                // Returns even right after closing. Close has cleared pending, so nothing opens
                // again until the next Set.
                return;
            }

            if (pending is null || Time.unscaledTime < nextCheck)
                return;

            // Limits the scene search to about five checks a second.
            nextCheck = Time.unscaledTime + 0.2f;

            PasswordMenu screen = ActiveMenu();
            if (screen != null)
            {
                Open(screen);
                return;
            }

            // Logs once per Set, but the lines stay pending, so the popup can still open if the
            // screen appears later.
            if (!reportedWaiting && Time.unscaledTime - pendingSince > 6f)
            {
                reportedWaiting = true;

                string state;
                try
                {
                    state = cachedMenu != null
                        ? $"PasswordMenu found but not shown (activeSelf={cachedMenu.gameObject.activeSelf}, activeInHierarchy={cachedMenu.gameObject.activeInHierarchy})"
                        : "no PasswordMenu object found";
                }
                catch (Exception)
                {
                    state = "PasswordMenu state unreadable";
                }

                Plugin.log.LogInfo($"[JoinPopup] 6 s later the password screen still isn't up: {state}. A lobby without a password may skip that screen, so nothing is shown.");
            }
        }

        private static PasswordMenu ActiveMenu()
        {
            try
            {
                // The search runs only while nothing is cached. Objects whose scene is not valid,
                // such as assets outside a loaded scene that FindObjectsOfTypeAll also returns,
                // are skipped.
                if (cachedMenu == null)
                {
                    foreach (var obj in Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<PasswordMenu>()))
                    {
                        PasswordMenu screen = (obj != null) ? obj.TryCast<PasswordMenu>() : null;
                        if (screen == null || !screen.gameObject.scene.IsValid())
                            continue;

                        cachedMenu = screen;
                        break;
                    }
                }

                // A cached menu that is only inactive is kept but reported as null. It is handed
                // to Open only once it is active.
                return (cachedMenu != null && cachedMenu.gameObject.activeInHierarchy) ? cachedMenu : null;
            }
            catch (Exception)
            {
                // Forgets the cache after an error, so the next check searches again from scratch.
                cachedMenu = null;
                return null;
            }
        }

        private static void Open(PasswordMenu screen)
        {
            string[] lines = pending;

            try
            {
                menu = screen;
                // FindChild searches all descendants, not only direct children.
                Transform backButton = FindChild(screen.transform, "CancelButton");

                CanvasScaler gameScaler = null;
                try
                {
                    // The game's CanvasScaler is copied onto the overlay, so the sizes read from
                    // the game's RectTransforms, such as the panel width and the button size, come
                    // out at the same scale here.
                    gameScaler = screen.GetComponentInParent<CanvasScaler>();
                }
                catch (Exception)
                {
                }

                root = new GameObject("BigPuzzleSDK Join Popup");
                UnityEngine.Object.DontDestroyOnLoad(root);

                Canvas canvas = root.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // One above HostNotice's 32000, so this popup draws over any notices on screen.
                canvas.sortingOrder = 32001;

                CanvasScaler scaler = root.AddComponent<CanvasScaler>();
                if (gameScaler != null)
                {
                    scaler.uiScaleMode = gameScaler.uiScaleMode;
                    scaler.referenceResolution = gameScaler.referenceResolution;
                    scaler.screenMatchMode = gameScaler.screenMatchMode;
                    scaler.matchWidthOrHeight = gameScaler.matchWidthOrHeight;
                    scaler.scaleFactor = gameScaler.scaleFactor;
                    scaler.referencePixelsPerUnit = gameScaler.referencePixelsPerUnit;
                }
                else
                {
                    scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                    scaler.referenceResolution = new Vector2(1920, 1080);
                    scaler.matchWidthOrHeight = 0.5f;
                }

                // Without a raycaster, neither the dim nor the button would receive any clicks.
                root.AddComponent<GraphicRaycaster>();

                GameObject dim = new GameObject("Dim");
                dim.transform.SetParent(root.transform, false);

                Image dimPanel = dim.AddComponent<Image>();
                // Fully transparent but still a raycast target: it takes the clicks meant for the
                // password screen without darkening it.
                dimPanel.color = new Color(0, 0, 0, 0);
                dimPanel.raycastTarget = true;
                Stretch(dim.GetComponent<RectTransform>());

                float panelWidth = screen.GetComponent<RectTransform>().rect.width;
                // A width under 200, such as 0 from a panel not yet laid out, is treated as 1920.
                if (panelWidth < 200) panelWidth = 1920;

                Vector2 buttonSize = new Vector2(420, 110);
                float fontSize = 36;

                if (backButton != null)
                {
                    Vector2 size = backButton.GetComponent<RectTransform>().rect.size;
                    // The Cancel button's size is used only if it is larger than 10 by 10, and its
                    // label size only if it is above 8. Otherwise 420 by 110 and 36 stay.
                    if (size.x > 10 && size.y > 10) buttonSize = size;

                    TextMeshProUGUI source = backButton.GetComponentInChildren<TextMeshProUGUI>(true);
                    if (source != null && source.fontSize > 8) fontSize = source.fontSize;
                }

                // nobr keeps the title on one line. noparse makes tags inside the title or the
                // lines show as plain text.
                string text = "<b><nobr><noparse>" + Title + "</noparse></nobr></b>";
                foreach (string line in lines)
                    text += "\n<color=" + LineColor + "><noparse>" + line + "</noparse></color>";

                // Example: with a panel width of 1920 and font size 36, the banner is 1248 wide,
                // sideInset is 28.8, and the gap between the text and the button is 64.8.
                float bannerWidth = panelWidth * 0.65f;
                float sideInset = fontSize * 0.8f;
                float textAndButtonGap = fontSize * 1.8f;

                // Dark text over white.
                GameObject banner = new GameObject("Message");
                banner.transform.SetParent(root.transform, false);

                Image bannerBack = banner.AddComponent<Image>();
                bannerBack.color = Color.white;
                bannerBack.raycastTarget = false;

                RectTransform bannerRect = banner.GetComponent<RectTransform>();
                Center(bannerRect);

                GameObject textObj = new GameObject("Text");
                textObj.transform.SetParent(banner.transform, false);

                TextMeshProUGUI textComponent = textObj.AddComponent<TextMeshProUGUI>();

                TMP_FontAsset font = HostNotice.GameFont();
                if (font != null) textComponent.font = font;
                textComponent.fontSize = fontSize;
                textComponent.color = Color.black;
                textComponent.alignment = TextAlignmentOptions.Top;
                textComponent.raycastTarget = false;

                textComponent.text = text;

                // The wrapped text height at the banner width minus both insets. It is measured
                // before anything is placed, because the banner height and the button position
                // depend on it.
                float textHeight = textComponent.GetPreferredValues(text, bannerWidth - 2 * sideInset, 0).y;

                RectTransform textRect = textObj.GetComponent<RectTransform>();
                textRect.anchorMin = new Vector2(0, 1);
                textRect.anchorMax = new Vector2(1, 1);
                textRect.pivot = new Vector2(0.5f, 1);
                // Spans the top edge. The negative width pulls both sides in by sideInset, and the
                // text starts sideInset below the banner's top.
                textRect.sizeDelta = new Vector2(-2 * sideInset, textHeight);
                textRect.anchoredPosition = new Vector2(0, -sideInset);

                float topGap = sideInset;
                // Example: with a text height of 100, a button height of 110 and the numbers
                // above, this is 28.8 + 100 + 64.8 + 110 + 28.8 = 332.4. The extra margin is 88.
                float bannerHeight = topGap + textHeight + textAndButtonGap + buttonSize.y + topGap;
                float extraVerticalMargin = buttonSize.y * 0.8f;

                bannerRect.sizeDelta = new Vector2(bannerWidth, bannerHeight + extraVerticalMargin);
                // The rect grows by the extra margin but moves down by half of it. Its top stays
                // at bannerHeight/2 above the centre, and the whole extra margin ends up below the
                // button.
                bannerRect.anchoredPosition = new Vector2(0, -(extraVerticalMargin / 2));

                // The button is a child of root, not of the banner, so this y is measured from the
                // screen centre. Its bottom lands topGap above -bannerHeight/2. With the example
                // numbers, y = -(166.2 - 28.8 - 55) = -82.4.
                Vector2 buttonPosition = new Vector2(0, -(bannerHeight / 2 - topGap - buttonSize.y / 2));

                GameObject copy = backButton != null
                    ? MakeCopy(backButton, buttonSize, buttonPosition)
                    : MakeFallback(buttonSize, buttonPosition, fontSize, font);

                // The game's own password field stops accepting input underneath the dim.
                try
                {
                    // The old interactable state is saved here so Close can restore it.
                    lockedField = screen.passwordField;
                    if (lockedField != null)
                    {
                        fieldWasInteractable = lockedField.interactable;
                        lockedField.interactable = false;
                    }
                }
                catch (Exception)
                {
                    lockedField = null;
                }

                // Puts controller navigation on the button that is shown.
                try
                {
                    // Focus goes to the shown button. MakeCopy sets that button's navigation to
                    // None, so controller input cannot move focus back onto the screen underneath.
                    if (EventSystem.current != null)
                        EventSystem.current.SetSelectedGameObject(copy);
                }
                catch (Exception)
                {
                }

                open = true;
                Plugin.log.LogInfo($"[JoinPopup] shown over the password screen ({(backButton != null ? "copy of the game's Cancel button" : "the game's Cancel button wasn't found, plain button used")}).");
            }
            catch (Exception e)
            {
                Plugin.log.LogWarning($"[JoinPopup] could not show the message ({e.GetType().Name}: {e.Message}); the problems are in the log instead.");

                // Dropping the lines stops Tick from trying to rebuild a failed popup on every
                // check.
                pending = null;
                Close();
            }
        }

        // A copy of the game's own back button, with its own listeners switched off and replaced
        // by OnBack.
        private static GameObject MakeCopy(Transform original, Vector2 size, Vector2 position)
        {
            // Under Il2Cpp interop, Instantiate returns a plain Object, so the result is cast back
            // to GameObject.
            GameObject copy = UnityEngine.Object.Instantiate(original.gameObject, root.transform).Cast<GameObject>();
            copy.name = original.gameObject.name + " (SDK)";
            // The copy is activated even if the original button was inactive.
            copy.SetActive(true);

            RectTransform rect = copy.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = size;
            rect.anchoredPosition = position;

            Button button = copy.GetComponent<Button>();
            if (button != null)
            {
                // RemoveAllListeners does not touch listeners saved with the object, so each of
                // those is switched off first. After both steps, a click runs only OnBack.
                int count = button.onClick.GetPersistentEventCount();
                for (int i = 0; i < count; i++)
                    button.onClick.SetPersistentListenerState(i, UnityEventCallState.Off);

                button.onClick.RemoveAllListeners();
                button.onClick.AddListener((Action)OnBack);

                Navigation stay = button.navigation;
                stay.mode = Navigation.Mode.None;
                button.navigation = stay;
            }

            return copy;
        }

        // A stand-in for the game's own back button, only used if it couldn't be found to copy.
        private static GameObject MakeFallback(Vector2 size, Vector2 position, float fontSize, TMP_FontAsset font)
        {
            // This plain button gets the same OnBack handler and the same size and position a copy
            // would have had.
            GameObject panel = new GameObject("Back (SDK)");
            panel.transform.SetParent(root.transform, false);

            Image panelImage = panel.AddComponent<Image>();
            panelImage.color = new Color(0.2f, 0.2f, 0.25f, 1);

            Button button = panel.AddComponent<Button>();
            button.targetGraphic = panelImage;
            button.onClick.AddListener((Action)OnBack);

            RectTransform rect = panel.GetComponent<RectTransform>();
            Center(rect);

            rect.sizeDelta = size;
            rect.anchoredPosition = position;

            GameObject textObj = new GameObject("Text");
            textObj.transform.SetParent(panel.transform, false);

            TextMeshProUGUI text = textObj.AddComponent<TextMeshProUGUI>();
            if (font != null) text.font = font;
            text.fontSize = fontSize;
            text.color = Color.white;
            text.alignment = TextAlignmentOptions.Center;
            text.raycastTarget = false;
            text.text = "Back";
            Stretch(textObj.GetComponent<RectTransform>());

            return panel;
        }

        private static void OnBack()
        {
            // The menu is read before Close clears it. Pending is dropped so the popup does not
            // open again over the next screen.
            PasswordMenu screen = menu;
            pending = null;

            try
            {
                if (screen != null)
                    screen.Cancel();
            }
            catch (Exception e)
            {
                // Logs the inner exception when there is one, otherwise the exception itself.
                Exception inner = e.InnerException ?? e;
                Plugin.log.LogWarning($"[JoinPopup] the password screen's Cancel() failed: {inner.GetType().Name}: {inner.Message}");
            }

            // Runs whether or not Cancel succeeded, so the overlay is always removed.
            Close();
        }

        // Puts the password screen back the way it was found: its text field handed back and
        // everything this drew destroyed.
        private static void Close()
        {
            try
            {
                // Restores the field's earlier state rather than always turning it back on.
                if (lockedField != null)
                    lockedField.interactable = fieldWasInteractable;
            }
            catch (Exception)
            {
            }

            lockedField = null;

            try
            {
                if (root != null)
                    UnityEngine.Object.Destroy(root);
            }
            catch (Exception)
            {
            }

            // These are reset even if Destroy threw. The lines go too: the game has moved past the
            // screen they were for, so they never come back on another one.
            root = null;
            menu = null;
            open = false;
            pending = null;
        }

        /// <summary>
        /// Depth-first: a direct child with the name wins first, then each child's subtree is
        /// searched in order. Returns null if no match is found.
        /// </summary>
        private static Transform FindChild(Transform parent, string name)
        {
            Transform direct = parent.Find(name);
            if (direct != null) return direct;

            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = FindChild(parent.GetChild(i), name);
                if (child != null) return child;
            }

            return null;
        }

        private static void Center(RectTransform rect)
        {
            // Anchors and pivot at the parent's centre, so anchoredPosition is an offset from the
            // middle.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
        }

        private static void Stretch(RectTransform rect)
        {
            // Fills the parent exactly, with no margin on any side.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }
    }
}

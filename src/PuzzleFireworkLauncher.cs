using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Collections = System.Collections;
using Il2CppInterop.Runtime;
using Mirror;
using UnityEngine;

namespace BigPuzzleSDK;

/// <summary>
/// A working firework launcher anywhere a puzzle can reach.
///
/// Launch is pressing the launcher's own button. Unlike every other object
/// here, the button works on the host only, so firing happens on the host.
/// </summary>
public class PuzzleFireworkLauncher : PuzzleVanillaCopy
{
    /// <summary>
    /// The flare this launcher owns, so that its colour is not shared with
    /// other launchers.
    /// </summary>
    private GameObject ownFlare;

    // Cached so the button can be pressed from here without walking the tree
    // again each time.
    private TrackedPeckState buttonState;

    /// The launcher's own effect objects, snapshotted once, for FlareSweep.Watch.
    private List<ParticleSystem> flareTargets;
    private bool readyShown;
    // When the launcher is first seen set up -- its initialisation then completes
    // over several frames, so it's shown as ready only once it has settled.
    private float readyAt;
    private float nextFiredCheck;

    /// <summary>What colour the firework flare is instead of white.</summary>
    private Color color = Color.white;

    public PuzzleFireworkLauncher(IntPtr ptr) : base(ptr) { }

    /// <summary>
    /// Rips out the parts of a copied launcher that don't work all by
    /// themselves: the world-click targets, the pressable button model (its
    /// colliders, its model and effects, and its renderers), and stops the
    /// effect timer.
    /// </summary>
    internal void RemoveButton(GameObject copy)
    {
        // Only the state named "PokeButtonPeckLogic" is cached; the first match wins. The lookup
        // runs before the click targets are destroyed.
        foreach (Component t in copy.GetComponentsInChildren(Il2CppType.Of<TrackedPeckState>(), true))
        {
            TrackedPeckState s = t != null ? t.TryCast<TrackedPeckState>() : null;
            if (s != null && s.name == "PokeButtonPeckLogic") { buttonState = s; break; }
        }

        int targets = 0;
        foreach (Component t in copy.GetComponentsInChildren(Il2CppType.Of<CastableTarget>(), true))
        {
            if (t == null) continue;
            // DestroyImmediate is used so the click targets are gone right away, before the copy
            // can be clicked in this frame.
            UnityEngine.Object.DestroyImmediate(t); targets++;
        }

        // The button model, found by name.
        Transform buttonModel = null;
        foreach (Component c in copy.GetComponentsInChildren(Il2CppType.Of<Transform>(), true))
            if (c != null && c.name == "BasicPokeButton") { buttonModel = c.transform; break; }

        if (buttonModel != null)
        {
            foreach (Component c in buttonModel.GetComponentsInChildren(Il2CppType.Of<Collider>(), true))
                if (c != null) UnityEngine.Object.DestroyImmediate(c);
            var forDestroy = new List<GameObject>();
            foreach (Component c in buttonModel.GetComponentsInChildren(Il2CppType.Of<Transform>(), true))
                if (c != null && (c.name == "BasicPokeButtonModel" || c.name == "Effects"))
                    forDestroy.Add(c.gameObject);
            // The objects are collected first and then destroyed, so the child list isn't changed
            // while it is being walked.
            foreach (var go in forDestroy) UnityEngine.Object.DestroyImmediate(go);
            // Disable the remaining renderers rather than destroying, so nothing
            // else that hangs off the button is lost.
            foreach (Component c in buttonModel.GetComponentsInChildren(Il2CppType.Of<Renderer>(), true))
            { var r = c != null ? c.TryCast<Renderer>() : null; if (r != null) r.enabled = false; }
        }

        foreach (Component c in copy.GetComponentsInChildren(Il2CppType.Of<PeckEffectTimerNetworked>(), true))
        {
            var timer = c != null ? c.TryCast<PeckEffectTimerNetworked>() : null;
            if (timer == null) continue;
            // The timer is stopped so the copy doesn't run an effect from the state it was copied
            // in.
            try { timer.timerActive = false; timer.endTime = 0; }
            catch (Exception) { }
        }

        // Now untriggered, reset the cached peck state's contexts to 0 (no DoPeck).
        if (buttonState != null)
        {
            // PeckContext is copied out, changed and then assigned back, since changing the value
            // that was read out would not alter the stored context.
            try { var c = buttonState.currentPeckContext; c.state = 0; buttonState.currentPeckContext = c;
                  var p = buttonState.peckContextForPrediction; p.state = 0; buttonState.peckContextForPrediction = p; }
            catch (Exception exception)
            {
                Plugin.log.LogWarning($"[PuzzleFireworkLauncher] '{name}': could not reset the launcher: {exception.GetType().Name}: {exception.Message.Split('\n')[0]}");
            }
        }

        // If any of these parts are missing, Fire may not work - say so rather
        // than failing silently.
        if (buttonState == null || targets == 0 || buttonModel == null)
            Plugin.log.LogWarning($"[PuzzleFireworkLauncher] '{name}': the launcher's button parts weren't all found " +
                $"(state {buttonState != null}, click target {targets}, button {buttonModel != null}); " +
                "Fire may not work or the button may still show.");
    }

    /// <summary>
    /// Launches the firework, as a player pressing the launcher's button does.
    ///
    /// The button works on the host only, so firing does nothing off the host.
    /// </summary>
    public void Fire()
    {
        // Off the host this returns with no log, so clients can call Fire freely.
        if (!PuzzleSDK.IsHost) return;                 // host only - see the doc comment

        if (buttonState == null)
        {
            Plugin.log.LogWarning($"[PuzzleFireworkLauncher] '{name}': Fire called but the launcher isn't set up.");
            return;
        }

        // Only fire while the button's state is 0 - pressing it in any other
        // state does nothing useful.
        try
        {
            // If the value can't be read, the press still goes ahead; it is skipped only when a
            // non-zero state is read.
            if (PeckValue.TryRead(buttonState, out int value) && value != 0) return;
            buttonState.SetState(1);                   // the state the button peck listens for
        }
        catch (Exception exception)
        {
            Plugin.log.LogWarning($"[PuzzleFireworkLauncher] '{name}' could not fire: {exception.GetType().Name}: {exception.Message}");
        }
    }

    /// <summary>
    /// Recolours the firework flare: the copy gets its own clone of the flare,
    /// which is recoloured and wired in place of the original.
    /// </summary>
    internal void ApplyColor(GameObject copy)
    {
        // White is the default, so nothing is cloned for uncoloured launchers; colours within
        // 0.002 per channel of white count as white, and alpha is ignored.
        if (Approximately(color, Color.white)) return;
        ManualLogSource log = Plugin.log;

        // Each PeckEffectParticleNetworked with a target gets its own clone; ownFlare keeps only
        // the last one made.
        foreach (Component c in copy.GetComponentsInChildren(Il2CppType.Of<PeckEffectParticleNetworked>(), true))
        {
            var flare = c != null ? c.TryCast<PeckEffectParticleNetworked>() : null;
            if (flare == null) continue;
            try
            {
                ParticleSystem target = flare.targetParticleSystem;
                if (target == null) continue;
                GameObject source = target.gameObject;
                // The clone is parented to this launcher, not to the copy, and then placed at the
                // source's world pose so that it appears where the original flare was.
                ownFlare = UnityEngine.Object.Instantiate(source, transform).Cast<GameObject>();
                ownFlare.name = "FlareParticleSystem (" + name + ")";
                ownFlare.transform.position = source.transform.position;
                ownFlare.transform.rotation = source.transform.rotation;
                // The new system is pointed at before the audio references are moved, so the
                // particle peck and its sound both use the clone.
                flare.targetParticleSystem = ownFlare.GetComponent<ParticleSystem>();
                Recolour(ownFlare, color);
                RepointTransforms(copy, source.transform, ownFlare.transform);
                RepointBehaviours(copy, source.transform, ownFlare.transform, name);
            }
            catch (Exception exception) { log.LogWarning($"[PuzzleFireworkLauncher] '{name}' could not colour its flare: {exception.GetType().Name}: {exception.Message}"); }
        }

        if (ownFlare == null)
            log.LogWarning($"[PuzzleFireworkLauncher] '{name}': no flare particle system found, so Color does nothing.");
    }


    /// <summary>
    /// Gives a copied launcher a flare of its own in the given colour, placed
    /// under parent, and points the copy's PeckEffectParticleNetworked at it.
    /// Returns the new flare, or null if none was made.
    /// </summary>
    internal static GameObject MakeColouredFlare(Transform parent, GameObject copy, Color colour, string owner)
    {
        // If there are several particle effects, the last flare made is returned; earlier ones
        // stay under parent.
        GameObject flare = null;

        foreach (Component c in copy.GetComponentsInChildren(Il2CppType.Of<PeckEffectParticleNetworked>(), true))
        {
            var peckParticle = c != null ? c.TryCast<PeckEffectParticleNetworked>() : null;
            if (peckParticle == null) continue;
            try
            {
                ParticleSystem ownParticleSystem = peckParticle.targetParticleSystem;
                if (ownParticleSystem == null) continue;
                GameObject source = ownParticleSystem.gameObject;

                flare = UnityEngine.Object.Instantiate(source, parent).Cast<GameObject>();
                flare.name = "FlareParticleSystem (" + owner + ")";
                flare.transform.position = source.transform.position;
                flare.transform.rotation = source.transform.rotation;
                peckParticle.targetParticleSystem = flare.GetComponent<ParticleSystem>();
                Recolour(flare, colour);
                RepointTransforms(copy, source.transform, flare.transform);
                RepointBehaviours(copy, source.transform, flare.transform, owner);
            }
            catch (Exception exception)
            {
                Plugin.log.LogWarning($"[PuzzleFireworkLauncher] '{owner}' could not colour its flare: {exception.GetType().Name}: {exception.Message}");
            }
        }

        return flare;
    }


    /// <summary>
    /// Shows the launcher as ready by pecking its button state with state 0,
    /// once the copy's effect timer is active and half a second has passed.
    /// Runs once.
    /// </summary>
    private void ShowReady()
    {
        if (readyShown || buttonState == null) return;
        try
        {
            // copy is re-found on every check until it is ready, because the timer's object may
            // only become active after some frames.
            Component timer = copy.GetComponentInChildren(Il2CppType.Of<PeckEffectTimerNetworked>(), true);
            if (timer == null || !timer.gameObject.activeInHierarchy) return;   // copy not up yet
            // Let the copy finish initialising over a few frames before the
            // press.
            if (readyAt == 0f) { readyAt = Time.time + 0.5f; return; }
            if (Time.time < readyAt) return;
            readyShown = true;
            PeckContext context = new PeckContext();
            context.state = 0;                          // "ready"
            buttonState.DoPeck(context, false);
        }
        catch (Exception exception)
        {
            // Marked as shown even when it fails, so a failing peck is logged only once and is not
            // retried every 0.2 s.
            readyShown = true;
            Plugin.log.LogWarning($"[PuzzleFireworkLauncher] '{name}': could not show the launcher as ready: {exception.GetType().Name}: {exception.Message.Split('\n')[0]}");
        }
    }

    /// <summary>
    /// Called per frame. Every 0.2 seconds: shows the launcher as ready when
    /// it can be, and lets FlareSweep watch the launcher's effect objects.
    /// </summary>
    internal void WatchFired()
    {
        if (copy == null || Time.time < nextFiredCheck) return;
        // The next check is 0.2 s after this one, whatever ShowReady does.
        nextFiredCheck = Time.time + 0.2f;
        ShowReady();
        // The targets are found once, on the first check after copy exists, and are then reused;
        // objects added to the copy later are not watched.
        if (flareTargets == null) flareTargets = FlareSweep.TargetsOf(copy);
        FlareSweep.Watch(flareTargets);
    }

    // --- colour helpers --------

    private static bool Approximately(Color a, Color b) =>
        Mathf.Abs(a.r - b.r) < 0.002f && Mathf.Abs(a.g - b.g) < 0.002f && Mathf.Abs(a.b - b.b) < 0.002f;

    /// <summary>
    /// Sets the start colour of every particle system under go, keeping its
    /// alpha, and the colour of any light (the flash).
    /// </summary>
    private static void Recolour(GameObject go, Color color)
    {
        foreach (Component c in go.GetComponentsInChildren(Il2CppType.Of<ParticleSystem>(), true))
        {
            var ps = c != null ? c.TryCast<ParticleSystem>() : null;
            if (ps == null) continue;
            try
            {
                ParticleSystem.MainModule main = ps.main;
                float alpha = 1f;
                // If the start colour can't be read, for example because it is not a plain colour,
                // the alpha falls back to 1.
                try { alpha = main.startColor.color.a; } catch (Exception) { /* keep 1 */ }
                // The start colour is replaced with a single constant colour, so any gradient or
                // random range is lost.
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(color.r, color.g, color.b, alpha));
            }
            catch (Exception exception) { Plugin.log.LogWarning($"[PuzzleFireworkLauncher] start colour: {exception.GetType().Name}: {exception.Message}"); }
        }

        foreach (Component c in go.GetComponentsInChildren(Il2CppType.Of<Light>(), true))
        {
            var light = c != null ? c.TryCast<Light>() : null;
            // Light alpha is forced to 1 whatever the colour's alpha is.
            if (light != null) light.color = new Color(color.r, color.g, color.b, 1f);
        }
    }

    /// <summary>
    /// Retargets the PeckEffectAudio transform references of the copied
    /// object from the original flare onto the new one, so the effect follows
    /// the new flare.
    /// </summary>
    private static void RepointTransforms(GameObject copy, Transform oldRoot, Transform newRoot)
    {
        foreach (Component c in copy.GetComponentsInChildren(Il2CppType.Of<PeckEffectAudio>(), true))
        {
            var audio = c != null ? c.TryCast<PeckEffectAudio>() : null;
            if (audio == null) continue;
            foreach (PropertyInfo prop in typeof(PeckEffectAudio).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (prop.PropertyType != typeof(PeckTransformReference) || !prop.CanRead) continue;
                try
                {
                    var r = (PeckTransformReference)prop.GetValue(audio);
                    Transform t = r?.customTransform;
                    // References outside the original flare are left alone, so only parts that
                    // were cloned along with the flare are retargeted.
                    if (t == null || !t.IsChildOf(oldRoot)) continue;
                    string path = PathUnder(t, oldRoot);
                    // An empty path means the reference is the old flare root itself, so it maps
                    // to the new root; Transform.Find would not return the root for an empty
                    // string in that role.
                    Transform replacement = path.Length == 0 ? newRoot : newRoot.Find(path);
                    if (replacement == null) continue;
                    r.customTransform = replacement;
                    // PeckTransformReference may come back as a copy, so it is written back when
                    // the property allows it; if the property is read-only, only the edit made to
                    // r stays.
                    if (prop.CanWrite) prop.SetValue(audio, r);
                }
                catch (Exception) { /* not a settable reference: leave it */ }
            }
        }
    }

    /// <summary>
    /// Retargets the turn-on/turn-off behaviour references in every
    /// PeckEffectAudio's outcomes that sit under the original flare onto the
    /// matching behaviours of the new flare.
    /// </summary>
    private static void RepointBehaviours(GameObject copy, Transform oldRoot, Transform newRoot, string owner)
    {
        int count = 0;
        try
        {
            foreach (Component c in copy.GetComponentsInChildren(Il2CppType.Of<PeckEffectAudio>(), true))
            {
                var audio = c != null ? c.TryCast<PeckEffectAudio>() : null;
                if (audio == null) continue;
                PropertyInfo outcomes = typeof(PeckEffectAudio).GetProperty("outcomesPerState");
                object neStates = outcomes?.GetValue(audio);
                if (!(neStates is Collections.IEnumerable states)) continue;
                foreach (object ne in states)
                {
                    if (ne == null) continue;

                    // turnOnBehaviours / turnOffBehaviours: indexed access keeps
                    // the array's concrete type, so the write-back is type-correct.
                    foreach (string listName in new[] { "turnOnBehaviours", "turnOffBehaviours" })
                    {
                        PropertyInfo listProp = ne.GetType().GetProperty(listName);
                        object array = listProp?.GetValue(ne);
                        if (array == null) continue;
                        PropertyInfo itemProp = array.GetType().GetProperty("Item");
                        PropertyInfo lengthProp = array.GetType().GetProperty("Length");
                        if (itemProp == null || lengthProp == null) continue;
                        int len = Convert.ToInt32(lengthProp.GetValue(array));
                        for (int i = 0; i < len; i++)
                        {
                            // Elements are read through the "Item" indexer because the array's
                            // element type is only known at run time; anything that is not a
                            // MonoBehaviour is left alone.
                            object outcome = itemProp.GetValue(array, new object[] { i });
                            if (!(outcome is MonoBehaviour behaviour)) continue;
                            // Only behaviours under the original flare are moved; behaviours
                            // elsewhere in the copy keep pointing where they did.
                            if (behaviour == null || !behaviour.transform.IsChildOf(oldRoot)) continue;
                            string path = PathUnder(behaviour.transform, oldRoot);
                            Transform replacement = path.Length == 0 ? newRoot : newRoot.Find(path);
                            Component match = replacement != null ? replacement.GetComponent(behaviour.GetIl2CppType()) : null;
                            MonoBehaviour newBehaviour = match != null ? match.TryCast<MonoBehaviour>() : null;
                            if (newBehaviour == null) continue;
                            // Writing through the indexer changes the element in the existing
                            // Il2Cpp array, so nothing needs to be set back on the outcome; a miss
                            // leaves the original behaviour in place.
                            itemProp.SetValue(array, newBehaviour, new object[] { i });
                            count++;
                        }
                    }
                }
            }
        }
        catch (Exception exception)
        {
            Plugin.log.LogWarning($"[PuzzleFireworkLauncher] '{owner}' could not point the flare sound at its own flare: {exception.GetType().Name}: {exception.Message.Split('\n')[0]}");
        }
    }

    /// <summary>
    /// Builds the slash-separated name path from root down to t, not including root. For root/A/B
    /// and t = B this gives "A/B", and for t = root it gives "". Sibling children that share a name
    /// resolve to the first one that Find returns.
    /// </summary>
    private static string PathUnder(Transform t, Transform root)
    {
        string path = "";
        // The loop stops at null as well, so a t that is not under root yields its full path up to
        // the scene root.
        for (Transform cursor = t; cursor != null && cursor != root; cursor = cursor.parent)
            path = path.Length == 0 ? cursor.name : cursor.name + "/" + path;
        return path;
    }
}

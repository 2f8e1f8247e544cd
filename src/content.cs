/*
 * Adds behaviour to copied puzzle pieces: tinting a peg's colour settings, watching a peg board
 * until every home holds a pinned prop, grouping hold buttons that share a root and group name,
 * and moving spent flare emitters out of sight. The watchers poll on Time.time at their own
 * intervals, read game state on each check and act only when something changes. Board and button
 * events fire only on the host, while button cases and dots are drawn on every client. FlareSweep
 * keeps static state keyed by instance id; Watch fills it and Tick acts on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BigPuzzleSDK;

public class PuzzleCirclePeg : PuzzleVanillaCopy
{
    public PuzzleCirclePeg (IntPtr ptr) : base(ptr) { }

    // The Color prop is applied to the peg's colour settings once the copy has been built.
    private Color color = Color.white;

    /// <summary>
    /// Recolours every PropertyBlockHelper under the copy, inactive ones included, by rewriting its
    /// _RColor and _LayerTint entries while keeping each entry's own alpha. Each rewritten helper
    /// is queued in repaint.
    /// </summary>
    internal void ApplyColor(GameObject copy)
    {
        // White within 0.002 on each channel counts as the default and returns at once, so nothing
        // is queued and no warning is logged.
        if (Mathf.Abs(color.r - 1f) < 0.002f && Mathf.Abs(color.g - 1f) < 0.002f && Mathf.Abs(color.b - 1f) < 0.002f) return;

        // The body takes the colour as it is written; the rim sits a little lighter.
        var rim = new Color(
            Mathf.Clamp01(color.r * 1.2f), Mathf.Clamp01(color.g * 1.2f), Mathf.Clamp01(color.b * 1.2f));
        // changed counts rewritten entries across all helpers, so the warning below covers both a
        // copy with no helpers and helpers lacking either property name.
        int changed = 0;

        foreach (var comp in copy.GetComponentsInChildren(Il2CppType.Of<PropertyBlockHelper>(), true))
        {
            var helper = comp?.TryCast<PropertyBlockHelper>();
            if (helper == null) continue;

            // The try is per helper, so a helper that throws is logged and the rest are still
            // coloured.
            try
            {
                var settings = helper.colorSettings;
                for (int i = 0; settings != null && i < settings.Count; i++)
                {
                    var s = settings[i];
                    if (s.propertyName == "_RColor")
                    {
                        s.color = new Color(color.r, color.g, color.b, s.color.a);
                        settings[i] = s;
                        changed++;
                    }
                    else if (s.propertyName == "_LayerTint")
                    {
                        // For color (0.5, 0.9, 0.2) the rim is (0.6, 1.0, 0.24): green's 1.08 is
                        // clamped to 1.
                        s.color = new Color(rim.r, rim.g, rim.b, s.color.a);
                        settings[i] = s;
                        changed++;
                    }
                }

                // The helper is queued so the changed colours get applied again.
                repaint.Add(helper);
            }
            catch (Exception e)
            {
                Plugin.log.LogWarning($"[PuzzleCirclePeg] '{name}' could not colour the peg: {e.GetType().Name}: {e.Message}");
            }
        }

        if (changed == 0)
            Plugin.log.LogWarning($"[PuzzleCirclePeg] '{name}': no colour settings found on the peg, so Color does nothing.");
    }
}

public class PuzzleCirclePegBoard : PuzzleVanillaCopy
{
    public PuzzleCirclePegBoard (IntPtr ptr) : base(ptr) { }

    private PuzzleEvent onFull;
    private PuzzleEvent onNotFull;

    private bool full;
    /// <summary>
    /// -1 means no count has been taken yet, and FilledCount reports 0 until the first count.
    /// </summary>
    private int filled = -1;
    private float nextCheck;

    public int SlotCount => Homes.Count;
    public int FilledCount => Math.Max(0, filled);

    public bool IsFull => full;

    // Counts the homes holding a pinned prop, at most five times a second.
    internal void Watch()
    {
        // A board with no homes is never counted, so full stays false and neither event fires.
        if (Time.time < nextCheck || Homes.Count == 0) return;
        nextCheck = Time.time + 0.2f;

        int count = 0;
        try
        {
            // If enumerating the homes throws, filled and full are left as they were, but
            // nextCheck has already moved on.
            foreach (var home in Homes)
                if (home != null && home.pinnedProp != null) count++;
        }
        catch (Exception) { return; } // tried again on the next check.

        bool first = filled < 0;
        // An unchanged count returns early, so each event fires once per transition rather than on
        // every check.
        if (count == filled) return;
        filled = count;

        bool now = count == Homes.Count;
        if (now == full) return;
        full = now;

        if (first && !now) return;
        // filled and full are updated on every client before this point, so IsFull and FilledCount
        // hold off the host too; only the host fires the events.
        if (!PuzzleSDK.IsHost) return;

        if (now) onFull?.Invoke();
        else onNotFull?.Invoke();
    }
}

public class PuzzleButtonNHold : PuzzleVanillaCopy
{
    public PuzzleButtonNHold (IntPtr ptr) : base(ptr) { }

    private PuzzleEvent onAllHeld;
    private PuzzleEvent onAllReleased;

    private TrackedPeckState buttonSystem;
    private readonly TrackedPeckState[] lights = new TrackedPeckState[4];

    private MeshRenderer caseRenderer;
    private PropertyBlockHelper lightHelper;
    /// <summary>
    /// -1 means a dot's mask has not been written yet, which forces the first ApplyDots to write
    /// all four.
    /// </summary>
    private readonly int[] dotShown = { -1, -1, -1, -1 };
    private string group = "";
    private List<PuzzleButtonNHold> members;
    private int myIndex = -1;
    /// <summary>
    /// Bitmask of the lights last set by SetOwnLight or SetProgressLights; -1 means unknown.
    /// </summary>
    private int litShown = -1;
    private readonly List<GameObject> cases = new List<GameObject>();
    private int shownCase = -1;

    private bool allHeld;
    private float nextCheck;

    public bool IsHeld
    {
        get
        {
            // Held means the button state reads exactly 1; a missing state or a failed read counts
            // as not held.
            return buttonSystem != null && PeckValue.TryRead(buttonSystem, out var s) && s == 1;
        }
    }

    public bool AllHeld => allHeld;
    public int GroupSize => members?.Count ?? 0;

    internal void SetupButton(GameObject copy)
    {
        // The copy's relays are removed.
        foreach (var comp in copy.GetComponentsInChildren(Il2CppType.Of<PeckRelay>(), true))
            if (comp != null) UnityEngine.Object.DestroyImmediate(comp);

        // The button's state and its four light states, found by name.
        foreach (var comp in copy.GetComponentsInChildren(Il2CppType.Of<TrackedPeckState>(), true))
        {
            var st = comp?.TryCast<TrackedPeckState>();
            if (st == null) continue;
            // "LightSystem" is 11 characters long, so "LightSystem2" parses to 2; a non-numeric
            // suffix or an index outside 0–3 is skipped.
            if (st.name == "ButtonSystem") buttonSystem = st;
            else if (st.name.StartsWith("LightSystem") && int.TryParse(st.name.Substring(11), out int n) && n >= 0 && n < 4)
                lights[n] = st;
        }

        var helperComp = copy.GetComponentInChildren(Il2CppType.Of<PropertyBlockHelper>(), true);
        lightHelper = helperComp?.TryCast<PropertyBlockHelper>();

        // The copy holds a case for every group size; ShowCase shows one of them.
        foreach (var comp in copy.GetComponentsInChildren(Il2CppType.Of<Transform>(), true))
        {
            var t = comp?.TryCast<Transform>();
            if (t != null && t.name.StartsWith("Button-nHold-Case-")) cases.Add(t.gameObject);
        }

        // Both states are zeroed and the raised button is shown, so the copy starts unpressed with
        // its lights off, whatever state it was copied in.
        if (buttonSystem != null) ResetToZero(buttonSystem);
        foreach (var l in lights) if (l != null) ResetToZero(l);

        foreach (var comp in copy.GetComponentsInChildren(Il2CppType.Of<Transform>(), true))
        {
            var t = comp?.TryCast<Transform>();
            if (t == null) continue;
            if (t.name == "Button-nHold-Button") t.gameObject.SetActive(true);
            else if (t.name == "Button-nHold-ButtonDepressed") t.gameObject.SetActive(false);
        }

        foreach (var comp in copy.GetComponentsInChildren(Il2CppType.Of<PeckSwitch>(), true))
        {
            var sw = comp?.TryCast<PeckSwitch>();
            if (sw == null) continue;
            try { sw.playerHoldingThis = null; } catch (Exception) { }
        }

        if (buttonSystem != null) StateMirrors.HoldStates.Add(buttonSystem.Pointer);

        if (buttonSystem == null)
            Plugin.log.LogWarning($"[PuzzleButtonNHold] '{name}': the button's state wasn't found, so it can't tell when it is held.");
    }

    /// <summary>
    /// Zeroes the current context and the prediction context, and returns whether the current state
    /// was non-zero; a throw returns false.
    /// </summary>
    private static bool ResetToZero(TrackedPeckState st)
    {
        try
        {
            var c = st.currentPeckContext;
            bool was = c.state != 0;
            c.state = 0;
            st.currentPeckContext = c;

            var p = st.peckContextForPrediction;
            p.state = 0;
            st.peckContextForPrediction = p;
            return was;
        }
        catch (Exception) { return false; }
    }

    private string Group => group ?? "";

    /// <summary>
    /// Members are active PuzzleButtonNHold objects in all with the same root transform and the
    /// same group name, this button included. Because Group maps null to "", null and empty names
    /// end up in one group.
    /// </summary>
    private List<PuzzleButtonNHold> FindMembers()
    {
        var list = new List<PuzzleButtonNHold>();
        int level = transform.root.GetInstanceID();
        foreach (var v in all)
        {
            var b = v as PuzzleButtonNHold;
            if (b == null || !b.gameObject.activeInHierarchy) continue; // a disabled copy is left out of the count
            if (b.transform.root.GetInstanceID() == level && b.Group == Group)
                list.Add(b);
        }
        // Ordered by hierarchy path, so every client orders the buttons the same way.
        list.Sort((x, y) => string.CompareOrdinal(Templates.FullPath(x.transform), Templates.FullPath(y.transform)));
        return list;
    }

    // Shows the case made for the group's size and draws the dots on it.
    private void ShowCase(int size)
    {
        // Sizes 0 and 1 pick the "Two" case, and 5 or more pick "Four".
        string want = size >= 4 ? "Four" : size == 3 ? "Three" : "Two";
        foreach (var c in cases) if (c != null) c.SetActive(c.name.EndsWith("-" + want));

        // The active case with a MeshRenderer becomes the dot target. Resetting dotShown makes
        // ApplyDots rewrite every mask onto the new renderer.
        foreach (var c in cases)
        {
            if (c == null || !c.activeSelf) continue;
            var mr = c.GetComponent(Il2CppType.Of<MeshRenderer>())?.TryCast<MeshRenderer>();
            if (mr == null) continue;
            if (lightHelper != null)
            {
                try { lightHelper.targetRenderer = mr; } catch (Exception) { }
            }
            caseRenderer = mr;
            for (int i = 0; i < 4; i++) dotShown[i] = -1;
        }
    }

    // Mirrors each light state onto the emissive mask of its dot on the case.
    private void ApplyDots()
    {
        // Runs on every client and writes a mask only when a light's read value differs from what
        // was last written. The block is read first so other properties already on the renderer
        // are kept.
        if (caseRenderer == null) return;
        for (int i = 0; i < 4; i++)
        {
            if (lights[i] == null) continue;
            int want = (PeckValue.TryRead(lights[i], out int v) && v == 1) ? 1 : 0;
            if (dotShown[i] == want) continue;
            dotShown[i] = want;
            try
            {
                var block = new MaterialPropertyBlock();
                caseRenderer.GetPropertyBlock(block);
                block.SetFloat("_EmissiveMask" + i, want == 1 ? ButtonEmissive : 0f);
                caseRenderer.SetPropertyBlock(block);
            }
            catch (Exception) { }
        }
    }

    // Emission of a lit dot.
    const float ButtonEmissive = 10f;

    /// <summary>
    /// Every button recomputes its group every 0.05 s, so enabling or disabling a copy changes the
    /// case and the count within one check.
    /// </summary>
    internal void Watch()
    {
        if (Time.time < nextCheck) return;
        nextCheck = Time.time + 0.05f;

        var current = FindMembers();
        members = current;

        if (current.Count != shownCase)
        {
            shownCase = current.Count;
            ShowCase(current.Count);
        }

        ApplyDots();

        if (!PuzzleSDK.IsHost) return;
        // The other members stop here; the leader sets their lights, allHeld and events.
        if (current.Count == 0 || current[0] != this) return; // only the first button of a group decides.

        int held = 0;
        foreach (var b in current) if (b != null && b.IsHeld) held++;

        int total = current.Count;

        // Up to four buttons get a dot each. Five or more show the share held across the four dots.
        if (total <= 4)
        {
            for (int i = 0; i < current.Count; i++)
                if (current[i] != null) current[i].SetOwnLight(i);
        }
        else
        {
            // Worked values for total 6: held 1 gives 1 (4 and 2 are not over 6), held 3 gives 2
            // (12 is over 6, 6 is not), held 5 gives 3, and held 6 gives 4.
            int lit = held == 0 ? 0 : held == total ? 4 : 1 + (held * 4 > total ? 1 : 0) + (held * 2 > total ? 1 : 0);
            foreach (var b in current) if (b != null) b.SetProgressLights(lit);
        }

        // The leader's allHeld is compared, then copied to every member so AllHeld agrees across
        // the group. Each member fires its own event.
        bool all = total > 0 && held == total;
        if (all == allHeld) return;

        foreach (var b in current) if (b != null) b.allHeld = all;
        foreach (var b in current)
        {
            if (b == null) continue;
            if (all) b.onAllHeld?.Invoke();
            else b.onAllReleased?.Invoke();
        }
    }

    // lit is how many of the four dots to show; the rest stay off.
    private void SetProgressLights(int lit)
    {
        // lit 0–4 maps to masks 0, 1, 3, 7 and 15. An unchanged mask skips the writes.
        int want = (1 << lit) - 1;
        if (want == litShown) return;
        litShown = want;
        for (int i = 0; i < 4; i++)
        {
            if (lights[i] == null) continue;
            try { lights[i].SetState(i < lit ? 1 : 0); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Only the light at index can be on, and only while this button is held. The rest are set to
    /// 0.
    /// </summary>
    private void SetOwnLight(int index)
    {
        myIndex = index;
        bool held = IsHeld;
        for (int i = 0; i < 4; i++)
        {
            int want = (i == index && held) ? 1 : 0;
            int apply = (i == index) ? want : 0;
            if (lights[i] == null) continue;
            // A light is skipped when litShown is known and its bit already matches. For example,
            // index 2 held gives mask 4, and the next check with it still held writes nothing.
            if (((litShown >> i) & 1) == apply && litShown >= 0) continue;
            try { lights[i].SetState(want); } catch (Exception) { }
        }
        int mask = (index >= 0 && index < 4 && held) ? (1 << index) : 0;
        litShown = mask;
    }
}

/// <summary>
/// Moves a copy's flare particle systems out of sight once they have been spent for a while.
///
/// An emitter counts as spent once it is not alive and not playing. A spent one is
/// parked far below the level after the delay; one that is alive again is left in place.
/// </summary>
internal static class FlareSweep
{
    private const float Delay = 10f;
    private const float ParkedHeight = -3000f;

    private sealed class Tracked
    {
        public ParticleSystem ps;
        public float lastUsed;
        public bool used;
        public bool parked;
    }

    /// <summary>
    /// Keyed by the particle system's GameObject instance id and shared across all copies, so a
    /// system reached through two copies is tracked once.
    /// </summary>
    private static readonly Dictionary<int, Tracked> tracked = new Dictionary<int, Tracked>();
    private static float nextTick;

    /// <summary>
    /// Collects each distinct targetParticleSystem under the copy, inactive ones included. If this
    /// throws, it logs and returns the systems gathered so far.
    /// </summary>
    internal static List<ParticleSystem> TargetsOf(GameObject copy)
    {
        var list = new List<ParticleSystem>();
        try
        {
            foreach (var comp in copy.GetComponentsInChildren(Il2CppType.Of<PeckEffectParticleNetworked>(), true))
            {
                var fx = comp?.TryCast<PeckEffectParticleNetworked>();
                var ps = fx?.targetParticleSystem;
                if (ps != null && !list.Contains(ps)) list.Add(ps);
            }
        }
        catch (Exception e)
        {
            Plugin.log.LogWarning($"[FlareSweep] could not find the flare system: {e.GetType().Name}: {e.Message.Split('\n')[0]}");
        }
        return list;
    }

    /// <summary>
    /// Registers new systems and stamps lastUsed while one is alive or playing. An idle system
    /// keeps its old stamp, and one never seen busy stays unused, so Tick never parks it.
    /// </summary>
    internal static void Watch(List<ParticleSystem> targets)
    {
        if (targets == null) return;
        foreach (var ps in targets)
        {
            if (ps == null) continue;
            int id = ps.gameObject.GetInstanceID();
            if (!tracked.TryGetValue(id, out var t))
            {
                t = new Tracked { ps = ps };
                tracked[id] = t;
            }

            bool busy = false;
            try { busy = ps.IsAlive(true) || ps.isPlaying; }
            catch (Exception) { }

            if (!busy)
            {
                continue;
            }
            t.lastUsed = Time.time;
            t.used = true;
            // Clearing parked only lets Tick park the system again after its next idle spell; its
            // position is not moved back here.
            t.parked = false;
        }
    }

    /// <summary>
    /// Runs at most once a second. A system last busy at t=100 is parked at the first tick at or
    /// after t=110, unless it is alive then; in that case it is restamped and waits another 10 s.
    /// Only y changes, to -3000, while x and z are kept.
    /// </summary>
    internal static void Tick()
    {
        if (tracked.Count == 0 || Time.time < nextTick) return;
        nextTick = Time.time + 1f;

        foreach (var t in tracked.Values)
        {
            if (t.ps == null || !t.used || t.parked) continue;
            if (Time.time - t.lastUsed < Delay) continue;
            try
            {
                if (t.ps.IsAlive(true)) { t.lastUsed = Time.time; continue; }
                var tr = t.ps.transform;
                var p = tr.position;
                tr.position = new Vector3(p.x, ParkedHeight, p.z);
                t.parked = true;
            }
            catch (Exception e)
            {
                Plugin.log.LogWarning($"[FlareSweep] could not move a flare system: {e.GetType().Name}: {e.Message.Split('\n')[0]}");
            }
        }
    }
}

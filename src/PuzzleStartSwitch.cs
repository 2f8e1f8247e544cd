using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using LobbyNetworking;
using UnityEngine;

namespace BigPuzzleSDK;

/// <summary>
/// `PuzzleStartSwitch` = a copy of the vanilla knob switch whose click starts or
/// stops the puzzle. The source is found two ways:
///
/// 1. The REGISTRY (loaded templates), looked up by its vanilla path.
///
/// 2. The WORLD SCAN (fallback). Any vanilla `PeckSwitch` whose parent is named
///    `BasicKnob*` is a candidate, the TellerWindow one first. Copies made earlier
///    (anything under a `VanillaStartSwitch`) are ignored.
///
/// The copy's switches and states get fresh ticket ids. Turning one switch drives
/// every other switch under the same root and starts or stops the puzzle.
/// </summary>
public class PuzzleStartSwitch : MonoBehaviour
{
    const string ExactPath = "LandmarksPlayerCountAny/TellerWindow/Positioner/BasicKnob - primary";
    const string CopyName = "VanillaStartSwitch";
    const string PreferredPath = "TellerWindow/Positioner/BasicKnob - primary";

    internal static readonly List<PuzzleStartSwitch> all = new();

    /// <summary>Whether this switch reads on.</summary>
    internal bool on;
    /// <summary>The vanilla <c>TrackedPeckState</c> the copy's state is set through
    /// when another switch drives this one. Found once at setup.</summary>
    TrackedPeckState knobState;
    /// <summary>When the knob is being driven, until when its visuals are not
    /// treated as a click.</summary>
    float settleUntil;

    GameObject knobOn;
    GameObject knobOff;
    /// <summary>Which knob the copy shows once the scene has settled; a click is a
    /// knob that differs from this one.</summary>
    bool defaultKnown;
    bool defaultVisual;
    float readDefaultAt;

    readonly List<PeckSwitch> switches = new();
    readonly List<TrackedPeckState> states = new();
    List<ushort> ticketIds = new();
    // The numbers the copied parts came with, kept by the first AssignTickets pass before it
    // writes theirs over them: the slots that Start moves the parts out of.
    readonly List<ushort> originalTickets = new();

    public PuzzleStartSwitch(IntPtr p) : base(p) { }

    internal void SetupSwitch(int index)
    {
        var log = Plugin.log;

        // ----------------------------------------------------- pick the source
        // Prefer the registry (a bundle asset). Otherwise fall back to whatever
        // vanilla knob already sits in the scene, with the TellerWindow one first.

        var prefab = Templates.Find(ExactPath);

        if (prefab == null)
        {
            foreach (var obj in Resources.FindObjectsOfTypeAll(Il2CppType.Of<PeckSwitch>()))
            {
                var sw = obj.TryCast<PeckSwitch>();
                if (sw == null || sw.transform.parent == null
                    || !sw.transform.parent.name.StartsWith("BasicKnob")) continue;

                var path = PathOf(sw.transform.parent);
                // Copies are skipped, so a later setup never clones a copy that has already been
                // retargeted.
                if (path.Contains(CopyName)) continue; // a copy made earlier, not scenery
                // The first acceptable knob is kept in case no TellerWindow knob is found.
                if (prefab == null) prefab = sw.transform.parent.gameObject; // best guess so far
                if (path.EndsWith(PreferredPath))
                {
                    prefab = sw.transform.parent.gameObject;
                    break; // nothing ranks ahead of this one
                }
            }

            Templates.FoundBySearch(this, null, ExactPath, prefab);
        }

        if (prefab == null)
        {
            log.LogWarning($"[PuzzleStartSwitch] No vanilla knob switch is loaded, so '{name}' has nothing to copy.");
            return;
        }

        // ------------------------------------------------------------ the copy

        var parentScale = prefab.transform.lossyScale;
        var go = Templates.Clone(prefab, transform);
        go.name = CopyName;
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        go.SetActive(true);

        // Keep the vanilla size: local scale = parent lossy / own lossy, per axis.
        var ownScale = transform.lossyScale;
        // The local scale cancels this object's world scale. For example, a source lossy of 2
        // under an own lossy of 4 gives a local 0.5 and a world size of 2 again. An axis of
        // (almost) zero keeps the source value instead of dividing by zero.
        go.transform.localScale = new Vector3(
            Mathf.Approximately(ownScale.x, 0f) ? parentScale.x : parentScale.x / ownScale.x,
            Mathf.Approximately(ownScale.y, 0f) ? parentScale.y : parentScale.y / ownScale.y,
            Mathf.Approximately(ownScale.z, 0f) ? parentScale.z : parentScale.z / ownScale.z);

        // Find which of the two knob states is which. Renderers are re-enabled too,
        // so a copy made disabled cannot stay invisible.
        foreach (var t in go.GetComponentsInChildren(Il2CppType.Of<Transform>(), true))
        {
            if (t.name == "knobState1") knobOn = t.gameObject;
            if (t.name == "knobState0") knobOff = t.gameObject;
        }

        foreach (var r in go.GetComponentsInChildren(Il2CppType.Of<Renderer>(), true))
        {
            var rn = r != null ? r.TryCast<Renderer>() : null;
            if (rn != null) rn.enabled = true;
        }

        // Silence the host object's own mesh and collider, so the only visible
        // knob is the copy's.
        var ownRenderer = GetComponent<Renderer>();
        if (ownRenderer != null) ownRenderer.enabled = false;
        var ownCollider = GetComponent<Collider>();
        if (ownCollider != null) ownCollider.enabled = false;

        foreach (var s in go.GetComponentsInChildren(Il2CppType.Of<PeckSwitch>(), true))
        {
            var ps = s != null ? s.TryCast<PeckSwitch>() : null;
            if (ps == null) continue;
            switches.Add(ps);
            var state = ps.trackedStateSystem;
            // The state of a switch that carries a CastableTarget is preferred. Otherwise the
            // first state found is used.
            if (knobState == null && state != null && ps.GetComponent<CastableTarget>() != null) knobState = state;
        }
        foreach (var s in go.GetComponentsInChildren(Il2CppType.Of<TrackedPeckState>(), true))
        {
            var tps = s != null ? s.TryCast<TrackedPeckState>() : null;
            if (tps == null) continue;
            states.Add(tps);
        }
        // This falls back to any state in the copy, so Follow still has something to set.
        if (knobState == null && states.Count > 0) knobState = states[0];

        // ------------------------------------------------------------ tickets

        ticketIds = Tickets.Allocate(switches.Count + states.Count);
        // Ids are only written here, not registered, because the ticket office may not be
        // reachable yet; Start registers them. Allocate asks for one id per switch and per state,
        // which is exactly how many AssignTickets consumes.
        AssignTickets(register: false);

        if (knobOn == null)
            log.LogWarning($"[PuzzleStartSwitch] The copy for '{name}' has no 'knobState1', so flips cannot be detected.");
    }

    /// <summary>Scene path of <paramref name="t"/>, stopping at (excluding)
    /// <paramref name="stopAt"/>. Defaults to the whole scene path.</summary>
    static string PathOf(Transform t, Transform stopAt = null)
    {
        string path = t.name;
        // This builds the path root first, for example "Root/Mid/Leaf". The stopAt transform and
        // everything above it are left out.
        for (Transform p = t.parent; p != null && p != stopAt; p = p.parent) path = p.name + "/" + path;
        return path;
    }

    /// <summary>Give every switch and state in the copy its allocated id, and
    /// (when <paramref name="register"/> is set) register it under that id with
    /// the ticket office.</summary>
    void AssignTickets(bool register)
    {
        int k = 0;
        // Ids are handed out in a fixed order, switches first and then states. k walks ticketIds
        // in that order, so the list must hold at least switches.Count + states.Count ids.
        foreach (var sw in switches)
        {
            // The first pass keeps the old id before the ticket is overwritten, so Register can
            // drop it from the map.
            if (!register) originalTickets.Add(sw.ticket);
            if (register) Register(sw.Cast<ITicketed>(), originalTickets[k], ticketIds[k]);
            sw.useTicket = true;
            sw.ticket = ticketIds[k];
            sw.shellReference = new SeaShell.ShellReference(ticketIds[k]);
            k++;
        }
        foreach (var state in states)
        {
            if (!register) originalTickets.Add(state.ticket);
            if (register) Register(state.Cast<ITicketed>(), originalTickets[k], ticketIds[k]);
            state.ticket = ticketIds[k];
            state.shellReference = new SeaShell.ShellReference(ticketIds[k]);
            k++;
        }
    }

    /// <summary>
    /// Make the given id mean this object, and drop the id it had before if that
    /// id still points at this same object.
    /// </summary>
    static void Register(ITicketed item, ushort current, ushort wanted)
    {
        var office = TicketOffice.instance;
        if (office == null) return;
        try
        {
            var map = office.tickets;
            // The old id is removed only if it still maps to this same native object. An id
            // already taken over by another object stays with it.
            if (current != wanted && map.ContainsKey(current)
                && map[current].Pointer == item.Pointer) map.Remove(current);
            // Indexer assignment adds the id or replaces its entry, so registering twice does no
            // harm.
            map[wanted] = item;
        }
        catch (Exception e)
        {
            Plugin.log.LogWarning($"[PuzzleStartSwitch] id registration failed: {e.GetType().Name}: {e.Message}");
        }
    }

    /// <summary>
    /// Removing the switch from the list keeps destroyed switches out of the list that other
    /// switches pull along.
    /// </summary>
    void OnDestroy() => all.Remove(this);

    void Start()
    {
        all.Add(this);
        // Register the tickets here, once the ticket office can be reached.
        AssignTickets(register: true);
        // Visuals are read 0.5 s after Start, once the cloned state has had time to apply its
        // initial value.
        readDefaultAt = Time.time + 0.5f;
    }

    private void Update()
    {
        // A copy without 'knobState1' never reacts to clicks.
        if (knobOn == null) return;
        bool current = knobOn.activeSelf;

        // Until the default is read, clicks are not detected, and Follow ignores calls.
        if (!defaultKnown)
        {
            // Let the scene settle before trusting the visuals.
            if (Time.time < readDefaultAt) return;
            defaultKnown = true;
            defaultVisual = current;
            return;
        }

        // "On" means the knob shows the opposite of what it showed once the scene settled, not
        // which child happens to be active.
        bool isBeingTurned = current != defaultVisual;

        // While a drive window from Follow is open, visual changes come from the other switch, not
        // from a click. They must not be broadcast again.
        if (Time.time < settleUntil) return; // being driven; do not second-guess it
        // Once the visuals agree with the flag, any pending window is cleared, so a later change
        // counts as a real click.
        if (isBeingTurned == on) { settleUntil = 0f; return; }

        // A window that expired with the visuals still disagreeing is accepted as is. It is
        // neither re-broadcast nor sent to the puzzle.
        if (settleUntil > 0f)
        {
            // The drive window ended on the other state: let it stand.
            settleUntil = 0f;
            Plugin.log.LogWarning($"[PuzzleStartSwitch] '{name}' did not follow the other switch (it is {(isBeingTurned ? "on" : "off")})");
            on = isBeingTurned;
        }
        else
        {
            on = isBeingTurned;
            int myRoot = transform.root.GetInstanceID();

            // Pull along every other switch of this puzzle (same root).
            int followed = 0;
            // The loop walks a snapshot of the list, so the list can change during the loop
            // without breaking it.
            foreach (var sw in all.ToArray())
            {
                // Switches are compared by native pointer, so this switch never drives itself.
                if (sw == null || sw.Pointer == Pointer) continue;
                if (sw.transform.root.GetInstanceID() != myRoot) continue;
                // Follow returns early for a switch already in the wanted state, so this cannot
                // bounce back and forth.
                sw.Follow(on);
                followed++;
            }

            var puzzle = FindPuzzle();
            if (puzzle == null) Plugin.log.LogWarning($"[PuzzleStartSwitch] '{name}' found no PuzzleSDK in its puzzle");
            else if (on) puzzle.StartPuzzle();
            else puzzle.StopPuzzle();
        }
    }

    /// <summary>Drive this switch to match a click on another one: its visuals are
    /// left alone for 0.75 s, and on the host the copy's state is set through its
    /// own <c>SetState</c>.</summary>
    void Follow(bool wantOn)
    {
        // A switch whose default is not yet known, or that is already in the wanted state, is left
        // untouched.
        if (!defaultKnown || on == wantOn) return;
        on = wantOn;
        // Update skips this switch for 0.75 s while its visuals catch up.
        settleUntil = Time.time + 0.75f;

        if (knobState != null)
        {
            try
            {
                // Off is the state's initial value; on is its opposite.
                int initial = knobState.hasInitialState ? knobState.initialState : 0;
                int off = initial != 0 ? 0 : 1;
                // Only the host writes the state.
                if (PuzzleSDK.IsHost) knobState.SetState(wantOn ? off : initial);
                return;
            }
            catch (Exception e)
            {
                Plugin.log.LogWarning($"[PuzzleStartSwitch] '{name}' could not follow: {e.GetType().Name}: {e.Message}");
            }
        }

    }

    PuzzleSDK FindPuzzle()
    {
        int root = transform.root.GetInstanceID();
        foreach (PuzzleSDK q in PuzzleSDK.all)
            if (q != null && q.transform.root.GetInstanceID() == root) return q;
        return null;
    }
}

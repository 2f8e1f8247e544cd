using System;
using System.Collections.Generic;
using UnityEngine;
using Il2CppInterop.Runtime;
using BepInEx;
using BepInEx.Unity.IL2CPP;

namespace BigPuzzleSDK;

/// <summary>
/// A vanilla light switch the player flips, built by copying the game's own -- so it looks
/// and feels the same and stays in sync for everyone. Fires <see cref="onTurnedOn"/> and
/// <see cref="onTurnedOff"/>.
/// </summary>
public class PuzzleSwitch : MonoBehaviour
{
    /// <summary>Every switch in the world.</summary>
    internal static readonly List<PuzzleSwitch> all = new();

    private const string ExactPath =
        "LandmarksNonChallenge/SpawnCourtyardandHubPlatform/Positioner" +
        "/TeachingArea/Positioner/ObjectsTeaching/Switch/LightSwitch/BasicLightSwitch";
    private const string CopyName = "VanillaSwitch";
    private const string TemplateName = "BasicLightSwitch";
    private const string PreferredPath = "ObjectsTeaching/Switch/LightSwitch/BasicLightSwitch";

    private readonly List<PeckSwitch> switches = new();
    private readonly List<TrackedPeckState> states = new();
    private TrackedPeckState switchState;
    private List<ushort> ticketIds = new();
    // The numbers the copied parts came with, kept by the first AssignTickets pass before it
    // writes theirs over them: the slots that Start moves the parts out of.
    private readonly List<ushort> originalTickets = new();
    internal bool on;
    private float quietUntil;

    private PuzzleEvent onTurnedOn;
    private PuzzleEvent onTurnedOff;
    private Transform copyRoot;

    private bool started;
    private int offValue;
    private float startAt;
    private bool initialFired;
    private float initialFireAt;

    public PuzzleSwitch(IntPtr ptr) : base(ptr) { }

    public bool IsOn => on;

    internal bool Settled => initialFired;

    // ---------------------------------------------------------------- building

    /// <summary>Fill the empty template in from the vanilla switch.</summary>
    internal void SetupSwitch(int index)
    {
        var g = Plugin.log;

        // The exact vanilla switch first. If it is not found there, search for any one and prefer
        // the one under the main light-switch setup.
        GameObject src = Templates.Find(ExactPath);
        if (src == null)
        {
            foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<PeckSwitch>()))
            {
                var found = o.TryCast<PeckSwitch>();
                if (found == null) continue;

                var p = found.transform.parent;                      // the BasicLightSwitch itself
                if (p == null || p.name != TemplateName) continue;

                string path = PathOf(p);
                // Skip anything under an existing copy, so a switch is never cloned from another
                // PuzzleSwitch's clone.
                if (path.Contains(CopyName)) continue;               // ignore our own copy

                if (src == null) src = p.gameObject;
                if (path.EndsWith(PreferredPath))
                {
                    src = p.gameObject;
                    break;
                }
            }

            Templates.FoundBySearch(this, null, ExactPath, src);
        }
        if (src == null)
        {
            g.LogWarning($"[PuzzleSwitch] No vanilla light switch is loaded, so '{name}' has nothing to copy.");
            return;
        }

        // Size the copy so it keeps the template's world size, whatever this object is scaled to.
        Vector3 srcScale = src.transform.lossyScale;

        var copy = Templates.Clone(src, transform);
        copy.name = CopyName;
        copy.transform.localPosition = Vector3.zero;
        copy.transform.localRotation = Quaternion.identity;
        copy.SetActive(true);
        copyRoot = copy.transform;

        Vector3 here = transform.lossyScale;
        // Each axis divides the template's world scale by this object's, so the copy keeps the
        // template's world size. For example, a template scale of 1 under a parent at 2 gives a
        // local scale of 0.5. A zero axis cannot be divided by, so it falls back to the template's
        // own scale.
        copy.transform.localScale = new Vector3(
            Mathf.Approximately(here.x, 0f) ? srcScale.x : srcScale.x / here.x,
            Mathf.Approximately(here.y, 0f) ? srcScale.y : srcScale.y / here.y,
            Mathf.Approximately(here.z, 0f) ? srcScale.z : srcScale.z / here.z);

        // The vanilla switch is the only thing visible here.
        foreach (var r in copy.GetComponentsInChildren(Il2CppType.Of<Renderer>(), true))
        {
            var rr = r?.TryCast<Renderer>();
            if (rr != null) rr.enabled = true;
        }
        var mine = GetComponent<Renderer>();
        if (mine != null) mine.enabled = false;
        var col = GetComponent<Collider>();
        // Hide this object's own renderer and collider so only the copy is seen and pecked.
        if (col != null) col.enabled = false;   // the copy has its own collider

        // Collect the peck scripts and states, and clear the initial state the template carried.
        foreach (var c in copy.GetComponentsInChildren(Il2CppType.Of<PeckSwitch>(), true))
        {
            var peck = c?.TryCast<PeckSwitch>();
            if (peck == null) continue;
            switches.Add(peck);
            var state = peck.trackedStateSystem;
            // Prefer the state of the peck script that has a CastableTarget. Otherwise the first
            // state found is used.
            if (switchState == null && state != null && peck.GetComponent<CastableTarget>() != null)
                switchState = state;
        }
        foreach (var c in copy.GetComponentsInChildren(Il2CppType.Of<TrackedPeckState>(), true))
        {
            var t = c?.TryCast<TrackedPeckState>();
            if (t == null) continue;
            states.Add(t);
        }
        if (switchState == null && states.Count > 0) switchState = states[0];
        foreach (var t in states)
        {
            // Clear the template's starting state so it cannot override the position PlaceAtStart
            // restores.
            t.hasInitialState = false;
            t.initialState = 0;
        }

        // One id per peck script, then one per state. AssignTickets walks the two lists in this
        // same order, so the lists must not change after this point.
        ticketIds = Tickets.Allocate(switches.Count + states.Count);
        AssignTickets(false);
    }

    /// <summary>'A/B/C' path of a transform, optionally stopping above <paramref name="stopAt"/>.</summary>
    private static string PathOf(Transform t, Transform stopAt = null)
    {
        string path = t.name;
        for (Transform up = t.parent; up != null && up != stopAt; up = up.parent) path = up.name + "/" + path;
        return path;
    }

    /// <summary>
    /// Give every peck script and state its own ticket. Called once building is done (with
    /// <paramref name="register"/> false, as the ticket office may not exist yet) and again from Start.
    /// </summary>
    private void AssignTickets(bool register)
    {
        int n = 0;
        foreach (var p in switches)
        {
            // Register needs the old ticket to remove the old entry, so the first pass keeps it
            // before the ticket is overwritten.
            if (!register) originalTickets.Add(p.ticket);
            if (register) Register(p.Cast<LobbyNetworking.ITicketed>(), originalTickets[n], ticketIds[n]);
            p.useTicket = true;
            p.ticket = ticketIds[n];
            p.shellReference = new SeaShell.ShellReference(ticketIds[n]);
            n++;
        }
        foreach (var t in states)
        {
            if (!register) originalTickets.Add(t.ticket);
            if (register) Register(t.Cast<LobbyNetworking.ITicketed>(), originalTickets[n], ticketIds[n]);
            t.ticket = ticketIds[n];
            t.shellReference = new SeaShell.ShellReference(ticketIds[n]);
            n++;
        }
    }

    private static void Register(LobbyNetworking.ITicketed item, ushort current, ushort wanted)
    {
        var office = LobbyNetworking.TicketOffice.instance;
        // With no ticket office yet, registration is skipped. This is why Start runs AssignTickets
        // again with register true.
        if (office == null) return;

        try
        {
            var dict = office.tickets;
            // The old key is removed only if it still points at this same item, so an entry
            // another object owns is left alone.
            if (current != wanted && dict.ContainsKey(current)
                && dict[current].Pointer == item.Pointer) dict.Remove(current);
            dict[wanted] = item;
        }
        catch (Exception e)
        {
            Plugin.log.LogWarning($"[PuzzleSwitch] id registration failed: {e.GetType().Name}: {e.Message}");
        }
    }

    // ------------------------------------------------------- runtime behaviour

    private void OnDestroy() { all.Remove(this); }

    private void Start()
    {
        // The switch joins "all" only once it starts, and leaves it in OnDestroy.
        all.Add(this);
        AssignTickets(true);

        // Wait a moment before touching the switch, then place it where it was left.
        startAt = Time.time + 0.5f;
    }

    /// <summary>
    /// True when the tracked state is not at the off state -- that is how the vanilla
    /// switch says "on".
    /// </summary>
    private bool ReadOn()
    {
        int raw;
        // A failed read counts as off.
        return PeckValue.TryRead(switchState, out raw) && raw != offValue;
    }

    /// <summary>
    /// Set the switch to where it was last left. Events are held back until
    /// <see cref="quietUntil"/> has passed.
    /// </summary>
    private void PlaceAtStart()
    {
        // This is set before the null check, so initialFireAt still gets a time even when there is
        // no state.
        quietUntil = Time.time + 2f;

        if (switchState == null)
        {
            Plugin.log.LogWarning($"[PuzzleSwitch] '{name}' has no state, so its position cannot be read.");
            return;
        }

        offValue = 0;   // "off" is always the first step

        // If the save has it on, pick an "on" step (anything but off).
        int want = PuzzleSave.SwitchWasOn(this)
            ? (offValue != 0 ? 0 : 1)
            : offValue;

        try
        {
            if (SyncedValue.IsHost)
            {
                // let the state be set even if it repeats the current one
                bool saved = switchState.ignoreStateRepeats;
                switchState.ignoreStateRepeats = false;
                switchState.SetState(want);
                switchState.ignoreStateRepeats = saved;
            }
            else
            {
                // A client does not set the state itself. It pecks with the value it currently
                // reads, or with off if the read fails.
                int current;
                if (!PeckValue.TryRead(switchState, out current)) current = offValue;
                var ctx = new PeckContext { state = current };
                switchState.DoPeck(ctx, false);
            }
        }
        catch (Exception e)
        {
            Plugin.log.LogWarning(
                $"[PuzzleSwitch] '{name}' could not set its starting position: {e.GetType().Name}: {e.Message.Split('\n')[0]}");
        }
    }

    private void Update()
    {
        // copyRoot stays null when no vanilla switch was found to copy, so a switch that was never
        // built does nothing.
        if (copyRoot == null) return;

        if (!started)
        {
            if (Time.time < startAt) return;
            started = true;
            PlaceAtStart();
            // The first report waits for quietUntil. That is 2 s after placing, or about 2.5 s
            // after Start.
            initialFireAt = quietUntil;
            return;
        }

        bool now = ReadOn();
        // "changed" is worked out before "on" is updated. During the settling period "on" keeps
        // following the switch without firing, so later changes compare against the settled
        // position.
        bool changed = now != on;
        on = now;

        if (!initialFired)
        {
            // Hold off until the starting position has settled, then report it once, locally.
            if (Time.time < initialFireAt) return;

            initialFired = true;
            if (on)
            {
                // The first report is local only, so each player reports the starting position
                // once without sending it to everyone.
                if (onTurnedOn != null) onTurnedOn.InvokeLocal();
            }
            else
            {
                if (onTurnedOff != null) onTurnedOff.InvokeLocal();
            }
            return;
        }

        // After the first report, events fire only on a real change and go through Invoke instead
        // of InvokeLocal.
        if (!changed) return;

        if (on)
        {
            if (onTurnedOn != null) onTurnedOn.Invoke();
        }
        else
        {
            if (onTurnedOff != null) onTurnedOff.Invoke();
        }
    }
}

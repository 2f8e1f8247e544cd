using System.Collections.Generic;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Mirror;
using UnityEngine;
using LobbyNetworking;
using SeaShell;

namespace BigPuzzleSDK;

/// <summary>
/// A press switch with four states: off, active, timeout and success. Pressing the switch while
/// off turns on the active state. If the other switches of the group are not all active before
/// the active window ends, the switch times out and then returns to off.
/// If every switch of the group is active at once, the whole group succeeds.
///
/// The visible switch is a copy of the game's own sim-press switch. Its tracked states get
/// fixed tickets, and this component drives its light state on the host.
/// </summary>
public class PuzzleSimPressSwitch(nint ptr) : MonoBehaviour(ptr)
{
    // Where the vanilla switch sits in the landmarks for each player count.
    // The medium 2-player and 3-player copies have different internal paths.
    const string ExactPath = "LandmarksPlayerCount4/Contents/SmallSimPressChallenge/Positioner/SimPressSwitch";
    /// <summary>
    /// Fallback path for the 3-player landmarks, tried after the 4-player path by Templates.Find.
    /// </summary>
    const string ExactPath3 =
        "LandmarksPlayerCount3/Contents/MediumSimPressChallenge 3Player/Positioner/" +
        "MediumSimPressStation - 0/SimPressSwitch";
    const string ExactPath2 =
        "LandmarksPlayerCount2/Contents/MediumSimPressChallenge 2Player/Positioner/" +
        "MediumSimPressStation - 1/SimPressSwitch";

    // When searching, the small challenge's switch is preferred; our own copies are skipped by name.
    const string PreferredPath = "SmallSimPressChallenge/Positioner/SimPressSwitch";
    /// <summary>
    /// A candidate whose path contains this name is a clone made by another switch, never a
    /// template.
    /// </summary>
    const string CopyName = "VanillaSimPressSwitch";

    // Every enabled switch, so a press can check the rest of its group.
    internal static readonly List<PuzzleSimPressSwitch> all = new();

    /// <summary>
    /// Mirrors the four light states of the copied state system; the State* constants below give
    /// each phase its integer value.
    /// </summary>
    enum Phase
    {
        Off,
        Active,
        Timeout,
        Success
    }

    const int StateOff = 0;
    const int StateActive = 1;
    const int StateTimeout = 2;
    const int StateSuccess = 3;

    private PuzzleEvent onSuccess;
    private TrackedPeckState pressSystem;
    private TrackedPeckState stateSystem;
    private bool primed;

    private float phaseEndsAt;

    private float activeSeconds = 2f;
    private float timeoutSeconds = 2f;
    private string group = "";
    private readonly List<PeckSwitch> switches = new();
    private readonly List<TrackedPeckState> states = new();
    private List<ushort> ticketIds = new();
    // The numbers the copied parts came with, kept by the first AssignTickets pass before it
    // writes theirs over them: the slots that Start moves the parts out of.
    private readonly List<ushort> originalTickets = new();
    private Phase phase = Phase.Off;

    internal void SetupSwitch(int index)
    {
        var log = Plugin.log;

        var template = Templates.Find(ExactPath, ExactPath3, ExactPath2);
        if (template == null)
        {
            // None of the known paths is loaded, so search every loaded SimPressSwitch and
            // prefer the normal small challenge path over the group copies.
            foreach (var raw in Resources.FindObjectsOfTypeAll(Il2CppType.Of<SimPressSwitch>()))
            {
                // TryCast returns null for objects that are not really a SimPressSwitch, so those
                // are skipped rather than throwing.
                var candidate = raw.TryCast<SimPressSwitch>();
                if (candidate == null)
                    continue;

                var candidatePath = PathOf(candidate.transform);
                if (candidatePath.Contains(CopyName))
                    continue;

                // The first usable switch is kept as a fallback in case no candidate ends with the
                // preferred path.
                if (template == null)
                    template = candidate.gameObject;
                if (candidatePath.EndsWith(PreferredPath))
                {
                    template = candidate.gameObject;
                    break;
                }
            }

            Templates.FoundBySearch(
                this,
                null,
                ExactPath,
                template);
        }

        if (template == null)
        {
            log.LogWarning(
                $"[PuzzleSimPressSwitch] No vanilla sim-press switch is loaded, so '{name}' has nothing to copy.");
            return;
        }

        // Clone the template under this object, at its origin.
        var originalScale = template.transform.lossyScale;
        // The copy is parented under this object, so its local scale is taken relative to this
        // object's world scale.
        var copy = Templates.Clone(template, transform);
        copy.name = CopyName;
        copy.transform.localPosition = Vector3.zero;
        copy.transform.localRotation = Quaternion.identity;
        copy.SetActive(true);

        // The copy keeps the template's world scale regardless of this object's scale.
        var ownScale = transform.lossyScale;
        // Dividing by this object's world scale restores the template's world scale, e.g. template
        // 2 under a parent scaled 4 gives local 0.5. A zero axis keeps the template value to avoid
        // dividing by zero.
        copy.transform.localScale = new Vector3(
            Mathf.Approximately(ownScale.x, 0f) ? originalScale.x : originalScale.x / ownScale.x,
            Mathf.Approximately(ownScale.y, 0f) ? originalScale.y : originalScale.y / ownScale.y,
            Mathf.Approximately(ownScale.z, 0f) ? originalScale.z : originalScale.z / ownScale.z);

        // Force every renderer of the copy on.
        foreach (var c in copy.GetComponentsInChildren(Il2CppType.Of<Renderer>(), true))
        {
            var renderer = c != null ? c.TryCast<Renderer>() : null;
            if (renderer != null)
                renderer.enabled = true;
        }

        // Hide this component's own renderer and collider; the copied switch
        // is the visible/interactive object.
        var ownRenderer = GetComponent<Renderer>();
        if (ownRenderer != null) ownRenderer.enabled = false;

        var ownCollider = GetComponent<Collider>();
        if (ownCollider != null)
            ownCollider.enabled = false;

        // Use the cloned state machines when counting presses and changing lights.
        var root = copy.GetComponent<SimPressSwitch>();
        if (root != null)
        {
            pressSystem = root.pressSystem;
            stateSystem = root.stateSystem;
        }

        // Collect every switch and tracked state in the copy so they can get fixed tickets.
        foreach (var c in copy.GetComponentsInChildren(Il2CppType.Of<PeckSwitch>(), true))
        {
            var ps = c != null ? c.TryCast<PeckSwitch>() : null;
            if (ps == null)
                continue;
            
            switches.Add(ps);
        }

        foreach (var c in copy.GetComponentsInChildren(Il2CppType.Of<TrackedPeckState>(), true))
        {
            var trackedState = c != null ? c.TryCast<TrackedPeckState>() : null;
            if (trackedState == null)
                continue;
            
            states.Add(trackedState);
        }

        // Only a warning: the allocation below still requests the full count.
        if (switches.Count + states.Count > 16)
        {
            log.LogWarning(
                $"[PuzzleSimPressSwitch] '{name}' needs {switches.Count + states.Count} ticket ids " +
                "but only has 16.");
        }

        ticketIds = Tickets.Allocate(
            switches.Count + states.Count);
        // Only the ids are written here; the TicketOffice is updated in Start, once registration
        // can run.
        AssignTickets(register: false);

        // Set the durations of the timers on the state system's GameObject.
        // onFinish.specificState tells which state a timer leads to.
        if (stateSystem != null)
        {
            foreach (var c in stateSystem.gameObject.GetComponents(Il2CppType.Of<PeckEffectTimer>()))
            {
                var timer = c != null ? c.TryCast<PeckEffectTimer>() : null;
                if (timer == null)
                    continue;

                try
                {
                    var finished = timer.onFinish;
                    // Timers without an onFinish get -1, which matches neither branch and keeps
                    // their duration.
                    var finishedState = finished != null ? finished.specificState : -1;

                    // The timer that leads to timeout lasts the active window.
                    if (finishedState == StateTimeout)
                    {
                        // The 0.05 second floor keeps a zero or negative setting from giving the
                        // timer no duration at all.
                        timer.duration = Mathf.Max(0.05f, activeSeconds);
                    }
                    // The timer that leads back to off lasts timeoutSeconds.
                    else if (finishedState == StateOff)
                    {
                        timer.duration = Mathf.Max(0.05f, timeoutSeconds);
                    }
                }
                catch (System.Exception ex)
                {
                    log.LogWarning(
                        $"[PuzzleSimPressSwitch] '{name}' could not read a timer: {ex.Message}");
                }
            }
        }

        if (pressSystem == null)
        {
            log.LogWarning(
                $"[PuzzleSimPressSwitch] '{name}': no press state found, so presses can't be detected.");
        }

        if (stateSystem == null)
        {
            log.LogWarning(
                $"[PuzzleSimPressSwitch] '{name}': no state system found, so the lights can't change.");
        }
    }

    // The full hierarchy path of a transform.
    private static string PathOf(Transform t)
    {
        var path = t.name;
        for (var p = t.parent; p != null; p = p.parent) path = p.name + "/" + path;
        return path;
    }

    /// <summary>
    /// Give every switch and tracked state in the copied switch its fixed ticket id, and when
    /// asked, move its TicketOffice registration to that id.
    /// </summary>
    private void AssignTickets(bool register)
    {
        // Switches take the first ids and tracked states the rest, so both loops must keep this
        // order to match the allocation.
        int i = 0;
        
        foreach (var peckSwitch in switches)
        {
            if (!register) originalTickets.Add(peckSwitch.ticket);
            if (register)
                Register(peckSwitch.Cast<ITicketed>(), originalTickets[i], ticketIds[i]);

            peckSwitch.useTicket = true;
            peckSwitch.ticket = ticketIds[i];
            peckSwitch.shellReference = new ShellReference(ticketIds[i]);
            i++;
        }

        foreach (var trackedState in states)
        {
            if (!register) originalTickets.Add(trackedState.ticket);
            if (register)
                Register(trackedState.Cast<ITicketed>(), originalTickets[i], ticketIds[i]);

            trackedState.ticket = ticketIds[i];
            trackedState.shellReference = new ShellReference(ticketIds[i]);
            i++;
        }
    }

    // Drop the item's old entry if it is still registered under it, and register it under the wanted id.
    private static void Register(ITicketed item, ushort current, ushort wanted)
    {
        var office = TicketOffice.instance;
        if (office == null) return;

        try
        {
            var tickets = office.tickets;
            // The old entry is removed only if it still points at this same item, so another
            // object's registration under that id is left alone.
            if (current != wanted && tickets.ContainsKey(current) &&
                tickets[current].Pointer == item.Pointer)
            {
                tickets.Remove(current);
            }
            // Overwrites whatever is registered under the wanted id.
            tickets[wanted] = item;
        }
        catch (System.Exception) { }
    }

    private void Start()
    {
        // Register the fixed tickets, then follow the press and light states.
        AssignTickets(register: true);
        // Presses and light changes are followed only on the host, which runs the phase logic.
        SyncedValue.WatchOnHost(pressSystem, OnPressState);
        SyncedValue.WatchOnHost(stateSystem, OnLightsState);
    }

    private void OnLightsState(int value)
    {
        var displayedPhase = value switch
        {
            StateOff => Phase.Off,
            StateActive => Phase.Active,
            StateTimeout => Phase.Timeout,
            StateSuccess => Phase.Success,
            _ => phase
        };
        // The timer restarts only on a real phase change, so a repeated value does not extend the
        // window.
        if (displayedPhase == phase) return;
        phase = displayedPhase;

        // Restart the local timer for the phase the lights now show.
        if (phase == Phase.Active)
            phaseEndsAt = Time.time + Mathf.Max(0.0f, activeSeconds);
        else if (phase == Phase.Timeout || phase == Phase.Success)
            phaseEndsAt = Time.time + Mathf.Max(0.0f, timeoutSeconds);
    }

    private void OnEnable()
    {
        if (!all.Contains(this)) all.Add(this);
    }

    private void OnDisable() { all.Remove(this); }

    private void OnDestroy() { all.Remove(this); }

    private void OnPressState(int value)
    {
        // A release puts the press state back to 0; only a press counts.
        if (value != 0) Pressed();
    }

    private void Update()
    {
        // Only the host runs the phase timers; clients receive the result.
        if (!SyncedValue.IsHost) return;

        // The first host Update forces every switch to off, so a clone starts in a known light
        // state.
        if (!primed)
        {
            primed = true;
            EnterOff();
            return;
        }

        // The extra second lets the copied switch's own PeckEffectTimer, set to the same length,
        // reach the next state before the host forces it.
        if (phase == Phase.Active && Time.time >= phaseEndsAt + 1f)
            EnterTimeout();
        else if (phase == Phase.Timeout && Time.time >= phaseEndsAt + 1f)
            EnterOff();
        else if (phase == Phase.Success && Time.time >= phaseEndsAt + 1f)
            EnterOff();
    }

    private void EnterOff()
    {
        phase = Phase.Off;
        SetSystem(stateSystem, 0);
    }

    private void EnterActive()
    {
        phase = Phase.Active;
        phaseEndsAt = Time.time + Mathf.Max(0.0f, activeSeconds);
        SetSystem(stateSystem, 1);
    }

    private void EnterTimeout()
    {
        phase = Phase.Timeout;
        phaseEndsAt = Time.time + Mathf.Max(0.0f, timeoutSeconds);
        SetSystem(stateSystem, 2);
    }

    private void EnterSuccess()
    {
        phase = Phase.Success;
        phaseEndsAt = Time.time + Mathf.Max(0.0f, timeoutSeconds);
        
        SetSystem(stateSystem, 3);
    }

    // Set a tracked state and log instead of throwing, so one game quirk with SetState cannot
    // kill Update() and freeze the whole light machine for the rest of the attempt.
    private void SetSystem(TrackedPeckState st, int value)
    {
        if (st == null) return;
        try
        {
            st.SetState(value);
        }
        catch (System.Exception ex)
        {
            Plugin.log.LogWarning(
                $"[PuzzleSimPressSwitch] '{name}' could not set '{st.name}' to {value}: " +
                $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    private bool SameGroup(PuzzleSimPressSwitch other)
    {
        // Switches belong to one group only if they share both a scene root and a group name; a
        // null name counts as empty.
        return other != null &&
               other.transform.root.GetInstanceID() == transform.root.GetInstanceID() &&
               (other.group ?? "") == (group ?? "");
    }

    internal void Pressed()
    {
        // Only a switch that is off can be pressed into the active phase.
        if (phase != Phase.Off)
            return;

        // The switch becomes active before the check, so the pressing switch counts itself among
        // the active switches.
        EnterActive();
        CheckGroup();
    }

    private void CheckGroup()
    {
        var switches = new List<PuzzleSimPressSwitch>();
        // A copy is iterated because EnterSuccess and the success events may change the list.
        foreach (var candidate in all.ToArray())
        {
            if (!SameGroup(candidate))
                continue;

            if (candidate.phase != Phase.Active)
                return;

            switches.Add(candidate);
        }

        if (switches.Count == 0)
            return;

        // All switches enter success before any event fires, so an event handler sees the whole
        // group already succeeded.
        foreach (var sw in switches)
            sw.EnterSuccess();
        foreach (var sw in switches)
        {
            if (sw.onSuccess != null)
                sw.onSuccess.Invoke();
        }
    }
}

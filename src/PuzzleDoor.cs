/*
 * Builds a working copy of a door already loaded in the game under this object, then opens or
 * closes it from the puzzle's on state or from host calls. SetupDoor finds a template, clones it
 * at this object's origin with the template's world scale, and hides this object's own marker. It
 * then collects the copy's door logic, synced state and interactive parts, and gives those parts
 * freshly allocated ticket ids. Start registers the parts with the TicketOffice under those ids,
 * so registration only happens when SetupDoor ran before Start. Update turns the mode and puzzle
 * state into a wanted open flag, and Apply passes it to the door only when it changes.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using LobbyNetworking;
using UnityEngine;

namespace BigPuzzleSDK;

public class PuzzleDoor : MonoBehaviour
{
    /// <summary>
    /// Tried first through Templates.Find; the search in SetupDoor runs only when this path gives
    /// nothing.
    /// </summary>
    private const string ExactPath = "LandmarksPlayerCountAny/TellerWindow/Positioner/BasicDoor";
    /// <summary>
    /// Given to every clone, and used by the search to skip clones so a copy is never copied again.
    /// </summary>
    private const string CopyName = "VanillaDoor";

    /// <summary>
    /// Matched by the template search, and preferred when the copy holds several door logic
    /// components.
    /// </summary>
    private const string LogicName = "BasicDoorPeckLogic";

    /// <summary>
    /// Only non-trigger colliders whose object name appears here are changed by MakeSoundproof.
    /// </summary>
    private static readonly string[] LeafColliders = GameRefs.Door.LeafColliders;
    private const int VoiceBlockingLayer = 17;

    // Where the original door lives in the map - prefer that one when several are loaded.
    private const string PreferredPath = "TellerWindow/Positioner/BasicDoor";

    /// <summary>
    /// Update maps the puzzle's on state to the door through this; ControlWithFunctionsOnly leaves
    /// the door to Open and Close alone.
    /// </summary>
    internal PuzzleDoorMode mode = PuzzleDoorMode.CloseWhenPuzzleActive;
    internal bool soundproof;

    private LobbyDoor? door;
    private TrackedPeckState? doorState;
    private bool open;
    /// <summary>
    /// modeApplied and lastOn let Update act on the first frame and then only when the on state
    /// flips, so an Open or Close call holds until the next flip.
    /// </summary>
    private bool modeApplied;
    private bool lastOn;

    private readonly List<PeckSwitch> switches = new();
    private readonly List<TrackedPeckState> states = new();
    /// <summary>
    /// One id per switch, then one per state, in the same order AssignTickets walks them.
    /// </summary>
    private List<ushort> ticketIds = new();
    // The numbers the copied parts came with, kept by the first AssignTickets pass before it
    // writes theirs over them: the slots that Start moves the parts out of.
    private readonly List<ushort> originalTickets = new();

    public PuzzleDoor(IntPtr ptr) : base(ptr) { }

    internal void SetupDoor(int index)
    {
        GameObject? template = Templates.Find(ExactPath);

        // Fallback: find a loaded door logic component by its own name.
        if (template == null)
        {
            GameObject? found = null;
            foreach (UnityEngine.Object obj in Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<LobbyDoor>()))
            {
                LobbyDoor? hit = obj.TryCast<LobbyDoor>();
                if (hit == null || hit.name != LogicName) continue;
                Transform? t = hit.transform.parent; // the named holder object
                if (t == null) continue;
                string itemPath = PathOf(t);
                if (itemPath.Contains(CopyName)) continue; // never borrow a copy
                // Keeps the first non-copy door found; one under PreferredPath replaces it and
                // ends the search.
                found ??= t.gameObject;
                if (itemPath.EndsWith(PreferredPath)) { found = t.gameObject; break; }
            }
            template = found;
            Templates.FoundBySearch(this, null, ExactPath, found);
        }

        if (template == null)
        {
            Plugin.log.LogWarning($"[PuzzleDoor] No vanilla door is loaded, so '{name}' has nothing to copy.");
            return;
        }

        // Keep the template's world scale, converted into the copy's local scale.
        Vector3 sourceScale = template.transform.lossyScale;

        // Placed at this object's origin with no local rotation, so the door stands exactly where
        // the marker frame was.
        GameObject copy = Templates.Clone(template, transform);
        copy.name = CopyName;
        copy.transform.localPosition = Vector3.zero;
        copy.transform.localRotation = Quaternion.identity;
        copy.SetActive(true);

        // Dividing by this object's world scale keeps the template's world size: source 1 under a
        // parent of 2 gives local 0.5. A zero axis takes the source value unchanged.
        Vector3 targetScale = transform.lossyScale;
        copy.transform.localScale = new Vector3(
            Mathf.Approximately(targetScale.x, 0f) ? sourceScale.x : sourceScale.x / targetScale.x,
            Mathf.Approximately(targetScale.y, 0f) ? sourceScale.y : sourceScale.y / targetScale.y,
            Mathf.Approximately(targetScale.z, 0f) ? sourceScale.z : sourceScale.z / targetScale.z);

        // Our copy was cloned while hidden; the copy is now initialised, so show it.
        foreach (Component comp in copy.GetComponentsInChildren(Il2CppInterop.Runtime.Il2CppType.Of<Renderer>(), true))
        {
            Renderer? renderer = comp != null ? comp.TryCast<Renderer>() : null;
            if (renderer != null) renderer.enabled = true;
        }

        // Hide our own marker frame.
        Renderer? ownRenderer = GetComponent<Renderer>();
        if (ownRenderer != null) ownRenderer.enabled = false;

        // The marker's collider is switched off along with its renderer, leaving only the copy's
        // own colliders solid.
        Collider? ownCol = GetComponent<Collider>();
        if (ownCol != null) ownCol.enabled = false;

        // Door logic + door states (the core of swinging the door) on the copy.
        foreach (Component comp in copy.GetComponentsInChildren(Il2CppInterop.Runtime.Il2CppType.Of<LobbyDoor>(), true))
        {
            LobbyDoor? l = comp != null ? comp.TryCast<LobbyDoor>() : null;
            if (l == null) continue;
            // The first door logic found is kept unless one is named LogicName; if several carry
            // that name, the last one found wins.
            if (door == null || l.name == LogicName) door = l;
        }
        if (door != null)
        {
            // Only the state on the door's own object counts; when it is null, Apply moves the
            // door locally instead of through sync.
            Component? st = door.gameObject.GetComponent(Il2CppInterop.Runtime.Il2CppType.Of<TrackedPeckState>());
            doorState = st != null ? st.TryCast<TrackedPeckState>() : null;
        }
        else
        {
            Plugin.log.LogWarning($"[PuzzleDoor] The copy for '{name}' has no door logic, so it cannot be opened.");
        }

        // Resolve the copy's interactive parts, preferring the synced types.
        foreach (Component comp in copy.GetComponentsInChildren(Il2CppInterop.Runtime.Il2CppType.Of<PeckSwitch>(), true))
        {
            PeckSwitch? s = comp != null ? comp.TryCast<PeckSwitch>() : null;
            if (s == null) continue;
            switches.Add(s);
        }

        foreach (Component comp in copy.GetComponentsInChildren(Il2CppInterop.Runtime.Il2CppType.Of<TrackedPeckState>(), true))
        {
            TrackedPeckState? s = comp != null ? comp.TryCast<TrackedPeckState>() : null;
            if (s == null) continue;
            states.Add(s);
        }

        // One id is allocated for each collected part, so the indexes used in AssignTickets stay
        // in range.
        ticketIds = Tickets.Allocate(switches.Count + states.Count, null);
        // The first pass records the parts' existing tickets and writes the new ones over them,
        // without registering anything yet.
        AssignTickets(false);

        if (soundproof)
        {
            MakeSoundproof(copy);
        }
    }

    /// <summary>
    /// Puts the copy's leaf colliders on the game's voice-blocking layer with the
    /// game's voice-blocking material.
    /// </summary>
    private void MakeSoundproof(GameObject copy)
    {
        PhysicsMaterial? material = PuzzleSoundProof.FindMaterial("audio voiceblocking wood");
        if (material == null)
        {
            Plugin.log.LogWarning($"[PuzzleDoor] '{name}': the game's soundproof material wasn't found, so the door can't be made soundproof.");
            return;
        }

        int changed = 0;
        foreach (Component comp in copy.GetComponentsInChildren(Il2CppInterop.Runtime.Il2CppType.Of<Collider>(), true))
        {
            Collider? col = comp != null ? comp.TryCast<Collider>() : null;
            if (col == null || col.isTrigger) continue;
            // Colliders whose object name is not in the leaf list are left unchanged.
            if (Array.IndexOf(LeafColliders, col.gameObject.name) < 0) continue;

            col.gameObject.layer = VoiceBlockingLayer;
            col.sharedMaterial = material;
            changed++;
        }

        if (changed == 0)
            Plugin.log.LogWarning($"[PuzzleDoor] '{name}': no door leaf colliders found, so the door isn't soundproof.");
    }

    /// <summary>
    /// Builds a slash-joined name path up to stopAt, excluding stopAt, or up to the root. For
    /// example, BasicDoor under Positioner under TellerWindow gives
    /// TellerWindow/Positioner/BasicDoor.
    /// </summary>
    private static string PathOf(Transform t, Transform? stopAt = null)
    {
        string path = t.name;
        for (Transform? p = t.parent; p != null && p != stopAt; p = p.parent) path = p.name + "/" + path;
        return path;
    }

    private void AssignTickets(bool register)
    {
        int n = 0;
        foreach (PeckSwitch s in switches)
        {
            if (!register) originalTickets.Add(s.ticket);
            if (register) Register(s.Cast<ITicketed>(), originalTickets[n], ticketIds[n]);
            // Only switches get useTicket; the states just take the new ticket and shell
            // reference.
            s.useTicket = true;
            s.ticket = ticketIds[n];
            s.shellReference = new SeaShell.ShellReference(ticketIds[n]);
            n++;
        }
        foreach (TrackedPeckState s in states)
        {
            if (!register) originalTickets.Add(s.ticket);
            if (register) Register(s.Cast<ITicketed>(), originalTickets[n], ticketIds[n]);
            s.ticket = ticketIds[n];
            s.shellReference = new SeaShell.ShellReference(ticketIds[n]);
            n++;
        }
    }

    // Sync messages are routed through the shared TicketOffice, so drop the
    // item's old mapping before registering it under its new id.
    private static void Register(ITicketed item, ushort current, ushort wanted)
    {
        TicketOffice office = TicketOffice.instance;
        if (office == null) return;
        try
        {
            Il2CppSystem.Collections.Generic.Dictionary<ushort, ITicketed> map = office.tickets;
            // The old key is dropped only if it still maps to this same item, so an entry
            // belonging to another object stays in place.
            if (current != wanted && map.ContainsKey(current) && map[current].Pointer == item.Pointer) map.Remove(current);
            map[wanted] = item;
        }
        catch (Exception ex) { Plugin.log.LogWarning($"[PuzzleDoor] id registration failed: {ex.GetType().Name}: {ex.Message}"); }
    }

    private void Start()
    {
        // Registration waits for Start; on a door whose SetupDoor never ran, the lists are empty
        // and nothing is registered.
        AssignTickets(true);
    }

    private void Update()
    {
        if (door == null) return;

        if (mode != PuzzleDoorMode.ControlWithFunctionsOnly)
        {
            bool on = PuzzleSDK.IsOnFor(transform);
            if (!modeApplied || on != lastOn)
            {
                modeApplied = true;
                lastOn = on;
                // Open mode with on true gives open; any other mode gives closed while on and open
                // while off.
                open = (mode == PuzzleDoorMode.OpenWhenPuzzleActive) == on;
            }
        }

        // Apply runs only when the wanted state differs from the last one applied, or on the first
        // pass.
        if (applied && open == appliedOpen) return;

        applied = true;
        appliedOpen = open;
        Apply(open);
    }

    // Called every frame - only call the vanilla methods when the request changes.
    private bool applied, appliedOpen;

    private void Apply(bool wantOpen)
    {
        BepInEx.Logging.ManualLogSource log = Plugin.log;
        // This is the wanted state XOR the inverse flag. For example, wanting open with the flag
        // set gives false, which is the peck state sent on to the door.
        bool open = wantOpen == door!.peckAndDoorStatesAreInverse ? false : true;

        // Host: set the synced state. Without a synced state: move the door locally.
        try
        {
            if (doorState != null)
            {
                // A non-host client with a synced state does nothing here.
                if (PuzzleSDK.IsHost) doorState.SetState(open ? 1 : 0);
            }
            else
            {
                if (open) door.TestPeck1(); else door.TestPeck0();
            }
        }
        catch (Exception ex)
        {
            log.LogWarning($"[PuzzleDoor] '{name}' could not set the door state ({ex.GetType().Name}: {ex.Message}); moving the door directly.");
            // If setting the synced state throws, the door is moved locally instead, and a second
            // failure is only logged.
            try { if (open) door.TestPeck1(); else door.TestPeck0(); }
            catch (Exception ex2) { log.LogWarning($"[PuzzleDoor] '{name}' could not move the door: {ex2.GetType().Name}: {ex2.Message}"); }
        }
    }

    public void Open()
    {
        // This only records the request, and the next Update applies it; outside
        // ControlWithFunctionsOnly, the next change in the puzzle's on state overrides it.
        if (!PuzzleSDK.IsHost) return;
        open = true;
    }

    public void Close()
    {
        if (!PuzzleSDK.IsHost) return;
        open = false;
    }
}

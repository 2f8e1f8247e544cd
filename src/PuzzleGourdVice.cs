namespace BigPuzzleSDK;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Il2CppInterop.Runtime;
using BepInEx.Logging;
using BepInEx.Core.Logging.Interpolation;
using UnityEngine.SceneManagement;
using Mirror;
using LobbyNetworking;
using UnityEngine.EventSystems;

/// <summary>The vanilla gourd vice. Close it and its gourd rises and is handed over.</summary>
public class PuzzleGourdVice : MonoBehaviour
{
    private const string ExactPath = "LandmarksPlayerCountAny/TellerWindow/Positioner/GourdVice";
    private const string CopyName = "VanillaGourdVice";
    private const string VictorySwitchName = "GourdViceVictorySwitch";
    // Where the vanilla vice lives: under the house's TellerWindow. When more than one
    // vice carries the victory switch, the one under this path wins the tie.
    private const string PreferredPath = "TellerWindow";
    // The vanilla level closes this switch into the pinned state when the gourd scores.
    private const string PinnedSwitchName = "GourdViceOnGourdPinned";
    private PeckSwitch victorySwitch, pinnedSwitch;
    /// <summary>Set on the first Update, once the vice has been closed onto its gourd.</summary>
    private bool primed;
    private GameObject realGourd;
    private const string LaunchSwitchName = "GourdViceLaunchSwitch";
    private const float LaunchTimeout = 19f; // a little longer than the vice's 18s move
    private List<GameObject> gourdVisuals = new List<GameObject>();
    private TrackedPeckState launchState;
    private bool launchFiredAtRelease;
    private float releaseTime;
    private bool launched;
    private List<PeckSwitch> switches = new List<PeckSwitch>();
    private List<TrackedPeckState> states = new List<TrackedPeckState>();
    private List<ushort> ticketIds = new List<ushort>();
    // The numbers the copied parts came with, kept by the first AssignTickets pass before it
    // writes theirs over them: the slots that Start moves the parts out of.
    private readonly List<ushort> originalTickets = new List<ushort>();
    private float arrivedAt = -1f;
    private LobbyDoor victoryDoor;
    /// <summary>Whether this vice has been opened this round.</summary>
    private bool released;
    private ulong gourdNetId;
    private SyncedValue syncReleased;
    private bool hostReleased;

    public PuzzleGourdVice(IntPtr ptr) : base(ptr) { }

    /// <summary>Builds the vice copy and moves its gourd here. "index" is this vice's position among the vices this level copies — 0 for the first, 1 for a second.</summary>
    internal void SetupVice(int index)
    {
        var log = Plugin.log;
        var source = Templates.Find(ExactPath);
        if (source == null)
        {
            foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<PeckSwitch>()))
            {
                var ps = o.TryCast<PeckSwitch>();
                if (ps == null || ps.name != VictorySwitchName) continue;
                // This mod's own copies are never a source.
                var target = ps.transform.parent;
                // A parent whose path contains CopyName is one of this mod's copies, so searching
                // would otherwise find its own earlier output.
                if (target == null || PathOf(target).Contains(CopyName)) continue;
                // The first one found is kept unless one under the preferred path turns up.
                if (source == null) source = target.gameObject;
                // A match under PreferredPath ends the search, and it wins even when another vice
                // was found first.
                if (PathOf(target).Contains(PreferredPath)) { source = target.gameObject; break; }
            }
            // The source is passed on even when it is null.
            Templates.FoundBySearch(this, null, ExactPath, source);
        }
        if (source == null)
        {
            log.LogWarning($"[PuzzleGourdVice] No vanilla gourd vice is loaded, so '{name}' has nothing to copy.");
            return;
        }
        // The source's world scale is read before cloning, because the copy's local scale is
        // rebuilt from it below.
        var copyScale = source.transform.lossyScale;
        var copy = Templates.Clone(source, transform);
        copy.name = CopyName;
        copy.transform.localPosition = Vector3.zero;
        copy.transform.localRotation = Quaternion.identity;
        copy.SetActive(true);
        // The copy's scale is divided by this object's world scale so its world size comes
        // out the same as the original's, however deeply the vice is nested in scaled objects.
        var parentScale = transform.lossyScale;
        copy.transform.localScale = new Vector3(
            Mathf.Approximately(parentScale.x, 0f) ? copyScale.x : copyScale.x / parentScale.x,
            Mathf.Approximately(parentScale.y, 0f) ? copyScale.y : copyScale.y / parentScale.y,
            Mathf.Approximately(parentScale.z, 0f) ? copyScale.z : copyScale.z / parentScale.z);

        // Step 1: spot every component the game would react to on the copy, recognised
        // by type name, and every networked object in it.
        var removable = new List<Component>();
        var networkObjects = new List<GameObject>();
        foreach (var t in copy.GetComponentsInChildren(Il2CppType.Of<Transform>(), true))
        {
            foreach (var c in t.gameObject.GetComponents(Il2CppType.Of<Component>()))
            {
                if (c == null) continue;
                string type = c.GetIl2CppType().Name;
                // Components are only collected here, not destroyed. Destroying them before
                // TakeGourd runs would strip parts from the gourd it has to take apart.
                if (Array.IndexOf(RemovedComponents, type) >= 0) removable.Add(c);
                if (type == "NetworkIdentity") networkObjects.Add(c.gameObject);
            }
        }

        // Step 2: the gourd is a networked object. It is taken apart instead of destroyed:
        // the visible piece is recorded and the networked body is set aside.
        foreach (var gourd in networkObjects)
            TakeGourd(gourd, gourd.transform.parent);

        // The vanilla vice held no gourd: give this vice a copy of one that is loaded,
        // placed where this vice holds its gourd.
        if (realGourd == null)
        {
            var holding = copy.GetComponentInChildren(Il2CppType.Of<PropHome>(), true);
            var home = holding != null ? holding.transform : copy.transform;
            // FindAnyGourd skips modded gourds and anything already named PuzzleGourd, so a vice
            // never copies another vice's gourd.
            var anyGourd = FindAnyGourd();
            if (anyGourd == null)
            {
                log.LogWarning($"[PuzzleGourdVice] '{name}': the vanilla vice is empty and no other gourd is loaded to copy, so the vice holds no gourd.");
            }
            else
            {
                var fresh = UnityEngine.Object.Instantiate(anyGourd, home).Cast<GameObject>();
                fresh.transform.localPosition = Vector3.zero;
                fresh.transform.localRotation = Quaternion.identity;
                TakeGourd(fresh, home);
            }
        }

        // Step 3: remove the rest, now that the gourd has been taken apart.
        foreach (var removed in removable)
        {
            UnityEngine.Object.DestroyImmediate(removed);
        }

        FinishSetup(copy, index);
        syncReleased = new SyncedValue(transform, "vice released " + name);
        // Tint and MakeModdedProp run after realGourd has been chosen. The null check below shows
        // realGourd can still be null at this point.
        foreach (var v in gourdVisuals) ModGourd.Tint(v);
        ModGourd.Tint(realGourd);
        ModGourd.MakeModdedProp(realGourd);
        // Registered while it still sits asleep on this vice, so every player's copy
        // reserves the same number for it.
        if (realGourd != null)
        {
            // The number comes from this vice's transform, not from spawn order, so every player
            // works out the same value for the same vice.
            gourdNetId = NetItems.IdFor(transform, "gourd");
            NetItems.Prepare(realGourd, gourdNetId);
        }
    }

    /// <summary>A gourd that is loaded right now, for when the vice has to be given one
    /// rather than copy it. Prefers one that is in no scene (a prefab), falling back to a
    /// scene instance only if that is all there is.</summary>
    internal static GameObject FindAnyGourd()
    {
        GameObject found = null;
        foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<RewardGourd>()))
        {
            var rg = o.TryCast<RewardGourd>();
            if (rg == null) continue;
            var go = rg.gameObject;
            // Gourds under PuzzleLoadHolder, ones named PuzzleGourd and modded ones are this mod's
            // own and are skipped.
            if (Templates.FullPath(go.transform).Contains("PuzzleLoadHolder") || go.name == "PuzzleGourd") continue;
            if (ModGourd.IsModded(go)) continue;
            // A gourd whose scene is not valid belongs to no scene, so it is returned right away.
            // Otherwise the first scene instance is kept as a fallback.
            if (!go.scene.IsValid()) return go;
            if (found == null) found = go;
        }
        return found;
    }

    /// <summary>
    /// Takes a gourd apart instead of destroying it. The visible gourd (its meshes) is
    /// instantiated on the spot so it stays on the vice through the open effect and the
    /// launch; the networked body is set aside, switched off. Only the first one is kept.
    /// </summary>
    private void TakeGourd(GameObject networkObject, Transform home)
    {
        foreach (var renderer in networkObject.GetComponentsInChildren(Il2CppType.Of<MeshRenderer>(), true))
        {
            var source = renderer.transform;
            var visual = UnityEngine.Object.Instantiate(source.gameObject, home).Cast<GameObject>();
            visual.name = "GourdVisual";
            // The world position and rotation are copied from the source mesh, and the scale is
            // rebuilt relative to home as in SetupVice, so the visual stays exactly where the mesh
            // stood.
            visual.transform.position = source.position;
            visual.transform.rotation = source.rotation;
            var s = source.lossyScale;
            var p = home.lossyScale;
            visual.transform.localScale = new Vector3(
                Mathf.Approximately(p.x, 0f) ? s.x : s.x / p.x,
                Mathf.Approximately(p.y, 0f) ? s.y : s.y / p.y,
                Mathf.Approximately(p.z, 0f) ? s.z : s.z / p.z);
            // Nothing on a copy that is only ever shown may block anything.
            foreach (var c in visual.GetComponentsInChildren(Il2CppType.Of<Collider>(), true))
            {
                var col = c != null ? c.TryCast<Collider>() : null;
                if (col != null) col.enabled = false;
            }
            gourdVisuals.Add(visual);
        }
        // The networked gourd is parked asleep, its network identity cleared and its link
        // to the vanilla holding place broken.
        networkObject.SetActive(false);
        ResetIdentity(networkObject);
        DetachFromVanillaHome(networkObject);
        if (realGourd == null)
            realGourd = networkObject;
        else UnityEngine.Object.DestroyImmediate(networkObject);
    }

    /// <summary>Shows the copy, hides this placeholder, finds the copy's switches and gives them their own ticket numbers.</summary>
    private void FinishSetup(GameObject copy, int index)
    {
        var log = Plugin.log;
        foreach (var r in copy.GetComponentsInChildren(Il2CppType.Of<Renderer>(), true))
        {
            var rend = r != null ? r.TryCast<Renderer>() : null;
            if (rend != null) rend.enabled = true;
        }

        var copyRenderer = GetComponent<Renderer>();
        if (copyRenderer != null) copyRenderer.enabled = false;
        var col = GetComponent<Collider>();
        if (col != null) col.enabled = false;

        // Inactive children are included, as for the holding places: the whole puzzle is still
        // inactive while it is built.
        foreach (var c in copy.GetComponentsInChildren(Il2CppType.Of<PeckSwitch>(), true))
{
    var ps = c != null ? c.TryCast<PeckSwitch>() : null;
    if (ps == null) continue;

    // Only switches that already use a ticket are given a new number.
    if (ps.useTicket) switches.Add(ps);

    var state = ps.trackedStateSystem;
    if (ps.name == VictorySwitchName) victorySwitch = ps;
    if (ps.name == PinnedSwitchName) pinnedSwitch = ps;
    if (ps.name == LaunchSwitchName) launchState = state;
}

foreach (var c in copy.GetComponentsInChildren(Il2CppType.Of<TrackedPeckState>(), true))
{
    var state = c != null ? c.TryCast<TrackedPeckState>() : null;
    if (state == null) continue;

    states.Add(state);
}

        var homes = new System.Collections.Generic.List<PropHome>();
        foreach (var c in copy.GetComponentsInChildren(Il2CppType.Of<PropHome>(), true))
{
    var h = c != null ? c.TryCast<PropHome>() : null;
    if (h != null) homes.Add(h);
}   
        // One block of numbers covers the switches first, then the states, then the holding
        // places. The order must match AssignTickets and the index below; for example 3 switches
        // and 2 states give the first holding place index 5. Every player must collect these lists
        // in the same order, or their numbers would not match.
        ticketIds = Tickets.Allocate(switches.Count + states.Count + homes.Count, null);
        // The holding places take the numbers after the switches' and states'.
        int homeIndex = switches.Count + states.Count;
        foreach (var home in homes)
        {
            try
            {
                // Each holding place takes its own number, and any holding place that was pinned
                // is emptied so the copy starts without the vanilla prop.
                var id = ticketIds[homeIndex++];
                home._ticket_k__BackingField = id;
                home.shellReference = new SeaShell.ShellReference(id);
                home.pinnedProp = null;
                ModGourd.MakeModdedHome(home);
            }
            catch (System.Exception hx) { log.LogWarning($"[PuzzleGourdVice]   holder re-id failed: {hx.GetType().Name}: {hx.Message}"); }
        }
        // The numbers are only written here. Filing them in the TicketOffice waits for Start.
        AssignTickets(false);

        if (victorySwitch == null)
        {
            log.LogWarning($"[PuzzleGourdVice] The copy for '{name}' has no '{VictorySwitchName}'.");
        }
        else
        {
            var lobbyDoor = victorySwitch.gameObject.GetComponent(Il2CppType.Of<LobbyDoor>());
            victoryDoor = lobbyDoor != null ? lobbyDoor.TryCast<LobbyDoor>() : null;
        }
    }

    private static string PathOf(Transform t, Transform stopAt = null)
    {
        var path = t.name;
        for (var parent = t.parent; parent != null && parent != stopAt; parent = parent.parent) path = parent.name + "/" + path;
        return path;
    }
    /// <summary>Gives every switch and state on this copy its allocated number, in order, so every player's copies get the same numbers. With "register" set, the numbers are also filed in the TicketOffice.</summary>
    private void AssignTickets(bool register)
    {
        int n = 0;
        foreach (var s in switches)
        {
            // With register set, the switch's entry is moved from its template number to its own
            // number. Register needs the old one to find and drop the entry, so the first pass keeps
            // it before the number itself changes.
            if (!register) originalTickets.Add(s.ticket);
            if (register) Register(s.Cast<LobbyNetworking.ITicketed>(), originalTickets[n], ticketIds[n]);
            // Each copy gets its own number rather than the template's.
            s.useTicket = true;
            s.ticket = ticketIds[n];
            s.shellReference = new SeaShell.ShellReference(ticketIds[n]);
            n++;
        }
        foreach (var s in states)
        {
            if (!register) originalTickets.Add(s.ticket);
            if (register) Register(s.Cast<LobbyNetworking.ITicketed>(), originalTickets[n], ticketIds[n]);
            s.ticket = ticketIds[n];
            s.shellReference = new SeaShell.ShellReference(ticketIds[n]);
            n++;
        }
    }

    /// <summary>
    /// Nothing happens when there is no TicketOffice. A failure is logged and does not abort setup.
    /// </summary>
    private static void Register(ITicketed item, ushort current, ushort wanted)
    {
        var office = TicketOffice.instance;
        if (office == null) return;
        try
        {
            var tickets = office.tickets;
            // The old entry is dropped only when it still points at this same item, so an entry
            // now owned by something else under that number is left alone.
            if (current != wanted && tickets.ContainsKey(current) && tickets[current].Pointer == item.Pointer)
                tickets.Remove(current);
            tickets[wanted] = item;
        }
        catch (Exception e) { Plugin.log.LogWarning($"[PuzzleGourdVice] id registration failed: {e.GetType().Name}: {e.Message}"); }
    }

    private void Start()
    {
        startedAt = Time.time;
        all.Add(this);
        AssignTickets(true);
        if (syncReleased != null)
        {
            // A value that arrives early in the round means this player joined late, so
            // the vice opens without its animation.
            syncReleased.onChanged = v => { if (Time.time - startedAt < JoinWindow) instantOpen = true; if (v == 1) hostReleased = true; else if (v == 2) hostRestoredEmpty = true; };
            syncReleased.Register();
        }
        // On a joiner the parked gourd is unparented from the vice right away, and its world scale
        // is put back as its local scale now that it has no parent.
        if (!NetworkServer.active && realGourd != null)
        {
            // A joiner's parked gourd is taken off the vice, keeping its own scale.
            var s = realGourd.transform.lossyScale;
            realGourd.transform.SetParent(null, true);
            realGourd.transform.localScale = s;
            realGourd.name = "PuzzleGourd";
        }
    }

    /// <summary>
    /// Order matters in this method: the door is restored first, then releases are applied, then
    /// the launch is checked, and the one-time close runs last.
    /// </summary>
    private void Update()
    {
        // Re-send the gourd for a while after it is spawned.
        if (followUntil > 0f && realGourd != null && Time.time >= nextFollow)
        {
            NetItems.ResendNow(realGourd);
            nextFollow = Time.time + FollowInterval;
            // The last re-send falls after followUntil, and clearing it stops the loop. With 6s
            // and 0.1s that comes to about 60 re-sends.
            if (Time.time > followUntil) followUntil = 0f;
        }
        // On a joiner the woken gourd is held still for a few seconds, then let go.
        if (!NetworkServer.active && realGourd != null && realGourd.activeSelf)
        {
            var body = realGourd.GetComponent<Rigidbody>();
            // arrivedAt stays set after the first time through, so the gourd is frozen at most
            // once. frozenHere makes sure only a body this code made kinematic is let go after 7
            // seconds.
            if (arrivedAt < 0f)
            {
                arrivedAt = Time.time;
                if (body != null && !body.isKinematic)
                {
                    body.isKinematic = true;
                    frozenHere = true;
                }
            }
            else if (frozenHere && Time.time - arrivedAt > 7f)
            {
                if (body != null) body.isKinematic = false;
                frozenHere = false;
            }
        }
        if (restoreAt > 0f && Time.time >= restoreAt) RestoreDoor();
        // primed must be set first: a release that arrives before the vice has been closed waits
        // for a later frame.
        if (hostReleased && !released && primed) Release();
        if (hostRestoredEmpty && !restoredEmpty && primed)
        {
            restoredEmpty = true;
            HideDisplayGourd();
            launched = true;
            if (!released) Release();
        }
        // On a joiner the host's spawn wakes the gourd: the shown copy steps aside.
        if (!NetworkServer.active && !launched && realGourd != null && realGourd.activeSelf)
        {
            launched = true;
            ModGourd.Tint(realGourd);
            ModGourd.MakeModdedProp(realGourd);
            foreach (var v in gourdVisuals) if (v != null) v.SetActive(false);
        }
        if (released && !launched)
        {
            bool opened = false;
            // The launch switch fires once when the vice finishes opening. launchFiredAtRelease
            // records whether it had already fired before this release, so an earlier firing is
            // not taken for this opening.
            try { opened = launchState != null && launchState._firedOnce && !launchFiredAtRelease; } catch (Exception) { }
            // If the launch switch never fires, the gourd still launches after LaunchTimeout,
            // which is one second past the vice's 18s move.
            if (opened || Time.time - releaseTime > LaunchTimeout)
            {
                launched = true;
                Launch(opened ? "the vice finished opening" : "timed out waiting for the vice");
            }
        }
        // Everything below runs once, on the first Update. The close waits until then rather than
        // running in Start.
        if (primed) return;
        primed = true;
        // The host pushes 2 so that players who join later also restore this vice open and empty.
        if (restoredEmpty)
        {
            SetVictoryState();
            if (syncReleased != null) syncReleased.Push(2);
        }
        else
        {
            if (pinnedSwitch == null) return;
            try
            {
                var state = pinnedSwitch.trackedStateSystem;
                if (state == null) return;
                // The host sets the state directly. A client only applies it locally through a
                // peck without sending it, as the false argument suggests.
                if (NetworkServer.active)
                {
                    state.SetState(pinnedSwitch.specificState);
                }
                else
                {
                    var ctx = new PeckContext { state = pinnedSwitch.specificState };
                    state.DoPeck(ctx, false);
                }
            }
            catch (Exception e) { Plugin.log.LogWarning($"[PuzzleGourdVice] '{name}' could not close the vice: {e.GetType().Name}: {e.Message}"); }
        }
    }

    private void OnDestroy()
    {
        all.Remove(this);
        // The gourd may sit outside this vice's hierarchy, so it is destroyed here along with the
        // vice.
        if (realGourd != null) UnityEngine.Object.Destroy(realGourd);
    }

    private float startedAt;
    private bool hostRestoredEmpty;
    /// <summary>This client joined after the host's release: this vice opens with no animation instead of the usual 18s one.</summary>
    private bool instantOpen;
    /// <summary>When the door's speed and sounds are put back after the quick open, and what they were.</summary>
    private float restoreAt;
    private float rSpeed;
    private AudioAsset r1, r2, r3, r4, r5, r6;
    private PeckEffectAudio rPa;

    private const float FollowSeconds = 6f;   // how long the gourd is re-sent for after it spawns
    private const float FollowInterval = 0.1f; // the gap between re-sends
    private float followUntil;
    private float nextFollow;
    private bool frozenHere;                   // this machine made the joiner's gourd kinematic
    /// <summary>For this long after the round starts, a host value means this player joined late.</summary>
    private const float JoinWindow = 45f;
    private bool restoredEmpty;



    /// <summary>
    /// Opens the vanilla vice at once: the door is sped up and its sounds muted for
    /// the move, and put back a moment later.
    /// </summary>
    private void OpenInstantly()
    {
        // The old values are held in locals and copied to fields only when every change went
        // through. If reading the door failed partway, RestoreDoor is never scheduled.
        float rSpeed = 1f;
        AudioAsset r1 = null,
            r2 = null,
            r3 = null,
            r4 = null,
            r5 = null,
            r6 = null;
        PeckEffectAudio rPa = null;
        bool rDone = false;
        if (victoryDoor != null)
        {
            try
            {
                rSpeed = victoryDoor.animationSpeed;
                r1 = victoryDoor.openSound;
                r2 = victoryDoor.closeSound;
                r3 = victoryDoor.openEndSound;
                r4 = victoryDoor.closeEndSound;
                r5 = victoryDoor.openLoopSound;
                r6 = victoryDoor.closeLoopSound;
                rPa = victoryDoor.peckAudio;
                // A very high speed makes the door finish its move almost at once, and with the
                // sounds cleared the jump is silent. Everything is put back 1.5s later.
                victoryDoor.animationSpeed = 1000f;
                victoryDoor.openSound = null;
                victoryDoor.closeSound = null;
                victoryDoor.openEndSound = null;
                victoryDoor.closeEndSound = null;
                victoryDoor.openLoopSound = null;
                victoryDoor.closeLoopSound = null;
                victoryDoor.peckAudio = null;
                rDone = true;
            }
            catch (Exception) { }
        }
        try
        {
            var state = victorySwitch.trackedStateSystem;
            if (state != null)
            {
                var ctx = new PeckContext
                {
                    state = victorySwitch.stateMode == PeckSwitch.StateMode.SpecificState ? victorySwitch.specificState : 1,
                };
                state.DoPeck(ctx, false);
            }
        }
        catch (Exception e)
        {
            Plugin.log.LogWarning($"[PuzzleGourdVice] '{name}' could not open instantly: {e.GetType().Name}: {e.Message.Split('\n')[0]}");
        }
        if (rDone)
        {
            restoreAt = Time.time + 1.5f;
            this.rSpeed = rSpeed;
            this.r1 = r1;
            this.r2 = r2;
            this.r3 = r3;
            this.r4 = r4;
            this.r5 = r5;
            this.r6 = r6;
            this.rPa = rPa;
        }
    }

    private void RestoreDoor()
    {
        restoreAt = 0f;
        if (victoryDoor == null) return;
        try
        {
            victoryDoor.animationSpeed = rSpeed;
            victoryDoor.openSound = r1;
            victoryDoor.closeSound = r2;
            victoryDoor.openEndSound = r3;
            victoryDoor.closeEndSound = r4;
            victoryDoor.openLoopSound = r5;
            victoryDoor.closeLoopSound = r6;
            victoryDoor.peckAudio = rPa;
        }
        catch (Exception) { }
    }

    /// <summary>The level was won: open this vice the vanilla way (its own sound, its own 18s move) and tell the other players.</summary>
    internal void Release()
    {
        // Release runs at most once. The victory switch is required before anything is marked, so
        // a vice without one stays unreleased.
        if (released) return;
        if (victorySwitch == null) { Plugin.log.LogWarning($"[PuzzleGourdVice] '{name}' cannot release: no victory switch"); return; }
        released = true;
        releaseTime = Time.time;
        // The push happens on every player, not only the host.
        if (syncReleased != null) syncReleased.Push(1);
        try { launchFiredAtRelease = launchState != null && launchState._firedOnce; } catch (Exception) { }
        // A client opens only locally: instantly if it joined late, otherwise by peck. It falls
        // back to moving the door only when there is no state, and it never falls through to the
        // host's path below.
        if (!NetworkServer.active)
    {
        if (instantOpen)
        {
            // A late joiner skips the launch because the host already spawned the gourd. It hides
            // the shown copy and opens the vice with no animation.
            launched = true;
            HideDisplayGourd();
            OpenInstantly();
            return;
        }
        try
        {
            var state = victorySwitch.trackedStateSystem;
            if (state != null)
            {
                int target = victorySwitch.stateMode == PeckSwitch.StateMode.SpecificState ? victorySwitch.specificState : 1;
                var ctx = new PeckContext { state = target };
                state.DoPeck(ctx, false);
                return;
            }
        }
        catch (Exception e) { Plugin.log.LogWarning($"[PuzzleGourdVice] '{name}' could not open locally: {e.GetType().Name}: {e.Message.Split('\n')[0]}"); }
        if (victoryDoor != null)
        {
            try { victoryDoor.TestPeck1(); return; }
            catch (Exception e) { Plugin.log.LogWarning($"[PuzzleGourdVice] '{name}' could not move the vice locally: {e.GetType().Name}: {e.Message}"); }
        }
    }
    // The host sets the victory state; without one, the vice is moved directly.
    try
    {
        var state = victorySwitch.trackedStateSystem;
        if (state != null)
        {
            int target = victorySwitch.stateMode == PeckSwitch.StateMode.SpecificState
                ? victorySwitch.specificState : 1;
            state.SetState(target);
            return;
        }
        else Plugin.log.LogWarning($"[PuzzleGourdVice] '{name}': the victory switch has no state attached; moving the vice directly.");
    }
    catch (Exception e) { Plugin.log.LogWarning($"[PuzzleGourdVice] '{name}' could not set the victory state ({e.GetType().Name}: {e.Message}); moving the vice directly."); }
    try
    {
        if (victoryDoor != null) victoryDoor.TestPeck1();
    }
    catch (Exception e) { Plugin.log.LogWarning($"[PuzzleGourdVice] '{name}' could not move the vice: {e.GetType().Name}: {e.Message}"); }
}

    /// <summary>Hides the shown copies and wakes the real gourd where the last of them stood.</summary>
    private void Launch(string why)
    {
        // The spawn spot is that of the last non-null visual. With no visuals, the gourd falls
        // back to this vice's own transform.
        var position = transform.position;
        var rotation = transform.rotation;
        foreach (var visual in gourdVisuals)
        {
            if (visual == null) continue;
            position = visual.transform.position;
            rotation = visual.transform.rotation;
            visual.SetActive(false);
        }
        SpawnRealGourd(position, rotation);
    }

    /// <summary>
    /// Breaks the link between the networked gourd and its vanilla holding place.
    /// </summary>
    internal static void DetachFromVanillaHome(GameObject go)
    {
        var log = Plugin.log;
        try
        {
            var prop = go.GetComponent<Prop>();
            if (prop == null) { log.LogWarning("[PuzzleGourdVice]   the gourd has no Prop component"); return; }
            prop.startHome = null;
            prop.originalParent = null;
            prop.propHomeShellReference = new SeaShell.ShellReference(0);
            prop.canSaveHomeWithGuid = false;
            // The home reference and the save GUID are both cleared so the gourd is no longer tied
            // to the vanilla holding place.
            prop.savablePropGuid = "";
        }
        catch (Exception e) { log.LogWarning($"[PuzzleGourdVice]   could not detach the gourd from its home: {e.GetType().Name}: {e.Message}"); }
    }

    /// <summary>
    /// Unpins the gourd and sets it loose so it can fall and be picked up.
    /// </summary>
    internal static void FreeGourd(GameObject go)
    {
        var log = Plugin.log;
        var prop = go.GetComponent<Prop>();
        if (prop == null) return;
        // A failure to unpin is ignored so that SetLoose is still tried.
        try { prop.ServerSetUnpinned(); } catch (Exception) { }
        try { prop.SetLoose(); }
        catch (Exception e) { log.LogWarning($"[PuzzleGourdVice]   SetLoose failed: {e.GetType().Name}: {e.Message}"); }
    }

    internal static void ResetIdentity(GameObject go)
    {
        var ni = go.GetComponent<NetworkIdentity>();
        if (ni == null) return;
        // Clearing hasSpawned, sceneId and netId lets the parked object be spawned as new, rather
        // than looking like the vanilla scene object it was copied from.
        SetMember(ni, "hasSpawned", false);
        SetMember(ni, "sceneId", 0UL);
        SetMember(ni, "netId", 0u);
    }

    /// <summary>
    /// Each member is tried first as a writable property, then as a field. A failure is logged and
    /// never thrown.
    /// </summary>
    private static void SetMember(NetworkIdentity target, string member, object value)
    {
        try
        {
            var prop = target.GetType().GetProperty(member,
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (prop != null && prop.CanWrite) { prop.SetValue(target, value); return; }
            var field = target.GetType().GetField(member,
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (field != null) { field.SetValue(target, value); return; }
            Plugin.log.LogWarning($"[PuzzleGourdVice] NetworkIdentity has no settable '{member}'");
        }
        catch (Exception e)
        {
            var inner = e.InnerException ?? e;
            Plugin.log.LogWarning($"[PuzzleGourdVice] could not set '{member}': {inner.GetType().Name}: {inner.Message}");
        }
    }

    /// <summary>
    /// Wakes the parked gourd at the given spot. On a client it is only prepared and shown;
    /// the host spawns it on the network, frees it and, when launching, gives it a push up.
    /// </summary>
    private bool SpawnRealGourd(Vector3 position, Quaternion rotation, bool launch = true)
    {
        var log = Plugin.log;
        try
        {
            if (realGourd == null) { log.LogWarning($"[PuzzleGourdVice] '{name}': no gourd copy was kept"); return false; }
            var go = realGourd;
            // Already woken on a client: nothing to do.
            if (!NetworkServer.active && go.activeSelf) return false;
            var scale = go.transform.lossyScale;
            go.transform.SetParent(null, true);
            go.transform.position = position;
            go.transform.rotation = rotation;
            // Unparenting with worldPositionStays keeps the world scale, and writing it back as
            // the local scale holds it steady once there is no parent.
            go.transform.localScale = scale;
            go.name = "PuzzleGourd";
            ResetIdentity(go);
            // It is prepared again under the same gourdNetId after ResetIdentity, so it matches
            // the number reserved during setup.
            NetItems.Prepare(go, gourdNetId);
            // The copy must be shown explicitly.
            foreach (var r in go.GetComponentsInChildren(Il2CppType.Of<Renderer>(), true))
            {
                var rend = r != null ? r.TryCast<Renderer>() : null;
                if (rend != null) rend.enabled = true;
            }
            // Only the host spawns the gourd on the network.
            if (!NetworkServer.active) return false;
            if (!NetItems.Spawn(go)) return false;
            ModGourd.Tint(go);
            ModGourd.MakeModdedProp(go);
            // Re-sent for a while after the spawn, so late updates do not leave it out of place.
            followUntil = Time.time + FollowSeconds;
            nextFollow = Time.time + FollowInterval;
            DetachFromVanillaHome(go);
            FreeGourd(go);
            // The position and rotation are set again after the spawn and FreeGourd, since these
            // steps may move the gourd.
            go.transform.position = position;
            go.transform.rotation = rotation;
            var body = go.GetComponent<Rigidbody>();
            if (body != null && launch)
            {
                // The push is a velocity change of 3 units per second upward, whatever the gourd's
                // mass.
                body.AddForce(Vector3.up * 3f, ForceMode.VelocityChange);
            }
            return true;
        }
        catch (Exception e)
        {
            var inner = e.InnerException ?? e;
            log.LogWarning($"[PuzzleGourdVice] '{name}' could not wake the real gourd: {inner.GetType().Name}: {inner.Message}");
            return false;
        }
    }

    /// <summary>
    /// The gourd this vice holds.
    /// </summary>
    internal GameObject Gourd { get => realGourd; }

    /// <summary>This vice's gourd has already been put on its way.</summary>
    internal bool HasLaunched { get => launched; }

    /// <summary>Starts this vice open and empty: it stays where it is and does nothing.</summary>
    internal void StartEmpty() { restoredEmpty = true; released = true; launched = true; HideDisplayGourd(); }

    /// <summary>Hides the shown copies of the gourd.</summary>
    private void HideDisplayGourd()
    {
        foreach (var v in gourdVisuals) if (v != null) v.SetActive(false);
    }

    /// <summary>Sets the victory switch's state, opening the vice, without a move of its own.</summary>
    private void SetVictoryState()
    {
        if (victorySwitch == null) return;
        try
        {
            var state = victorySwitch.trackedStateSystem;
            int wanted = victorySwitch.stateMode == PeckSwitch.StateMode.SpecificState ? victorySwitch.specificState : 1;
            if (state != null) state.SetState(wanted);
        }
        catch (Exception e) { Plugin.log.LogWarning($"[PuzzleGourdVice] '{name}' could not open the restored vice: {e.GetType().Name}: {e.Message}"); }
    }

    /// <summary>On the host, wakes the parked gourd at the given spot without a push.</summary>
    internal bool PlaceGourdAt(Vector3 position)
    {
        if (!NetworkServer.active || realGourd == null || realGourd.activeSelf) return false;
        launched = true;
        // launched is set before spawning so that Update's timeout path cannot launch this gourd a
        // second time.
        return SpawnRealGourd(position, Quaternion.identity, false);
    }

    /// <summary>On the host, wakes the parked gourd in the plinth's holding place and pins it there.</summary>
    internal bool PlaceGourdIn(PuzzleGourdPlinth plinth)
    {
        var home = plinth != null ? plinth.Home : null;
        if (home == null || !NetworkServer.active || realGourd == null || realGourd.activeSelf) return false;
        launched = true;
        if (!SpawnRealGourd(home.transform.position, home.transform.rotation, false)) return false;
        // Re-sending stops at once because the gourd is pinned in place below. MarkFilled comes
        // before the pin.
        followUntil = 0f;
        try
        {
            var gourd = realGourd.GetComponent<Prop>();
            plinth.MarkFilled();
            gourd.ServerSetPinned(home);
            return true;
        }
        catch (Exception e) { Plugin.log.LogWarning($"[PuzzleGourdVice] '{name}' could not put its gourd in '{plinth.name}': {e.GetType().Name}: {e.Message}"); return false; }
    }

    /// <summary>
    /// The type names of components removed from the copy. Whatever a level does not
    /// carry is simply absent.
    /// </summary>
    private static readonly string[] RemovedComponents = GameRefs.GourdVice.RemovedComponents;

    private static bool HasComponentNamed(GameObject go, string typeName)
    {
        foreach (var o in go.GetComponents(Il2CppType.Of<Component>()))
            if (o != null && o.GetIl2CppType().Name == typeName) return true;
        return false;
    }

    internal static readonly List<PuzzleGourdVice> all = new List<PuzzleGourdVice>();
}

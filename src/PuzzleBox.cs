namespace BigPuzzleSDK;

public partial class PuzzleBox(System.IntPtr ptr) : MonoBehaviour(ptr)
{
    // The vanilla box template this copies, and where it is expected to be found.
    private const string ExactPath = "LandmarksPlayerCountAny/CoordinatesHolding/PositionerStart/GourdBox/OpenableBox";
    private const string CopyName = "VanillaBox";
    private const string TemplateName = "OpenableBox";
    private const string PreferredPath = "GourdBox";

    // Children switched off on the copy.
    private static readonly string[] DisabledChildren = GameRefs.Box.DisabledChildren;

    // the PuzzleBox instances in the scene
    internal static readonly System.Collections.Generic.List<PuzzleBox> all = new();
    private bool open;                 // intended state: open or closed
    private LobbyDoor door;
    private TrackedPeckState lidState; // the lid's tracked state, if it has one
    private bool applied;
    private bool appliedOpen;
    private PuzzleButton heldBy;
    private float startedAt;   // when this box started
    private bool warnedHold;   // the HoldToOpen misuse warning was already given

    private Transform gourdHome;     // the vanilla home's slot transform
    private GameObject realGourd;    // the gourd this box owns
    private ulong gourdNetId;        // net id the gourd is spawned under
    private bool holdsGourd;         // this box owns a gourd
    private bool gourdTaken;         // it has left the box
    private bool gourdPlaced;        // it is live in the world

    // The switches and tracked states on this box's copy, each given its own ticket.
    private readonly System.Collections.Generic.List<PeckSwitch> switches = new();
    private readonly System.Collections.Generic.List<TrackedPeckState> states = new();

    // Ticket ids allocated for this box's switches and states, in that order.
    private System.Collections.Generic.List<ushort> ticketIds = new();
    // The numbers the copied parts came with, kept by the first AssignTickets pass before it
    // writes theirs over them: the slots that Start moves the parts out of.
    private readonly System.Collections.Generic.List<ushort> originalTickets = new();

    /// <summary>True while this box's lid is held open.</summary>
    public bool IsOpen => open;

    internal void SetupBox(int index)
    {
        var log = Plugin.log;

        GameObject template = Templates.Find(ExactPath);
        if (template == null)
        {
            foreach (Object found in Resources.FindObjectsOfTypeAll(Il2CppType.Of<LobbyDoor>()))
            {
                LobbyDoor d = found.TryCast<LobbyDoor>();
                if (d == null) continue;
                Transform root = d.transform.parent;
                if (root == null || root.name != TemplateName) continue;
                // Take the first OpenableBox found as a fallback, but let a later one whose path
                // contains GourdBox replace it and end the search.
                template ??= root.gameObject;                          // keep a lesser match if the preferred one never exists
                if (PathOf(root).Contains(PreferredPath)) { template = root.gameObject; break; }
            }
            Templates.FoundBySearch(this, null, ExactPath, template);
        }

        if (template == null)
        {
            log.LogWarning($"[PuzzleBox] No vanilla '{TemplateName}' is loaded, so '{name}' has nothing to copy.");
            return;
        }

        Vector3 templateScale = template.transform.lossyScale;

        GameObject copy = Templates.Clone(template, transform);
        copy.name = CopyName;
        copy.transform.localPosition = Vector3.zero;
        copy.transform.localRotation = Quaternion.identity;
        copy.SetActive(true);

        // Keep the template's world scale by dividing out the placeholder's own.
        Vector3 placeScale = transform.lossyScale;
        // Divide the template's world scale by the placeholder's world scale on each axis, so a
        // template at 1 under a placeholder scaled 2 gets local 0.5 and stays at world 1. An axis
        // near zero keeps the template value rather than dividing by zero.
        copy.transform.localScale = new Vector3(
            Mathf.Approximately(placeScale.x, 0f) ? templateScale.x : templateScale.x / placeScale.x,
            Mathf.Approximately(placeScale.y, 0f) ? templateScale.y : templateScale.y / placeScale.y,
            Mathf.Approximately(placeScale.z, 0f) ? templateScale.z : templateScale.z / placeScale.z);

        // The vanilla home this box's gourd belongs in, if the template has one.
        gourdHome = FindDeep(copy.transform, "BoxGourdHome");

        foreach (string child in DisabledChildren)
        {
            Transform found = FindDeep(copy.transform, child);
            if (found == null)
            {
                // A child the template lacks is skipped without a warning.
                continue; 
            }
            found.gameObject.SetActive(false);
        }

        // Make sure every renderer on the copy is switched on.
        foreach (Component c in copy.GetComponentsInChildren(Il2CppType.Of<Renderer>(), true))
        {
            Renderer rend = c != null ? c.TryCast<Renderer>() : null;
            if (rend != null) rend.enabled = true;
        }

        // Hide the placeholder's own mesh and collider so only the copy is seen and touched.
        Renderer placeRenderer = GetComponent<Renderer>();
        if (placeRenderer != null) placeRenderer.enabled = false;

        // Hide the placeholder itself: the copy takes its place.
        Collider placeCollider = GetComponent<Collider>();
        if (placeCollider != null) placeCollider.enabled = false;

        Component lobbyDoorComponent = copy.GetComponentInChildren(Il2CppType.Of<LobbyDoor>(), true);
        door = lobbyDoorComponent != null ? lobbyDoorComponent.TryCast<LobbyDoor>() : null;
        if (door == null)
        {
            log.LogWarning($"[PuzzleBox] The copy for '{name}' has no LobbyDoor.");
            return;
        }

        Component trackedPeckStateComponent = door.gameObject.GetComponent(Il2CppType.Of<TrackedPeckState>());
        lidState = trackedPeckStateComponent != null ? trackedPeckStateComponent.TryCast<TrackedPeckState>() : null;

        // Every switch on the copy, not just the first; inactive ones too, as the whole puzzle is
        // still inactive while it is built.
        foreach (Component sc in copy.GetComponentsInChildren(Il2CppType.Of<PeckSwitch>(), true))
        {
            PeckSwitch switchRef = sc != null ? sc.TryCast<PeckSwitch>() : null;
            if (switchRef != null) switches.Add(switchRef);
        }

        // Every tracked state on the copy.
        foreach (Component sc in copy.GetComponentsInChildren(Il2CppType.Of<TrackedPeckState>(), true))
        {
            TrackedPeckState stateRef = sc != null ? sc.TryCast<TrackedPeckState>() : null;
            if (stateRef != null) states.Add(stateRef);
        }

        // An id for every object this box registers.
        ticketIds = Tickets.Allocate(switches.Count + states.Count);
        // Only stamp the ids here; they go into the TicketOffice table in Start, once the box is
        // live.
        AssignTickets(register: false);

        SetupGourd();
    }

    /// <summary>
    /// The box's half of the gourd logic, as the vice keeps its own: a gourd the copied box carries is
    /// taken out and parked asleep in the box, its network identity and vanilla home cleared, under a
    /// number worked out from this box's transform, so every player reserves the same one. PlaceInBox
    /// wakes it.
    /// </summary>
    private void SetupGourd()
    {
        Component found = transform.Find(CopyName)?.GetComponentInChildren(Il2CppType.Of<RewardGourd>(), true);
        if (found == null) return;
        realGourd = found.gameObject;
        realGourd.SetActive(false);
        realGourd.transform.SetParent(gourdHome != null ? gourdHome : transform, true);
        realGourd.name = "PuzzleGourd";
        PuzzleGourdVice.ResetIdentity(realGourd);
        PuzzleGourdVice.DetachFromVanillaHome(realGourd);
        gourdNetId = NetItems.IdFor(transform, "gourd");
        NetItems.Prepare(realGourd, gourdNetId);
        holdsGourd = true;
    }

    private static Transform FindDeep(Transform parent, string childName)
    {
        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);
            if (child.name == childName) return child;
            Transform found = FindDeep(child, childName);
            if (found != null) return found;
        }
        return null;
    }

    private static string PathOf(Transform t)
    {
        string p = t.name;
        for (Transform up = t.parent; up != null; up = up.parent) p = up.name + "/" + p;
        return p;
    }

    /// <summary>
    /// Gives every object this box registers its own ticket id and, when
    /// <paramref name="register"/> is set, puts it in the TicketOffice's table.
    /// </summary>
    private void AssignTickets(bool register)
    {
        int i = 0;
        foreach (PeckSwitch sw in switches)
        {
            // Register needs the old ticket to find and remove the stale entry: the first pass
            // keeps it before overwriting sw.ticket.
            if (!register) originalTickets.Add(sw.ticket);
            if (register) Register(sw.Cast<LobbyNetworking.ITicketed>(), originalTickets[i], ticketIds[i]);
            sw.useTicket = true;
            sw.ticket = ticketIds[i];
            // Keep the object's shell reference in step with its ticket.
            sw.shellReference = new(ticketIds[i]);
            i++;
        }
        foreach (TrackedPeckState st in states)
        {
            if (!register) originalTickets.Add(st.ticket);
            if (register) Register(st.Cast<LobbyNetworking.ITicketed>(), originalTickets[i], ticketIds[i]);
            st.ticket = ticketIds[i];
            st.shellReference = new(ticketIds[i]);
            i++;
        }
    }

    private static void Register(LobbyNetworking.ITicketed item, ushort current, ushort wanted)
    {
        LobbyNetworking.TicketOffice o = LobbyNetworking.TicketOffice.instance;
        // With no TicketOffice yet, nothing is registered, but the ids are still stamped on the
        // objects below.
        if (o is null) return;
        try
        {
            var dict = o.tickets;
            // Only delete our old entry: if something else now holds the old slot,
            // leave it alone.
            if (current != wanted && dict.ContainsKey(current) && dict[current].Pointer == item.Pointer)
                dict.Remove(current);
            dict[wanted] = item;
        }
        catch (System.Exception ex)
        {
            Plugin.log.LogWarning($"[PuzzleBox] id registration failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private void Start()
    {
        startedAt = Time.time;
        all.Add(this);
        // Registration happens once per box, and only after SetupBox has filled the lists and
        // ticket ids.
        AssignTickets(register: true);

        // Off the server, release the gourd from the box, keeping its world scale.
        if (!Mirror.NetworkServer.active && realGourd != null)
        {
            Vector3 worldScale = realGourd.transform.lossyScale;
            // Reparenting with worldPositionStays keeps position and rotation, and the saved
            // lossyScale becomes the local scale now that there is no parent.
            realGourd.transform.SetParent(null, true);
            realGourd.transform.localScale = worldScale;
            realGourd.name = "PuzzleGourd";
        }
    }

    private void Update()
    {
        UpdateGourd();

        if (door == null) return;

        // HoldToOpen only knows it was pressed. Close as soon as the player lets go.
        if (heldBy != null && (!open || !heldBy.IsHeld))
        {
            open = false;
            heldBy = null;
        }

        // Apply runs only when the wanted state changes, not every frame.
        if (applied && open == appliedOpen) return;

        // First application: skip it entirely if we're meant to start closed, so a
        // box that never opens is left exactly as the template has it.
        bool first = !applied;
        applied = true;
        appliedOpen = open;

        // The first pass still records applied, so a later open counts as a change.
        if (first && !open) return;

        Apply(open);
    }

    private void Apply(bool wantOpen)
    {
        var log = Plugin.log;

        // The peck state that puts the lid where we want it, whichever way round the
        // prefab was authored.
        int targetState = wantOpen == door.peckAndDoorStatesAreInverse ? 0 : 1;

        // Preferred: move the lid through the object's own state.
        try
        {
            if (lidState != null)
            {
                // Only the host changes the tracked state, and clients get the lid through it. If
                // lidState exists, a client returns without falling back to pecking.
                if (PuzzleSDK.IsHost) lidState.SetState(targetState);
                return;
            }
        }
        catch (System.Exception ex)
        {
            log.LogWarning($"[PuzzleBox] '{name}' could not set the lid state ({ex.GetType().Name}: {ex.Message}); moving the lid directly.");
        }

        try
        {
            // Otherwise peck the door toward the wanted end.
            if (targetState == 1) door.TestPeck1(); else door.TestPeck0();
        }
        catch (System.Exception ex)
        {
            log.LogWarning($"[PuzzleBox] '{name}' could not move the lid: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary> Opens the box and leaves it open. </summary>
    public void Open()
    {
        if (!PuzzleSDK.IsHost) return;
        open = true;
        heldBy = null;
    }

    /// <summary>
    /// Opens the box for as long as the button being pressed is held.
    /// Call this from a hold button's onPressed: the button is read off
    /// <see cref="PuzzleButton.pressing"/>, and the box closes itself as soon as
    /// that button is let go. Called while no button is pressing, it warns once
    /// and the box stays open until <see cref="Close"/>.
    /// </summary>
    public void HoldToOpen()
    {
        if (!PuzzleSDK.IsHost) return;
        open = true;
        // This is null unless the call comes from inside a button's press handling.
        heldBy = PuzzleButton.pressing;
        if (heldBy == null && !warnedHold)
        {
            warnedHold = true;
            Plugin.log.LogWarning($"[PuzzleBox] '{name}': HoldToOpen() was not called from a hold button's onPressed, so it stays open until Close().");
        }
    }

    /// <summary> Shuts the box again. </summary>
    public void Close()
    {
        if (!PuzzleSDK.IsHost) return;
        open = false;
        heldBy = null;
    }

    private void OnDestroy()
    {
        all.Remove(this);
        // The gourd may no longer be parented to us, so destroy it with the box.
        if (realGourd != null) Object.Destroy(realGourd);
    }

    internal bool HoldsGourd => holdsGourd;
    internal GameObject Gourd => realGourd;
    internal bool GourdTaken => gourdTaken;

    /// <summary>The live box holding a gourd that sits under this root, if any.</summary>
    internal static PuzzleBox HolderOf(Transform root)
    {
        int id = root.GetInstanceID();
        // Boxes are matched by their root transform's instance id, and a destroyed box still in
        // the list is skipped by the null check.
        foreach (var b in all) if (b != null && b.holdsGourd && b.transform.root.GetInstanceID() == id) return b;
        return null;
    }

    private void UpdateGourd()
    {
        // All gourd placement and tracking happens on the server only.
        if (!holdsGourd || realGourd == null || !Mirror.NetworkServer.active) return;

        if (!gourdPlaced)
        {
            // Give the level and the save time to settle before the gourd goes in.
            if (Time.time - startedAt > 12f && !PuzzleSave.GourdsPending) PlaceInBox();
        }
        else if (!gourdTaken && realGourd.activeSelf && PuzzleSave.WhereIs(realGourd) != "lost")
        {
            gourdTaken = true;
        }
    }

    internal bool PlaceInBox()
    {
        Transform home = gourdHome != null ? gourdHome : transform;
        // Lift it 0.02 units so the gourd does not start inside the home's surface.
        return Spawn(home.position + Vector3.up * 0.02f, home.rotation, free: false);
    }

    internal bool PlaceGourdAt(Vector3 position)
    {
        // Set before spawning, so a failed spawn still counts the gourd as taken.
        gourdTaken = true;
        return Spawn(position, Quaternion.identity, free: true);
    }

    internal bool PlaceGourdIn(PuzzleGourdPlinth plinth)
    {
        PropHome home = plinth != null ? plinth.Home : null;
        if (home == null) return false;

        gourdTaken = true;
        if (!Spawn(home.transform.position, home.transform.rotation, free: true)) return false;

        try
        {
            Prop prop = realGourd.GetComponent<Prop>();
            plinth.MarkFilled();
            // If the gourd has no Prop, this throws and is logged, though the plinth has already
            // been marked filled.
            prop.ServerSetPinned(home);
            return true;
        }
        catch (System.Exception ex)
        {
            Plugin.log.LogWarning($"[PuzzleBox] '{name}' could not put its gourd in '{plinth.name}': {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    private bool Spawn(Vector3 position, Quaternion rotation, bool free)
    {
        // An active gourd is treated as already spawned, so each gourd spawns at most once.
        if (!Mirror.NetworkServer.active || realGourd == null || realGourd.activeSelf) return false;

        try
        {
            GameObject gourd = realGourd;
            Vector3 worldScale = gourd.transform.lossyScale;
            gourd.transform.SetParent(null, true);
            gourd.transform.position = position;
            gourd.transform.rotation = rotation;
            // After unparenting, restore the world scale the gourd had inside the box.
            gourd.transform.localScale = worldScale;

            PuzzleGourdVice.ResetIdentity(gourd);
            // The identity is reset and the fixed net id is set before NetItems.Spawn, so the
            // gourd always spawns under gourdNetId.
            NetItems.Prepare(gourd, gourdNetId);

            foreach (Component c in gourd.GetComponentsInChildren(Il2CppType.Of<Renderer>(), true))
            {
                Renderer rend = c != null ? c.TryCast<Renderer>() : null;
                if (rend != null) rend.enabled = true;
            }

            // A failed spawn returns false before gourdPlaced is set, so the 12-second placement
            // is tried again on the next frame.
            if (!NetItems.Spawn(gourd)) return false;

            ModGourd.Tint(gourd);
            ModGourd.MakeModdedProp(gourd);
            PuzzleGourdVice.DetachFromVanillaHome(gourd);
            if (free) PuzzleGourdVice.FreeGourd(gourd);

            // Put it back where it was asked to be once spawning is done.
            gourd.transform.position = position;
            gourd.transform.rotation = rotation;
            gourdPlaced = true;
            return true;
        }
        catch (System.Exception ex)
        {
            Plugin.log.LogWarning($"[PuzzleBox] '{name}' could not wake its gourd: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }
}

namespace BigPuzzleSDK;

using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;

// --- PUZZLE POKE BUTTON -------------------------------------------------------
//   A copy of the vanilla poke button (found at LandmarksPlayerCount4 and its
//   3- and 2-player siblings). The "poke" is NOT a physics hit: the
//   PlayerDecisions.UseCastableTarget Harmony Postfix below finds this button
//   by the copy's CastableTarget and forwards the poke to it.
//
//   SetClickable(true) drives the copy's PrimeSwitch, SetClickable(false) its
//   UnprimeSwitch. On the host, a change of the PokeButtonPeckLogic state to 1
//   counts as a press.

// --- PuzzlePokeButton ---------------------------------------------------------
public class PuzzlePokeButton(System.IntPtr ptr) : PuzzleButtonBase(ptr)
// ------------------------------------------------------------------------------
{
    private const string ExactPath  = "LandmarksPlayerCount4/Contents/TallButtonChallenge/Positioner/PlayerCountAdjustment/BasicPokeButton";
    private const string ExactPath3 = "LandmarksPlayerCount3/Contents/TallButtonChallenge 3Player/Positioner/PlayerCountAdjustment/BasicPokeButton";
    private const string ExactPath2 = "LandmarksPlayerCount2/Contents/TallButtonChallenge 2Player/Positioner/PlayerCountAdjustment/BasicPokeButton";
    private const string TemplatePrefix = "BasicPokeButton";
    private const string LogicName = "PokeButtonPeckLogic";
    private const string PreferredPath = "TallButtonChallenge/Positioner/PlayerCountAdjustment/";
    private const string CopyName = "VanillaPokeButton";

    internal float autoEnableSeconds = 0f;
    private float reEnableAt = 0f;

    private PuzzleEvent? onPressed;

    private bool clickable = true;
    private PeckSwitch? primeSwitch, unprimeSwitch;
    private readonly System.Collections.Generic.List<PeckSwitch> switches = new();
    private readonly System.Collections.Generic.List<TrackedPeckState> states = new();

    // The allocated ticket ids, one per PeckSwitch then one per TrackedPeckState.
    private System.Collections.Generic.List<ushort> ticketIds = new();
    // The numbers the copied parts came with, kept by the first AssignTickets pass before it
    // writes theirs over them: the slots that Start moves the parts out of.
    private readonly System.Collections.Generic.List<ushort> originalTickets = new();

    internal static readonly System.Collections.Generic.Dictionary<int, PuzzlePokeButton> byTarget = new();
    private int targetId;

    private bool applied;
    private bool appliedClickable;
    private int lastLogic = -1;
    private TrackedPeckState? logicState;
    // Makes the next Update apply the clickable state even if it did not change.
    private bool forceApply;

    internal void SetupButton(int index)
    {
        ManualLogSource log = Plugin.log;

        // Find the REAL poke button. Its known paths are tried first, then
        // every loaded CastableTarget is searched.
        GameObject? prefab = Templates.Find(new[] { ExactPath, ExactPath3, ExactPath2 });
        if (prefab == null)
        {
            // Only a BasicPokeButton that carries the logic child counts; the
            // best-scoring one wins.
            int best = int.MinValue;
            var candidates = new System.Collections.Generic.List<string>();
            foreach (var found in Resources.FindObjectsOfTypeAll(Il2CppType.Of<CastableTarget>()))
            {
                CastableTarget? target = found.TryCast<CastableTarget>();
                if (target == null || !target.name.StartsWith(TemplatePrefix)) continue;
                if (target.transform.Find(LogicName) == null) continue;
                // FindObjectsOfTypeAll also returns assets that are not in any scene. Only objects
                // living in a loaded scene are considered.
                if (!target.gameObject.scene.IsValid()) continue;
                string path = PathOf(target.transform);
                // Copies this SDK has already placed carry CopyName in their path, so they are
                // never chosen as the template.
                if (path.Contains(CopyName)) continue;
                // The warning list is capped at 20 paths so the log stays readable.
                if (candidates.Count < 20) candidates.Add(path);

                int score = 0;
                // The plain name, or a numbered duplicate of it, scores highest.
                string targetName = target.name;
                // A plain BasicPokeButton under TallButtonChallenge scores 10 + 5 = 15, while a
                // renamed one scores only 5. A path containing "Centurion" loses 3, and on equal
                // scores the first one found is kept.
                if (targetName == TemplatePrefix || targetName.StartsWith(TemplatePrefix + " (")) score += 10;
                if (path.Contains("TallButtonChallenge")) score += 5;
                if (path.Contains("Centurion")) score -= 3;
                if (score > best) { best = score; prefab = target.gameObject; }
            }
            // Only a poor match was found: list what was there.
            if (prefab != null && best < 10)
                log.LogWarning($"[PuzzlePokeButton] No plain BasicPokeButton is loaded; candidates were:\n  {string.Join("\n  ", candidates)}");
            Templates.FoundBySearch(this, null, ExactPath, prefab);
        }

        if (prefab == null)
        {
            log.LogWarning($"[PuzzlePokeButton] No vanilla poke button is loaded, so '{name}' has nothing to copy.");
            return;
        }

        // A copy of the real poke button, placed at this button.
        Vector3 prefabScale = prefab.transform.lossyScale;
        GameObject copy = Templates.Clone(prefab, transform);
        copy.name = CopyName;
        copy.transform.localPosition = Vector3.zero;
        copy.transform.localRotation = Quaternion.identity;
        copy.SetActive(true);
        // Give the copy the prefab's world scale, whatever this slot's scale is.
        Vector3 slotScale = transform.lossyScale;
        // The copy is scaled so its world size matches the prefab's. With a prefab lossy scale of
        // 2 and a slot scale of 4, the local scale is 0.5, which gives 2 again in the world. An
        // axis where the slot scale is zero keeps the prefab value instead of dividing by zero.
        copy.transform.localScale = new Vector3(
            Mathf.Approximately(slotScale.x, 0f) ? prefabScale.x : prefabScale.x / slotScale.x,
            Mathf.Approximately(slotScale.y, 0f) ? prefabScale.y : prefabScale.y / slotScale.y,
            Mathf.Approximately(slotScale.z, 0f) ? prefabScale.z : prefabScale.z / slotScale.z);

        // Show every renderer of the copy.
        foreach (var found in copy.GetComponentsInChildren(Il2CppType.Of<Renderer>(), true))
        {
            Renderer? renderer = found != null ? found.TryCast<Renderer>() : null;
            if (renderer != null) renderer.enabled = true;
        }

        // Hide the empty placeholder so only the real button shows.
        Renderer? own = GetComponent<Renderer>();
        if (own != null) own.enabled = false;
        var own2 = GetComponent<Collider>();
        if (own2 != null) own2.enabled = false;

        // Take the REAL PeckSwitch components off the copy.
        foreach (var found in copy.GetComponentsInChildren(Il2CppType.Of<PeckSwitch>(), true))
        {
            PeckSwitch? swt = found != null ? found.TryCast<PeckSwitch>() : null;
            if (swt == null) continue;
            switches.Add(swt);
            if (swt.name == "PrimeSwitch") primeSwitch = swt;
            if (swt.name == "UnprimeSwitch") unprimeSwitch = swt;
            // Read trackedStateSystem once; the value itself is not used.
            var t = swt.trackedStateSystem;
        }
        // The TrackedPeckState components; the one named after the logic is
        // watched for presses.
        foreach (var found in copy.GetComponentsInChildren(Il2CppType.Of<TrackedPeckState>(), true))
        {
            TrackedPeckState? st = found != null ? found.TryCast<TrackedPeckState>() : null;
            if (st == null) continue;
            states.Add(st);
            if (st.name == LogicName) logicState = st;
        }

        // Every switch and state gets a freshly allocated ticket of its own.
        ticketIds = Tickets.Allocate(switches.Count + states.Count, null);
        // The ids are only written onto the components here. Registering in the TicketOffice waits
        // for Start.
        AssignTickets(register: false);

        // Find the copy's CastableTarget so the poke patch can tell our button
        // apart from every other one in the game.
        var copyTarget = copy.GetComponent<CastableTarget>();
        if (copyTarget != null)
        {
            targetId = copyTarget.GetInstanceID();
            // Keyed by the instance id of the copy's own CastableTarget, which is how the poke
            // patch identifies this button.
            byTarget[targetId] = this;
        }

        if (primeSwitch == null || unprimeSwitch == null)
        {
            log.LogWarning($"[PuzzlePokeButton] '{name}': prime/unprime switches not found, so SetClickable only blocks the events.");
        }
    }

    // Hierarchy path of a transform, for diagnostics only.
    private static string PathOf(UnityEngine.Transform t)
    {
        string path = t.name;
        // The path is built from the transform up to the root, with each parent prepended, so it
        // reads root-first.
        for (UnityEngine.Transform? p = t.parent; p != null; p = p.parent) path = p.name + "/" + path;
        return path;
    }

    // Assign each switch and state its allocated ticket, and optionally also
    // register it in the TicketOffice under that id.
    private void AssignTickets(bool register)
    {
        int index = 0;
        foreach (var swt in switches)
        {
            // The first pass keeps the id the cloned component came with before overwriting it,
            // and Register gets that id.
            if (!register) originalTickets.Add(swt.ticket);
            if (register) Register(swt.Cast<LobbyNetworking.ITicketed>(), originalTickets[index], ticketIds[index]);
            swt.useTicket = true;
            swt.ticket = ticketIds[index];
            swt.shellReference = new SeaShell.ShellReference(ticketIds[index]);
            index++;
        }
        foreach (var st in states)
        {
            if (!register) originalTickets.Add(st.ticket);
            if (register) Register(st.Cast<LobbyNetworking.ITicketed>(), originalTickets[index], ticketIds[index]);
            st.ticket = ticketIds[index];
            st.shellReference = new SeaShell.ShellReference(ticketIds[index]);
            index++;
        }
    }

    // Registers the item under the wanted id, dropping its old entry if that
    // entry still points at this same item.
    private static void Register(LobbyNetworking.ITicketed item, ushort current, ushort wanted)
    {
        LobbyNetworking.TicketOffice? office = LobbyNetworking.TicketOffice.instance;
        if (office == null) return;
        try
        {
            var map = office.tickets;
            // The old entry is dropped only when it still points at this item, so another item
            // that already holds that id keeps its entry. The catch keeps a failing registration
            // from breaking Start.
            if (current != wanted && map.ContainsKey(current) && map[current].Pointer == item.Pointer) map.Remove(current);
            map[wanted] = item;
        }
        catch (System.Exception) { }
    }

    private void Start()
    {
        AssignTickets(register: true);
    }

    private void OnDestroy()
    {
        byTarget.Remove(targetId);
    }

    private void Update()
    {
        WatchPress();

        // A reEnableAt of 0 means no re-enable is pending.
        if (reEnableAt > 0 && Time.time >= reEnableAt)
        {
            reEnableAt = 0;
            clickable = true;
            forceApply = true;
        }

        // Apply only on a change, or when asked to.
        if (applied && clickable == appliedClickable && !forceApply) return;
        applied = true;
        forceApply = false;
        appliedClickable = clickable;
        // Clickable fires primeSwitch and not clickable fires unprimeSwitch. If the matching
        // switch is missing, nothing is driven.
        Fire(clickable ? primeSwitch : unprimeSwitch);
    }

    // Drive the switch's tracked state the way the switch would: its specific
    // state, or otherwise 1. Host only.
    private void Fire(PeckSwitch? sw)
    {
        if (sw == null) return;
        try
        {
            var state = sw.trackedStateSystem;
            if (state == null) return;
            // specificState mode sets the switch's own value; every other mode sets 1.
            int desired = sw.stateMode == PeckSwitch.StateMode.SpecificState ? sw.specificState : 1;
            if (PuzzleSDK.IsHost) state.SetState(desired);
        }
        catch (System.Exception e)
        {
            Plugin.log.LogWarning($"[PuzzlePokeButton] '{name}' could not use '{sw.name}': {e.GetType().Name}: {e.Message}");
        }
    }

    // Host only: a change of the logic state to 1 is a press.
    private void WatchPress()
    {
        if (logicState == null || !PuzzleSDK.IsHost) return;
        if (!PeckValue.TryRead(logicState, out int now)) return;
        int prev = lastLogic;
        lastLogic = now;
        // A press is only a change to 1 from an earlier reading. Because lastLogic starts at -1,
        // the first reading after setup is just stored, so a logic state that is already 1 never
        // fires a press.
        if (!(prev >= 0 && now != prev) || now != 1) return;
        Pressed();
    }

    // Called by the UseCastableTarget Postfix. When the logic state is known,
    // WatchPress reports the press instead.
    internal void Poked()
    {
        // With a logic state present, presses come only from WatchPress. Reporting the poke here
        // as well would fire every press twice.
        if (logicState != null) return; // logic available: state edge is the truth
        Pressed();
    }

    private void Pressed()
    {
        if (!clickable) return;
        if (onPressed != null) onPressed.Invoke();
        if (pressedHook != null) pressedHook.Invoke();
        // This only schedules a later clickable = true with a forced apply. An autoEnableSeconds
        // of 0 or less schedules nothing.
        if (autoEnableSeconds > 0) reEnableAt = Time.time + autoEnableSeconds;
    }

    // Only the host changes what the player can do, otherwise the host and its
    // guests would disagree about whether the puzzle can progress.
    public void SetClickable(bool value)
    {
        if (!PuzzleSDK.IsHost) return;
        clickable = value;
        forceApply = true;
        // Any pending auto re-enable is cancelled, so the explicit value is not overwritten later.
        reEnableAt = 0f;
    }
}

// --- PuzzlePokeButtonClickPatch -----------------------------------------------
[HarmonyPatch(typeof(PlayerDecisions), "UseCastableTarget")]
internal static class PuzzlePokeButtonClickPatch
{
    private static void Postfix(CastableTarget castableTarget)
    {
        try
        {
            if (castableTarget == null) return;
            // The lookup runs for every CastableTarget used, and only buttons registered in
            // byTarget react. Exceptions are swallowed so the game's own poke handling still
            // completes.
            if (PuzzlePokeButton.byTarget.TryGetValue(castableTarget.GetInstanceID(), out PuzzlePokeButton? owner) && owner != null) owner.Poked();
        }
        catch (System.Exception) { }
    }
}

// --- PuzzlePresenceSensor -----------------------------------------------------
//   An area that a player can stand in, with an event for when someone is on
//   it. There is no game feature for "which players are standing here", so
//   this area is tested against every player's position.

// --- PuzzlePresenceSensor -----------------------------------------------------
public class PuzzlePresenceSensor(System.IntPtr ptr) : PuzzleButtonBase(ptr)
// ------------------------------------------------------------------------------
{
    private PuzzleEvent? onPressed;
    private PuzzleEvent? onReleased;
    private PuzzleEvent? onPlayerEntered;
    private PuzzleEvent? onPlayerLeft;

    private const float CheckSeconds = 0.10f;
    // Re-reading the player list 10x a second would mean a FindObjectsOfType of
    // every player ten times a second; once a second is plenty fresh.
    private const float PlayerListSeconds = 1.0f;

    private float nextCheck = 0f;
    private float nextPlayerList = 0f;
    private bool pressed = false;
    private bool @set = false;

    private int requiredPlayers = 1;
    private readonly System.Collections.Generic.List<UnityEngine.Collider> volumes = new();
    private readonly System.Collections.Generic.List<PlayerCharacter> players = new();
    private System.Collections.Generic.HashSet<uint> inside = new();// net ids inside right now

    // True while the required number of players are standing in the area.
    internal bool IsHeld => pressed;

    // How many players are in the area right now.
    public int PlayerCount => inside.Count;

    private void Awake()
    {
        // The @set flag makes the collider setup run only once.
        if (@set) return;
        @set = true;

        try
        {
            // Triggers only, so the player walks through instead of stopping.
            foreach (var col in GetComponents<Collider>())
            {
                // Every collider on this object counts as part of the area, and each one is turned
                // into a trigger.
                col.isTrigger = true;
                volumes.Add(col);
                var mesh = col.TryCast<MeshCollider>();
                if (mesh != null && !mesh.convex)
                    Plugin.log.LogWarning($"[PuzzlePresenceSensor] '{name}' has a Mesh Collider that isn't Convex, so it can't tell who is inside. Tick Convex, or use a Box Collider.");
            }
            if (volumes.Count == 0)
                Plugin.log.LogWarning($"[PuzzlePresenceSensor] '{name}' has no collider, so it never detects anyone. Add a Box (or other) Collider sized to the area.");
            // Invisible, like the button.
            var renderer = GetComponent<Renderer>();
            if (renderer != null) renderer.enabled = false;
        }
        catch (System.Exception e)
        {
            Plugin.log.LogWarning($"[PuzzlePresenceSensor] '{name}' could not be set up: {e.GetType().Name}: {e.Message}");
        }
    }

    private void Update()
    {
        // Only the host evaluates the area, at most once every CheckSeconds (0.1 s).
        if (!PuzzleSDK.IsHost || volumes.Count == 0 || Time.time < nextCheck) return;
        nextCheck = Time.time + CheckSeconds;

        // Players are spawned per scene, so the list is refreshed now and then.
        if (Time.time >= nextPlayerList)
        {
            nextPlayerList = Time.time + PlayerListSeconds;
            players.Clear();
            foreach (var found in Resources.FindObjectsOfTypeAll(Il2CppType.Of<PlayerCharacter>()))
            {
                PlayerCharacter? player = found != null ? found.TryCast<PlayerCharacter>() : null;
                // As with the button search, only players living in a loaded scene are kept.
                if (player != null && player.gameObject.scene.IsValid()) players.Add(player);
            }
        }

        // Which players are inside this frame.
        var now = new System.Collections.Generic.HashSet<uint>();
        foreach (var player in players)
        {
            if (player == null) continue;
            var identity = player.GetComponent<Mirror.NetworkIdentity>();
            // Players without a NetworkIdentity cannot be tracked by net id, so they are never
            // counted.
            if (identity == null) continue;
            if (IsInside(player.transform.position)) now.Add(identity.netId);
        }

        // Whoever just arrived, and whoever just left.
        foreach (var netId in now)
            if (!inside.Contains(netId) && onPlayerEntered != null) onPlayerEntered.Invoke();
        foreach (var netId in inside)
            if (!now.Contains(netId) && onPlayerLeft != null) onPlayerLeft.Invoke();
        // The set is replaced only after both comparisons, because they need the previous
        // contents.
        inside = now;

        // Max(1, ...) means an empty area is never held, even when requiredPlayers is 0 or less.
        bool isPressed = inside.Count >= System.Math.Max(1, requiredPlayers);
        // The pressed and released events fire only when the held state changes, not on every
        // check.
        if (isPressed == pressed) return;

        pressed = isPressed;
        if (pressed)
        {
            if (onPressed != null) onPressed.Invoke();
            if (pressedHook != null) pressedHook.Invoke();
        }
        else
        {
            if (onReleased != null) onReleased.Invoke();
        }
    }

    // Is this point inside one of our enabled volumes. Tested at the feet and
    // at 0.5 and 1 metre above them, so a player counts as inside as soon as
    // any of those points is.
    private bool IsInside(UnityEngine.Vector3 position)
    {
        foreach (var col in volumes)
        {
            if (col == null || !col.enabled) continue;
            for (int height = 0; height < 3; height++)
            {
                // The heights are 0, 0.5 and 1.0 above the player's position.
                UnityEngine.Vector3 point = position + UnityEngine.Vector3.up * (height * 0.5f);
                // ClosestPoint returns the point itself when it lies inside the collider, so a
                // squared distance under 0.0001 (1 cm) counts as inside. A non-convex MeshCollider
                // does not behave this way, which is why Awake warns about it.
                if ((col.ClosestPoint(point) - point).sqrMagnitude < 0.0001f) return true;
            }
        }
        return false;
    }
}

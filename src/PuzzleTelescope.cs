/*
 * Turns this sign object into a working copy of a game telescope. SetupTelescope clones a loaded
 * telescope under the sign, strips inherited player parts, restores the template's world size and
 * hides the sign's own renderer and collider. It then gathers the copy's switches, states and
 * poses and allocates one id for each. The first AssignTickets pass records the old ids and writes
 * the new ones, and Start's second pass moves each part to its new id in the ticket office. For 30
 * seconds afterwards, Update on a client retries seating players whose pose reference names one of
 * the copy's empty poses.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace BigPuzzleSDK;

public class PuzzleTelescope : MonoBehaviour
{
    /// <summary>
    /// Il2CppInterop constructs the managed wrapper through this, passing the native object's
    /// pointer.
    /// </summary>
    public PuzzleTelescope(IntPtr ptr) : base(ptr) { }

    private const string ExactPath = "LandmarksPlayerCountAny/InvisibleInkChallenge/Positioner/FixedTelescope";
    private const string NormalPath = "LandmarksPlayerCountAny/OpticalTelegraph/Positioner/CentralArea/FixedTelescope";
    /// <summary>
    /// When set, the plain telescope at NormalPath is skipped and the invisible-ink one at
    /// ExactPath is tried directly, with no warning.
    /// </summary>
    private bool invisibleInkView;
    private const string CopyName = "VanillaTelescope";
    private const string PreferredPath = "InvisibleInkChallenge";

    /// <summary>
    /// Filled in this order (switches, then states, then poses), and that order fixes which
    /// allocated id each component gets.
    /// </summary>
    private readonly List<PeckSwitch> switches = new();
    private readonly List<TrackedPeckState> states = new();
    private readonly List<PlayerPose> poses = new();

    /// <summary>
    /// Must run before Start: the first AssignTickets pass at its end fills originalTickets, which
    /// the registering pass in Start indexes by slot. If no template is found, it returns before
    /// any copy, list or id exists.
    /// </summary>
    internal void SetupTelescope(int index)
    {
        var log = Plugin.log!;

        GameObject? template = invisibleInkView ? null : Templates.Find(NormalPath);
        if (template is null && !invisibleInkView)
            log.LogWarning($"[PuzzleTelescope] '{this.name}': the plain telescope isn't loaded; using the lobby-vision one.");
        if (template is null) template = Templates.Find(ExactPath);

        // Fall back to whatever lobby-vision telescope is loaded, preferring the invisible-ink one.
        if (template is null)
        {
            // Objects outside a valid scene are skipped, as are our own copies. The first usable
            // telescope is kept as a fallback, but one under InvisibleInkChallenge replaces it and
            // ends the search. Example: if the optical-telegraph telescope comes first and the
            // invisible-ink one later, the latter is used.
            foreach (var fixture in Resources.FindObjectsOfTypeAll(Il2CppType.Of<PeckEffectLobbyVision>()))
            {
                var vision = fixture.TryCast<PeckEffectLobbyVision>();
                if (vision is null || !vision.gameObject.scene.IsValid()) continue;
                var owner = vision.GetComponentInParent(Il2CppType.Of<TelescopeRotator>(), true);
                if (owner is null) continue;
                var assembly = Templates.FullPath(owner.transform);
                if (assembly.Contains(CopyName)) continue;      // our own copy
                template ??= owner.gameObject;                  // anything is better than nothing
                if (assembly.Contains(PreferredPath)) { template = owner.gameObject; break; }
            }
            // Reached whether or not the search succeeded, so template may still be null here.
            Templates.FoundBySearch(this, null, ExactPath, template);
        }

        if (template is null)
        {
            log.LogWarning($"[PuzzleTelescope] No vanilla lobby-vision telescope is loaded, so '{this.name}' has nothing to copy.");
            return;
        }

        // Copy the scale before cloning so the copy keeps the template's world size under this sign.
        Vector3 templateScale = template.transform.lossyScale;
        var copy = Templates.Clone(template, this.transform);
        copy.name = CopyName;
        RemoveInheritedPlayer(copy);

        // Keep the copy centred on this sign.
        copy.transform.localPosition = Vector3.zero;
        copy.transform.localRotation = Quaternion.identity;
        Vector3 signScale = this.transform.lossyScale;
        // Dividing the template's world scale by the sign's restores the template's world size.
        // Example: a template scale of (2,2,2) under a sign scale of (4,1,0) gives (0.5,2,2); a
        // zero axis keeps the template's value instead of dividing by zero.
        copy.transform.localScale = new Vector3(
            Mathf.Approximately(signScale.x, 0f) ? templateScale.x : templateScale.x / signScale.x,
            Mathf.Approximately(signScale.y, 0f) ? templateScale.y : templateScale.y / signScale.y,
            Mathf.Approximately(signScale.z, 0f) ? templateScale.z : templateScale.z / signScale.z);

        // Report a step-in target whose pose lies outside the copy.
        foreach (var found in copy.GetComponentsInChildren(Il2CppType.Of<CastableTarget>(), true))
        {
            // This loop only logs poses that lie outside the copy; it changes nothing.
            var castable = found is null ? null : found.TryCast<CastableTarget>();
            if (castable is null) continue;
            try
            {
                var outcomes = castable.outcomes;
                for (int i = 0; outcomes is not null && i < outcomes.Length; i++)
                {
                    var pose = outcomes[i]?.playerPose;
                    if (pose is not null && !pose.transform.IsChildOf(copy.transform))
                        log.LogWarning($"[PuzzleTelescope] '{this.name}': the copy's step-in target points at a pose outside the copy ({Templates.FullPath(pose.transform)}).");
                }
            }
            catch (Exception e) { log.LogWarning($"[PuzzleTelescope] could not check the step-in target: {e.GetType().Name}: {e.Message}"); }
        }

        // Every renderer is turned back on, including those on inactive children. The copy still
        // shows only once its inactive parents are activated.
        copy.SetActive(true);
        foreach (var comp in copy.GetComponentsInChildren(Il2CppType.Of<Renderer>(), true))
        {
            var r = comp is null ? null : comp.TryCast<Renderer>();
            if (r is not null) r.enabled = true;
        }

        // The sign body only holds the copy, so stop rendering it and disable its collider.
        var selfRenderer = GetComponent<Renderer>();
        if (selfRenderer is not null) selfRenderer.enabled = false;
        var selfCollider = GetComponent<Collider>();
        if (selfCollider is not null) selfCollider.enabled = false;

        // Inactive children are included, as in the searches above: the whole puzzle is still
        // inactive while it is built.
        foreach (var found in copy.GetComponentsInChildren(Il2CppType.Of<PeckSwitch>(), true))
        {
            var sw = found is null ? null : found.TryCast<PeckSwitch>();
            if (sw is not null) switches.Add(sw);
        }
        foreach (var found in copy.GetComponentsInChildren(Il2CppType.Of<TrackedPeckState>(), true))
        {
            var s = found is null ? null : found.TryCast<TrackedPeckState>();
            if (s is not null) states.Add(s);
        }
        foreach (var found in copy.GetComponentsInChildren(Il2CppType.Of<PlayerPose>(), true))
        {
            var p = found is null ? null : found.TryCast<PlayerPose>();
            if (p is not null) poses.Add(p);
        }

        // Clear any user the copied poses carried over.
        foreach (var pose in poses)
        {
            try { pose.occupant = null; pose.chosenPlayer = null; }
            catch (Exception e) { log.LogWarning($"[PuzzleTelescope] '{this.name}': could not clear the copy's user: {e.GetType().Name}: {e.Message.Split('\n')[0]}"); }
        }

        // Without poses, Update has nothing to re-seat and returns at once.
        if (poses.Count == 0)
            log.LogWarning($"[PuzzleTelescope] The copy for '{this.name}' has no PlayerPose; players can't look through it.");

        // The copy needs fresh ids; Start registers them.
        ticketIds = Tickets.Allocate(switches.Count + states.Count + poses.Count);
        AssignTickets(register: false);
    }

    // Child names expected in a copied telescope.
    private static readonly HashSet<string> KnownParts = new()
    {
        "telescope", "PillarCastableTarget", "swiveler", "swivler",
        "telescope_swivel", "telescope_scope", "Pose",
        // Its lobby-vision attachments.
        "telescope_swivel_lv", "telescope_scope_lv", "telescope_lobbyvision",
        "gourdValetPillowModel",
    };

    // Removes player characters, animators and skinned meshes the copy inherited from the prefab.
    private void RemoveInheritedPlayer(GameObject copy)
    {
        // Targets are gathered first and destroyed afterwards, so the child enumerations never see
        // a half-destroyed hierarchy. An object with both an Animator and a SkinnedMeshRenderer is
        // listed twice.
        var doomed = new List<GameObject>();
        try
        {
            foreach (var found in copy.GetComponentsInChildren(Il2CppType.Of<Transform>(), true))
            {
                // Matches any descendant named PlayerCharacter…, but never the copy root itself.
                if (found is not null && found.name.StartsWith("PlayerCharacter") && found.transform != copy.transform)
                    doomed.Add(found.gameObject);
            }
            foreach (var found in copy.GetComponentsInChildren(Il2CppType.Of<Animator>(), true))
                if (found is not null) doomed.Add(found.gameObject);
            foreach (var found in copy.GetComponentsInChildren(Il2CppType.Of<SkinnedMeshRenderer>(), true))
                if (found is not null) doomed.Add(found.gameObject);

            // Records each child whose name is neither in KnownParts nor starts with PropZoner.
            // Its path is made relative by cutting the copy's own path out of it.
            var reported = new List<string>();
            foreach (var found in copy.GetComponentsInChildren(Il2CppType.Of<Transform>(), true))
            {
                if (found is null || found.transform == copy.transform) continue;
                if (KnownParts.Contains(found.name) || found.name.StartsWith("PropZoner")) continue;
                reported.Add(Templates.FullPath(found.transform).Replace(Templates.FullPath(copy.transform), ""));
            }

            foreach (var go in doomed)
            {
                // Unity's == treats a destroyed object as null, so a duplicate entry is skipped
                // after its first destruction. The copy root, which can be listed through its own
                // Animator, is never destroyed.
                if (go == null || go == copy) continue;
                UnityEngine.Object.DestroyImmediate(go);
            }
        }
        catch (Exception e) { Plugin.log!.LogWarning($"[PuzzleTelescope] '{this.name}': could not check the copy for an inherited player: {e.GetType().Name}: {e.Message.Split('\n')[0]}"); }
    }

    // Registers the ids once the copy's components are live, and allows late-join re-seats for 30 seconds.
    private void Start()
    {
        AssignTickets(register: true);
        // Start runs after SetupTelescope, so the 30-second window counts from when the copy
        // becomes live.
        reseatUntil = Time.time + 30f;
    }

    /// <summary>
    /// Filled by Tickets.Allocate in SetupTelescope and read by slot in both AssignTickets passes.
    /// </summary>
    private List<ushort> ticketIds = new();
    // The numbers the copied parts came with, kept by the first AssignTickets pass before it
    // writes theirs over them: the slots that Start moves the parts out of.
    private readonly List<ushort> originalTickets = new();

    /// <summary>
    /// reseatUntil ends the re-seat window, and setting it to 0 closes the window for good.
    /// nextReseat throttles attempts to one every half second.
    /// </summary>
    private float reseatUntil;
    private float nextReseat;
    // Re-seat attempts per player, keyed by the PlayerNetworking's native pointer.
    private readonly Dictionary<nint, int> reseatTries = new();

    // On a client, re-seats a player whose pose reference points at one of the copy's unoccupied poses.
    private void Update()
    {
        // Hosts never re-seat; clients act only inside the window and once the throttle has
        // expired.
        if (PuzzleSDK.IsHost || !(Time.time < reseatUntil) || Time.time < nextReseat) return;
        if (poses.Count == 0) return;
        nextReseat = Time.time + 0.5f;

        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        try
        {
            foreach (var found in Resources.FindObjectsOfTypeAll(Il2CppType.Of<PlayerNetworking>()))
            {
                var candidate = found?.TryCast<PlayerNetworking>();
                if (candidate is null) continue;

                // The player's networked pose reference is read through reflection, and
                // PuzzleSeat.TicketIn extracts the ticket it names.
                object? box = PuzzleSeat.MemberValue(candidate, "NetworkposeReference", flags);
                if (box is null) continue;
                int ticket = PuzzleSeat.TicketIn(box, flags);
                PlayerPose? mine = null;
                foreach (var pose in poses)
                    if (pose is not null && pose.ticket == ticket) { mine = pose; break; }
                if (mine is null || mine.occupant is not null) continue;    // not this scene's, or already answered
                // Keyed by native pointer, so the same player is recognised across the new wrapper
                // objects each search returns.
                reseatTries.TryGetValue(candidate.Pointer, out int tried);
                // At most 4 attempts per player; after that the player is left as is.
                if (tried >= 4) continue;
                reseatTries[candidate.Pointer] = tried + 1;

                var onSetPose = candidate.GetType().GetMethod("OnSetPose", flags);
                // If OnSetPose is missing or doesn't take exactly two parameters, the window is
                // closed instead of retrying every tick.
                if (onSetPose is null || onSetPose.GetParameters().Length != 2) { reseatUntil = 0f; return; }
                // The first argument is a freshly constructed default instance of OnSetPose's
                // first parameter type; the second is the pose reference that was read.
                var response = Activator.CreateInstance(onSetPose.GetParameters()[0].ParameterType);
                onSetPose.Invoke(candidate, new[] { response, box });
                // Only one player is re-seated per tick; the others wait for the next half-second
                // slot.
                return;
            }
        }
        catch (Exception e) { var ex = e.InnerException ?? e; Plugin.log!.LogWarning($"[PuzzleTelescope] late join re-seat failed: {ex.GetType().Name}: {ex.Message}"); reseatUntil = 0f; }
    }

    // Gives each copied component its allocated id; with register set, also moves it to that id
    // in the live ticket office.
    private void AssignTickets(bool register)
    {
        // slot walks switches, states and poses in the order the ids were allocated, and stops
        // early if there are fewer ids than components. Both passes must see the same lists in the
        // same order, because the registering pass reads originalTickets[slot] as that part's old
        // id.
        var slot = 0;
        foreach (var sw in switches)
        {
            if (slot >= ticketIds.Count) return;
            // Only the first pass records the old id, and it does so before the id is overwritten
            // below.
            if (!register) originalTickets.Add(sw.ticket);
            if (register) Register(sw.Cast<LobbyNetworking.ITicketed>(), originalTickets[slot], ticketIds[slot]);
            sw.useTicket = true;
            sw.ticket = ticketIds[slot];
            sw.shellReference = new SeaShell.ShellReference(ticketIds[slot]);
            slot++;
        }
        foreach (var state in states)
        {
            if (slot >= ticketIds.Count) return;
            if (!register) originalTickets.Add(state.ticket);
            if (register) Register(state.Cast<LobbyNetworking.ITicketed>(), originalTickets[slot], ticketIds[slot]);
            state.ticket = ticketIds[slot];
            state.shellReference = new SeaShell.ShellReference(ticketIds[slot]);
            slot++;
        }
        foreach (var pose in poses)
        {
            if (slot >= ticketIds.Count) return;
            if (!register) originalTickets.Add(pose.ticket);
            if (register)
            {
                LobbyNetworking.ITicketed? poseTicket = null;
                // A pose that can't be cast still gets its new id and shell reference; it just
                // isn't entered in the ticket office.
                try { poseTicket = pose.TryCast<LobbyNetworking.ITicketed>(); } catch (Exception) { }
                if (poseTicket is not null) Register(poseTicket, originalTickets[slot], ticketIds[slot]);
            }
            pose.ticket = ticketIds[slot];
            pose.shellReference = new SeaShell.ShellReference(ticketIds[slot]);
            slot++;
        }
    }

    /// <summary>
    /// Moves item from id current to id wanted in the ticket office; if there is no office, nothing
    /// happens.
    /// </summary>
    private static void Register(LobbyNetworking.ITicketed item, ushort current, ushort wanted)
    {
        var office = LobbyNetworking.TicketOffice.instance;
        if (office is null) return;
        try
        {
            var tickets = office.tickets;
            // The old entry is dropped only if it still maps to this same native object. An entry
            // held by any other object is left in place. Example: current 17, wanted 300 removes
            // 17 only if it maps to item, then maps 300 to item.
            if (current != wanted && tickets.ContainsKey(current)
                && tickets[current].Pointer == item.Pointer)
                tickets.Remove(current);
            tickets[wanted] = item;
        }
        catch (Exception e) { Plugin.log!.LogWarning($"[PuzzleTelescope] id registration failed: {e.GetType().Name}: {e.Message}"); }
    }
}

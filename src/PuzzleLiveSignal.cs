using System;
using System.Collections.Generic;
using BepInEx.Logging;
using LobbyNetworking;
using SeaShell;
using UnityEngine;

namespace BigPuzzleSDK
{
    /// <summary>
    /// A vanilla live signal, taken from anywhere in the level and put somewhere else.
    /// </summary>
    public class PuzzleLiveSignal : MonoBehaviour
    {
        internal static readonly List<PuzzleLiveSignal> all = new();
        private const string ExactPath = "LandmarksPlayerCountAny/TellerWindow/Positioner/LiveSignal";
        private const string CopyName = "VanillaLiveSignal";
        private const string LogicName = "LiveSignalPeckLogic";
        /// <summary>Preferred among the signals found by search; otherwise the first one found is used.</summary>
        private const string PreferredPath = "TellerWindow/Positioner/LiveSignal";
        /// <summary>State values for the lamp's logic.</summary>
        private const int OnValue = 1, OffValue = 0;

        public PuzzleLiveSignal(IntPtr ptr) : base(ptr) { }

        private readonly List<PeckSwitch> switches = new();
        private readonly List<TrackedPeckState> states = new();
        private List<ushort> ticketIds = new();
        // The numbers the copied parts came with, kept by the first AssignTickets pass before it
        // writes theirs over them: the slots that Start moves the parts out of.
        private readonly List<ushort> originalTickets = new();
        private TrackedPeckState lampState;
        private Light lamp;
        private bool on;
        private bool primed;

        /// <summary>
        /// Copies the vanilla signal under this object.
        /// </summary>
        internal void SetupSignal(int index)
        {
            ManualLogSource log = Plugin.log;
            GameObject original = Templates.Find(ExactPath);
            if (original == null)
            {
                // Another level gives the signal another name, so search for its logic instead.
                foreach (var found in Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<TrackedPeckState>()))
                {
                    var state = found.TryCast<TrackedPeckState>();
                    // Only objects named as the signal's logic count, and their parent is taken as
                    // the signal root.
                    if (state == null || state.name != LogicName) continue;
                    Transform parent = state.transform.parent;
                    if (parent == null) continue;
                    string path = PathOf(parent);
                    // Skips signals that are themselves copies placed by this component, so a copy
                    // is never copied again.
                    if (path.Contains(CopyName)) continue;
                    // Keeps the first match as a fallback; a later match ending in the preferred
                    // path replaces it and ends the search.
                    if (original == null) original = parent.gameObject;
                    if (path.EndsWith(PreferredPath)) { original = parent.gameObject; break; }
                }
                Templates.FoundBySearch(this, null, ExactPath, original);
            }
            if (original == null)
            {
                log.LogWarning($"[PuzzleLiveSignal] No vanilla live signal is loaded, so '{name}' has nothing to copy.");
                return;
            }

            // The original's world scale, so that the copy keeps its size whatever our own scale is.
            Vector3 wanted = original.transform.lossyScale;

            GameObject copy = Templates.Clone(original, transform);
            copy.name = CopyName;
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            copy.SetActive(true);

            Vector3 own = transform.lossyScale;
            // Divides by our own world scale so the copy's world scale equals the original's.
            // Example: original lossy scale 2 and ours 4 gives a local scale of 0.5. A zero axis
            // would divide by zero, so the wanted value is used as it stands there.
            copy.transform.localScale = new Vector3(
                Mathf.Approximately(own.x, 0f) ? wanted.x : wanted.x / own.x,
                Mathf.Approximately(own.y, 0f) ? wanted.y : wanted.y / own.y,
                Mathf.Approximately(own.z, 0f) ? wanted.z : wanted.z / own.z);
            // The renderers are switched on even where the original had them disabled, including
            // inactive children.
            foreach (var component in copy.GetComponentsInChildren(Il2CppInterop.Runtime.Il2CppType.Of<Renderer>(), true))
            {
                Renderer renderer = component != null ? component.TryCast<Renderer>() : null;
                if (renderer != null) renderer.enabled = true;
            }
            // The first light of the copy is switched when there is no state to drive.
            foreach (var component in copy.GetComponentsInChildren(Il2CppInterop.Runtime.Il2CppType.Of<Light>(), true))
            {
                Light light = component != null ? component.TryCast<Light>() : null;
                if (light != null && lamp == null) lamp = light;
            }
            // Our own renderer and collider are turned off so that only the copy is seen and
            // touched.
            Renderer own2 = GetComponent<Renderer>();
            if (own2 != null) own2.enabled = false;
            Collider ownCollider = GetComponent<Collider>();
            if (ownCollider != null) ownCollider.enabled = false;

            // The copy's switches and states get ticket ids of their own.
            foreach (var component in copy.GetComponentsInChildren(Il2CppInterop.Runtime.Il2CppType.Of<PeckSwitch>(), true))
            {
                PeckSwitch peck = component != null ? component.TryCast<PeckSwitch>() : null;
                if (peck == null) continue;
                switches.Add(peck);
            }
            foreach (var component in copy.GetComponentsInChildren(Il2CppInterop.Runtime.Il2CppType.Of<TrackedPeckState>(), true))
            {
                TrackedPeckState state = component != null ? component.TryCast<TrackedPeckState>() : null;
                if (state == null) continue;
                states.Add(state);
                // A state named as the logic is preferred; otherwise the first state found drives
                // the lamp.
                if (state.name == LogicName) lampState = state;
            }
            if (lampState == null && states.Count > 0) lampState = states[0];

            // One id per switch and per state, in the same order that AssignTickets walks them:
            // switches first, then states.
            ticketIds = Tickets.Allocate(switches.Count + states.Count, null);
            // Ids are only written here, not registered; registration waits for Start.
            AssignTickets(false);

            if (lampState == null)
                log.LogWarning($"[PuzzleLiveSignal] The copy for '{name}' has no state to drive; only its light will be switched.");
        }

        /// <summary>Gives the copied switches and states their allocated ticket ids.</summary>
        private void AssignTickets(bool register)
        {
            // The index runs across both lists, so the switch and state lists must not change
            // between allocation and assignment, or the ids would shift or run past the allocated
            // list.
            int at = 0;
            foreach (PeckSwitch peck in switches)
            {
                // Registering needs the old ticket, which the first pass keeps before it is
                // overwritten.
                if (!register) originalTickets.Add(peck.ticket);
                if (register) Register(peck.Cast<ITicketed>(), originalTickets[at], ticketIds[at]);
                peck.useTicket = true;
                peck.ticket = ticketIds[at];
                peck.shellReference = new ShellReference(ticketIds[at]);
                at++;
            }
            foreach (TrackedPeckState state in states)
            {
                // As with switches, the old ticket is kept before it is replaced.
                if (!register) originalTickets.Add(state.ticket);
                if (register) Register(state.Cast<ITicketed>(), originalTickets[at], ticketIds[at]);
                state.ticket = ticketIds[at];
                state.shellReference = new ShellReference(ticketIds[at]);
                at++;
            }
        }

        /// <summary>
        /// Moves the item's entry in the ticket office's table from its current id to the wanted one.
        /// </summary>
        private static void Register(ITicketed item, ushort current, ushort wanted)
        {
            TicketOffice office = TicketOffice.instance;
            // Without a ticket office there is nowhere to register, so nothing is done.
            if (office == null) return;
            try
            {
                Il2CppSystem.Collections.Generic.Dictionary<ushort, ITicketed> tickets = office.tickets;
                // The old entry is removed only if it still points at this same item, so another
                // object holding that id keeps its entry.
                if (current != wanted && tickets.ContainsKey(current) && tickets[current].Pointer == item.Pointer)
                    tickets.Remove(current);
                // Overwrites any entry already at the wanted id.
                tickets[wanted] = item;
            }
            catch (Exception ex)
            {
                Plugin.log.LogWarning($"[PuzzleLiveSignal] id registration failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        private void Start()
        {
            all.Add(this);
            // Runs after SetupSignal has filled the lists; if setup returned early, the lists are
            // empty and nothing is registered.
            AssignTickets(true);
        }

        private void OnDestroy() => all.Remove(this);

        /// <summary>
        /// Applies the requested state once, on the first frame.
        /// </summary>
        private void Update()
        {
            // Before the first frame only the wanted value is stored; the first Update applies it
            // once.
            if (primed) return;
            primed = true;
            Apply(on, true);
        }

        /// <summary>
        /// Sets whether the signal is lit.
        /// </summary>
        internal void SetOn(bool value)
        {
            // The value is stored even before priming, so the first Update applies the latest
            // request.
            if (on == value && primed) return;
            on = value;
            if (primed) Apply(value, false);
        }

        private void Apply(bool value, bool quiet)
        {
            ManualLogSource log = Plugin.log;
            try
            {
                if (lampState != null)
                {
                    // Only the host sets the replicated state.
                    if (PuzzleSDK.IsHost) lampState.SetState(value ? OnValue : OffValue);
                }
                else if (lamp != null) lamp.enabled = value;
            }
            catch (Exception ex)
            {
                log.LogWarning($"[PuzzleLiveSignal] '{name}' could not turn {(value ? "on" : "off")}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        private static string PathOf(Transform t, Transform stopAt = null)
        {
            string path = t.name;
            // Builds a slash-joined path from the root, or from just below stopAt, down to t.
            for (Transform p = t.parent; p != null && p != stopAt; p = p.parent) path = p.name + "/" + path;
            return path;
        }
    }
}

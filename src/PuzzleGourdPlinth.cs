/*
 * Copies a loaded vanilla gourd plinth under a placeholder object and strips listed components
 * from the copy. It gives the copy's peck switches, tracked states and gourd slot fresh ticket
 * numbers. SetupPlinth must run before Start: it records each part's own number and writes the new
 * one, and Start then moves each part's ticket office entry from the old number to the new. On the
 * host, Open, HoldToOpen, HoldOpenFor and Close only set flags. Update turns a change of those
 * flags into a flap state change and polls the slot, firing onGourdPlaced when a gourd is seated.
 */
using System;
using System.Collections.Generic;
using BepInEx.Core.Logging.Interpolation;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using LobbyNetworking;
using UnityEngine;
using Random = UnityEngine.Random;

namespace BigPuzzleSDK;

public class PuzzleGourdPlinth : MonoBehaviour
{
    private const string ExactPath = "LandmarksNonChallenge/OverflowMonument/Positioner/GourdPlinth X13/Monuments/pivot/GourdPlinth X1";
    private const string CopyName = "VanillaGourdPlinth";
    private const string TemplatePrefix = "GourdPlinth X";
    private const string PinName = "GourdPin";
    private const string ButtonedStateName = "flapIsButtonedSystem";
    private const string OpenStateName = "flapIsOpenSystem";
        private static readonly string[] RemovedComponents = GameRefs.GourdPlinth.RemovedComponents;
        /// <summary>
        /// Plinths that have started and not yet been destroyed.
        /// </summary>
        internal static readonly List<PuzzleGourdPlinth> all = new();

        /// <summary>
        /// Wanted flap position, set by the host-only calls below; Update sends it on only when it
        /// differs from appliedOpen.
        /// </summary>
        private bool open;
        /// <summary>
        /// Set once a gourd is seen in the slot or MarkFilled is called; once true it stays true in
        /// this class, so the event fires at most once.
        /// </summary>
        private bool hasGourd;
        private PuzzleEvent onGourdPlaced;

        private readonly List<PeckSwitch> switches = new();
        private readonly List<TrackedPeckState> states = new();
        private TrackedPeckState buttonedState;
        private TrackedPeckState flapState;
        /// <summary>
        /// Numbers from Tickets.Allocate, laid out as switches first, then states, then one for the
        /// slot if there is one, matching the index order in AssignTickets.
        /// </summary>
        private List<ushort> ticketIds = new();
        // The numbers the copied parts came with, kept by the first AssignTickets pass before it
        // writes theirs over them: the slots that Start moves the parts out of.
        private readonly List<ushort> originalTickets = new();
        private PropHome home;

        /// <summary>
        /// applied stays false until Update's first pass; appliedOpen is the last position Update
        /// handled.
        /// </summary>
        private bool applied;
        private bool appliedOpen;
        /// <summary>
        /// Button whose hold keeps the flap open; Update closes the flap when it is let go. Null
        /// means an open flap stays open until Close.
        /// </summary>
        private PuzzleButton heldBy;
        /// <summary>
        /// Time.time after which the slot may be polled again.
        /// </summary>
        private float nextCheck;
        private bool warnedHold;

        public PuzzleGourdPlinth(IntPtr ptr) : base(ptr) { }

        public bool IsOpen => open;
        public bool HasGourd => hasGourd;

        internal void SetupPlinth(int index)
        {
            var log = Plugin.log;
            var source = Templates.Find(ExactPath);
            if (source == null)
            {
                // Fallback: a slot whose parent is named GourdPin and whose grandparent starts
                // with the template prefix, so ".../GourdPlinth X7/GourdPin/<slot>" yields
                // "GourdPlinth X7" as the source.
                foreach (var homeObject in Resources.FindObjectsOfTypeAll(Il2CppType.Of<PropHome>()))
                {
                    var candidate = homeObject.TryCast<PropHome>();
                    if (candidate == null)
                        continue;
                    var pin = candidate.transform.parent;
                    var slot = pin != null ? pin.parent : null;
                    if (pin == null || pin.name != PinName || slot == null || !slot.name.StartsWith(TemplatePrefix))
                        continue;
                    // Skips plinths made by this class, so a copy is not picked as a source.
                    if (Templates.FullPath(slot).Contains(CopyName))
                        continue;
                    source = slot.gameObject;
                    break;
                }

                Templates.FoundBySearch(this, null, ExactPath, source);
            }

            if (source == null)
            {
                log.LogWarning($"[PuzzleGourdPlinth] No vanilla gourd plinth is loaded, so '{name}' has nothing to copy.");
                return;
            }

            var sourceScale = source.transform.lossyScale;
            var copy = Templates.Clone(source, transform);
            copy.name = CopyName;
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            copy.SetActive(true);

            // Makes the copy's world scale equal the source's: a source scale of 2 under a
            // placeholder of 4 gives a local scale of 0.5. A zero placeholder axis can't be
            // divided by, so it takes the source value unchanged.
            var placeholderScale = transform.lossyScale;
            copy.transform.localScale = new Vector3(
                Mathf.Approximately(placeholderScale.x, 0f) ? sourceScale.x : sourceScale.x / placeholderScale.x,
                Mathf.Approximately(placeholderScale.y, 0f) ? sourceScale.y : sourceScale.y / placeholderScale.y,
                Mathf.Approximately(placeholderScale.z, 0f) ? sourceScale.z : sourceScale.z / placeholderScale.z);

            // Matching components are gathered first and destroyed after the scan.
            var removed = new List<Component>();
            foreach (var child in copy.GetComponentsInChildren(Il2CppType.Of<Component>(), true))
            {
                if (child == null
                    || Array.IndexOf(RemovedComponents, child.GetIl2CppType().Name) < 0)
                    continue;
                removed.Add(child);
            }

            foreach (var child in removed)
                UnityEngine.Object.DestroyImmediate(child);

            // Turns on every renderer in the copy, inactive children included.
            foreach (var renderer in copy.GetComponentsInChildren(Il2CppType.Of<Renderer>(), true))
            {
                var actualRenderer = renderer != null ? renderer.TryCast<Renderer>() : null;
                if (actualRenderer != null)
                    actualRenderer.enabled = true;
            }

            // The placeholder's own renderer and collider are turned off so that only the copy
            // shows and collides.
            var placeholderRenderer = GetComponent<Renderer>();
            if (placeholderRenderer != null)
                placeholderRenderer.enabled = false;
            var placeholderCollider = GetComponent<Collider>();
            if (placeholderCollider != null)
                placeholderCollider.enabled = false;

            foreach (var child in copy.GetComponentsInChildren(Il2CppType.Of<PeckSwitch>(), true))
            {
                var sw = child != null ? child.TryCast<PeckSwitch>() : null;
                if (sw != null)
                    switches.Add(sw);
            }

            foreach (var child in copy.GetComponentsInChildren(Il2CppType.Of<TrackedPeckState>(), true))
            {
                var state = child != null ? child.TryCast<TrackedPeckState>() : null;
                if (state == null)
                    continue;
                states.Add(state);
                // Apply prefers the buttoned state and uses the open state only when there is no
                // buttoned one.
                if (state.name == ButtonedStateName)
                    buttonedState = state;
                if (state.name == OpenStateName)
                    flapState = state;
            }

            var homeComponent = copy.GetComponentInChildren(Il2CppType.Of<PropHome>(), true);
            home = homeComponent != null ? homeComponent.TryCast<PropHome>() : null;

            // One id per switch and per state, plus one for the slot: 3 switches, 2 states and a
            // slot ask for 6 ids, and the slot takes index 5.
            ticketIds = Tickets.Allocate(switches.Count + states.Count + (home != null ? 1 : 0));

            if (home != null)
            {
                try
                {
                    var homeId = ticketIds[switches.Count + states.Count];
                    // Gives the slot the last id and empties it, with no saved home name and no
                    // keeping it saved on leaving.
                    home._ticket_k__BackingField = homeId;
                    home.shellReference = new SeaShell.ShellReference(homeId);
                    home.pinnedProp = null;
                    home.saveableHomeName = (SaveableHomeName)0;
                    home.keepSavedWhenLeavingHome = false;
                    ModGourd.MakeModdedHome(home);
                }
                catch (Exception exception)
                {
                    log.LogWarning($"[PuzzleGourdPlinth] '{name}': slot setup failed: {exception.GetType().Name}: {exception.Message}");
                }
            }
            else
            {
                log.LogWarning($"[PuzzleGourdPlinth] '{name}': the copy has no gourd slot.");
            }

            // First pass: keeps the parts' own numbers and writes the new ones, but registers
            // nothing.
            AssignTickets(false);

            if (buttonedState == null && flapState == null)
                log.LogWarning($"[PuzzleGourdPlinth] '{name}': no flap state found, so it cannot open.");
        }

        /// <summary>
        /// Walks switches, then states, with one running index, so index i in ticketIds and
        /// originalTickets names the same part in both passes. With register true it reads
        /// originalTickets, which only the false pass fills, so the false pass has to come first.
        /// </summary>
        private void AssignTickets(bool register)
        {
            var index = 0;
            foreach (var sw in switches)
            {
                if (!register) originalTickets.Add(sw.ticket);
                if (register)
                    Register(sw.Cast<ITicketed>(), originalTickets[index], ticketIds[index]);
                sw.useTicket = true;
                sw.ticket = ticketIds[index];
                sw.shellReference = new SeaShell.ShellReference(ticketIds[index]);
                index++;
            }

            foreach (var state in states)
            {
                if (!register) originalTickets.Add(state.ticket);
                if (register)
                    Register(state.Cast<ITicketed>(), originalTickets[index], ticketIds[index]);
                state.ticket = ticketIds[index];
                state.shellReference = new SeaShell.ShellReference(ticketIds[index]);
                index++;
            }
        }

        /// <summary>
        /// Moves item's office entry from current to wanted. The old key is dropped only when it
        /// still points at this same object, so another object under that number keeps its entry.
        /// The new key is overwritten whatever it held. Does nothing when there is no office
        /// instance.
        /// </summary>
        private static void Register(ITicketed item, ushort current, ushort wanted)
        {
            var office = TicketOffice.instance;
            if (office == null) return;
            try
            {
                var dict = office.tickets;
                if (current != wanted && dict.ContainsKey(current)
                    && dict[current].Pointer == item.Pointer)
                    dict.Remove(current);
                dict[wanted] = item;
            }
            catch (Exception exception)
            {
                Plugin.log.LogWarning($"[PuzzleGourdPlinth] id registration failed: {exception.GetType().Name}: {exception.Message}");
            }
        }

        private void Start()
        {
            all.Add(this);
            // Second pass, run at Start: registers each part under its new number.
            AssignTickets(true);
        }

        private void Update()
        {
            // Without either flap state there is nothing to drive, and the slot isn't polled
            // either.
            if (buttonedState == null && flapState == null) return;

            // Ends a hold once the flap has been closed elsewhere or the holding button is
            // released, and leaves the flap closed.
            if (heldBy != null && (!open || !heldBy.IsHeld))
            {
                open = false;
                heldBy = null;
            }

            // The first pass records the position but sends it only if it is open, so a closed
            // plinth is not sent a close at start; after that, each change is sent once.
            if (!applied || open != appliedOpen)
            {
                var wasApplied = applied;
                applied = true;
                appliedOpen = open;
                if (wasApplied || open) Apply(open);
            }

            // Polling stops once a gourd is seated and otherwise runs at most every 0.2 seconds.
            if (hasGourd || home == null || Time.time < nextCheck) return;
            nextCheck = Time.time + 0.2f;

            var filled = false;
            // A failed read counts as an empty slot.
            try { filled = home.pinnedProp != null; } catch (Exception) { }
            if (!filled || hasGourd) return;
            hasGourd = true;
            if (onGourdPlaced != null)
                onGourdPlaced.Invoke();
        }

        private void Apply(bool wantOpen)
        {
            // SetState takes 1 to open and 0 to close; only the host sends it.
            var state = buttonedState != null ? buttonedState : flapState;
            try { if (PuzzleSDK.IsHost) state.SetState(wantOpen ? 1 : 0); }
            catch (Exception exception)
            {
                Plugin.log.LogWarning($"[PuzzleGourdPlinth] '{name}' could not {(wantOpen ? "open" : "close")}: {exception.GetType().Name}: {exception.Message}");
            }
        }

        public void Open()
        {
            if (!PuzzleSDK.IsHost) return;
            open = true;
            // Clearing heldBy stops Update from closing the flap when an earlier hold ends.
            heldBy = null;
        }

        public void HoldToOpen()
        {
            if (!PuzzleSDK.IsHost) return;
            open = true;
            // PuzzleButton.pressing is read at call time, so it is set only while a hold button's
            // press is being handled; otherwise the warning is logged once per plinth.
            heldBy = PuzzleButton.pressing;
            if (heldBy == null && !warnedHold)
            {
                warnedHold = true;
                Plugin.log.LogWarning($"[PuzzleGourdPlinth] '{name}': HoldToOpen() was not called from a hold button's onPressed, so it stays open until Close().");
            }
        }

        internal PropHome Home => home;

        /// <summary>
        /// Sets the flag without invoking onGourdPlaced and stops further polling.
        /// </summary>
        internal void MarkFilled() => hasGourd = true;

        internal void HoldOpenFor(PuzzleButton by)
        {
            if (!PuzzleSDK.IsHost || by == null) return;
            open = true;
            heldBy = by;
        }

        public void Close()
        {
            if (!PuzzleSDK.IsHost) return;
            open = false;
            // Also ends any hold.
            heldBy = null;
        }

        private void OnDestroy()
        {
            all.Remove(this);
        }
    }

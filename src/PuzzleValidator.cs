using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace BigPuzzleSDK
{
    /// <summary>
    /// Copies the game's answer screen under this object. A check shows "checking" for CheckSeconds
    /// and then shows right or wrong. A right answer wins the puzzle, and a wrong one fires the
    /// incorrect event. The host drives every state change.
    /// </summary>
    public class PuzzleValidator : MonoBehaviour
    {
        // The screen on the ticket teller that says correct or incorrect.
        private const string ExactPath = "LandmarksPlayerCountAny/TellerWindow/Positioner/PegTileValidatorWithScreenAndButton/BasicStandaloneValidatorScreen";

        // The screen's object name, and the end of the path of the screen to prefer when searching.
        private const string ScreenName = "BasicStandaloneValidatorScreen";
        private const string PreferredPath = "TellerWindow/Positioner/PegTileValidatorWithScreenAndButton/BasicStandaloneValidatorScreen";
        // The copy's object name. Skipped when searching for the original.
        private const string CopyName = "VanillaValidatorScreen";

        // The screen's own states.
        private const int StateOff = 0;
        private const int StateBlank = 1;
        private const int StateChecking = 4;
        private const int StateSuccess = 2;
        private const int StateFail = 3;

        private bool correct;

        // How long the screen shows checking before the result, in seconds.
        private const float CheckSeconds = 5f;
        // When the result will be shown, or 0 when there is none waiting.
        private float resultAt;
        private PuzzleEvent onIncorrect;
        private PuzzlePokeButton pokeButton;
        private TrackedPeckState screenState;

        // Whether the screen has been set up yet, and whether it is on.
        private bool primed;
        private bool active = true;

        // Whether the puzzle wants the screen on.
        private bool desired = true;

        // The copy's switches and states, and the ticket ids they are given.
        private readonly List<PeckSwitch> switches = new List<PeckSwitch>();
        private readonly List<TrackedPeckState> states = new List<TrackedPeckState>();
        private List<ushort> ticketIds = new List<ushort>();
        // The numbers the copied parts came with, kept by the first AssignTickets pass before it
        // writes theirs over them: the slots that Start moves the parts out of.
        private readonly List<ushort> originalTickets = new List<ushort>();

        // Whether the screen should be on: the puzzle wants it and the puzzle above it is on.
        private bool Wanted()
        {
            return desired && PuzzleSDK.IsOnFor(transform);
        }

        public PuzzleValidator(IntPtr ptr) : base(ptr) { }

        public bool IsCorrect { get { return correct; } }

        /// <summary> Whether the screen is currently turned on. </summary>
        public bool IsOn { get { return active; } }

        // Finds the vanilla screen and copies it under this object, keeping its world scale.
        internal void SetupValidator(int index)
        {
            ManualLogSource log = Plugin.log;
            GameObject original = Templates.Find(ExactPath);
            if (original == null)
            {
                // Search the loaded screens by name, skipping our own copies and preferring the one on the
                // preferred path.
                foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<ValidatorDisplay>()))
                {
                    ValidatorDisplay s = o.TryCast<ValidatorDisplay>();
                    // Accepts the exact name or the name with a " (" suffix, so numbered copies of
                    // the screen still match.
                    if (s == null || !NameMatches(s.name, ScreenName)) continue;
                    string path = PathOf(s.transform);
                    if (path.Contains(CopyName)) continue;
                    if (original == null) original = s.gameObject;
                    if (path.EndsWith(PreferredPath)) { original = s.gameObject; break; }
                }
                // Reported even when the search found nothing. The warning below then ends setup.
                Templates.FoundBySearch(this, null, ExactPath, original);
            }
            if (original == null)
            {
                log.LogWarning($"[PuzzleValidator] No vanilla validator screen is loaded, so '{name}' has nothing to copy.");
                return;
            }

            Vector3 screenScale = original.transform.lossyScale;

            GameObject copy = Templates.Clone(original, transform);
            copy.name = CopyName;
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            copy.SetActive(true);
            // The scale is divided by this object's world scale so the copy keeps the original's
            // world size. For example, an original at world scale 2 under a parent at 4 gets local
            // scale 0.5. A zero axis keeps the raw scale to avoid dividing by zero.
            Vector3 ownScale = transform.lossyScale;
            copy.transform.localScale = new Vector3(
                Mathf.Approximately(ownScale.x, 0f) ? screenScale.x : screenScale.x / ownScale.x,
                Mathf.Approximately(ownScale.y, 0f) ? screenScale.y : screenScale.y / ownScale.y,
                Mathf.Approximately(ownScale.z, 0f) ? screenScale.z : screenScale.z / ownScale.z);

            // Every renderer on the copy is shown.
            foreach (Il2CppObjectBase o in copy.GetComponentsInChildren(Il2CppType.Of<Renderer>(), true))
            {
                Renderer r = o.TryCast<Renderer>();
                if (r != null) r.enabled = true;
            }

            // This object's own renderer and collider are hidden.
            Renderer own = GetComponent<Renderer>();
            if (own != null) own.enabled = false;
            Collider ownCollider = GetComponent<Collider>();
            if (ownCollider != null) ownCollider.enabled = false;

            // The state that drives the screen is the one on the copy's root object only.
            screenState = copy.GetComponent<TrackedPeckState>();
            foreach (Il2CppObjectBase o in copy.GetComponentsInChildren(Il2CppType.Of<PeckSwitch>(), true))
            {
                PeckSwitch ps = o.TryCast<PeckSwitch>();
                if (ps != null) switches.Add(ps);
            }
            foreach (Il2CppObjectBase o in copy.GetComponentsInChildren(Il2CppType.Of<TrackedPeckState>(), true))
            {
                TrackedPeckState ts = o.TryCast<TrackedPeckState>();
                if (ts != null) states.Add(ts);
            }
            if (screenState == null)
                log.LogWarning($"[PuzzleValidator] '{name}': the screen has no state, so Check() can only fire the events.");

            // The copy's switches and states get tickets of their own.
            ticketIds = Tickets.Allocate(switches.Count + states.Count, null, "C:\\Users\\Evnelia\\Documents\\GitHub\\big-puzzle-sdk\\Mod\\PuzzleValidator.cs");
            // Only the ids are set here. Registering with the ticket office waits until Start.
            AssignTickets(register: false);
        }

        /// <summary> Whether an object's name is the given one, with or without a copy suffix on it. </summary>
        private static bool NameMatches(string actual, string wanted)
        {
            return actual == wanted || actual.StartsWith(wanted + " (");
        }

        private static string PathOf(Transform t)
        {
            string path = t.name;
            for (Transform p = t.parent; p != null; p = p.parent) path = p.name + "/" + path;
            return path;
        }

        // Hands every switch and state its ticket id, in the same order everywhere, and registers them
        // with the ticket office when asked to.
        private void AssignTickets(bool register)
        {
            int n = 0;
            foreach (PeckSwitch t in switches)
            {
                // The old ticket is needed to remove the stale entry, so the first pass keeps it
                // before t.ticket is overwritten.
                if (!register) originalTickets.Add(t.ticket);
                if (register) Register(t.Cast<LobbyNetworking.ITicketed>(), originalTickets[n], ticketIds[n]);
                t.useTicket = true;
                t.ticket = ticketIds[n];
                t.shellReference = new SeaShell.ShellReference(ticketIds[n]);
                n++;
            }
            foreach (TrackedPeckState t in states)
            {
                if (!register) originalTickets.Add(t.ticket);
                if (register) Register(t.Cast<LobbyNetworking.ITicketed>(), originalTickets[n], ticketIds[n]);
                t.ticket = ticketIds[n];
                t.shellReference = new SeaShell.ShellReference(ticketIds[n]);
                n++;
            }
        }

        /// <summary>
        /// Moves an item to its new id in the ticket office's map. The old entry is removed only
        /// when it points at this same item, so another object's ticket is left alone. Without an
        /// office nothing happens, and any error is ignored.
        /// </summary>
        private static void Register(LobbyNetworking.ITicketed item, ushort current, ushort wanted)
        {
            LobbyNetworking.TicketOffice office = LobbyNetworking.TicketOffice.instance;
            if (office == null) return;
            try
            {
                var map = office.tickets;
                if (current != wanted && map.ContainsKey(current)
                    && map[current].Pointer == item.Pointer) map.Remove(current);
                map[wanted] = item;
            }
            catch (Exception) { }
        }

        private void Start()
        {
            AssignTickets(register: true);

            // Every press of the button checks the screen.
            if (pokeButton != null)
            {
                // The button does not re-enable itself after a timeout. ShowResult makes it
                // clickable again.
                pokeButton.autoEnableSeconds = 0f;
                pokeButton.pressedHook += Check;
            }
        }

        // The first frame sets the screen up; after that the host follows whether the screen is wanted.
        // A waiting result is shown when its time has come.
        private void Update()
        {
            if (!primed)
            {
                // Runs on every player. SetScreen still changes the state only on the host.
                primed = true;
                active = Wanted();
                SetScreen(active ? StateBlank : StateOff);
                if (pokeButton != null) pokeButton.SetClickable(active);
            }
            else if (PuzzleSDK.IsHost)
            {
                // After the first frame, only the host switches the screen when the puzzle above
                // it turns on or off.
                if (Wanted() != active) Apply(Wanted());
            }

            // Shows the result once the checking time has passed.
            if (resultAt > 0f && Time.time >= resultAt)
            {
                resultAt = 0f;
                ShowResult();
            }
        }

        /// <summary>Sets the state the screen is showing. Host only.</summary>
        private void SetScreen(int value)
        {
            if (screenState == null) return;
            if (!PuzzleSDK.IsHost) return;
            try { screenState.SetState(value); }
            catch (Exception e) { Plugin.log.LogWarning($"[PuzzleValidator] '{name}' could not set the screen to {value}: {e.GetType().Name}: {e.Message}"); }
        }

        /// <summary> Marks the screen correct (true) or incorrect (false). </summary>
        public void SetCorrect(bool value)
        {
            if (!PuzzleSDK.IsHost) return;
            correct = value;
        }

        /// <summary>Turns the screen on so the crew can see it. Host only.</summary>
        public void TurnOn()
        {
            if (!PuzzleSDK.IsHost) return;
            desired = true;
            // If the puzzle above is off, nothing changes now. Update turns the screen on once the
            // puzzle is on.
            if (Wanted()) Apply(true);
        }

        /// <summary>
        /// Turns the screen off and makes its button unclickable. Host only.
        /// </summary>
        public void TurnOff()
        {
            if (!PuzzleSDK.IsHost) return;
            desired = false;
            // Turning off an inactive screen does nothing.
            if (active) Apply(false);
        }

        // Switches the screen on or off, drops any waiting result and sets whether the button can be pressed.
        private void Apply(bool value)
        {
            active = value;
            // Any waiting result is dropped, so a screen switched during a check never shows a
            // result or wins.
            resultAt = 0f;
            // Before the first Update the screen state is left alone, because that frame sets it.
            if (primed) SetScreen(value ? StateBlank : StateOff);
            if (pokeButton != null) pokeButton.SetClickable(value);
        }

        /// <summary>
        /// Checks the screen. The result is shown a few seconds later, like the vanilla screen. Host only.
        /// </summary>
        public void Check()
        {
            if (!PuzzleSDK.IsHost) return;
            // A screen that is turned off does not take a check.
            if (!active) return;
            // A second press during a check is ignored and does not restart the delay.
            if (resultAt > 0f) return;   // a check is still running
            SetScreen(StateChecking);
            resultAt = Time.time + CheckSeconds;
        }

        // Shows the result: on a correct answer the puzzle is won, otherwise the incorrect event fires.
        private void ShowResult()
        {
            SetScreen(correct ? StateSuccess : StateFail);

            if (correct)
            {
                PuzzleSDK puzzle = PuzzleSDK.Of(transform);
                if (puzzle != null) puzzle.Win();
            }
            else
            {
                if (onIncorrect != null) onIncorrect.Invoke();
            }

            // The button can be pressed again, but only while the screen is on.
            if (pokeButton != null && active) pokeButton.SetClickable(true);
        }
    }
}

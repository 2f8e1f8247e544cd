using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Mirror;

namespace BigPuzzleSDK
{
    /// <summary>A validator whose digits COUNT UP to the answer, then reveal whether it's correct —
    /// nothing is shown beforehand. Put it on a copy of the gameplay "validator". Give it a
    /// <see cref="PuzzleCountInput"/> and tell it the answer with <see cref="SetAnswer"/>.</summary>
    public class PuzzleCountValidator : PuzzleVanillaCopy
    {
        private PuzzleCountInput input;
        private PuzzleEvent onIncorrect;
        private PuzzlePokeButton pokeButton;

        /// <summary>
        /// Result codes are the values pushed through syncResult, so every player must agree on
        /// these numbers; renumbering breaks older peers mid-session.
        /// </summary>
        private const int None = 0, Correct = 1, Incorrect = 2, Checking = 3, Off = 4;
        private ValidatorDisplay screen;
        private CountingDisplay digits;
        private SyncedValue syncResult, syncAnswer;
        private int result = None;
        /// <summary>
        /// -1 in shownResult/shownNumber means "nothing pushed yet", which forces the next Watch to
        /// write the display.
        /// </summary>
        private int answer = -1, shownResult = -1, shownNumber = -1;
        private int checkedValue = -1, lastValue = -1, shownAnswer = 0;
        private int countShown;
        private float nextStepAt = -1f;
        private float refreshAt1 = -1f, refreshAt2 = -1f;
        private float checkDoneAt = 0f;
        private const float ResultPause = 2.5f;
        private const int MaxAnswer = 99;        // counter displays only 0-99

        public PuzzleCountValidator(IntPtr ptr) : base(ptr) { }

        /// <summary>The count it reveals.</summary>
        public int Answer => answer;
        public bool IsCorrect => result == Correct;

        internal PuzzleCountInput Input => input;
        internal void AutoLink(PuzzleCountInput only) { if (input == null) input = only; }

        /// <summary>True while it's counting up.</summary> public bool IsChecking => result == Checking;
        /// <summary>True if it's switched on.</summary> public bool IsOn => result != Off;
        private bool desired = true;
        internal bool IsDesired => desired;

        // ---- setup -----------------------------------------------------------------

        internal void SetupScreen(GameObject copy)
        {
            screen = copy.GetComponentInChildren(Il2CppType.Of<ValidatorDisplay>(), true)?.TryCast<ValidatorDisplay>();
            digits = copy.GetComponentInChildren(Il2CppType.Of<CountingDisplay>(), true)?.TryCast<CountingDisplay>();
            shownAnswer = answer;
            syncResult = new SyncedValue(transform, "count result " + name, false, false);
            syncAnswer = new SyncedValue(transform, "count answer " + name, false, false);
            if (input == null)
                Plugin.log.LogWarning($"[PuzzleCountValidator] '{name}' has no Input set, so Check() is always incorrect.");
        }

        internal void StartScreen()
        {
            if (pokeButton != null)
            {
                pokeButton.autoEnableSeconds = 0f;
                pokeButton.pressedHook += Check;
            }
            if (syncResult == null) return;
            syncAnswer.onChanged = a => { shownAnswer = a; Refresh(); };
            syncResult.onChanged = r => { result = r; Refresh(); };
            syncAnswer.Register();
            syncResult.Register();
        }

        // Counting pace: starts slow (0.3 s per number) and slows further over the run, so it ends
        // at whatever the answer is.
        private static float StepDelay(int step, int target)
        {
            // A target of 0 uses f = 1, so the single delay is 1 s rather than dividing by zero.
            float f = target > 0 ? (float)step / target : 1f;
            // Delay runs from about 0.3 s early on to 1.0 s on the last step; with target 10, step
            // 5 waits 0.3 + 0.7 * 0.25 = 0.475 s.
            return 0.3f + 0.7f * f * f;
        }

        // Total seconds the count-up takes for a count: the sum of StepDelay for steps 1..target.
        private static float CountUpSeconds(int target)
        {
            float total = 0f;
            // Starts at 1 to match Watch, which waits StepDelay(1) before the first tick; a target
            // of 0 gives 0 seconds.
            for (int i = 1; i <= target; i++) total += StepDelay(i, target);
            return total;
        }

        /// <summary>
        /// Two delayed redraws (0.5 s and 2 s) re-push the screen and digits in case the first
        /// write after a sync change doesn't take.
        /// </summary>
        private void Refresh() { shownResult = -1; shownNumber = -1; refreshAt1 = Time.time + 0.5f; refreshAt2 = Time.time + 2f; }

        // True when this puzzle should be shown switched on.
        private bool Wanted() { return desired && PuzzleSDK.IsOnFor(transform); }

        // Reconcile the on/off state with the room (called from Watch on the host).
        private void SyncPower()
        {
            bool on = Wanted();
            // Off is entered and left through SetResult so clients follow; the button is kept in
            // step so an off validator can't be pressed.
            if (!on && result != Off) { SetResult(Off); if (pokeButton != null) pokeButton.SetClickable(false); }
            else if (on && result == Off) { SetResult(None); if (pokeButton != null) pokeButton.SetClickable(true); }
        }

        internal void Watch()
        {
            if (PuzzleSDK.IsHost) SyncPower();
            if (refreshAt1 > 0f && Time.time >= refreshAt1)
            {
                refreshAt1 = -1f;
                shownResult = -1; shownNumber = -1;
            }
            else if (refreshAt2 > 0f && Time.time >= refreshAt2)
            {
                refreshAt2 = -1f;
                shownResult = -1; shownNumber = -1;
            }
            if (PuzzleSDK.IsHost)
            {
                if (result == Checking && Time.time >= checkDoneAt)
                {
                    // A missing input always counts as wrong, even when the answer is -1 and
                    // checkedValue was set to -1.
                    bool right = input != null && checkedValue == answer;
                    SetResult(right ? Correct : Incorrect);
                    if (right) { var s = PuzzleSDK.Of(transform); if (s != null) s.Win(); }   // solved
                    else if (onIncorrect != null) onIncorrect.Invoke();
                    // The button is made clickable again only if power wasn't cut while counting.
                    if (pokeButton != null && result != Off) pokeButton.SetClickable(true);
                }
                int v = input != null ? input.Value : 0;     // resting again after solving/failing
                // After a verdict, dialling a different number returns to the resting screen;
                // dialling back to the checked value keeps the verdict. A number dialled while
                // counting is looked at once the verdict is in.
                if (v != lastValue && result != Checking) { lastValue = v; if ((result == Correct || result == Incorrect) && v != checkedValue) SetResult(None); }
            }
            // Decide what to show, then push it to the digits/lights only when it changes.
            int goal = Mathf.Clamp(shownAnswer, 0, MaxAnswer);
            int show;
            if (result == Checking)
            {
                // countShown only ever moves forward: time passing isn't a reason to count backwards.
                if (nextStepAt < 0f) { countShown = 0; nextStepAt = Time.time + StepDelay(1, goal); }
                // Catches up several steps in one frame after a stall, so the count stays on the
                // same timeline as checkDoneAt.
                while (countShown < goal && Time.time >= nextStepAt) { countShown++; nextStepAt += StepDelay(countShown + 1, goal); }
                show = countShown;
            }
            else
            {
                // Leaving Checking resets the counter so the next check starts again from 0.
                countShown = 0; nextStepAt = -1f;
                show = (result == Correct || result == Incorrect) ? goal : 0;
            }
            if (show != shownNumber)
            {
                shownNumber = show;
                // Display calls into the game can throw; a failed write is dropped and retried on
                // the next change or refresh.
                try { if (digits != null) digits.SetValue(show); }
                catch (Exception) { }
            }
            if (result != shownResult)
            {
                shownResult = result;
                var st = result == Correct ? ValidatorDisplay.ValidatorState.Correct
                       : result == Incorrect ? ValidatorDisplay.ValidatorState.Incorrect
                       : result == Checking ? ValidatorDisplay.ValidatorState.Checking
                       : result == Off ? ValidatorDisplay.ValidatorState.Nothing
                       : ValidatorDisplay.ValidatorState.Awaiting;
                try { if (screen != null) screen.SetDisplay(st); }
                catch (Exception) { }
            }
        }

        private void SetResult(int r) { result = r; if (syncResult != null) syncResult.Push(r); }

        /// <summary>Counts up to the answer and reveals the verdict (pausing briefly first).</summary>
        public void Check()
        {
            // Ignored while counting or off so a second press can't restart the timer or fire
            // during a check.
            if (!PuzzleSDK.IsHost || result == Checking || result == Off) return;
            checkedValue = input != null ? input.Value : -1;
            lastValue = checkedValue;             // so a lingering setup value doesn't look "changed"
            shownAnswer = answer;
            // The clamped answer is pushed before Checking so clients count toward the right
            // number when the result changes.
            if (syncAnswer != null) syncAnswer.Push(Mathf.Clamp(answer, 0, MaxAnswer));
            // Total wait = count-up time plus a 2.5 s pause before the verdict, using the same
            // clamp as the display.
            checkDoneAt = Time.time + CountUpSeconds(Mathf.Clamp(answer, 0, MaxAnswer)) + ResultPause;
            SetResult(Checking);
        }

        /// <summary>Tells it the count it reveals. Host only.</summary>
        public void SetAnswer(int value) { if (!PuzzleSDK.IsHost) return; answer = value; if (result != Off) SetResult(None); }

        /// <summary>Switches it on (back to its resting screen).</summary>
        public void TurnOn() { if (!PuzzleSDK.IsHost) return; desired = true; if (!Wanted()) return; SetResult(None); if (pokeButton != null) pokeButton.SetClickable(true); }
        /// <summary>Switches it off (dark screen, won't respond).</summary>
        public void TurnOff() { if (!PuzzleSDK.IsHost) return; desired = false; SetResult(Off); if (pokeButton != null) pokeButton.SetClickable(false); }
    }
}

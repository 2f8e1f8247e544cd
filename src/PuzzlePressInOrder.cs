using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace BigPuzzleSDK;

/// <summary>
/// Lights come on one at a time, each picked at random from the usable pairs, and the player has to
/// press the button paired with the lit light. Pressing any other button fails. Each correct press
/// ticks the progress bars, and the puzzle ends when one of them is full.
///
/// A pair that is missing its light or its button is skipped with a warning rather than failing
/// the whole puzzle.
///
/// With <see cref="holdAtEnd"/> on, each light stays on for a fixed time instead, and the lit
/// button has to be held when that time runs out.
/// </summary>
public class PuzzlePressInOrder : MonoBehaviour
{
    public PuzzlePressInOrder(IntPtr ptr) : base(ptr) { }

    // The pairs: lights[i] goes with buttons[i]. A pair missing its light or its button is
    // skipped with a warning.
    private List<PuzzleLight> lights;
    private List<PuzzleButtonBase> buttons;

    /// <summary>How many correct presses fill the progress bars. Default 5.</summary>
    private int rounds = 5;

    /// <summary>With holdAtEnd, how many seconds each light stays on (at least 0.5). Default 5.</summary>
    private float phaseSeconds = 5f;

    // Bars that count the correct presses. Begin sets their total to rounds and resets them. The
    // puzzle ends when one of them is full.
    private List<PuzzleProgressBar> progressBars;

    // Bars that show how much time the current light has left when holdAtEnd is on. They also
    // show a failure.
    private List<PuzzleProgressBar> phaseBars;

    // When on, presses are ignored. Instead, when a light's time runs out, its button must be held
    // and no other button may be held. When off, pressing the lit button succeeds at once and
    // pressing any other button fails.
    private bool holdAtEnd = false;

    private PuzzleEvent onBegin;
    private PuzzleEvent onFail;
    private PuzzleEvent onEnd;

    private const float NextLightDelay = 0.5f;
    /// <summary>
    /// Set only while the puzzle is between Begin and Finish; Update and OnPairPressed do nothing
    /// while it is false.
    /// </summary>
    private bool running;
    private float nextAt;
    private float phaseEnd;
    private float phaseLength;

    // The indices of the complete pairs, and the poke buttons among them.
    private readonly List<int> usable = new List<int>();
    private readonly Dictionary<int, PuzzlePokeButton> pokeAt = new Dictionary<int, PuzzlePokeButton>();
    /// <summary>
    /// Index of the lit pair, or -1 while no light is on and Update is counting down to the next
    /// one.
    /// </summary>
    private int target = -1;

    public bool IsRunning
    {
        get { return running; }
    }

    private void Start()
    {
        ManualLogSource log = Plugin.log;
        // Takes the longer list so a light or button without a partner is still reported as a
        // skipped pair.
        int count = Math.Max(lights != null ? lights.Count : 0, buttons != null ? buttons.Count : 0);
        for (int i = 0; i < count; i++)
        {
            PuzzleLight l = (lights != null && i < lights.Count) ? lights[i] : null;
            PuzzleButtonBase b = (buttons != null && i < buttons.Count) ? buttons[i] : null;
            if (l == null || b == null)
            {
                log.LogWarning($"[PuzzlePressInOrder] '{name}': pair {i + 1} is missing its {(l == null ? "light" : "button")}, so it is skipped.");
                continue;
            }
            // Copies the loop index so each hook keeps its own pair number, not the final value of
            // i.
            int pair = i;
            b.pressedHook += () => OnPairPressed(pair);
            PuzzlePokeButton pb = b.TryCast<PuzzlePokeButton>();
            if (pb != null) pokeAt[pair] = pb;
            usable.Add(i);
        }
        if (usable.Count == 0)
            log.LogWarning($"[PuzzlePressInOrder] '{name}' has no complete light and button pair, so Begin() does nothing.");
    }

    private void Update()
    {
        if (!running || !PuzzleSDK.IsHost) return;
        if (target >= 0)
        {
            // Without holdAtEnd the light waits for a press.
            if (!holdAtEnd) return;
            // For example, with a 5 second phase and 2 seconds left, the bars show 0.4 of their
            // length.
            if (Time.time >= phaseEnd) EndPhase();
            else DrainPhaseBars((phaseEnd - Time.time) / phaseLength);
            return;
        }
        if (Time.time < nextAt) return;
        // Random.Range with ints excludes the upper bound, so this picks from 0 to usable.Count -
        // 1. The same pair can come up twice in a row.
        target = usable[UnityEngine.Random.Range(0, usable.Count)];
        lights[target].TurnOn();
        // Clamped here rather than when set, so a phaseSeconds of 0 still gives a 0.5 second
        // phase, which also keeps the division in Update above zero.
        phaseLength = Math.Max(0.5f, phaseSeconds);
        phaseEnd = Time.time + phaseLength;
        if (holdAtEnd) DrainPhaseBars(1f);
    }

    private void DrainPhaseBars(float fraction)
    {
        if (phaseBars == null) return;
        foreach (PuzzleProgressBar b in phaseBars)
            if (b != null) b.ShowDrain(fraction);
    }

    private bool IsHeld(int pair)
    {
        PuzzleButtonBase b = buttons[pair];
        if (b == null) return false;
        PuzzleButton pad = b.TryCast<PuzzleButton>();
        if (pad != null) return pad.IsHeld;
        PuzzlePresenceSensor sensor = b.TryCast<PuzzlePresenceSensor>();
        return sensor != null && sensor.IsHeld;
    }

    private void EndPhase()
    {
        DrainPhaseBars(0f);
        // The lit button must be held and every other usable button must be released. Holding two
        // buttons fails even when one of them is the right one.
        bool allHeld = IsHeld(target);
        foreach (int p in usable)
            if (p != target && IsHeld(p)) allHeld = false;
        if (!allHeld)
        {
            Finish();
            FailBars();
            if (onFail != null) onFail.Invoke();
            if (onEnd != null) onEnd.Invoke();
        }
        else Succeed();
    }

    private void Succeed()
    {
        lights[target].TurnOff();
        // Clearing target makes Update wait for nextAt before it lights the next pair.
        target = -1;
        bool done = false;
        if (progressBars != null)
        {
            foreach (PuzzleProgressBar b in progressBars)
            {
                if (b == null) continue;
                b.Increment();
                // Every bar is incremented before the check, so bars with different totals all
                // advance together. The first bar to fill ends the puzzle.
                if (b.IsFull) done = true;
            }
        }
        if (done)
        {
            Finish();
            if (onEnd != null) onEnd.Invoke();
        }
        else nextAt = Time.time + NextLightDelay;
    }

    private void OnPairPressed(int pair)
    {
        // In hold mode presses are ignored, so a press can never fail a hold round.
        if (!running || !PuzzleSDK.IsHost || holdAtEnd) return;
        // A poke button is made clickable again after each press.
        PuzzlePokeButton poke;
        if (pokeAt.TryGetValue(pair, out poke) && poke != null) poke.SetClickable(true);
        // A press with no light on is ignored and does not fail.
        if (target < 0) return;
        if (pair != target)
        {
            // Finish runs before FailBars because Finish resets the phase bars. FailBars then
            // shows the failure look on top of that reset state.
            Finish();
            FailBars();
            if (onFail != null) onFail.Invoke();
            if (onEnd != null) onEnd.Invoke();
            return;
        }
        Succeed();
    }

    private void FailBars()
    {
        if (progressBars != null)
            foreach (PuzzleProgressBar b in progressBars)
                if (b != null) b.Fail();
        if (phaseBars != null)
            foreach (PuzzleProgressBar b in phaseBars)
                if (b != null) b.Fail();
    }

    private void Finish()
    {
        running = false;
        target = -1;
        foreach (int p in usable) lights[p].TurnOff();
        if (phaseBars != null)
            foreach (PuzzleProgressBar b in phaseBars)
                if (b != null) b.Reset();
    }

    /// <summary>Starts the puzzle and resets the progress bars to a total of <see cref="rounds"/>. Call it again to start over.</summary>
    public void Begin()
    {
        if (!PuzzleSDK.IsHost) return;
        if (usable.Count == 0) return;
        // Turns off any light left on from an earlier run, so calling Begin again restarts
        // cleanly.
        Finish();
        if (progressBars != null)
            foreach (PuzzleProgressBar b in progressBars)
                if (b != null)
                {
                    b.SetTotal(Math.Max(1, rounds));
                    b.Reset();
                }
        running = true;
        // Setting nextAt to now lights the first pair on the next host Update, with no delay.
        nextAt = Time.time;
        if (onBegin != null) onBegin.Invoke();
    }

    /// <summary>Stops the puzzle and shows the bars as failed.</summary>
    public void End()
    {
        if (!PuzzleSDK.IsHost || !running) return;
        Finish();
        FailBars();
        if (onEnd != null) onEnd.Invoke();
    }
}

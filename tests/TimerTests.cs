/*
 * These tests build timer and progress-bar puzzles from Kit helpers, drive them with button
 * presses, pickups and waits, and read each show command's output back in order. The timer test
 * wires its buttons to the timer's methods and links a bar that drains with it. The spawner test
 * dispenses a timer, lets it ring and places it in the goal. The bar test traces a bar's value and
 * state through increments, failure, reset and a new total.
 */
namespace BigPuzzleSDK.Tests;

/// <summary>The countdown timer, the timer dispenser and its goal, and progress bars, played in the stand-in game.</summary>
public class TimerTests
{
    private static string[] Press(string path) => AnswerTests.Press(path);

    [Fact]
    public void TheTimerCountsDownFromEventsDrainsItsBarFinishesAndKeepsItsSizeUnderAScaledPlaceholder()
    {
        using var game = new Game();
        // This refers to the PuzzleTimer on child 0, Timer, which every button below calls.
        const string T = "0|BigPuzzleSDK.PuzzleTimer|0";
        // The Replace gives the Timer object a scale of 2, which checks that the copy under the
        // placeholder keeps its size. Done starts inactive until onFinished marks it.
        game.Pack("t.puzzlepack", Kit.Puzzle("t.clock", "Clock", new[] {
            Kit.S(0, "PuzzleTimer", new { name = "progressBars", kind = "ref", isArray = true, items = new[] { "1|BigPuzzleSDK.PuzzleProgressBar|0" } },
                Kit.Event("onFinished", Kit.Mark(6, true))),
            Kit.S(1, "PuzzleProgressBar"),
            Kit.S(2, "PuzzleButton", Kit.Event("onPressed", Kit.Call(T, "StartTimer"))),
            Kit.S(3, "PuzzleButton", Kit.Event("onPressed", Kit.Call(T, "PauseTimer"))),
            Kit.S(4, "PuzzleButton", Kit.Event("onPressed", Kit.Call(T, "ResetTimer"))),
            Kit.S(5, "PuzzleButton", Kit.Event("onPressed", Kit.Call(T, "SetDuration", "float", "3"))) }),
            Kit.Bundle("", "Timer", "Bar", "Go", "Pause", "Reset", "Short", "!Done").Replace("\"name\":\"Timer\",", "\"name\":\"Timer\",\"scale\":[2,2,2],"));
        const string text = "show Clock/Timer/VanillaTimer/textFront";

        // Splitting on "] show " and dropping the first piece leaves one entry per show command,
        // in the order the commands were given: ten in all.
        string[] shows = game.Run(["wait 3", .. Press("Clock/Go"), "wait 2", text, "show Clock/Bar", .. Press("Clock/Pause"), "wait 2", text,
            .. Press("Clock/Reset"), text, .. Press("Clock/Short"), .. Press("Clock/Go"), "wait 0.8", text, "show Clock/Bar", "show Clock/Done",
            "wait 2", text, "show Clock/Bar", "show Clock/Done"]).Split("] show ")[1..];

        // The original's text sits 0.5 above it: so it does in the copy under the placeholder at scale 2.
        Assert.Contains("textFront at (0, 1.5, 0): TextMeshProUGUI (\"00:58\")", shows[0]);
        Assert.Contains("ProgressDisplay (1 Standard)", shows[1]);
        Assert.Contains("(\"00:58\")", shows[2]);
        Assert.Contains("(\"00:00\")", shows[3]);
        // After the duration is set to 3 and the timer restarted, the text reads 00:02 while the
        // bar is at 0.6. Two seconds later both reach zero and onFinished activates Done.
        Assert.Contains("(\"00:02\")", shows[4]);
        Assert.Contains("ProgressDisplay (0.6 Standard)", shows[5]);
        Assert.Contains("Done (inactive)", shows[6]);
        Assert.Contains("(\"00:00\")", shows[7]);
        Assert.Contains("ProgressDisplay (0 Standard)", shows[8]);
        Assert.Contains("Done at", shows[9]);
    }

    [Fact]
    public void TheDispensedTimerRunsForTheSpawnersTimeAndPlacingItInTheGoalFiresTimerPlaced()
    {
        using var game = new Game();
        game.Pack("o.puzzlepack", Kit.Puzzle("t.obby", "Obby", new[] {
            Kit.S(0, "PuzzleTimerSpawner", Kit.F("time", "float", "2")), Kit.S(1, "PuzzleTimerGoal", Kit.Event("onTimerPlaced", Kit.Mark(2, true))) }),
            Kit.Bundle("", "Spawner", "Goal", "!Placed"));
        // This is the path of the dispensed Pomodoro under the spawner's home, used for winding,
        // showing and picking it up.
        const string timer = "Obby/Spawner/VanillaTimerSpawner/DispenserHome/Pomodoro";

        string[] shows = game.Run("wait 3", "press " + timer + "/WindSwitch", "wait 1", "show " + timer + "/TimerState", "wait 1.5",
            "show " + timer + "/TimerState", "pickup " + timer, "wait 0.5", "show Obby/Placed",
            "pin Obby/Goal/VanillaTimerGoal/PlacementCastable/pomodoro_holder", "wait 0.5", "show Obby").Split("] show ")[1..];

        // The game's timer runs 10 seconds: this one rang after 2.
        Assert.Contains("TrackedPeckState (state 1 ", shows[0]);
        // State 1 one second after winding turns to state 0 by 2.5 seconds, past the spawner's
        // time of 2.
        Assert.Contains("TrackedPeckState (state 0 ", shows[1]);
        Assert.Contains("Placed (inactive)", shows[2]);
        // Pinning the timer into the goal's holder puts it at the holder's position and fires
        // onTimerPlaced, which activates Placed.
        Assert.Contains("pomodoro_holder at (1, 1, 0): PropHome\n          Pomodoro at (1, 1, 0)", shows[3]);
        Assert.Contains("  Placed at", shows[3]);
    }

    [Fact]
    public void TheBarStartsFromItsSavedValuesStepsFillsFailsAndResets()
    {
        using var game = new Game();
        // This refers to the first bar, which starts at 2 of 4 in state 2. Each time it fills, it
        // calls Increment on the bar at child 1, whose total is 10.
        const string B = "0|BigPuzzleSDK.PuzzleProgressBar|0";
        game.Pack("b.puzzlepack", Kit.Puzzle("t.bars", "Bars", new[] {
            Kit.S(0, "PuzzleProgressBar", Kit.F("current", "int", "2"), Kit.F("total", "int", "4"), Kit.F("state", "enum", "2"),
                Kit.Event("onFull", Kit.Call("1|BigPuzzleSDK.PuzzleProgressBar|0", "Increment"))),
            Kit.S(1, "PuzzleProgressBar", Kit.F("total", "int", "10")),
            Kit.S(2, "PuzzleButton", Kit.Event("onPressed", Kit.Call(B, "Increment"))),
            Kit.S(3, "PuzzleButton", Kit.Event("onPressed", Kit.Call(B, "Fail"))),
            Kit.S(4, "PuzzleButton", Kit.Event("onPressed", Kit.Call(B, "Reset"))),
            Kit.S(5, "PuzzleButton", Kit.Event("onPressed", Kit.Call(B, "SetTotal", "int", "1"))) }),
            Kit.Bundle("", "Bar", "Fulls", "Inc", "Fail", "Reset", "Total"));
        const string bar = "show Bars/Bar", fulls = "show Bars/Fulls";

        string[] shows = game.Run(["wait 3", bar, .. Press("Bars/Inc"), "wait 1", bar, .. Press("Bars/Inc"), bar, fulls, .. Press("Bars/Reset"), bar,
            .. Press("Bars/Inc"), .. Press("Bars/Fail"), bar, "wait 1.5", bar, .. Press("Bars/Inc"), .. Press("Bars/Total"), bar, fulls]).Split("] show ")[1..];

        // Traced: 2/4 shows 0.5 in state Increment. One more increment and a second later it reads
        // 0.75 Standard, and the next gives 1 Victory, which fills the bar and takes Fulls to 1/10
        // = 0.1. Reset drops it to 0. Increment then Fail gives 0.25 Failure, back to 0 Standard
        // by 1.5 seconds later. One increment with a total of 1 gives Victory again, and Fulls
        // reaches 0.2.
        Assert.Equal(["0.5 Increment", "0.75 Standard", "1 Victory", "0.1 Increment", "0 Standard", "0.25 Failure", "0 Standard", "1 Victory", "0.2 Increment"],
            shows.Select(s => System.Text.RegularExpressions.Regex.Match(s, @"ProgressDisplay \(([^)]*)\)").Groups[1].Value));
    }
}

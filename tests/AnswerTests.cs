namespace BigPuzzleSDK.Tests;

/// <summary>The answer screen and the counting machine with its validator, played in the stand-in game.</summary>
public class AnswerTests
{
    /// <summary>A player pressing a PuzzleButton: hold, a moment, let go.</summary>
    internal static string[] Press(string path) => [$"hold {path}", "wait 0.2", "release", "wait 0.3"];

    private const string Screen = "Answer/Screen/VanillaValidatorScreen";

    /// <summary>Which of the screen's state objects is up, in the first `show` of the screen after that point of the log.</summary>
    private static string Up(string shown) =>
        new[] { "Off", "Awaiting", "Correct", "Incorrect", "Checking" }.Single(s => shown.Contains($"\n  {s} at"));

    [Fact]
    public void PokingItsButtonChecksOnlyWhileThePuzzleRunsThenWinsWhenCorrectOrFiresIncorrect()
    {
        using var game = new Game();
        game.Pack("a.puzzlepack", Kit.Puzzle("t.answer", "Answer", new[] {
            Kit.S(0, "PuzzlePokeButton"),
            Kit.S(1, "PuzzleValidator", Kit.F("pokeButton", "ref", "0|BigPuzzleSDK.PuzzlePokeButton|0"), Kit.Event("onIncorrect", Kit.Mark(5, true))),
            Kit.S(2, "PuzzleButton", Kit.Event("onPressed", Kit.Call("1|BigPuzzleSDK.PuzzleValidator|0", "SetCorrect", "bool", "1"))),
            Kit.S(3, "PuzzleStartSwitch") }, Kit.Event("onWin", Kit.Mark(4, true))),
            Kit.Bundle("", "Poke", "Screen", "Right", "Knob", "!Won", "!Wrong"));

        // The seven shows, in order, are: screen after a poke before the start, after the start
        // switch, one second into a check, once the check has ended, the whole puzzle, screen
        // after the Right press and a new check, and the Won object.
        string[] shows = game.Run(["wait 3", "poke Answer/Poke", "wait 1", "show " + Screen, "press Answer/Knob", "wait 1", "show " + Screen,
            "poke Answer/Poke", "wait 1", "show " + Screen, "wait 5", "show " + Screen, "show Answer",
            .. Press("Answer/Right"), "poke Answer/Poke", "wait 6", "show " + Screen, "show Answer/Won"]).Split("] show ")[1..];

        // The first poke comes before the start switch, so the screen stays Off. The validator's
        // correctness is only set when Right is pressed, so the first check ends Incorrect, which
        // fires onIncorrect and marks Wrong.
        Assert.Equal(["Off", "Awaiting", "Checking", "Incorrect"], shows[..4].Select(Up));
        Assert.Contains("  Wrong at", shows[4]);
        Assert.Contains("  Won (inactive)", shows[4]);
        Assert.Equal("Correct", Up(shows[5]));
        Assert.Contains("Won at", shows[6]);
    }

    [Fact]
    public void APegBoardSwitchesItOffWhileAPegIsMissingAndTellsItWhetherTheAnswerIsRight()
    {
        using var game = new Game();
        object Tile(int child, int image) => Kit.S(child, "PuzzlePegTile", Kit.F("imageSet", "enum", "0"), Kit.F("image", "int", image.ToString()));
        game.Pack("b.puzzlepack", Kit.Puzzle("t.answer", "Answer", new[] {
            Kit.S(0, "PuzzleDisplay", Kit.F("size", "enum", "0")), Tile(1, 0), Tile(2, 3), Kit.S(3, "PuzzlePegBoard", Kit.F("size", "enum", "0")),
            Kit.S(4, "PuzzleValidator", Kit.F("pokeButton", "ref", "5|BigPuzzleSDK.PuzzlePokeButton|0")), Kit.S(5, "PuzzlePokeButton") },
            Kit.Event("onWin", Kit.Mark(6, true))),
            Kit.Bundle("", "Display", "Blank", "Three", "Board", "Screen", "Poke", "!Won"));
        const string slot = "Answer/Board/" + Kit.Slot0, screen = "Answer/Screen/VanillaValidatorScreen";

        // The blank tile is found first: a wrong answer, then the right one.
        string[] shows = game.Run("wait 3", "show " + screen, "pickup PuzzleTile", "pin " + slot, "wait 1", "show " + screen,
            "poke Answer/Poke", "wait 6", "show " + screen, "pickup " + slot + "/PuzzleTile", "wait 1", "show " + screen, "drop",
            "pickup PuzzleTile", "pin " + slot, "wait 1", "poke Answer/Poke", "wait 6", "show " + screen, "show Answer/Won").Split("] show ")[1..];

        // Shows map to: no peg (Off), blank tile pinned (Awaiting), after poking (Incorrect), tile
        // lifted out again (Off), then the other tile pinned and poked (Correct).
        Assert.Equal(["Off", "Awaiting", "Incorrect", "Off", "Correct"], shows[..5].Select(Up));
        Assert.Contains("Won at", shows[5]);
    }

    [Fact]
    public void DiallingTheMachineCountsAndItsValidatorCountsUpToTheAnswerThenJudges()
    {
        using var game = new Game();
        const string V = "1|BigPuzzleSDK.PuzzleCountValidator|0";
        game.Pack("c.puzzlepack", Kit.Puzzle("t.count", "Count", new[] {
            Kit.S(0, "PuzzleCountInput", Kit.Event("onValueChanged", Kit.Call("4|BigPuzzleSDK.PuzzleProgressBar|0", "Increment"))),
            Kit.S(1, "PuzzleCountValidator", Kit.F("answer", "int", "3"), Kit.F("pokeButton", "ref", "2|BigPuzzleSDK.PuzzlePokeButton|0"),
                Kit.Event("onIncorrect", Kit.Mark(6, true))),
            Kit.S(2, "PuzzlePokeButton"),
            Kit.S(3, "PuzzleButton", Kit.Event("onPressed", Kit.Call(V, "SetAnswer", "int", "5"), Kit.Call("0|BigPuzzleSDK.PuzzleCountInput|0", "SetValue", "int", "99"))),
            Kit.S(4, "PuzzleProgressBar", Kit.F("total", "int", "20")),
            Kit.S(7, "PuzzleButton", Kit.Event("onPressed", Kit.Call(V, "TurnOff"))),
            Kit.S(8, "PuzzleButton", Kit.Event("onPressed", Kit.Call(V, "TurnOn"))) }, Kit.Event("onWin", Kit.Mark(5, true))),
            Kit.Bundle("", "Machine", "Check", "Poke", "Set", "Bar", "!Won", "!Wrong", "Off", "On"));
        // One turn of the counting machine: a press, then a short wait.
        string[] dial = ["press Count/Machine", "wait 0.2"];
        const string check = "show Count/Check/VanillaCountValidator";

        // The eleven shows are indexed 0 to 10: machine, bar, check twice, Won, then after Set
        // machine and bar again, check, Wrong, the check after TurnOff plus a poke, and the check
        // after TurnOn.
        string[] shows = game.Run(["wait 3", .. dial, .. dial, .. dial, "show Count/Machine", "show Count/Bar", "poke Count/Poke", "wait 1.2", check,
            "wait 4", check, "show Count/Won", .. Press("Count/Set"), .. dial, "show Count/Machine", "show Count/Bar", "poke Count/Poke", "wait 9", check,
            "show Count/Wrong", .. Press("Count/Off"), "poke Count/Poke", "wait 0.5", check, .. Press("Count/On"), check]).Split("] show ")[1..];

        Assert.Contains("valueStorage at (0, 1, 0): TrackedPeckState (state 3 ", shows[0]);
        Assert.Contains("CountingDisplay (3)", shows[0]);
        // Three turns each call Increment once on a bar of total 20, so 3 / 20 = 0.15.
        Assert.Contains("ProgressDisplay (0.15 ", shows[1]);
        // At 1.2 seconds into the check the digits are still counting up toward the value of 3, so
        // only 1 or 2 has been reached.
        Assert.Matches(@"ValidatorDisplay \(Checking\)[^\n]*\n\s*Digits at [^\n]*CountingDisplay \([12]\)", shows[2]);
        Assert.Matches(@"ValidatorDisplay \(Correct\)[^\n]*\n\s*Digits at [^\n]*CountingDisplay \(3\)", shows[3]);
        Assert.Contains("Won at", shows[4]);
        // Set to 99 and dialled one past it: written back as 99.
        Assert.Contains("valueStorage at (0, 1, 0): TrackedPeckState (state 99 ", shows[5]);
        Assert.Contains("CountingDisplay (99)", shows[5]);
        // The value of 99 is above the new answer of 5; the digits stop at 5 and the check ends
        // Incorrect, which fires onIncorrect.
        Assert.Matches(@"ValidatorDisplay \(Incorrect\)[^\n]*\n\s*Digits at [^\n]*CountingDisplay \(5\)", shows[7]);
        Assert.Contains("Wrong at", shows[8]);
        // After TurnOff a poke starts no check and the screen shows Nothing; TurnOn brings it back
        // to Awaiting.
        Assert.Contains("ValidatorDisplay (Nothing)", shows[9]);
        Assert.Contains("ValidatorDisplay (Awaiting)", shows[10]);
    }
}

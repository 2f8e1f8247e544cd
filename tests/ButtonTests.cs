/*
 * Checks the puzzle buttons, switches and sensors that one player uses. Each test writes a pack
 * and reads back the log of one game run. Puzzle, Script, Field, Refs, Event and Call build an
 * anonymous object that Game.Pack serializes to puzzle.json, while Bundle writes the bundle text
 * naming the puzzle's children. Script paths and Show indexes pick those children by position, so
 * Show(4, 1) with a five-child bundle targets the fifth. Shows cuts the log at each show command
 * so the assertions can index its output in order.
 */
using System.Text.Json;

namespace BigPuzzleSDK.Tests;

/// <summary>
/// The buttons and switches a puzzle is played with: each built as a copy of the game's prop, used by the
/// player in the stand-in game, firing its events. One player only: what needs two is left to the
/// multiplayer tests.
/// </summary>
public class ButtonTests
{
    /// <summary>
    /// The PuzzleSDK script always comes first, at the empty path of the root, ahead of the given
    /// scripts, and sdkFields carries its puzzle-wide fields and events. Puzzle("B", ...) gives
    /// puzzleId "t.B" and rootName "B", the root that commands name in paths such as "B/Button".
    /// </summary>
    private static object Puzzle(string root, object[] sdkFields, params object[] scripts) => new
    {
        formatVersion = 5,
        puzzleId = "t." + root,
        rootName = root,
        scripts = new[] { Script("", "PuzzleSDK", sdkFields) }.Concat(scripts).ToArray(),
    };

    /// <summary>
    /// Prefixes the type with the SDK namespace and leaves every script enabled. The path is the
    /// child's index as text, so two Script calls with the same path put two scripts on one object.
    /// </summary>
    private static object Script(string path, string type, params object[] fields) =>
        new { path, typeName = "BigPuzzleSDK." + type, enabled = true, fields };

    /// <summary>
    /// Values travel as text whatever their kind: ints and floats as "2", bools as "1" or "0", and
    /// enums as their number.
    /// </summary>
    private static object Field(string name, string kind, string value) => new { name, kind, value };

    /// <summary>
    /// An array reference: Refs("lights", "PuzzleLight", "4", "5") gives the items
    /// "4|BigPuzzleSDK.PuzzleLight|0" and "5|BigPuzzleSDK.PuzzleLight|0".
    /// </summary>
    private static object Refs(string name, string type, params string[] paths) =>
        new { name, kind = "ref", isArray = true, items = paths.Select(p => $"{p}|BigPuzzleSDK.{type}|0").ToArray() };

    /// <summary>
    /// Its items come from Call, so each listener is itself a JSON text carried as a string inside
    /// puzzle.json.
    /// </summary>
    private static object Event(string name, params string[] calls) => new { name, kind = "event", items = calls };

    /// <summary>
    /// A method with no argument keeps argKind "none" and an empty arg; targets take the same
    /// path|type|0 form as Refs.
    /// </summary>
    private static string Call(string target, string method, string argKind = "none", string arg = "") =>
        JsonSerializer.Serialize(new { target, method, argKind, arg });

    /// <summary>A call that shows (1) or hides (0) the bundle's child at that index.</summary>
    private static string Show(int child, int on) => Call($"{child}|UnityEngine.GameObject|0", "SetActive", "bool", on.ToString());

    /// <summary>The bundle: the puzzle's children by name, the hidden ones with a '-' in front.</summary>
    private static string Bundle(params string[] children) =>
        "{ \"assets\": [ { \"name\": \"puzzle\", \"children\": [ "
        + string.Join(", ", children.Select(c => c.StartsWith('-') ? $"{{ \"name\": \"{c[1..]}\", \"active\": false }}" : $"{{ \"name\": \"{c}\" }}"))
        + " ] } ] }";

    /// <summary>What each show command printed, in order.</summary>
    private static string[] Shows(string log) => log.Split("] show ").Skip(1).ToArray();

    [Fact]
    public void HoldingTheButtonFiresPressedWhilePressingAndReleasedOnLettingGo()
    {
        using var game = new Game();
        // The Lamp is child 4, hidden on press and shown again on release. The button at 0 opens
        // the plinth at 2, and the poke button at 1 opens the plinth at 3.
        game.Pack("b.puzzlepack", Puzzle("B", [],
            Script("0", "PuzzleButton", Event("onPressed", Show(4, 0), Call("2|BigPuzzleSDK.PuzzleGourdPlinth|0", "HoldToOpen")),
                Event("onReleased", Show(4, 1))),
            Script("1", "PuzzlePokeButton", Event("onPressed", Call("3|BigPuzzleSDK.PuzzleGourdPlinth|0", "HoldToOpen"))),
            Script("2", "PuzzleGourdPlinth"), Script("3", "PuzzleGourdPlinth")),
            Bundle("Button", "Poke", "Plinth", "Plinth2", "Lamp"));

        // Three shows: shows[0] while the button is held, shows[1] after the release, and shows[2]
        // only Plinth2 after the poke.
        string log = game.Run("wait 3", "hold B/Button", "wait 0.3", "show B", "release", "wait 0.3", "show B",
            "poke B/Poke", "wait 0.5", "show B/Plinth2");
        string[] shows = Shows(log);

        // The pattern cannot cross a line break, so "held)" must close the ButtonSwitch's own
        // line.
        Assert.Matches(@"ButtonSwitch at [^\n]* held\)", shows[0]);
        Assert.Contains("Lamp (inactive)", shows[0]);
        // The plinth opened from onPressed is held by the button, so it closes when the button is let go.
        Assert.Matches(@"Plinth at[^\n]*\n.*\n\s*flapIsOpenSystem at [^\n]*state 1", shows[0]);
        // The literal space in "Plinth at" keeps Plinth2 from matching, and the flap state sits
        // two lines below the plinth's line.
        Assert.Matches(@"Plinth at[^\n]*\n.*\n\s*flapIsOpenSystem at [^\n]*state 0", shows[1]);
        // "Lamp at" without "(inactive)" means onReleased showed the lamp again.
        Assert.Contains("Lamp at", shows[1]);
        // A poke is no hold: the plinth it opens stays open, with the plinth's warning.
        Assert.Contains("flapIsOpenSystem at (0, 0, 0): TrackedPeckState (state 1", shows[2]);
        // Searched in the whole log, so the check holds wherever the warning lands among the show
        // outputs.
        Assert.Contains("[PuzzleGourdPlinth] 'Plinth2': HoldToOpen() was not called from a hold button's onPressed", log);
    }

    [Fact]
    public void AButtonWhoseTemplateIsNotLoadedWarnsAndStaysThePlaceholder()
    {
        using var game = new Game();
        // Applies to this game's later runs: the world copy lacks the BasicPushButton entry, so
        // the button has no prop to copy.
        game.WorldWithout("BasicPushButton");
        // StartTests.Bundle gives root B the Button child that the PuzzleButton at path 0 sits on.
        game.Pack("b.puzzlepack", Puzzle("B", [], Script("0", "PuzzleButton")), StartTests.Bundle);

        string log = game.Run("wait 3", "show B/Button", "hold B/Button");

        Assert.Contains("[PuzzleButton] Vanilla button not found at 'LandmarksNonChallenge/SpawnCourtyardandHubPlatform/Positioner/TeachingArea/Positioner/ObjectsTeaching/Switch/PushButton/BasicPushButton' (is that area loaded?)", log);
        // The line ends right after PuzzleButton and the next one begins with '[', so no child is
        // listed under the placeholder, which keeps its own renderer and collider on.
        Assert.Contains("Button at (0, 1, 0): MeshRenderer (on), BoxCollider (on), PuzzleButton\n[", log);
        // With no copied prop there is no PeckSwitch under the button, so the hold command fails
        // and the log records the exception.
        Assert.Contains("'hold B/Button' failed: ArgumentException: no PeckSwitch at 'B/Button'", log);
    }

    [Fact]
    public void APokeFiresPressedAndAnUnclickableButtonComesBackAfterItsSeconds()
    {
        using var game = new Game();
        // Each press makes the button unclickable, and autoEnableSeconds 2 brings it back.
        game.Pack("p.puzzlepack", Puzzle("P", [],
            Script("0", "PuzzlePokeButton", Field("autoEnableSeconds", "float", "2"),
                Event("onPressed", Call("0|BigPuzzleSDK.PuzzlePokeButton|0", "SetClickable", "bool", "0")))),
            Bundle("Poke"));

        // Timeline from the first poke: shows[0] at +0.5 s, a second poke and shows[1] at +1.0 s,
        // shows[2] at +3.0 s (past the 2 s of autoEnableSeconds), then a third poke and shows[3]
        // at +3.5 s.
        string[] shows = Shows(game.Run("wait 3", "poke P/Poke", "wait 0.5", "show P", "poke P/Poke", "wait 0.5", "show P",
            "wait 2", "show P/Poke", "poke P/Poke", "wait 0.5", "show P"));

        // Right after the press the copy's target is disabled and PrimedState is 0: the button is
        // unclickable.
        Assert.Contains("VanillaPokeButton at (0, 0, 0): CastableTarget (disabled)", shows[0]);
        Assert.Contains("PrimedState at (0, 0, 0): TrackedPeckState (state 0", shows[0]);
        // The event's count: the poke on the unclickable button did nothing.
        Assert.Contains("Sync_event onPressed at (0, 0, 0): TrackedPeckState (state 1 ", shows[1]);
        // Once the 2 s have passed, PrimedState is back at 1 and the button is clickable again.
        Assert.Contains("PrimedState at (0, 0, 0): TrackedPeckState (state 1", shows[2]);
        // The third poke counts, so the event has fired twice for three pokes.
        Assert.Contains("Sync_event onPressed at (0, 0, 0): TrackedPeckState (state 2 ", shows[3]);
    }

    [Fact]
    public void WalkingIntoTheSensorFiresEnteredAndPressedOnceEnoughPlayersAreIn()
    {
        using var game = new Game();
        // Sensor 0 shows In (child 2) and Pressed (child 3) and hides them again. Sensor 1 needs
        // two players and only ever shows In2 or Pressed2.
        game.Pack("s.puzzlepack", Puzzle("S", [],
            Script("0", "PuzzlePresenceSensor", Event("onPlayerEntered", Show(2, 1)), Event("onPlayerLeft", Show(2, 0)),
                Event("onPressed", Show(3, 1)), Event("onReleased", Show(3, 0))),
            Script("1", "PuzzlePresenceSensor", Field("requiredPlayers", "int", "2"),
                Event("onPlayerEntered", Show(4, 1)), Event("onPressed", Show(5, 1)))),
            """
            { "assets": [ { "name": "puzzle", "children": [
                { "name": "Pad", "position": [5, 0, 5], "components": [ { "type": "MeshRenderer" }, { "type": "BoxCollider", "fields": { "size": [2, 2, 2] } } ] },
                { "name": "Pad2", "position": [-5, 0, 5], "components": [ { "type": "BoxCollider", "fields": { "size": [2, 2, 2] } } ] },
                { "name": "In", "active": false }, { "name": "Pressed", "active": false },
                { "name": "In2", "active": false }, { "name": "Pressed2", "active": false } ] } ] }
            """);

        // Each pad has a size-2 BoxCollider at its default centre, so it spans 1 unit either side
        // of its position. That puts (5, 0.5, 5) inside Pad, (0, 0, 0) in neither pad and (-5, 0,
        // 5) inside Pad2.
        string[] shows = Shows(game.Run("wait 3", "walk 5 0.5 5", "wait 0.5", "show S", "walk 0 0 0", "wait 0.5", "show S",
            "walk -5 0 5", "wait 0.5", "show S"));

        // The pad's MeshRenderer is reported off while its collider stays on. The Pad2 line
        // follows at once, so nothing is listed under Pad.
        Assert.Contains("Pad at (5, 0, 5): MeshRenderer (off), BoxCollider (on), PuzzlePresenceSensor\n  Pad2", shows[0]);
        // With one player in, the first sensor fired both onPlayerEntered and onPressed.
        Assert.Contains("  In at (0, 0, 0)\n  Pressed at (0, 0, 0)", shows[0]);
        // Walking out fired onPlayerLeft and onReleased.
        Assert.Contains("  In (inactive) at (0, 0, 0)\n  Pressed (inactive) at (0, 0, 0)", shows[1]);
        // One player of the two the second pad needs.
        Assert.Contains("  In2 at (0, 0, 0)\n  Pressed2 (inactive)", shows[2]);
    }

    [Fact]
    public void FlippingTheSwitchFiresOnAndOffAndItStartsWhereItWasSaved()
    {
        using var game = new Game();
        // The lamp starts hidden, and only the switch's events change it.
        game.Pack("w.puzzlepack", Puzzle("W", [],
            Script("0", "PuzzleSwitch", Event("onTurnedOn", Show(1, 1)), Event("onTurnedOff", Show(1, 0)))),
            Bundle("Switch", "-Lamp"));

        // Three presses leave the switch on before save runs.
        string[] shows = Shows(game.Run("wait 6", "press W/Switch", "wait 0.5", "show W", "press W/Switch", "wait 0.5", "show W/Lamp",
            "press W/Switch", "wait 0.5", "save"));
        // A second process on the same game folder, reading what the first run saved.
        string[] again = Shows(game.Run("wait 6", "show W"));

        Assert.Contains("LightSwitchState at (0, 0, 0): TrackedPeckState (state 1", shows[0]);
        Assert.Contains("  Lamp at", shows[0]);
        Assert.Contains("Lamp (inactive)", shows[1]);
        // The switch starts on, and the lamp, hidden in the bundle, shows as well.
        Assert.Contains("LightSwitchState at (0, 0, 0): TrackedPeckState (state 1", again[0]);
        Assert.Contains("  Lamp at", again[0]);
    }

    [Fact]
    public void TurningTheKnobStartsThePuzzleAndLightsItsSignalAndTheOtherKnobFollows()
    {
        using var game = new Game();
        // The puzzle-wide onPuzzleStart and onPuzzleStop show and hide Running (child 3); the two
        // knobs and the signal get no fields.
        game.Pack("k.puzzlepack", Puzzle("K", [Event("onPuzzleStart", Show(3, 1)), Event("onPuzzleStop", Show(3, 0))],
            Script("0", "PuzzleStartSwitch"), Script("1", "PuzzleStartSwitch"), Script("2", "PuzzleLiveSignal")),
            Bundle("Knob", "Knob2", "Signal", "-Running"));

        // Knob starts the puzzle and Knob2 then stops it, with one show before, one between and
        // one after.
        string[] shows = Shows(game.Run("wait 3", "show K", "press K/Knob", "wait 1", "show K", "press K/Knob2", "wait 1", "show K"));

        // The bundle has no child named Lamp, so this Lamp line comes from a prop built for the
        // scripts, and it starts off.
        Assert.Contains("Lamp at (0, 0, 0): Light (off", shows[0]);
        // Two matches, one for each knob: both moved off state 0, the unpressed Knob2 included.
        Assert.Equal(2, StartTests.AllOf(shows[1], "knobState0 (inactive)").Count);
        Assert.Contains("LiveSignalPeckLogic at (0, 0, 0): TrackedPeckState (state 1", shows[1]);
        Assert.Contains("Lamp at (0, 0, 0): Light (on", shows[1]);
        Assert.Contains("  Running at", shows[1]);
        // Pressing the other knob moves both knobs on again and stops the puzzle.
        Assert.Equal(2, StartTests.AllOf(shows[2], "knobState1 (inactive)").Count);
        Assert.Contains("Lamp at (0, 0, 0): Light (off", shows[2]);
        Assert.Contains("  Running (inactive)", shows[2]);
    }

    [Fact]
    public void SwitchesOfAGroupPressedTogetherSucceedWithoutAHiddenOneAndALonePressTimesOutWhateverItsRelease()
    {
        using var game = new Game();
        // Every switch gets activeSeconds 1 and timeoutSeconds 2; more appends its events.
        object Sim(string path, string group, params object[] more) =>
            Script(path, "PuzzleSimPressSwitch", new object[] { Field("group", "string", group), Field("activeSeconds", "float", "1"),
                Field("timeoutSeconds", "float", "2") }.Concat(more).ToArray());
        // Groups: A and B in a, C and D in c, and E, F and G in e. The poke button at 10 hides G
        // (child 8).
        game.Pack("m.puzzlepack", Puzzle("M", [],
            Sim("0", "a", Event("onSuccess", Show(4, 1))), Sim("1", "a", Event("onSuccess", Show(5, 1))), Sim("2", "c"), Sim("3", "c"),
            Sim("6", "e", Event("onSuccess", Show(9, 1))), Sim("7", "e"), Sim("8", "e"), Script("10", "PuzzlePokeButton", Event("onPressed", Show(8, 0)))),
            Bundle("A", "B", "C", "D", "-WonA", "-WonB", "E", "F", "G", "-WonE", "Hide"));
        // Showing only C's state object keeps each piece to one state line, so "(state n" cannot
        // match another switch.
        const string C = "M/C/VanillaSimPressSwitch/StateSystem";

        // The held C is shown at 0.2 s, at 1.5 s (past activeSeconds), at 3.5 s (past
        // activeSeconds plus timeoutSeconds) and 0.5 s after the release. D is never pressed, so C
        // is pressed alone.
        string[] shows = Shows(game.Run("wait 3", "press M/A", "wait 0.5", "press M/B", "wait 0.2", "show M",
            "hold M/C", "wait 0.2", "show " + C, "wait 1.3", "show " + C, "wait 2", "show " + C, "release", "wait 0.5", "show " + C,
            "poke M/Hide", "wait 0.3", "press M/E", "wait 0.2", "press M/F", "wait 0.2", "show M/WonE"));

        // The six-space indent picks the state objects inside the copies. Exactly two, A's and
        // B's, reached state 3 after presses 0.5 s apart, which is inside the 1 s window.
        Assert.Equal(2, StartTests.AllOf(shows[0], "\n      StateSystem at (0, 0, 0): TrackedPeckState (state 3").Count);
        Assert.Contains("  WonA at (0, 0, 0)\n  WonB at (0, 0, 0)", shows[0]);
        // The copy's own timers run the pack's times: timed out after 1 s, off 2 s later.
        Assert.Contains("(state 1", shows[1]);
        Assert.Contains("(state 2", shows[2]);
        Assert.Contains("(state 0", shows[3]);
        // Letting go of the switch is no second press.
        Assert.Contains("(state 0", shows[4]);
        // A switch of the group hidden before the presses does not hold the rest back.
        Assert.Contains("WonE at (0, 0, 0)", shows[5]);
    }

    /// <summary>A press-in-order game begun from the Go button: lights L1, L2 paired with B1, B2, its bars and markers.</summary>
    private static void PackInOrder(Game game, int pairs, params object[] more)
    {
        // With pairs 2, Pairs(4) gives "4" and "5" (L1, L2) and Pairs(6) gives "6" and "7" (B1,
        // B2); with pairs 1 only L1 and B1 get scripts. Pairs stays at 1 or 2 here, since lights
        // start at 4 and buttons at 6.
        string[] Pairs(int first) => Enumerable.Range(first, pairs).Select(i => i.ToString()).ToArray();
        // progressBars gets Bar (2) and phaseBars gets Phase (3). onFail shows Failed and onEnd
        // shows Ended, and more adds fields such as rounds.
        object[] fields = [Refs("lights", "PuzzleLight", Pairs(4)), Refs("buttons", "PuzzleButton", Pairs(6)),
            Refs("progressBars", "PuzzleProgressBar", "2"), Refs("phaseBars", "PuzzleProgressBar", "3"),
            Event("onFail", Show(8, 1)), Event("onEnd", Show(9, 1)), .. more];
        // Holding Go calls Begin on the game script at path 1.
        object[] scripts = [Script("0", "PuzzleButton", Event("onPressed", Call("1|BigPuzzleSDK.PuzzlePressInOrder|0", "Begin"))),
            Script("1", "PuzzlePressInOrder", fields), Script("2", "PuzzleProgressBar"), Script("3", "PuzzleProgressBar"),
            .. Pairs(4).Select(p => Script(p, "PuzzleLight")), .. Pairs(6).Select(p => Script(p, "PuzzleButton"))];
        game.Pack("o.puzzlepack", Puzzle("O", [], scripts), Bundle("Go", "Game", "Bar", "Phase", "L1", "L2", "B1", "B2", "-Failed", "-Ended"));
    }

    /// <summary>
    /// Begins a game: 3 s, then a short hold of Go.
    /// </summary>
    private static readonly string[] Begin = { "wait 3", "hold O/Go", "wait 0.2", "release" };
    /// <summary>
    /// One press of B1: hold, 0.2 s, then release.
    /// </summary>
    private static readonly string[] HoldB1 = { "hold O/B1", "wait 0.2", "release" };

    [Fact]
    public void PressingTheLitLightsButtonAdvancesTheRoundsToTheEnd()
    {
        using var game = new Game();
        // With one pair, only L1 is ever lit and B1 is always the right button.
        PackInOrder(game, 1, Field("rounds", "int", "2"));

        string[] shows = Shows(game.Run([.. Begin, "show O/L1", .. HoldB1, "show O", "wait 0.5", "show O/L1", .. HoldB1, "show O"]));

        Assert.Contains("LampState at (0, 0, 0): TrackedPeckState (state 1", shows[0]);
        // One of the two rounds is done, so the bar reads 0.5.
        Assert.Contains("ProgressDisplay (0.5 Increment)", shows[1]);
        Assert.Contains("LampState at (0, 0, 0): TrackedPeckState (state 0", shows[1]);
        Assert.Contains("LampState at (0, 0, 0): TrackedPeckState (state 1", shows[2]);
        // Both rounds are done, so the bar reads 1, and onEnd fired without onFail.
        Assert.Contains("ProgressDisplay (1 Victory)", shows[3]);
        Assert.Contains("  Failed (inactive) at (0, 0, 0)\n  Ended at", shows[3]);
    }

    [Fact]
    public void AWrongPressFails()
    {
        using var game = new Game();
        // The 40 rounds outlast the 30 presses below, so only a wrong press can end the game
        // before the show.
        PackInOrder(game, 2, Field("rounds", "int", "40"));

        // The light is picked at random: pressing only B1, the other light comes up within 30 rounds
        // (but for one time in a billion).
        string log = game.Run([.. Begin, .. Enumerable.Repeat(HoldB1.Append("wait 0.4"), 30).SelectMany(x => x), "show O"]);

        Assert.Contains("  Failed at (0, 0, 0)\n  Ended at", Shows(log)[0]);
    }

    [Fact]
    public void WithHoldAtEndTheLitButtonMustBeHeldWhenThePhaseRunsOut()
    {
        using var game = new Game();
        // The phase lasts 1 s, and the lit button must be down when it ends.
        PackInOrder(game, 1, Field("holdAtEnd", "bool", "1"), Field("phaseSeconds", "float", "1"));

        // B1 is held for 1.2 s, longer than the 1 s phase, and then released; after that 2 s pass
        // with nothing held.
        string[] shows = Shows(game.Run([.. Begin, "hold O/B1", "wait 0.5", "show O/Phase", "wait 0.7", "release", "show O", "wait 2", "show O"]));

        // About halfway through the 1 s phase, with slack for timing: any fraction from 0.3 to
        // 0.6-something passes.
        Assert.Matches(@"ProgressDisplay \(0\.[3-6]\d* Standard\)", shows[0]);
        // Holding through the end of the phase scored one round.
        Assert.Contains("ProgressDisplay (0.2 Increment)", shows[1]);
        Assert.Contains("  Failed (inactive)", shows[1]);
        // Nobody held it at the end of the next light.
        Assert.Contains("ProgressDisplay (0.2 Failure)", shows[2]);
        Assert.Contains("  Failed at (0, 0, 0)\n  Ended at", shows[2]);
    }

    [Fact]
    public void NHoldButtonsShowTheirGroupsCaseAndFireWhenAllAreHeld()
    {
        using var game = new Game();
        object N(string path, string group, params object[] more) =>
            Script(path, "PuzzleButtonNHold", new object[] { Field("group", "string", group) }.Concat(more).ToArray());
        // N1, N2 and N3 form group g with three members. Solo is alone in its group and carries
        // the events that show and hide All (child 4).
        game.Pack("n.puzzlepack", Puzzle("N", [],
            N("0", "g"), N("1", "g"), N("2", "g"),
            N("3", "solo", Event("onAllHeld", Show(4, 1)), Event("onAllReleased", Show(4, 0)))),
            Bundle("N1", "N2", "N3", "Solo", "-All"));

        string[] shows = Shows(game.Run("wait 3", "hold N/N2", "wait 0.3", "show N/N2", "hold N/Solo", "wait 0.3", "show N/Solo",
            "show N/All", "release", "wait 0.3", "show N/All"));

        // A group of three shows its Three case, and not Four.
        Assert.Contains("Button-nHold-Case-Three at", shows[0]);
        Assert.Contains("Button-nHold-Case-Four (inactive)", shows[0]);
        // N2 is the second of its group: its own dot.
        Assert.Contains("LightSystem1 at (0, 0, 0): TrackedPeckState (state 1", shows[0]);
        Assert.Contains("LightSystem0 at (0, 0, 0): TrackedPeckState (state 0", shows[0]);
        // Solo's group of one shows the Two case.
        Assert.Contains("Button-nHold-Case-Two at", shows[1]);
        // Holding the only member of the group fires onAllHeld.
        Assert.Contains("All at", shows[2]);
        Assert.Contains("All (inactive)", shows[3]);
    }

    [Fact]
    public void TheTowerButtonOpensTheFirstEmptyPlinthInUse()
    {
        using var game = new Game();
        // Path 0 carries both a PuzzleButton and a TowerButton. The TowerButton at 4 stands alone,
        // which the warning below names.
        game.Pack("tower.puzzlepack", Puzzle("T", [Field("puzzleType", "enum", "1")],
            Script("0", "PuzzleButton"), Script("0", "TowerButton", Refs("plinths", "PuzzleGourdPlinth", "1", "2", "3")),
            Script("1", "PuzzleGourdPlinth"), Script("2", "PuzzleGourdPlinth"), Script("3", "PuzzleGourdPlinth"),
            Script("4", "TowerButton")),
            Bundle("Button", "P1", "P2", "P3", "Lone"));
        // With these two packs loaded, the tower reports two of its three plinths in use, so P3 is
        // hidden.
        game.Pack("a.puzzlepack", Puzzle("A", []), Bundle("X"));
        game.Pack("b.puzzlepack", Puzzle("B", []), Bundle("X"));

        string log = game.Run("wait 3", "hold T/Button", "wait 0.3", "show T", "release", "wait 0.3", "show T/P1");
        string[] shows = Shows(log);

        // Three plinths are listed and two are in use, by the count of modded puzzles.
        Assert.Contains("[TowerButton] 'T': 2 of 3 plinths in use (2 modded puzzle(s) loaded)", log);
        Assert.Contains("[TowerButton] 'Lone' has no PuzzleButton next to it, so nothing can be pressed.", log);
        // P1 opens on the press while P2 stays closed.
        Assert.Matches(@"P1 at[^\n]*\n.*\n\s*flapIsOpenSystem at [^\n]*state 1", shows[0]);
        Assert.Matches(@"P2 at[^\n]*\n.*\n\s*flapIsOpenSystem at [^\n]*state 0", shows[0]);
        Assert.Contains("P3 (inactive)", shows[0]);
        // P1 closes again once the button is let go.
        Assert.Contains("(state 0", shows[1]);
    }
}

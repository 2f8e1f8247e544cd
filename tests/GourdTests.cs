/*
 * Each test packs a small puzzle into a fresh Game, drives it with one scripted Run of commands,
 * and checks the log. The three tests cover the vice and plinth reacting to a win, a box lid
 * driven by button events, and which plinths take modded or game gourds. ItemTests.Shows splits
 * the log so that shows[n] holds the output of the n-th "show" command, counting from zero. Where
 * a test calls Run a second time on the same Game, that second log is checked for what the first
 * Run saved.
 */
namespace BigPuzzleSDK.Tests;

/// <summary>
/// Gourds: the vice that hands one out when the puzzle is won, the plinths they go into, the pillow, the box
/// that holds one, and modded gourds kept apart from the game's.
/// </summary>
public class GourdTests
{
    /// <summary>
    /// A gourd plinth in the game's own world, given by its full scene path; the third test expects
    /// a modded gourd to be refused here and the game's gourd to be taken.
    /// </summary>
    private const string GamePlinth = "LandmarksNonChallenge/OverflowMonument/Positioner/GourdPlinth X13/Monuments/pivot/GourdPlinth X1";

    [Fact]
    public void TheViceClosesOpensOnTheWinAndLaunchesAGourdThatThePlinthTakesAndThePillowKeeps()
    {
        using var game = new Game();
        // Children are numbered in Bundle order (0 Vice, 1 Plinth, 2 Win, 3 Shut, 4 Placed, 5
        // Pillow), so the Win button both wins the puzzle and opens plinth 1, and placing a gourd
        // on the plinth acts on Placed.
        game.Pack("g.puzzlepack", Kit.Puzzle("t.g", "G", new[] {
            Kit.S(0, "PuzzleGourdVice"), Kit.S(1, "PuzzleGourdPlinth", Kit.Event("onGourdPlaced", Kit.Mark(4, true))),
            Kit.S(2, "PuzzleButton", Kit.Event("onPressed", Kit.Call("|BigPuzzleSDK.PuzzleSDK|0", "Win"), Kit.Call("1|BigPuzzleSDK.PuzzleGourdPlinth|0", "Open"))),
            Kit.S(3, "PuzzleButton", Kit.Event("onPressed", Kit.Call("1|BigPuzzleSDK.PuzzleGourdPlinth|0", "Close"))), Kit.S(5, "PuzzlePillow") }),
            Kit.Bundle("", "Vice", "Plinth", "Win", "Shut", "!Placed", "Pillow"));
        const string Jaws = "G/Vice/VanillaGourdVice/GourdViceVictorySwitch";
        const string Flap = "G/Plinth/VanillaGourdPlinth/flapIsOpenSystem";

        // Each hold, wait 0.3, release is one button press; shows[0] is the vice before the win,
        // [1] and [2] the vice and flap after it, [3] the launched gourd, [4] Placed once the
        // gourd is pinned, and [5] the flap after Shut.
        string[] shows = ItemTests.Shows(game.Run("wait 3", "show " + Jaws, "hold G/Win", "wait 0.3", "release", "wait 0.5", "show " + Jaws, "show " + Flap,
            "wait 19", "show PuzzleGourd", "pickup PuzzleGourd", "pin G/Plinth", "wait 0.5", "show G/Placed",
            "hold G/Shut", "wait 0.3", "release", "wait 0.3", "show " + Flap, "save"));
        // Runs after the save above, so again[0] is the pillow and again[1] the gourd as loaded.
        string[] again = ItemTests.Shows(game.Run("wait 4", "show G/Pillow", "show PuzzleGourd"));

        // Closed on its gourd at the start, open once the puzzle is won; the plinth opens with it.
        Assert.Contains("\nGourdViceVictorySwitch at (0, 1, 0): TrackedPeckState (state 0", shows[0]);
        Assert.Contains("\nGourdViceVictorySwitch at (0, 1, 0): TrackedPeckState (state 1", shows[1]);
        Assert.Contains("\nflapIsOpenSystem at (1, 1, 0): TrackedPeckState (state 1", shows[2]);
        // The launched gourd is the puzzle's: teal, where the vice held it.
        Assert.Matches(Kit.WithId("PuzzleGourd at (0, 1.5, 0): NetworkIdentity, Prop, RewardGourd"), shows[3]);
        Assert.Contains("_TintColor=RGBA(0.150, 0.750, 0.700, 1.000)", shows[3]);
        // The show output repeats the path and then the object's line; Placed shows no
        // "(inactive)", so onGourdPlaced ran.
        Assert.StartsWith("G/Placed\nPlaced at", shows[4]);
        Assert.Contains("\nflapIsOpenSystem at (1, 1, 0): TrackedPeckState (state 0", shows[5]);
        // Not in the tower, so next time the gourd lies on the pillow, shown.
        Assert.Contains("VanillaPillow at (5, 1, 0): MeshRenderer (on)", again[0]);
        Assert.Contains("PuzzleGourd at (5, 1.5, 0)", again[1]);
    }

    [Fact]
    public void TheBoxOpensFromEventsAndItsGourdTakenOutIsSaved()
    {
        using var game = new Game();
        // Builds a call on the PuzzleBox at child 0, so buttons 1 to 3 send HoldToOpen, Open and
        // Close to the lid.
        string Lid(string method) => Kit.Call("0|BigPuzzleSDK.PuzzleBox|0", method);
        game.Pack("b.puzzlepack", Kit.Puzzle("t.b", "B", new[] { Kit.S(0, "PuzzleBox"),
            Kit.S(1, "PuzzleButton", Kit.Event("onPressed", Lid("HoldToOpen"))), Kit.S(2, "PuzzleButton", Kit.Event("onPressed", Lid("Open"))),
            Kit.S(3, "PuzzleButton", Kit.Event("onPressed", Lid("Close"))) }), Kit.Bundle("", "Box", "Hold", "Open", "Shut"));
        const string State = "show B/Box/VanillaBox/Lid";

        // Lid reads shows[1] while Hold is held, [2] after it is released, [3] after an Open
        // press, and [4] after a Close press.
        string[] shows = ItemTests.Shows(game.Run("wait 5", "show PuzzleGourd", "hold B/Hold", "wait 0.3", State, "release", "wait 0.3", State,
            "hold B/Open", "wait 0.3", "release", "wait 0.3", State, "hold B/Shut", "wait 0.3", "release", "wait 0.3", State,
            "pickup PuzzleGourd", "wait 0.5", "save"));
        // Kept as the whole log, not split, since it is checked for the save line as well as the
        // gourd.
        string again = game.Run("wait 4", "show PuzzleGourd");

        Assert.Matches(Kit.WithId("PuzzleGourd at (0, 1.22, 0): NetworkIdentity, Prop, RewardGourd"), shows[0]);
        // Traced: HoldToOpen opens only while held (1, then 0 on release), Open stays open after
        // release (1), and Close shuts it (0).
        Assert.Equal(new[] { 1, 0, 1, 0 }, shows[1..5].Select(s => s.Contains("Lid at (0, 1, 0): TrackedPeckState (state 1") ? 1 : 0));
        // The lid's state is the copy's own, not the template's.
        Assert.Contains("\nLid at (0, 1, 0): TrackedPeckState (state 0 ticket 10", shows[4]);
        // The gourd picked out of the box in the first Run is counted here as put back, and it
        // lies where it was dropped.
        Assert.Contains("[Save] modded puzzle progress loaded: 0 won puzzle(s), 1 gourd(s) put back", again);
        Assert.Contains("PuzzleGourd at (0, 0.5, 0)", again);
    }

    [Fact]
    public void ModdedAndGameGourdsGoOnlyIntoHomesOfTheirOwnSideUnlessTheyCross()
    {
        using var game = new Game();
        game.Pack("k.puzzlepack", Kit.Puzzle("t.k", "K", new[] { Kit.S(0, "PuzzleBox"), Kit.S(1, "PuzzleGourdPlinth"), Kit.S(2, "PuzzleGourdPlinth"),
            Kit.S(3, "PuzzleCirclePeg") }), Kit.Bundle("", "Box", "Plinth", "Plinth2", "Peg"));

        // Order matters: the modded gourd is tried on the game plinth and then K/Plinth, the gourd
        // picked from the game's vice is tried on K/Plinth2 and then the game plinth, and a circle
        // peg goes to the game's building.
        string log = game.Run("wait 5", "pickup PuzzleGourd", "pin " + GamePlinth, "pin K/Plinth",
            "pickup LandmarksPlayerCountAny/TellerWindow/Positioner/GourdVice", "pin K/Plinth2", "pin " + GamePlinth,
            "pickup VanillaCirclePeg", "pin LandmarksPlayerCountAny/EggHunt/Positioner/Building",
            "show K/Plinth", "show " + GamePlinth, "show LandmarksPlayerCountAny/EggHunt/Positioner/Building");
        string[] shows = ItemTests.Shows(log);

        // Splitting on the message gives one more piece than there are matches, so exactly two
        // refusals are logged.
        Assert.Equal(2, log.Split("the held prop does not go into").Length - 1);
        Assert.Contains($"the held prop does not go into '{GamePlinth}'", log);
        Assert.Contains("the held prop does not go into 'K/Plinth2'", log);
        Assert.Contains("GourdHome at (1, 1, 0): PropHome\n        PuzzleGourd at", shows[0]);
        Assert.Contains("GourdHome at (0, 0, 0): PropHome\n      Gourd at", shows[1]);
        // A circle peg is made to cross: it goes on the game's own board.
        Assert.Contains("PegSlotHome at (0, 0, 0): PropHome\n      VanillaCirclePeg at", shows[2]);
    }
}

/*
 * Builds small puzzle packs with Kit, runs scripted commands through a Game and checks the text
 * that each show command prints. The confetti and launcher tests press a button and read the
 * pieces' state before and after each press. The last test uses WorldWithout to remove five game
 * objects before packing, then checks the warning each piece logs and that every piece is left as
 * its authored box. Each Game is disposed by its using declaration when the test ends.
 */
namespace BigPuzzleSDK.Tests;

/// <summary>Confetti and fireworks, and what the pieces of this area do in a lobby without their templates.</summary>
public class RewardTests
{
    /// <summary>
    /// Borrows the press command steps from AnswerTests; they are spread into the command arrays
    /// below, so a press here is whatever that helper returns.
    /// </summary>
    private static string[] Press(string path) => AnswerTests.Press(path);

    [Fact]
    public void ConfettiPlaysItsParticlesAndASoundWhenThePuzzleIsWonAndOnlyOnce()
    {
        using var game = new Game();
        game.Pack("p.puzzlepack", Kit.Puzzle("t.party", "Party", new[] {
            Kit.S(0, "PuzzleConfetti"), Kit.S(1, "PuzzleButton", Kit.Event("onPressed", Kit.Call("|BigPuzzleSDK.PuzzleSDK|0", "Win"))) }),
            Kit.Bundle("", "Confetti", "Win"));

        // Splitting on "] show " and dropping the first part leaves one entry per show command:
        // shows[0] is before any press, shows[1] right after the first Win and shows[2] after the
        // second Win three seconds later.
        string[] shows = game.Run(["wait 3", "show Party/Confetti", .. Press("Party/Win"), "show Party/Confetti", "wait 3", .. Press("Party/Win"),
            "show Party/Confetti"]).Split("] show ")[1..];

        Assert.Contains("VanillaConfetti at (0, 1, 0): AudioSource (silent)\n    Burst at (0, 1, 0): ParticleSystem (stopped)", shows[0]);
        // The character class accepts confetti_pop_1 or confetti_pop_2, so the test passes
        // whichever of the two clips is played.
        Assert.Matches(@"AudioSource \(playing confetti_pop_[12]\)\n    Burst at \(0, 1, 0\): ParticleSystem \(playing\)", shows[1]);
        // The second Win press leaves the confetti silent and its burst stopped, which is the
        // "only once" in the test name.
        Assert.Contains("AudioSource (silent)\n    Burst at (0, 1, 0): ParticleSystem (stopped)", shows[2]);
    }

    [Fact]
    public void FireLaunchesTheFlareInItsColourAndTheLauncherIsReadyAgainAfterwards()
    {
        using var game = new Game();
        // Only the first launcher gets a colour field, red as RGBA 1,0,0,1; the second keeps its
        // default, so the two Flash lights in shows[0] can be told apart by colour. The button
        // calls Fire on the first launcher only.
        game.Pack("r.puzzlepack", Kit.Puzzle("t.rocket", "Rocket", new[] {
            Kit.S(0, "PuzzleFireworkLauncher", Kit.F("color", "color", "1,0,0,1")), Kit.S(1, "PuzzleFireworkLauncher"),
            Kit.S(2, "PuzzleButton", Kit.Event("onPressed", Kit.Call("0|BigPuzzleSDK.PuzzleFireworkLauncher|0", "Fire"))) }),
            Kit.Bundle("", "Launcher", "Plain", "Fire"));
        const string state = "show Rocket/Launcher/VanillaFireworkLauncher/BasicPokeButton/PokeButtonPeckLogic";

        // The shows come out in this order: 0 the whole puzzle, 1 the launcher's peck state just
        // after firing, 2 its flare particles, 3 the state after four more seconds, 4 the state
        // after a second press.
        string[] shows = game.Run(["wait 3", "show Rocket", .. Press("Rocket/Fire"), state, "show Rocket/Launcher/FlareParticleSystem (Launcher)",
            "wait 4", state, .. Press("Rocket/Fire"), state]).Split("] show ")[1..];

        // The button's model and click target are gone; the plain launcher keeps the game's white flare.
        Assert.DoesNotContain("BasicPokeButtonModel", shows[0]);
        // Only the text before the Fire button's own entry is searched, so the button piece
        // further down does not count against the launchers.
        Assert.DoesNotContain("CastableTarget", shows[0][..shows[0].IndexOf("  Fire at")]);
        // The coloured launcher sits at x 0 and its flash is red and off before firing.
        Assert.Contains("  FlareParticleSystem (Launcher) at (0, 3, 0): ParticleSystem (stopped)\n      Flash at (0, 3, 0): Light (off RGBA(1.000, 0.000, 0.000, 1.000)", shows[0]);
        Assert.Contains("FlareParticleSystem at (1, 3, 0): ParticleSystem (stopped)\n        Flash at (1, 3, 0): Light (off RGBA(1.000, 1.000, 1.000, 1.000)", shows[0]);
        // State 1 right after Fire, state 0 once four seconds have passed, which is the launcher
        // being ready again, and state 1 after the second press.
        Assert.Contains("TrackedPeckState (state 1 ", shows[1]);
        Assert.Contains("ParticleSystem (playing)", shows[2]);
        Assert.Contains("TrackedPeckState (state 0 ", shows[3]);
        Assert.Contains("TrackedPeckState (state 1 ", shows[4]);
    }

    [Fact]
    public void WithoutTheirTemplatesThePiecesSayWhatIsMissingAndStayPlaceholders()
    {
        using var game = new Game();
        // Removes the game objects that the five pieces below would copy, so none of them finds a
        // source.
        game.WorldWithout("BasicStandaloneValidatorScreen", "CountingMachine", "TimerObject", "RewardConfetti", "FixedFlare");
        game.Pack("n.puzzlepack", Kit.Puzzle("t.none", "None", new[] {
            Kit.S(0, "PuzzleValidator"), Kit.S(1, "PuzzleCountInput"), Kit.S(2, "PuzzleTimer"), Kit.S(3, "PuzzleConfetti"), Kit.S(4, "PuzzleFireworkLauncher") }),
            Kit.Bundle("", "Screen", "Machine", "Timer", "Confetti", "Launcher"));

        string log = game.Run("wait 3", "show None");

        Assert.Contains("[PuzzleValidator] No vanilla validator screen is loaded, so 'Screen' has nothing to copy.", log);
        Assert.Contains("[PuzzleCountInput] The game object it copies isn't loaded in this lobby (LandmarksPlayerCountAny/PerspectiveCounting/Positioner/InputPlatform/countingpivot/CountingMachine), so 'Machine' has nothing to copy.", log);
        Assert.Contains("[PuzzleTimer] No vanilla timer is loaded, so 'Timer' has nothing to copy.", log);
        Assert.Contains("[PuzzleConfetti] No vanilla 'RewardConfetti' is loaded, so 'Confetti' has nothing to copy.", log);
        Assert.Contains("[PuzzleFireworkLauncher] The game object it copies isn't loaded in this lobby", log);
        // All five pieces are expected to keep their placeholder MeshRenderer and BoxCollider,
        // both on, so the count of that text in the puzzle's shown subtree is exactly five.
        Assert.Equal(5, StartTests.AllOf(Kit.Shown(log, "None"), "MeshRenderer (on), BoxCollider (on)").Count);
    }
}

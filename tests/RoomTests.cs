/*
 * Covers room pieces (doors, glass, soundproof walls, seats, no-items gates, the intercom and
 * PuzzleHider) by packing a puzzle, running commands and matching the printed show output. Shows
 * turns a run's log into one string per show command and is also used by SoundTests, so its
 * indexes follow the order of show commands in each run. The seat test starts a live host and a
 * joining client on a free port. The Collection attribute puts the class in xUnit's "Two players"
 * collection, whose classes do not run in parallel with each other.
 */
namespace BigPuzzleSDK.Tests;

/// <summary>Doors, glass, soundproof walls, seats, gates, the intercom and pieces shown by lobby size.</summary>
[Collection("Two players")]
public class RoomTests
{
    /// <summary>What each show command printed, in order.</summary>
    internal static string[] Shows(string log) => log.Split("] show ").Skip(1).ToArray();

    [Fact]
    public void ADoorFollowsItsPuzzleOrItsEventsAndASoundproofOneBlocksVoicesWithItsLeaves()
    {
        using var game = new Game();
        // Index 2 is the Gate object, so the button's press and release call Open and Close on
        // that door and not on the soundproof one.
        const string gate = "2|BigPuzzleSDK.PuzzleDoor|0";
        game.Pack("doors.puzzlepack", Kit.Puzzle("t.doors", "Doors", new[] {
            Kit.S(0, "PuzzleStartSwitch"), Kit.S(1, "PuzzleDoor", Kit.F("soundproof", "bool", "1")),
            Kit.S(2, "PuzzleDoor", Kit.F("mode", "enum", "2")),
            Kit.S(3, "PuzzleButton", Kit.Event("onPressed", Kit.Call(gate, "Open")), Kit.Event("onReleased", Kit.Call(gate, "Close"))) }),
            Kit.Bundle("", "Start", "Door", "Gate", "Button"));
        const string door = "show Doors/Door/VanillaDoor/BasicDoorPeckLogic", other = "show Doors/Gate/VanillaDoor/BasicDoorPeckLogic";

        // Show order: 0 the Door subtree while stopped, 1 the Gate before anything, 2 the Door
        // after Start, 3 the Gate while the button is held, 4 the Gate after release, 5 the Door
        // after Start is pressed a second time.
        string[] shows = Shows(game.Run("wait 3", "show Doors/Door", other, "press Doors/Start", "wait 1", door,
            "hold Doors/Button", "wait 1", other, "release", "wait 1", other, "press Doors/Start", "wait 1", door));

        // Closed while the puzzle runs, open while it is stopped.
        Assert.Contains("BasicDoorPeckLogic at (1, 1, 0): TrackedPeckState (state 1 ticket 1", shows[0]);
        // In shows[0] the soundproof door is open because the puzzle has not started yet, and both
        // its leaves still block voices.
        Assert.Contains("LobbyDoor (open)", shows[0]);
        // The two leaves sit half a metre either side of the door's x 1, on layer 17, each with a
        // voice-blocking wooden collider because soundproof is 1.
        Assert.Contains("leftCollider at (0.5, 2, 0) layer 17: BoxCollider (on audio voiceblocking wood)", shows[0]);
        Assert.Contains("rightCollider at (1.5, 2, 0) layer 17: BoxCollider (on audio voiceblocking wood)", shows[0]);
        Assert.Contains("Frame at (1, 1, 0): BoxCollider (on), MeshRenderer (on)", shows[0]);
        // Pressing Start runs the puzzle, so the door follows it and closes.
        Assert.Contains("LobbyDoor (closed)", shows[2]);
        // The second Start press stops the puzzle again and the door reopens.
        Assert.Contains("LobbyDoor (open)", shows[5]);
        // The other door takes no notice of the puzzle: only Open and Close move it.
        Assert.Contains("LobbyDoor (closed)", shows[1]);
        Assert.Contains("LobbyDoor (open)", shows[3]);
        Assert.Contains("LobbyDoor (closed)", shows[4]);
    }

    [Fact]
    public void GlassTakesItsLookAndSoundOnTheVoiceLayerAndCanHaveAWire()
    {
        using var game = new Game();
        // Pane has style 1, sound 2 and a wire; Window keeps every default; Thick has style 2 and
        // sound 1. The assertion below ties style 1 to the hhGlass_hifreq material, style 2 to
        // hhGlass_lowfreq and the default to hhGlass, and only sound 2 gives a voice-blocking
        // collider.
        game.Pack("glass.puzzlepack", Kit.Puzzle("t.glass", "Glass", new[] {
            Kit.S(0, "PuzzleGlass", Kit.F("style", "enum", "1"), Kit.F("sound", "enum", "2"), Kit.F("wire", "bool", "1")),
            Kit.S(1, "PuzzleGlass"), Kit.S(2, "PuzzleGlass", Kit.F("style", "enum", "2"), Kit.F("sound", "enum", "1")) }), """
            { "assets": [ { "name": "Pane", "type": "Mesh", "fields": { "bounds": { "center": [0, 1, 0], "extents": [1, 1, 0.02] } } },
              { "name": "puzzle", "children": [
                { "name": "Pane", "components": [ { "type": "MeshFilter", "fields": { "sharedMesh": { "asset": "Pane" } } },
                    { "type": "MeshRenderer" }, { "type": "BoxCollider", "fields": { "isTrigger": true } } ] },
                { "name": "Window", "components": [ { "type": "MeshRenderer" }, { "type": "BoxCollider" } ] },
                { "name": "Thick", "components": [ { "type": "MeshRenderer" } ] } ] } ] }
            """);

        string log = game.Run("wait 3", "show Glass");

        // Pane's collider is authored with isTrigger true; the piece turns it solid and says so in
        // the log.
        Assert.Contains("[PuzzleGlass] 'Pane' is a trigger; glass is solid, so it was made solid.", log);
        Assert.Contains("[PuzzleGlass] 'Thick' has no collider, so players walk straight through it. Add a Box Collider.", log);
        // A raw string strips the indentation of its closing quotes from every line, so each
        // expected line keeps the two leading spaces of a child in the show tree, and four for the
        // wire under Pane.
        Assert.Contains("""
              Pane at (0, 0, 0) layer 17: MeshFilter, MeshRenderer (on, material hhGlass_hifreq), BoxCollider (on audio voiceblocking glass), PuzzleGlass
                PuzzleGlass wire at (0, 0, 0) layer 17: MeshFilter, MeshRenderer (on, material SoundproofWire (PuzzleGlass))
              Window at (0, 0, 0) layer 17: MeshRenderer (on, material hhGlass), BoxCollider (on audio glass), PuzzleGlass
              Thick at (0, 0, 0) layer 17: MeshRenderer (on, material hhGlass_lowfreq), PuzzleGlass
            """, log);
    }

    [Fact]
    public void ASoundproofWallStopsBlockingWhileAnEventOpensIt()
    {
        using var game = new Game();
        // Index 0 is the Wall object with material 1, which the assertions show as a glass
        // collider; Wood keeps the default and reads as wood.
        const string wall = "0|BigPuzzleSDK.PuzzleSoundProof|0";
        game.Pack("quiet.puzzlepack", Kit.Puzzle("t.quiet", "Quiet", new[] {
            Kit.S(0, "PuzzleSoundProof", Kit.F("material", "enum", "1")), Kit.S(1, "PuzzleSoundProof"),
            Kit.S(2, "PuzzleButton", Kit.Event("onPressed", Kit.Call(wall, "Open")), Kit.Event("onReleased", Kit.Call(wall, "Close"))) }),
            Kit.Bundle("", "Wall", "Wood", "Button"));

        // Show order: 0 Wood, 1 Wall at rest, 2 Wall while the button is held, 3 Wall after
        // release.
        string[] shows = Shows(game.Run("wait 3", "show Quiet/Wood", "show Quiet/Wall", "hold Quiet/Button", "wait 1", "show Quiet/Wall",
            "release", "wait 1", "show Quiet/Wall"));

        Assert.Contains("Wood at (1, 1, 0) layer 17: MeshRenderer (on), BoxCollider (on audio voiceblocking wood), PuzzleSoundProof", shows[0]);
        Assert.Contains("BoxCollider (on audio voiceblocking glass)", shows[1]);
        // While Open is in effect the collider is switched off, so voices pass, and the synced
        // state reads 0.
        Assert.Contains("BoxCollider (off audio voiceblocking glass)", shows[2]);
        Assert.Contains("Sync_soundproof Wall at (0, 1, 0): TrackedPeckState (state 0", shows[2]);
        // Close on release turns the collider back on.
        Assert.Contains("BoxCollider (on audio voiceblocking glass)", shows[3]);
    }

    /// <summary>
    /// Shared by both seat tests, so the host and the client build the same chair. The sit and
    /// stand events switch the Seated object, which starts inactive, on and off.
    /// </summary>
    private static object Seat() => Kit.Puzzle("t.seats", "Seats", new[] {
        Kit.S(0, "PuzzleSeat", Kit.F("pose", "enum", "1"), Kit.F("seatOffset", "vector3", "0,0.5,0.2"), Kit.F("seatTurn", "float", "90"),
            Kit.F("clickCenter", "vector3", "0,0.4,0"), Kit.F("clickSize", "vector3", "1,0.8,1"),
            Kit.Event("onSit", Kit.Mark(1, true)), Kit.Event("onStand", Kit.Mark(1, false))) });

    [Fact]
    public void SittingInTheCopiedChairFiresOnSitAndStandingUpOnStand()
    {
        using var game = new Game();
        game.Pack("seats.puzzlepack", Seat(), Kit.Bundle("", "Chair", "!Seated"));

        // Show order: 0 before sitting, 1 after pressing the chair's click target, 2 after the
        // stand command.
        string[] shows = Shows(game.Run("wait 3", "show Seats", "press Seats/Chair/SeatCastableTarget", "wait 1", "show Seats", "stand", "wait 1", "show Seats"));

        // The pose is the chair's (0, 1, 0) plus seatOffset (0, 0.5, 0.2), and it faces 90 from
        // seatTurn. The ticket pattern accepts any four-digit number from 1000 to 1999.
        Assert.Matches(@"SeatPose at \(0, 1.5, 0.2\): PlayerPose \(ticket 1\d\d\d pose 40 facing 90\)\n", shows[0]);
        // The click box takes its centre and size straight from clickCenter and clickSize.
        Assert.Contains("SeatCastableTarget at (0, 1, 0): BoxCollider (on centre (0, 0.4, 0) size (1, 0.8, 1)), CastableTarget", shows[0]);
        Assert.Contains("  Seated (inactive)", shows[0]);
        // Once sat in, the same pose is marked taken and the Seated object is active.
        Assert.Matches(@"PlayerPose \(ticket 1\d\d\d pose 40 facing 90 taken\)", shows[1]);
        Assert.Contains("  Seated at", shows[1]);
        Assert.Contains("  Seated (inactive)", shows[2]);
    }

    [Fact]
    public void APlayerSeatedBeforeAnotherJoinsIsSeatedThereForTheNewPlayer()
    {
        using Game host = new(), client = new();
        // The client builds the host's puzzle from its own copy of the pack, so both games get the
        // same pack.
        foreach (Game g in new[] { host, client }) g.Pack("seats.puzzlepack", Seat(), Kit.Bundle("", "Chair", "!Seated"));
        string port = Game.FreePort().ToString();
        using Running h = host.Live("--port", port);
        // Waiting here makes sure the puzzle exists before the host is seated in it.
        h.WaitFor("1 of 1 puzzle(s) loaded");
        // The host sits down before the client is started, so the seat is already taken when the
        // client joins.
        h.Send("wait 1", "sit Seats/Chair/SeatPose");
        using Running c = client.Live("--join", "127.0.0.1:" + port);
        // The show only runs after the client has built the host's puzzle, so the taken state it
        // reads comes from joining.
        c.WaitFor("built 1 of the host's 1 puzzle(s)");
        c.Send("wait 2", "show Seats/Chair/SeatPose");

        // Finish returns the client's whole output, where the pose must already be marked taken.
        Assert.Matches(@"SeatPose at [^\n]*: PlayerPose \(ticket 1\d\d\d pose 40 facing 90 taken\)", c.Finish());
    }

    [Fact]
    public void GatesCopyTheirTurnstileAndAOneWayBlindMaskGateLosesItsWayBack()
    {
        using var game = new Game();
        // Plain keeps the defaults, Both turns oneWay off, Blind adds the blind mask, and
        // BlindBoth has the mask and both directions. They sit at x 0 to 3 in that order.
        game.Pack("gates.puzzlepack", Kit.Puzzle("t.gates", "Gates", new[] {
            Kit.S(0, "PuzzleNoItemsGate"), Kit.S(1, "PuzzleNoItemsGate", Kit.F("oneWay", "bool", "0")),
            Kit.S(2, "PuzzleNoItemsGate", Kit.F("blindMask", "bool", "1")),
            Kit.S(3, "PuzzleNoItemsGate", Kit.F("blindMask", "bool", "1"), Kit.F("oneWay", "bool", "0")) }),
            Kit.Bundle("", "Plain", "Both", "Blind", "BlindBoth"));
        const string blind = "Gates/Blind/VanillaNoItemsGate", plain = "Gates/Plain/VanillaNoItemsGate";

        // This sends the player through the blind gate from the front, then tries its back, then
        // tries the plain gate while holding the cowbell and again after dropping it.
        string log = game.Run("wait 3", "show Gates", "press " + blind + "/PoseEntryCastableTarget Front", "wait 1",
            "show " + blind + "/TurnstilePose FrontToBack", "stand", "press " + blind + "/PoseEntryCastableTarget Back",
            "pickup LandmarksNonChallenge/SpawnCourtyardandHubPlatform/Positioner/TeachingArea/Positioner/ObjectsTeaching/PickUp/bellshelf/CowBellLargeProp",
            "press " + plain + "/PoseEntryCastableTarget Front", "show " + plain + "/TurnstilePose FrontToBack",
            "drop", "press " + plain + "/PoseEntryCastableTarget Front", "show " + plain + "/TurnstilePose FrontToBack");
        string gates = Shows(log)[0];

        // The text up to Both covers Plain only; its single target shows that gates are one-way by
        // default.
        Assert.Single(StartTests.AllOf(gates[..gates.IndexOf("  Both")], "PoseEntryCastableTarget"));
        // With oneWay off there is an entry target on each side.
        Assert.Equal(2, StartTests.AllOf(gates[gates.IndexOf("  Both")..gates.IndexOf("  Blind ")], "PoseEntryCastableTarget").Count);
        // The one-way blind gate at x 2 keeps its back-to-front pose and Back target but leaves
        // them inactive.
        Assert.Contains("TurnstilePose BackToFront (inactive) at (2, 1, 0)", gates);
        Assert.Contains("PoseEntryCastableTarget Back (inactive) at (2, 1, 0)", gates);
        // Both blind-mask gates get the same tint, so it appears exactly twice.
        Assert.Equal(2, StartTests.AllOf(gates, "PropertyBlockHelper (_Tint=RGBA(0.774, 0.091, 0.119, 1.000))").Count);
        // BlindBoth at x 3 has oneWay off, so its Back target stays active.
        Assert.Contains("PoseEntryCastableTarget Back at (3, 1, 0)", gates);
        // Shows(log)[1] is the blind gate's pose after entering from the front, taken by the
        // player.
        Assert.Matches(@"TurnstilePose FrontToBack at \(2, 1, 0\): PlayerPose \(ticket 1\d\d\d taken\)", Shows(log)[1]);
        // Pressing the inactive Back target fails, and the log names the path it could not use.
        Assert.Contains("no CastableTarget at 'Gates/Blind/VanillaNoItemsGate/PoseEntryCastableTarget Back'", log);
        // The turnstile's own rule: a player carrying the cowbell is not let through, an empty-handed one is.
        Assert.Matches(@"TurnstilePose FrontToBack at \(0, 1, 0\): PlayerPose \(ticket 1\d\d\d\)\n", Shows(log)[2]);
        Assert.Matches(@"TurnstilePose FrontToBack at \(0, 1, 0\): PlayerPose \(ticket 1\d\d\d taken\)", Shows(log)[3]);
    }

    [Fact]
    public void TheIntercomIsACopyWithItsOwnTalkSwitchBesideItsSpeaker()
    {
        using var game = new Game();
        game.Pack("calls.puzzlepack", Kit.Puzzle("t.calls", "Calls", new[] { Kit.S(0, "PuzzleIntercom"), Kit.S(1, "PuzzleIntercomSpeaker") }),
            Kit.Bundle("", "Radio", "Speaker"));

        // Show order: 0 the whole puzzle while the copied talk switch is held, 1 the talk state of
        // a radio that is part of the game's world.
        string[] shows = Shows(game.Run("wait 3", "hold Calls/Radio/VanillaIntercom/TalkSwitch", "wait 1", "show Calls",
            "show LandmarksPlayerCount4/Contents/RingRoomChallenge/Positioner/RingRoomChamber/PlayerCountToggledContents/FixedRadio(sending)/TalkState"));

        // The copy's own talk state goes to 1 with a fresh ticket, its Idle child turns inactive
        // and OnAir becomes active.
        Assert.Matches(@"TalkState at \(0, 1, 0\): TrackedPeckState \(state 1 ticket 1\d\d\d\), PeckEffectObjects", shows[0]);
        Assert.Matches(@"TalkSwitch at \(0, 1, 0\): PeckSwitch \(ticket 1\d\d\d held\)", shows[0]);
        Assert.Contains("Idle (inactive)", shows[0]);
        Assert.Contains("    OnAir at (0, 1, 0)", shows[0]);
        // The speaker piece is a separate copy at x 1, silent since nothing has been said.
        Assert.Contains("VanillaIntercomSpeaker at (1, 1, 0): MeshRenderer (on), AudioSource (silent)", shows[0]);
        // The game's own radio keeps state 0 and its own ticket, so holding the copy's switch does
        // not reach it.
        Assert.Contains("TrackedPeckState (state 0 ticket 931)", shows[1]);
    }

    [Fact]
    public void APieceIsLeftOutInTheLobbySizesItIsNotShownIn()
    {
        using var game = new Game();
        // Duo is switched off for 3 and 4 players and Big for 2. The anonymous entries put a
        // PuzzleButton on the child at path 0/0 and 1/0, one inside each hider.
        game.Pack("sizes.puzzlepack", Kit.Puzzle("t.sizes", "Sizes", new[] {
            Kit.S(0, "PuzzleHider", Kit.F("show3", "bool", "0"), Kit.F("show4", "bool", "0")),
            new { path = "0/0", typeName = "BigPuzzleSDK.PuzzleButton", enabled = true, fields = Array.Empty<object>() },
            Kit.S(1, "PuzzleHider", Kit.F("show2", "bool", "0")),
            new { path = "1/0", typeName = "BigPuzzleSDK.PuzzleButton", enabled = true, fields = Array.Empty<object>() } }),
            """{ "assets": [ { "name": "puzzle", "children": [ { "name": "Duo", "children": [ { "name": "Button" } ] }, { "name": "Big", "children": [ { "name": "Button" } ] } ] } ] }""");

        // Starting with --players 2 gives a two-player lobby; Finish returns the full output.
        string two = game.Start(new[] { "wait 3", "show Sizes" }, "--fast", "--port", "0", "--players", "2").Finish();
        // A plain run sets no player count, which the hider treats as 4 players, as the log line
        // checked below shows.
        string unset = game.Run("wait 3", "show Sizes");

        Assert.Contains("[PuzzleHider] 'Big' is hidden in 2-player lobbies.", two);
        Assert.Contains("  Duo at (0, 0, 0): PuzzleHider\n    Button at (0, 0, 0): PuzzleButton\n      VanillaButton", two);
        // In the two-player lobby Big is inactive and its button has no VanillaButton child; the
        // following "[" is the start of the next log line, so nothing was nested under it.
        Assert.Contains("  Big (inactive) at (0, 0, 0): PuzzleHider\n    Button at (0, 0, 0): PuzzleButton\n[", two);
        Assert.Contains("[PuzzleHider] the game's player count isn't set yet (PlayerCountSwapper.playerCount = 0, PlayerNetworking.playerCount = 1); treating the lobby as 4 players.", unset);
        Assert.Contains("[PuzzleHider] 'Duo' is hidden in 4-player lobbies.", unset);
        // With 4 players the roles swap: Big is built with its button and Duo is hidden.
        Assert.Contains("  Big at (0, 0, 0): PuzzleHider\n    Button at (0, 0, 0): PuzzleButton\n      VanillaButton", unset);
    }

    [Fact]
    public void PiecesWhoseGameObjectIsNotLoadedWarnAndStayPlaceholders()
    {
        using var game = new Game();
        // Removes the game objects the door, seat and blind-mask gate copy.
        game.WorldWithout("BasicDoor", "Chair_Midcentury", "BlindfoldTurnstile");
        game.Pack("bare.puzzlepack", Kit.Puzzle("t.bare", "Bare", new[] {
            Kit.S(0, "PuzzleDoor"), Kit.S(1, "PuzzleSeat"), Kit.S(2, "PuzzleNoItemsGate", Kit.F("blindMask", "bool", "1")) }),
            Kit.Bundle("", "Door", "Seat", "Gate"));

        string log = game.Run("wait 3", "show Bare");

        Assert.Contains("[PuzzleDoor] No vanilla door is loaded, so 'Door' has nothing to copy.", log);
        Assert.Contains("[PuzzleSeat] The game's chair isn't loaded, so 'Seat' has nothing to copy.", log);
        Assert.Contains("[PuzzleNoItemsGate] The game object it copies isn't loaded in this lobby (LandmarksPlayerCountAny/BlindfoldCatwalk/Positioner/BlindfoldTurnstile), so 'Gate' has nothing to copy.", log);
        // All three keep their authored renderer and collider and sit in a row at x 0, 1 and 2.
        Assert.Contains("  Door at (0, 1, 0): MeshRenderer (on), BoxCollider (on), PuzzleDoor\n  Seat at (1, 1, 0): MeshRenderer (on), BoxCollider (on), PuzzleSeat\n  Gate at (2, 1, 0): MeshRenderer (on), BoxCollider (on), PuzzleNoItemsGate\n", log);
    }
}

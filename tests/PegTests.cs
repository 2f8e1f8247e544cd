/*
 * Builds packs whose scripts sit on numbered children of a bundle root, with a PuzzleSDK always on
 * the root before them. The tests then run the game and read back what "show" prints. Kit lays the
 * children out in a row, x = index and y = 1, so child 2 sits at (2, 1, 0); it also pulls a single
 * show block or the peg faces out of the log. PegTests uses these to check split-flap displays,
 * dealt tiles, peg boards, sound pegs, circle pegs and the telescope, mostly through the order and
 * content of repeated "show" outputs.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BigPuzzleSDK.Tests;

/// <summary>Packs of placeholders with scripts, fields and events, and what `show` prints about them.</summary>
internal static class Kit
{
    internal static object F(string name, string kind, string value) => new { name, kind, value };

    internal static object Event(string name, params string[] calls) => new { name, kind = "event", items = calls };

    /// <summary>
    /// Unlike the PackTests helper, the target comes first and has no default.
    /// </summary>
    internal static string Call(string target, string method, string argKind = "none", string arg = "") =>
        JsonSerializer.Serialize(new { target, method, argKind, arg });

    /// <summary>An event call that switches the root's child on or off: a marker the log can show.</summary>
    internal static string Mark(int child, bool on) => Call($"{child}|UnityEngine.GameObject|0", "SetActive", "bool", on ? "1" : "0");

    /// <summary>
    /// The type name always gets the BigPuzzleSDK. prefix and no assembly is given; the path is the
    /// child's index as text.
    /// </summary>
    internal static object S(int child, string type, params object[] fields) =>
        new { path = child.ToString(), typeName = "BigPuzzleSDK." + type, enabled = true, fields };

    /// <summary>
    /// The PuzzleSDK entry on path "" always comes first, followed by the given scripts; sdkFields
    /// go only to that SDK entry.
    /// </summary>
    internal static object Puzzle(string id, string root, object[] scripts, params object[] sdkFields) => new
    {
        formatVersion = 5, puzzleId = id, rootName = root,
        scripts = new object[] { new { path = "", typeName = "BigPuzzleSDK.PuzzleSDK", enabled = true, fields = sdkFields } }.Concat(scripts).ToArray(),
    };

    /// <summary>The puzzle's children in a row, each a box; a name starting with '!' is an empty marker, off.</summary>
    internal static string Bundle(string assets, params string[] children) => JsonSerializer.Serialize(new
    {
        assets = JsonSerializer.Deserialize<object[]>("[" + assets + "]").Append(new
        {
            name = "puzzle",
            children = children.Select((n, i) => n.StartsWith('!')
                ? (object)new { name = n[1..], active = false, position = new[] { i, 1, 0 } }
                : new { name = n, position = new[] { i, 1, 0 }, components = new[] { new { type = "MeshRenderer" }, new { type = "BoxCollider" } } }),
        }),
    });

    /// <summary>What the first `show` of that path printed.</summary>
    internal static string Shown(string log, string path)
    {
        // If the show text is absent, IndexOf returns -1 and the slice starts at 0, so the whole
        // log is searched.
        string shown = log[(log.IndexOf("show " + path + "\n") + 1)..];
        // Cuts at the next line that starts with "[", the next tagged log line. If there is none,
        // IndexOf gives -1 and Math.Max turns it into an empty result.
        return shown[..Math.Max(0, shown.IndexOf("\n[", StringComparison.Ordinal))];
    }

    /// <summary>The picture of every peg face in the first `show` of that path, in order.</summary>
    internal static List<string> Faces(string log, string path) =>
        Regex.Matches(Shown(log, path), @"PegTileRenderer \(([^)]*)\)").Select(m => m.Groups[1].Value).ToList();

    /// <summary>
    /// The home of a board's first slot; tests prefix it with the board's own path, such as
    /// "Board/PegBoard/".
    /// </summary>
    internal const string Slot0 = "VanillaPegBoard/PegSlots/PegSlot0/PegSlotHome";

    /// <summary>What show prints of a prop, as a pattern: its network identity's ids left open.</summary>
    internal static string WithId(string shown) => Regex.Escape(shown).Replace("NetworkIdentity", @"NetworkIdentity\ \([^)]*\)");
}

/// <summary>Split-flap displays, peg tiles, the pile, peg boards, sound pegs, circle pegs and the telescope.</summary>
public class PegTests
{

    /// <summary>
    /// A display on that child with the given size enum. With a copy index it also gets a
    /// copyDisplay ref to the PuzzleDisplay on that child.
    /// </summary>
    private static object Display(int child, int size, int copy = -1) => Kit.S(child, "PuzzleDisplay",
        copy < 0 ? new[] { Kit.F("size", "enum", size.ToString()) }
                 : new[] { Kit.F("size", "enum", size.ToString()), Kit.F("copyDisplay", "ref", $"{copy}|BigPuzzleSDK.PuzzleDisplay|0") });

    /// <summary>
    /// A tile with an image set (0 by default) and an image number. Any extra fields, such as
    /// customSheet, are appended after these two.
    /// </summary>
    private static object Tile(int child, int image, int set = 0, params object[] more) =>
        Kit.S(child, "PuzzlePegTile", new[] { Kit.F("imageSet", "enum", set.ToString()), Kit.F("image", "int", image.ToString()) }.Concat(more).ToArray());

    [Fact]
    public void DisplaysShowTheDealtTilesFollowAnotherAndReportALoop()
    {
        using var game = new Game();
        // Sizes 0, 1 and 3 give 1, 2 and 5 flaps. Mirror copies child 2 (Five), while LoopA and
        // LoopB copy each other.
        var scripts = new List<object> { Display(0, 0), Display(1, 1), Display(2, 3), Display(3, 0, 2), Display(4, 0, 5), Display(5, 0, 4) };
        // Eight tiles with images 1 to 8 on children 6 to 13, exactly filling the 1 + 2 + 5 flaps.
        for (int i = 0; i < 8; i++) scripts.Add(Tile(6 + i, i + 1));
        string[] children = { "One", "Two", "Five", "Mirror", "LoopA", "LoopB", "T1", "T2", "T3", "T4", "T5", "T6", "T7", "T8" };
        game.Pack("displays.puzzlepack", Kit.Puzzle("t.displays", "Displays", scripts.ToArray()), Kit.Bundle("", children));
        // Image set 9 is Custom, and image 9 is drawn from the bundle's Sheet texture.
        game.Pack("sheet.puzzlepack", Kit.Puzzle("t.sheet", "Sheet", new[] { Display(0, 0), Tile(1, 9, 9, Kit.F("customSheet", "texture", "Sheet")) }),
            Kit.Bundle("""{ "name": "Sheet", "type": "Texture2D" }""", "Custom", "Tile"));

        string log = game.Run("wait 3", "show Displays/One", "show Displays/Two", "show Displays/Five", "show Displays/Mirror", "show Displays/LoopA", "show Sheet/Custom");

        // The lobby has no 2-slot frame, so the size 1 display is built from two single ones.
        Assert.Contains("[PuzzleDisplay] No 2-slot frame is loaded in this lobby, so 'Two' uses 2 single frames side by side.", log);
        var dealt = Kit.Faces(log, "Displays/One").Concat(Kit.Faces(log, "Displays/Two")).Concat(Kit.Faces(log, "Displays/Five")).ToList();
        // The faces are sorted because the test checks which tiles were dealt, not where they
        // went; each of the eight images appears once.
        Assert.Equal(Enumerable.Range(1, 8).Select(n => $"PegTileA{n} from PegTilesA"), dealt.Order());
        Assert.Equal(Kit.Faces(log, "Displays/Five"), Kit.Faces(log, "Displays/Mirror"));
        Assert.Contains("[PuzzleDisplay] 'LoopA': Copy Display leads back to a display already followed (or is too long), so it stays blank.", log);
        // A display caught in the copy loop shows a single blank face.
        Assert.Equal(new[] { "PegTileBlank from PegTilesA" }, Kit.Faces(log, "Displays/LoopA"));
        // A Custom sheet's image 9 is its last cell, not one too many.
        Assert.DoesNotContain("image 9 does not exist", log);
        Assert.Equal(new[] { "PegTileA9 from PegTile Custom" }, Kit.Faces(log, "Sheet/Custom"));
    }

    [Fact]
    public void ACustomTileWithoutASheetShowsSetAOnTheDisplay()
    {
        using var game = new Game();
        // Set 9 (Custom) with no customSheet is expected to fall back to set A, on both the
        // display and the loose tile.
        game.Pack("nosheet.puzzlepack", Kit.Puzzle("t.nosheet", "NoSheet", new[] { Display(0, 0), Tile(1, 4, 9) }), Kit.Bundle("", "Plain", "Tile"));

        string log = game.Run("wait 3", "show NoSheet/Plain", "show PuzzleTile");

        Assert.Contains("[PuzzleDisplay] 'Plain' is set to Custom but has no customSheet; showing set A.", log);
        Assert.Equal(new[] { "PegTileA4 from PegTilesA" }, Kit.Faces(log, "NoSheet/Plain"));
        Assert.Equal(new[] { "PegTileA4 from PegTilesA" }, Kit.Faces(log, "PuzzleTile"));
    }

    [Fact]
    public void ATileSpawnsLooseShowingItsSetAndImageOrItsSheet()
    {
        using var game = new Game();
        // Set 1 draws from PegTilesB, so image 4 shows as PegTileB4.
        game.Pack("tiles.puzzlepack", Kit.Puzzle("t.tiles", "Tiles", new[] { Tile(0, 4, 1), Tile(1, 2, 9, Kit.F("customSheet", "texture", "Sheet")) }),
            Kit.Bundle("""{ "name": "Sheet", "type": "Texture2D" }""", "Peg", "Custom"));

        string log = game.Run("wait 3", "show PuzzleTile", "pickup PuzzleTile", "show PuzzleTile");

        // The loose tiles sit where their children were, x = 0 and 1; WithId leaves the network
        // identity's ids open.
        Assert.Matches(Kit.WithId("PuzzleTile at (0, 1, 0): NetworkIdentity, Prop, Rigidbody, BoxCollider (on), MeshRenderer (on), PegTileRenderer (PegTileB4 from PegTilesB)"), log);
        Assert.Matches(Kit.WithId("PuzzleTile at (1, 1, 0): NetworkIdentity, Prop, Rigidbody, BoxCollider (on), MeshRenderer (on), PegTileRenderer (PegTileA2 from PegTile Custom)"), log);
    }

    [Fact]
    public void ThePileDealsOnTheFirstFrameWithoutAStartSwitchAndWarnsWhenItCannotBeSolved()
    {
        using var game = new Game();
        // Display size 1 has 2 flaps but there is 1 tile, and there are 2 answer speakers but 1
        // sound peg, so both shortages are warned.
        game.Pack("deal.puzzlepack", Kit.Puzzle("t.deal", "Deal", new[] {
            Display(0, 1), Tile(1, 5), Kit.S(2, "PuzzleSoundPegAnswer"), Kit.S(3, "PuzzleSoundPegAnswer"), Kit.S(4, "PuzzleSoundPeg", Kit.F("sound", "enum", "6")) }),
            Kit.Bundle("", "Two", "Tile", "SpeakerA", "SpeakerB", "Peg"));
        game.Pack("later.puzzlepack", Kit.Puzzle("t.later", "Later", new[] { Display(0, 0), Tile(1, 5), Kit.S(2, "PuzzleStartSwitch") }),
            Kit.Bundle("", "One", "Tile", "Start"));

        string log = game.Run("wait 3", "show Deal/Two", "show Deal/SpeakerA", "show Deal/SpeakerB", "show Later/One");

        Assert.Contains("[PuzzlePile] 'Deal': 1 tile(s) for 2 display flap(s), so 1 flap(s) stay blank and the puzzle can't be solved.", log);
        Assert.Contains("[PuzzlePile] 'Deal': 1 sound peg(s) for 2 answer speaker(s), so 1 speaker(s) stay silent and the puzzle can't be solved.", log);
        Assert.Equal(new[] { "PegTileA5 from PegTilesA", "PegTileBlank from PegTilesA" }, Kit.Faces(log, "Deal/Two").Order());
        // Sound enum 6 plays PegTileTune7 on the speaker that was dealt the peg; the other speaker
        // plays PegTileTune1 muted. Each must appear exactly once.
        Assert.Single(Regex.Matches(log, @"AudioSource \(playing PegTileTune7 at [\d.]+s\)\n"));
        Assert.Single(Regex.Matches(log, @"AudioSource \(playing PegTileTune1 at [\d.]+s muted\)\n"));
        // With a start switch nothing is dealt until the puzzle starts.
        Assert.DoesNotContain("[PuzzlePile] 'Later'", log);
        // Later has a start switch, so nothing is dealt yet and its display stays blank.
        Assert.Equal(new[] { "PegTileBlank from PegTilesA" }, Kit.Faces(log, "Later/One"));
    }

    [Fact]
    public void APegBoardJudgesItsSlotsAgainstTheDisplayAndTellsItsValidator()
    {
        using var game = new Game();
        const string slot = "Board/PegBoard/" + Kit.Slot0;
        // The blank tile (image 0) is never dealt, so the display shows the other one.
        game.Pack("board.puzzlepack", Kit.Puzzle("t.board", "Board", new[] {
            Display(0, 0), Tile(1, 0), Tile(2, 3),
            Kit.S(3, "PuzzlePegBoard", Kit.F("size", "enum", "0"),
                Kit.Event("onCorrect", Kit.Mark(5, true), Kit.Call("4|BigPuzzleSDK.PuzzleValidator|0", "Check")),
                Kit.Event("onIncorrect", Kit.Mark(6, true)), Kit.Event("onMissingPegs", Kit.Mark(7, true))),
            Kit.S(4, "PuzzleValidator") }, Kit.Event("onWin", Kit.Mark(8, true))),
            Kit.Bundle("", "Display", "Blank", "Three", "PegBoard", "Validator", "!Correct", "!Incorrect", "!Missing", "!Won"));
        // Size enum 6 gives a 12-slot board, checked below as PegSlot0 to PegSlot11.
        game.Pack("twelve.puzzlepack", Kit.Puzzle("t.twelve", "Twelve", new[] { Kit.S(1, "PuzzlePegBoard", Kit.F("size", "enum", "6")) }),
            Kit.Bundle("", "Nothing", "Board"));

        // Board is shown five times: at the start, after a tile is pinned, after it is taken out,
        // after a tile is pinned again, and six seconds later.
        string log = game.Run("wait 3", "show Board",
            "pickup PuzzleTile", "pin " + slot, "wait 1", "show Board",
            "pickup " + slot + "/PuzzleTile", "wait 1", "show Board", "drop",
            "pickup PuzzleTile", "pin " + slot, "wait 1", "show Board", "wait 6", "show Board", "show Twelve/Board/VanillaPegBoard");

        // Part k holds the output of the k-th "show Board"; part 0 is everything before the first
        // one.
        string[] shows = log.Split("show Board\n");
        // Before any peg is placed, none of the outcome markers is on.
        Assert.Contains("Incorrect (inactive)", shows[1]);
        Assert.Contains("  Incorrect at", shows[2]);
        Assert.Contains("  Missing at", shows[3]);
        Assert.Contains("  Correct at", shows[4]);
        // The search starts at PegSlot0, so this must be the tile pinned in that slot: the image 3
        // tile, which matches the display.
        Assert.Contains("PegTileRenderer (PegTileA3 from PegTilesA)\n", shows[4][shows[4].IndexOf("PegSlot0")..]);
        // The correct board has called Check, but the win marker is still off at this show; only
        // the show six seconds later has it on.
        Assert.Contains("Won (inactive)", shows[4]);
        Assert.Contains("  Won at", shows[5]);
        // The 12-slot model sits under the board on child 1, so x is 1.
        Assert.Contains("\n    PegBoard_12slot at (1, 1, 0)", log);
        Assert.Contains("\n    PegSlot11 at (-1.25, 0.55, 0)", log);
        Assert.DoesNotContain("PegSlot12", log);
    }

    [Fact]
    public void SoundPegsPlayTheirSoundOrClipThroughTheMusicPlayerAndTheAnswerPlaysItsDealtSound()
    {
        using var game = new Game();
        // A sound peg with sound 2, which plays PegTileTune3. The board gets answerFrom, an array
        // ref to the speaker on child 0, and marks child 3 when correct.
        game.Pack("sounds.puzzlepack", Kit.Puzzle("t.sounds", "Sounds", new[] {
            Kit.S(0, "PuzzleSoundPegAnswer"), Kit.S(1, "PuzzleSoundPeg", Kit.F("sound", "enum", "2")),
            Kit.S(2, "PuzzlePegBoard", Kit.F("size", "enum", "0"),
                new { name = "answerFrom", kind = "ref", isArray = true, items = new[] { "0|BigPuzzleSDK.PuzzleSoundPegAnswer|0" } },
                Kit.Event("onCorrect", Kit.Mark(3, true))) }),
            Kit.Bundle("", "Speaker", "Peg", "Board", "!Correct"));
        // The Wind peg has a custom clip of length 10 from the bundle instead of a sound number.
        game.Pack("wind.puzzlepack", Kit.Puzzle("t.wind", "Wind", new[] { Kit.S(0, "PuzzleSoundPegAnswer"), Kit.S(1, "PuzzleSoundPeg", Kit.F("customClip", "audio", "Chime")) }),
            Kit.Bundle("""{ "name": "Chime", "type": "AudioClip", "fields": { "length": 10 } }""", "Speaker", "Peg"));

        // Peg shows split the log: one before the press, one after it, and one after the peg is
        // pinned and a peg is pressed again.
        string log = game.Run("wait 3", "show Sounds/Speaker", "show Wind/Speaker", "show VanillaSoundPeg", "press VanillaSoundPeg", "show VanillaSoundPeg",
            "pickup VanillaSoundPeg", "pin Sounds/Board/" + Kit.Slot0, "wait 1", "show Sounds", "press VanillaSoundPeg", "show VanillaSoundPeg");

        // With one sound peg, the answer speaker plays the peg's PegTileTune3.
        Assert.Matches(@"VanillaSoundPegAnswer at \(0, 1, 0\): MeshRenderer \(on\), PegTileMusicConnector, MusicPlayer, AudioSource \(playing PegTileTune3 at [\d.]+s\)\n", Kit.Shown(log, "Sounds/Speaker"));
        Assert.Matches(@"VanillaSoundPegAnswer at \(0, 1, 0\): MeshRenderer \(on\), PegTileMusicConnector, MusicPlayer, AudioSource \(playing Chime at [\d.]+s\)\n", Kit.Shown(log, "Wind/Speaker"));
        string[] pegs = log.Split("show VanillaSoundPeg\n");
        // A peg is silent until pressed.
        Assert.Contains("AudioSource (silent)", pegs[1]);
        Assert.Contains("AudioSource (playing PegTileTune3)", pegs[2]);
        Assert.Contains("  Correct at", log);
        // This last part runs to the end of the log.
        Assert.Contains("AudioSource (playing Chime)", pegs[3]);
    }

    [Fact]
    public void CirclePegsTakeTheirColourAndTheBoardTellsFullAndNotFull()
    {
        using var game = new Game();
        // Two pegs: Blue with colour 0,0,1,1 and Plain with no colour. onFull and onNotFull each
        // switch markers 3 and 4 in opposite ways.
        game.Pack("eggs.puzzlepack", Kit.Puzzle("t.eggs", "Eggs", new[] {
            Kit.S(0, "PuzzleCirclePegBoard", Kit.Event("onFull", Kit.Mark(3, true), Kit.Mark(4, false)), Kit.Event("onNotFull", Kit.Mark(3, false), Kit.Mark(4, true))),
            Kit.S(1, "PuzzleCirclePeg", Kit.F("color", "color", "0,0,1,1")), Kit.S(2, "PuzzleCirclePeg") }),
            Kit.Bundle("", "Board", "Blue", "Plain", "!Full", "!NotFull"));
        // The board's second home is this path with " (1)" added.
        const string home = "Eggs/Board/VanillaCirclePegBoard/PegSlotHome";

        // Both pegs are pinned into the two homes before the first "show Eggs"; one peg is taken
        // out before the second.
        string log = game.Run("wait 3", "show VanillaCirclePeg", "pickup VanillaCirclePeg", "pin " + home, "show VanillaCirclePeg",
            "pickup VanillaCirclePeg", "pin " + home + " (1)", "wait 1", "show Eggs", "pickup " + home + "/VanillaCirclePeg", "wait 1", "show Eggs");

        // A set colour is applied to both _RColor and _LayerTint.
        Assert.Matches(Kit.WithId("VanillaCirclePeg at (1, 1, 0): NetworkIdentity, Prop, Rigidbody, MeshRenderer (on), PropertyBlockHelper (_RColor=RGBA(0.000, 0.000, 1.000, 1.000) _LayerTint=RGBA(0.000, 0.000, 1.000, 1.000))"), log);
        // A white peg keeps the game's own colours.
        Assert.Matches(Kit.WithId("VanillaCirclePeg at (2, 1, 0): NetworkIdentity, Prop, Rigidbody, MeshRenderer (on), PropertyBlockHelper (_RColor=RGBA(0.800, 0.100, 0.100, 1.000) _LayerTint=RGBA(0.900, 0.200, 0.200, 1.000))"), log);
        string[] shows = log.Split("show Eggs\n");
        // Both homes filled means full: Full on, NotFull off.
        Assert.Contains("  Full at", shows[1]);
        Assert.Contains("  NotFull (inactive)", shows[1]);
        // Taking one peg out switches the markers back.
        Assert.Contains("  Full (inactive)", shows[2]);
        Assert.Contains("  NotFull at", shows[2]);
    }

    [Fact]
    public void LookingThroughTheTelescopeTurnsOnLobbyVisionAndShowsTheInkTile()
    {
        using var game = new Game();
        // An image 2 tile in set A with invisibleInkView set, and a telescope on child 1.
        game.Pack("ink.puzzlepack", Kit.Puzzle("t.ink", "Ink", new[] {
            Tile(0, 2, 0, Kit.F("invisibleInkView", "bool", "1")), Kit.S(1, "PuzzleTelescope") }),
            Kit.Bundle("", "InkTile", "Telescope"));

        // The tile is shown before looking through the telescope, while looking, and after
        // standing up.
        string log = game.Run("wait 3", "show PuzzleTile", "look Ink/Telescope/VanillaTelescope/Pose", "wait 1", "show Ink/Telescope",
            "show PuzzleTile", "stand", "wait 1", "show PuzzleTile");

        // The plain telescope is missing in this lobby, so the lobby-vision one is used.
        Assert.Contains("[PuzzleTelescope] 'Telescope': the plain telescope isn't loaded; using the lobby-vision one.", log);
        Assert.DoesNotContain("has no PlayerPose", log);
        // The pose is taken with a four-digit ticket starting with 1, and both peck switches carry
        // tickets in that range.
        Assert.Matches(@"Pose at \(1, 1, 0\): PlayerPose \(ticket 1\d\d\d taken\), PeckSwitch \(ticket 1\d\d\d\), PeckSwitch \(ticket 1\d\d\d\)", log);
        Assert.Contains("telescope_lobbyvision at (1, 1, 0): TrackedPeckState (state 1", log);
        string[] tiles = log.Split("show PuzzleTile\n");
        // The ink tile is hidden before looking, visible as A2 while looking, and hidden again
        // after standing.
        Assert.Contains("MeshRenderer (off), PegTileRenderer (hidden)", tiles[1]);
        Assert.Contains("MeshRenderer (on), PegTileRenderer (PegTileA2 from PegTilesA)", tiles[2]);
        Assert.Contains("MeshRenderer (off), PegTileRenderer (hidden)", tiles[3]);
    }
}

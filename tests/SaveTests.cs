/*
 * Tests puzzle progress kept in the folder Saves returns, under the game's AppData user data.
 * Install packs two puzzles, G with a vice, a win button, two vanilla items and a switch, and T, a
 * tower of two plinths; Played wins G, pins its gourd in the tower, flips the switch and writes on
 * the sign; Restored is the list of show commands whose output the restore tests read by index.
 * Files are read with System.Text.Json, and numeric item ids are masked with a regex before
 * comparing.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BigPuzzleSDK.Tests;

/// <summary>
/// Puzzle progress kept beside the game's save: written when the game saves, put back on the next start,
/// deleted with the save, a broken or old file, and the creator's reload.
/// </summary>
public class SaveTests
{
    /// <summary>A puzzle with its vice, win button, spare sign, buoy and switch, and a tower of two plinths.</summary>
    private static void Install(Game game)
    {
        game.Pack("g.puzzlepack", Kit.Puzzle("t.g", "G", new[] { Kit.S(0, "PuzzleGourdVice"),
            Kit.S(1, "PuzzleButton", Kit.Event("onPressed", Kit.Call("|BigPuzzleSDK.PuzzleSDK|0", "Win"))),
            Kit.S(2, "PuzzleVanillaItem", Kit.F("itemType", "enum", "13"), Kit.F("defaultText", "string", "hello")),
            Kit.S(3, "PuzzleVanillaItem", Kit.F("itemType", "enum", "26")), Kit.S(4, "PuzzleSwitch") }),
            Kit.Bundle("", "Vice", "Win", "Sign", "Buoy", "Switch"));
        game.Pack("tower.puzzlepack", Kit.Puzzle("t.tower", "T", new[] { Kit.S(0, "PuzzleGourdPlinth"), Kit.S(1, "PuzzleGourdPlinth") },
            Kit.F("puzzleType", "enum", "1")), Kit.Bundle("", "P1", "P2"));
    }

    /// <summary>Wins, puts the gourd up in the tower, flips the switch, writes on the sign and keeps it in hand.</summary>
    private static readonly string[] Played = { "wait 3", "hold G/Win", "wait 0.3", "release", "wait 19", "pickup PuzzleGourd", "pin T/P1",
        "press G/Switch", "wait 0.5", "write VanillaVanillaItem GO WEST", "pickup VanillaVanillaItem" };

    /// <summary>
    /// Index order of the shows: 0 the vice, 1 the first plinth's pin, 2 the sign, 3 the switch
    /// state, 4 the buoy.
    /// </summary>
    private static readonly string[] Restored = { "show G/Vice/VanillaGourdVice", "show T/P1/VanillaGourdPlinth/GourdPin", "show VanillaVanillaItem",
        "show G/Switch/VanillaSwitch/LightSwitchState", "show G/Buoy/VanillaVanillaItem/BuoyHome" };

    private static string Saves(Game game) => Path.Combine(game.Folder, "AppData", "user_data", "BigPuzzleSDK");

    private static void SwitchPack(Game game) =>
        game.Pack("w.puzzlepack", Kit.Puzzle("t.w", "W", new[] { Kit.S(0, "PuzzleSwitch") }), Kit.Bundle("", "Switch"));

    /// <summary>
    /// Prefix of a switch that is on; tests match it with Contains, so the ticket after it may be
    /// anything.
    /// </summary>
    private const string SwitchOn = "LightSwitchState at (0, 1, 0): TrackedPeckState (state 1";

    [Fact]
    public void SavingWritesEachLoadedPuzzlesStateAndKeepsTheRecordsOfPacksNotLoaded()
    {
        using var game = new Game();
        Install(game);
        // Seeds a record for t.gone, a puzzle no installed pack provides; saving must keep it
        // unchanged.
        Directory.CreateDirectory(Saves(game));
        File.WriteAllText(Path.Combine(Saves(game), "Save1.json"), """{ "puzzles": { "t.gone": { "name": "Gone", "won": true, "gourd": "tower" } } }""");

        game.Run(Played.Append("save").ToArray());

        JsonNode puzzles = JsonNode.Parse(File.ReadAllText(Path.Combine(Saves(game), "Save1.json")))["puzzles"];
        Assert.Equal("""{"name":"Gone","won":true,"gourd":"tower"}""", puzzles["t.gone"].ToJsonString());
        // The regex turns any bracketed number such as "[123]" into "[id]", so the item keys
        // compare whatever ids the run gave them. The sign is "held" because Played ends by
        // picking it up, and the switch key is the script index 4.
        Assert.Equal("""{"name":"G","won":true,"gourd":"tower","items":{"Sign [id]":"held","Buoy [id]":"off"},"texts":{"Sign [id]":"GO WEST"},"switches":{"Switch#4":"on"}}""",
            Regex.Replace(puzzles["t.g"].ToJsonString(), @"\[\d+\]", "[id]"));
        // The save writes only Save1.json, with no other file beside it.
        Assert.Equal(new[] { "Save1.json" }, Directory.GetFiles(Saves(game)).Select(Path.GetFileName));
    }

    [Fact]
    public void OnTheNextStartTheWonPuzzlesGourdIsInTheTowerItsViceEmptyAndTheItemsBack()
    {
        using var game = new Game();
        Install(game);
        game.Run(Played.Append("save").ToArray());
        string file = Path.Combine(Saves(game), "Save1.json");
        // The file is expected to contain "]": "off"" only for the buoy's item record, so this
        // edit turns the buoy on and the restore must bring it back lit.
        File.WriteAllText(file, File.ReadAllText(file).Replace("]\": \"off\"", "]\": \"on\""));

        // Waits five seconds so the restore has taken place before the shows run.
        string[] shows = ItemTests.Shows(game.Run(Restored.Prepend("wait 5").ToArray()));

        // Because G was won, the vice's victory switch is at state 1 and its door is open, with
        // the gourd gone from the vice.
        Assert.Matches(@"GourdViceVictorySwitch at \(0, 1, 0\): TrackedPeckState \(state 1 [^\n]*LobbyDoor \(open\)", shows[0]);
        Assert.Contains("GourdVisual (inactive)", shows[0]);
        // The gourd is back in its home on the first plinth of the tower.
        Assert.Contains("GourdHome at (0, 1, 0): PropHome\n    PuzzleGourd at (0, 1, 0)", shows[1]);
        // The sign that was in hand lies at the spawn spot, written on; the buoy is lit.
        Assert.Contains("VanillaVanillaItem at (0, 0.5, 0)", shows[2]);
        Assert.Contains("TextMeshProUGUI (\"GO WEST\")", shows[2]);
        Assert.Contains("BuoyLight at (3, 1, 0): NetworkIdentity", shows[4]);
        Assert.Contains("TrackedPeckState (state 1", shows[4]);
    }

    [Fact]
    public void DeletingTheGamesSaveDeletesItsPuzzleProgressForGood()
    {
        using var game = new Game();
        SwitchPack(game);

        // Saves once so a file exists, deletes the game's save, then saves again.
        string log = game.Run("wait 5", "save", "delete-save", "save");

        Assert.Contains("[Save] the game deleted a save; removed its puzzle progress (Save1.json)", log);
        // Once deleted, the progress stays gone: the second save leaves the folder without files.
        Assert.Empty(Directory.GetFiles(Saves(game)));
    }

    [Fact]
    public void AnOldFileIsCopiedOverAndABrokenOneIsMovedAside()
    {
        using var game = new Game();
        SwitchPack(game);
        // Creates the older save folder under the plugin's own folder and puts a record there that
        // turns the W switch on.
        string old = Directory.CreateDirectory(Path.Combine(game.Plugins, "BigPuzzleSDK", "saves")).FullName;
        File.WriteAllText(Path.Combine(old, "Save1.json"), """{ "puzzles": { "t.w": { "switches": { "Switch#0": "on" } } } }""");

        // The first run copies the old file across and the restored switch is on; pressing it then
        // turns it off before saving.
        string first = game.Run("wait 5", "show W", "press W/Switch", "wait 0.5", "save");
        // Cuts the new file off mid-object so the next start cannot parse it.
        File.WriteAllText(Path.Combine(Saves(game), "Save1.json"), "{ \"puzzles\": {");
        string second = game.Run("wait 5", "show W", "press W/Switch", "wait 0.5", "show W");

        Assert.Contains("[Save] copied Save1.json from the old save folder to " + Saves(game), first);
        Assert.Contains(SwitchOn, ItemTests.Shows(first)[0]);
        // The new file stands even when broken: the old one is not copied again, and play goes on.
        Assert.Matches(@"\[Save\] Save1.json could not be read \(JsonException: [^\n]*\); moved it to Save1.broken-\d{8}-\d{6}.json and starting fresh", second);
        Assert.DoesNotContain("copied", second);
        string[] shows = ItemTests.Shows(second);
        // Nothing was restored from the broken file, so the switch starts off, and a press still
        // turns it on.
        Assert.DoesNotContain(SwitchOn, shows[0]);
        Assert.Contains(SwitchOn, shows[1]);
        // The moved-aside file keeps the broken text byte for byte.
        Assert.Equal("{ \"puzzles\": {", File.ReadAllText(Directory.GetFiles(Saves(game), "Save1.broken-*.json").Single()));
    }

    [Fact]
    public void TheCreatorsReloadKeepsTheLiveState()
    {
        using var game = new Game();
        Install(game);
        // Turns on the creator's keys, so ctrl+F2 in the run below does the reload.
        game.Config("[Creator]\nDevKeys = true\n");

        // The reload happens in the middle of the run, after Played and before the Restored shows.
        string[] shows = ItemTests.Shows(game.Run(Played.Concat(new[] { "key ctrl+F2", "wait 4" }).Concat(Restored).ToArray()));

        Assert.Contains("LobbyDoor (open)", shows[0]);
        Assert.Contains("PuzzleGourd at (0, 1, 0)", shows[1]);
        Assert.Contains("TextMeshProUGUI (\"GO WEST\")", shows[2]);
        Assert.Contains("TrackedPeckState (state 1", shows[3]);
        // No save command ran, so the reload must not have written the save folder at all.
        Assert.False(Directory.Exists(Saves(game)));
    }
}

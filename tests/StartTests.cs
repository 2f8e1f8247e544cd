namespace BigPuzzleSDK.Tests;

/// <summary>The start: the mod loader loads the plug-in, it reads the packs and builds their puzzles; creator keys.</summary>
public class StartTests
{
    internal const string Bundle = """
        { "assets": [ { "name": "puzzle", "children": [
            { "name": "Button", "position": [0, 1, 0], "components": [ { "type": "MeshRenderer" }, { "type": "BoxCollider" } ] },
            { "name": "Spot", "position": [3, 0, 4] } ] } ] }
        """;

    internal static object Puzzle(string id, string root, int format = 5, int type = 0, params object[] scripts) => new
    {
        formatVersion = format,
        puzzleId = id,
        rootName = root,
        scripts = new object[] { new { path = "", typeName = "BigPuzzleSDK.PuzzleSDK", enabled = true,
            fields = new[] { new { name = "puzzleType", kind = "enum", value = type.ToString() } } } }.Concat(scripts).ToArray(),
    };

    [Fact]
    public void LoadWritesTheConfigReadsThePacksAndAddsTheEditor()
    {
        using var game = new Game();
        string log = game.Run("wait 3", "show BigPuzzleSDK");
        Assert.Contains("DevKeys = False", File.ReadAllText(Path.Combine(game.Folder, "BepInEx", "config", "garnetor.BigPuzzleSDK.cfg")));
        Assert.Contains("[Puzzle] Read 0 puzzle pack(s)", log);
        Assert.Contains("BigPuzzleSDK at (0, 0, 0): BigPuzzleEditor", log);
        Assert.Contains("[Puzzle] No .puzzlepack files found under " + game.Plugins, log);
    }

    [Fact]
    public void ThePackBuildsAsACopyOfTheGamesButtonUnderThePlaceholder()
    {
        using var game = new Game();
        game.Pack("one.puzzlepack", Puzzle("t.one", "One", 5, 0, new { path = "0", typeName = "BigPuzzleSDK.PuzzleButton", enabled = true }), Bundle);
        string log = game.Run("wait 1", "show One", "wait 2", "show One");
        Assert.Matches(@"\[Puzzle\] 1 of 1 puzzle\(s\) loaded: One; network ids 1000-\d+", log);
        int built = log.IndexOf("1 of 1 puzzle(s) loaded");
        Assert.DoesNotContain("One at", log[..built]);
        Assert.Contains("  Button at (0, 1, 0): MeshRenderer (off), BoxCollider (off), PuzzleButton\n    VanillaButton at (0, 1, 0)", log[built..]);
        Assert.Contains("ButtonSwitch at (0, 1, 0): PeckSwitch (ticket 1003), CastableTarget, BoxCollider (on)", log);
    }

    [Fact]
    public void TheLibraryKeepsToItsRules()
    {
        using var game = new Game();
        game.Pack("deep/a.puzzlepack", Puzzle("t.a", "A"), Bundle);
        game.Pack("b.puzzlepack", Puzzle("t.a", "B"), Bundle);
        game.Pack("nobundle.puzzlepack", Puzzle("t.c", "C"), null);
        game.Pack("newer.puzzlepack", Puzzle("t.d", "D", 6), Bundle);
        game.Pack("older.puzzlepack", Puzzle("t.e", "E", 4), Bundle);
        game.Pack("Anon.puzzlepack", Puzzle(null, "F"), Bundle);
        game.Pack("tower1.puzzlepack", Puzzle("t.t1", "T1", 5, 1), Bundle);
        game.Pack("tower2.puzzlepack", Puzzle("t.t2", "T2", 5, 1), Bundle);
        string stale = Path.Combine(game.Folder, "BepInEx", "cache", "BigPuzzleSDK", "OLD.bundle");
        Directory.CreateDirectory(Path.GetDirectoryName(stale));
        File.WriteAllText(stale, "{}");

        string log = game.Run();

        Assert.Contains("[Puzzle] Invalid puzzle pack nobundle.puzzlepack: puzzle.bundle is missing", log);
        Assert.Contains("[Puzzle] newer.puzzlepack was exported with a newer SDK (format 6; this mod reads up to 5)", log);
        Assert.Contains("[Warning:Big Puzzle SDK] [Puzzle] older.puzzlepack was exported with an older SDK (format 4)", log);
        Assert.Contains("[Warning:Big Puzzle SDK] [Puzzle] Anon.puzzlepack has no puzzle id", log);
        Assert.Contains($"[Puzzle] 'B' is installed more than once; only loading {Path.Combine(game.Plugins, "deep", "a.puzzlepack")}", log);
        Assert.Contains("[Puzzle] Only one gourd tower can be loaded: using 'T1'", log);
        // A (sub-folder), E, F as file:anon, T1.
        Assert.Contains("[Puzzle] Read 4 puzzle pack(s)", log);
        string[] cached = Directory.GetFiles(Path.GetDirectoryName(stale));
        Assert.DoesNotContain(stale, cached);
        Assert.Equal(4, cached.Length);
    }

    [Fact]
    public void CreatorKeysRebuildTeleportAndDumpOnlyWithDevKeysOn()
    {
        using var game = new Game();
        var teleport = new { name = "debugTeleport", kind = "ref", value = "1|UnityEngine.Transform|0" };
        game.Pack("anon.puzzlepack", new
        {
            formatVersion = 5, rootName = "Anon",
            scripts = new object[] { new { path = "", typeName = "BigPuzzleSDK.PuzzleSDK", enabled = true, fields = new[] { teleport } } },
        }, Bundle);
        string[] keys = { "wait 3", "key ctrl+F1", "show PlayerCharacter", "key ctrl+F3", "key ctrl+F2", "wait 1" };

        string off = game.Run(keys);
        Assert.Single(AllOf(off, "1 of 1 puzzle(s) loaded"));
        Assert.DoesNotContain("Ctrl+F", off);
        Assert.Contains("PlayerCharacter at (0, 0, 0)", off);

        game.Config("[Creator]\nDevKeys = true\n");
        string on = game.Run(keys);
        Assert.Contains("[Puzzle] Ctrl+F1: teleporting to 'Anon'", on);
        Assert.Contains("PlayerCharacter at (3, 0, 4)", on);
        Assert.Matches(@"\[Puzzle\] Ctrl\+F3: dumped \d+ template\(s\)", on);
        Assert.True(File.Exists(Path.Combine(game.Folder, "BepInEx", "BigPuzzleSDK_TemplateDump.txt")));
        Assert.True(File.Exists(Path.Combine(game.Folder, "BepInEx", "config", "BigPuzzleSDK_ScanTargets.txt")));
        Assert.Equal(2, AllOf(on, "1 of 1 puzzle(s) loaded").Count);
        // The unchanged pack is taken again on the rescan, not read again: its warning comes once.
        Assert.Single(AllOf(on, "anon.puzzlepack has no puzzle id"));
    }

    [Fact]
    public void CtrlF1WarnsWhenNoPuzzleHasADebugTeleport()
    {
        using var game = new Game();
        game.Pack("one.puzzlepack", Puzzle("t.one", "One"), Bundle);
        game.Config("[Creator]\nDevKeys = true\n");
        Assert.Contains("[Puzzle] Ctrl+F1: no loaded puzzle has a debugTeleport set on its PuzzleSDK.", game.Run("wait 3", "key ctrl+F1"));
    }

    internal static List<int> AllOf(string log, string text)
    {
        var at = new List<int>();
        for (int i = log.IndexOf(text); i >= 0; i = log.IndexOf(text, i + 1)) at.Add(i);
        return at;
    }
}

namespace BigPuzzleSDK.Tests;

public class StartTests
{
    private const string Bundle = """
        { "assets": [ { "name": "puzzle", "children": [
            { "name": "Button", "components": [ { "type": "MeshRenderer" }, { "type": "BoxCollider" } ] } ] } ] }
        """;

    [Fact]
    public void LoadReadsThePackInThePluginsFolder()
    {
        using var game = new Game();
        game.Pack("one.puzzlepack", new { formatVersion = 5, puzzleId = "t.one", rootName = "One", scripts = Array.Empty<object>() }, Bundle);
        string log = game.Run();
        Assert.Contains("[Puzzle] Read 1 puzzle pack(s)", log);
    }
}

namespace BigPuzzleSDK.Tests;

/// <summary>A creator's synced variables, and the text channel they ride on.</summary>
public class SyncedTests
{
    private static void Install(Game game)
    {
        object Script(string type) => new { path = "3", typeName = "CreatorScripts." + type, assembly = "CreatorScripts", enabled = true, fields = Array.Empty<object>() };
        object Button(int child, string method) => Kit.S(child, "PuzzleButton", Kit.Event("onPressed", Kit.Call("3|CreatorScripts.Counter|0", method)));
        game.Pack("vars.puzzlepack", Kit.Puzzle("t.vars", "Vars", new[] { Button(0, "Bump"), Button(1, "Long"), Button(2, "Spam"), Script("Counter"), Script("Misordered") }),
            Kit.Bundle("", "Bump", "Long", "Spam", "Vars"), ("CreatorScripts", File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "CreatorScripts.dll"))));
    }

    private static string[] Press(string child) => new[] { "hold Vars/" + child, "wait 0.5", "release", "wait 0.5" };

    [Fact]
    public void OnTheHostEveryVariableChangesAtOnceAndOneMadeLateStaysOnThisPc()
    {
        using var game = new Game();
        Install(game);
        string log = game.Run(new[] { "wait 3" }.Concat(Press("Bump")).Concat(Press("Long")).ToArray());

        Assert.Single(StartTests.AllOf(log, "was made outside a puzzle's start-up, so it can't be synced"));
        Assert.Contains("[SyncedVars] 'late' was made outside a puzzle's start-up", log);
        Assert.Contains("[Creator] late 5", log);
        foreach (string said in new[] { "score 1", "lit True", "ring 1", "motto motto 1", "table k=1", "shout hi" })
            Assert.Contains("[Creator] " + said + "\n", log);
        Assert.Contains("[SyncedString] 'motto': the text is longer than 16384 bytes; it was cut off.", log);
        Assert.Contains("[Creator] motto 16384 characters", log);
    }

    [Fact]
    public void TheHostsValuesReachTheClientAndAClientsFiresReachTheHostWithinTheLimit()
    {
        using Game host = new(), client = new();
        Install(host);
        Install(client);
        var (h, c) = host.HostFor(client);
        c.WaitFor("built 1 of the host's 1 puzzle(s)");
        h.Send("wait 1");
        h.Send(Press("Bump"));
        c.WaitFor("[Creator] motto motto 1");
        h.Send("wait 1.5");
        h.Send(Press("Spam"));
        h.Send("wait 2");
        c.Send("wait 3");
        string clientLog = c.Finish(), hostLog = h.Finish();

        foreach (string said in new[] { "score 1", "lit True", "ring 1", "motto motto 1", "table k=1", "shout hi" })
            Assert.Contains("[Creator] " + said + "\n", clientLog);
        // The event's calls ran on the client too, where Set and Add do nothing: the score went up once.
        Assert.DoesNotContain("score 2", clientLog + hostLog);
        Assert.Contains("[Creator] shout from a client: hi", hostLog);
        Assert.Equal(30, StartTests.AllOf(hostLog, "shout from a client: spam").Count);
        Assert.Contains("[Synced] 'b' here is 'a' on the host: the puzzle's synced variables are not made in the same order on every PC.", clientLog);
    }

    [Fact]
    public void ALateJoinerGetsTheCurrentValues()
    {
        using Game host = new(), client = new();
        Install(host);
        Install(client);
        string port = Game.FreePort().ToString();
        using Running h = host.Live("--port", port);
        h.WaitFor("1 of 1 puzzle(s) loaded");
        h.Send(Press("Bump"));
        h.Send(Press("Bump"));
        h.WaitFor("[Creator] score 2");
        using Running c = client.Live("--join", "127.0.0.1:" + port);
        c.WaitFor("[Creator] score 2", 30);
        c.WaitFor("[Creator] motto motto 2");
        c.WaitFor("[Creator] table k=2");
        c.Finish();
    }
}

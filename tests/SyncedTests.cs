/*
 * These tests load a pack whose creator scripts come from CreatorScripts.dll, press its buttons to
 * call the Counter script's methods, and read the "[Creator]" lines those scripts log. Single-PC
 * runs check values on the host. Paired runs connect a host Game to a client Game and check what
 * crosses between them, including for a player who joins late. Both Games must install the same
 * pack for the client to build the host's puzzle.
 */
namespace BigPuzzleSDK.Tests;

/// <summary>A creator's synced variables, and the text channel they ride on.</summary>
[Collection("Two players")]
public class SyncedTests
{
    /// <summary>
    /// Three buttons, at children 0 to 2, call Counter's Bump, Long and Spam methods when pressed.
    /// Counter and Misordered both sit on child 3, Vars. The names after the first Bundle argument
    /// follow that child order, and the script assembly is shipped inside the pack under the name
    /// CreatorScripts.
    /// </summary>
    private static void Install(Game game)
    {
        object Script(string type) => new { path = "3", typeName = "CreatorScripts." + type, assembly = "CreatorScripts", enabled = true, fields = Array.Empty<object>() };
        object Button(int child, string method) => Kit.S(child, "PuzzleButton", Kit.Event("onPressed", Kit.Call("3|CreatorScripts.Counter|0", method)));
        game.Pack("vars.puzzlepack", Kit.Puzzle("t.vars", "Vars", new[] { Button(0, "Bump"), Button(1, "Long"), Button(2, "Spam"), Script("Counter"), Script("Misordered") }),
            Kit.Bundle("", "Bump", "Long", "Spam", "Vars"), ("CreatorScripts", File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "CreatorScripts.dll"))));
    }

    /// <summary>
    /// A press holds the button for half a second, then waits another half second after release, so
    /// each press takes a second of game time.
    /// </summary>
    private static string[] Press(string child) => new[] { "hold Vars/" + child, "wait 0.5", "release", "wait 0.5" };

    [Fact]
    public void OnTheHostEveryVariableChangesAtOnceAndOneMadeLateStaysOnThisPc()
    {
        using var game = new Game();
        Install(game);
        string log = game.Run(new[] { "wait 3" }.Concat(Press("Bump")).Concat(Press("Long")).ToArray());

        // The variable named late is reported exactly once as unsyncable, yet its value of 5 still
        // works on this PC.
        Assert.Single(StartTests.AllOf(log, "was made outside a puzzle's start-up, so it can't be synced"));
        Assert.Contains("[SyncedVars] 'late' was made outside a puzzle's start-up", log);
        Assert.Contains("[Creator] late 5", log);
        foreach (string said in new[] { "score 1", "lit True", "ring 1", "motto motto 1", "table k=1", "shout hi" })
            Assert.Contains("[Creator] " + said + "\n", log);
        // The motto text goes past the 16384-byte limit, so it is logged as cut off and reads back
        // 16384 characters long.
        Assert.Contains("[SyncedString] 'motto': the text is longer than 16384 bytes; it was cut off.", log);
        Assert.Contains("[Creator] motto 16384 characters", log);
    }

    [Fact]
    public void TheHostsValuesReachTheClientAndAClientsFiresReachTheHostWithinTheLimit()
    {
        using Game host = new(), client = new();
        Install(host);
        Install(client);
        // The client waits until it has built the host's puzzle, so the host's presses find a
        // matching puzzle on the client.
        var (h, c) = host.HostFor(client);
        c.WaitFor("built 1 of the host's 1 puzzle(s)");
        h.Send("wait 1");
        h.Send(Press("Bump"));
        // Waiting for the client to see motto 1 ensures the Bump values have arrived before Spam
        // is pressed.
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
        // The host logs exactly 30 of the client's spam shouts, which is the limit the test name
        // refers to.
        Assert.Equal(30, StartTests.AllOf(hostLog, "shout from a client: spam").Count);
        // The Misordered script makes the client create its variables in a different order from
        // the host, and only the client logs that mismatch.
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
        h.Send("wait 1");
        h.Send(Press("Bump"));
        h.Send(Press("Bump"));
        h.WaitFor("[Creator] score 2");
        using Running c = client.Live("--join", "127.0.0.1:" + port);
        // The client was not connected during either press, so seeing score 2, motto 2 and table
        // k=2 shows the current values are sent on join.
        c.WaitFor("[Creator] score 2", 30);
        c.WaitFor("[Creator] motto motto 2");
        c.WaitFor("[Creator] table k=2");
        c.Finish();
    }

    [Fact]
    public void ALateJoinerSeesAHeldItemAndAClientsUseRunsOnTheHostAndShowsForTheOthers()
    {
        using Game host = new(), client = new();
        // Each Game gets an item pack whose use turns child 1, On, active and whose release turns
        // it off, with useAnimation set to 30.
        foreach (Game g in new[] { host, client })
            g.Pack("i.puzzlepack", Kit.Puzzle("t.i", "I", new[] { Kit.S(0, "PuzzleItem", Kit.F("useAnimation", "enum", "30"),
                Kit.Event("onUse", Kit.Mark(1, true)), Kit.Event("onRelease", Kit.Mark(1, false))) }), ItemTests.LampBundle);
        string port = Game.FreePort().ToString();
        using Running h = host.Live("--port", port);
        h.WaitFor("1 of 1 puzzle(s) loaded");
        h.Send("wait 1", "pickup VanillaItem", "show me");
        h.WaitFor("show me");
        // The host's network id is read from the text printed by show me.
        string hostId = System.Text.RegularExpressions.Regex.Match(h.Log, @"net id (\d+)\)").Groups[1].Value;
        using Running c = client.Live("--join", "127.0.0.1:" + port);
        c.WaitFor("built 1 of the host's 1 puzzle(s)");
        c.Send("wait 10", "show player " + hostId, "show me");
        c.WaitFor("show me");
        // Only the text after the last show me is searched, so the host player's id, shown just
        // before it, is not matched.
        string clientId = System.Text.RegularExpressions.Regex.Match(c.Log[c.Log.LastIndexOf("show me")..], @"net id (\d+)\)").Groups[1].Value;
        h.Send("drop", "wait 0.5");
        c.Send("wait 1", "pickup VanillaItem", "wait 3", "use", "wait 2", "show I/On");
        c.WaitFor("show I/On");
        h.Send("show I/On", "show player " + clientId);
        h.WaitFor("show player " + clientId);
        // Releasing the use fires onRelease, so the host's next show of I/On should find it
        // inactive.
        c.Send("use up", "wait 1");
        h.Send("wait 2", "show I/On");
        string clientLog = c.Finish(), hostLog = h.Finish();

        Assert.Contains("  Hands at ", Kit.Shown(clientLog, "player " + hostId));
        Assert.Contains("    VanillaItem at", Kit.Shown(clientLog, "player " + hostId));
        Assert.Contains("On at", Kit.Shown(clientLog, "I/On"));
        // Splitting on the show command gives the host's first show of I/On while the client is
        // using the item (active), then the show after release (inactive).
        string[] on = hostLog.Split("show I/On");
        Assert.StartsWith("\nOn at", on[1]);
        Assert.StartsWith("\nOn (inactive)", on[2]);
        // The client's use animation of 30 appears on the host as the animator's BrandishStateId.
        Assert.Contains("Animator (BrandishStateId=30)", Kit.Shown(hostLog, "player " + clientId));
    }
}

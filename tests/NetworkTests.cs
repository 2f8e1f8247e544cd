/*
 * Runs a host and a client as separate game processes and checks that the client builds the host's
 * puzzles at the host's numbers. It also checks that held buttons, spawned tiles, lights, timers,
 * looping sounds and state in parts switched on later reach the client. Some tests connect the
 * pair with host.HostFor(client). Others start each process with Live and join by port, so the
 * client arrives after the host has acted. Two gives both games the same setup before anything
 * runs, and creator keys are checked for reload across players.
 */
using System.Text.Json;

namespace BigPuzzleSDK.Tests;

/// <summary>Two players, each a game process: the handshake, the host's puzzles on the client, state in step.</summary>
[Collection("Two players")]
public class NetworkTests
{
    // A hold button whose onPressed switches the puzzle's Spot off.
    private static object ButtonPuzzle(string id, string root) => StartTests.Puzzle(id, root, 5, 0, new
    {
        path = "0", typeName = "BigPuzzleSDK.PuzzleButton", enabled = true,
        fields = new[] { new { name = "onPressed", kind = "event", isArray = true, items = new[] {
            JsonSerializer.Serialize(new { target = "1|UnityEngine.GameObject|0", method = "SetActive", argKind = "bool", arg = "0" }) } } },
    });

    /// <summary>
    /// Builds both games with the same setup; the caller owns them and disposes them through the
    /// using blocks that follow.
    /// </summary>
    private static (Game host, Game client) Two(Action<Game> both)
    {
        Game host = new(), client = new();
        both(host);
        both(client);
        return (host, client);
    }

    /// <summary>
    /// Client log line meaning the one puzzle in both packs was built from the host's list.
    /// </summary>
    private const string Built = "built 1 of the host's 1 puzzle(s)";

    [Fact]
    public void TheClientBuildsTheHostsPuzzlesAtTheHostsNumbers()
    {
        // Both get A and an Anon pack with no scripts; only the host gets C below, so the host has
        // 3 puzzles and the client can build 2.
        var (host, client) = Two(g =>
        {
            g.Pack("a.puzzlepack", ButtonPuzzle("t.a", "A"), StartTests.Bundle);
            g.Pack("anon.puzzlepack", new { formatVersion = 5, rootName = "Anon", scripts = Array.Empty<object>() }, StartTests.Bundle);
        });
        using (host) using (client)
        {
            host.Pack("c.puzzlepack", ButtonPuzzle("t.c", "C"), StartTests.Bundle);
            var (h, c) = host.HostFor(client);
            c.WaitFor("built 2 of the host's 3 puzzle(s)");
            h.WaitFor("doesn't match the host");
            string show = "show A/Button/VanillaButton/ButtonSwitch";
            h.Send(show);
            c.Send(show);
            string clientLog = c.Finish(), hostLog = h.Finish();

            Assert.Contains("[SDK] Player (connection 1) doesn't match the host: they don't have 'C'", hostLog);
            Assert.Contains("[SDK] this PC doesn't match the host: you don't have 'C'", clientLog);
            // The client logs the range of network ids used for the puzzles it built.
            Assert.Contains("[Puzzle] built 2 of the host's 3 puzzle(s): Anon, A; 1 missing or a different version here; network ids 1000-", clientLog);
            // A is built at the host's numbers.
            string switchLine = hostLog[hostLog.IndexOf("ButtonSwitch at")..].Split('\n')[0];
            Assert.Contains(switchLine, clientLog);
        }
    }

    [Fact]
    public void AButtonHeldOnTheHostAndItsEventShowOnTheClient()
    {
        var (host, client) = Two(g => g.Pack("a.puzzlepack", ButtonPuzzle("t.a", "A"), StartTests.Bundle));
        using (host) using (client)
        {
            var (h, c) = host.HostFor(client);
            c.WaitFor(Built);
            c.Send("wait 1", "show A");
            // Waiting until Spot is shown makes shows[1] the state before the host's hold.
            c.WaitFor("Spot at (3, 0, 4)");
            h.Send("hold A/Button");
            c.Send("wait 2", "show A");
            string clientLog = c.Finish(), hostLog = h.Finish();

            Assert.Contains("[SDK] Player (connection 1) has the same SDK and puzzles as the host.", hostLog);
            Assert.Contains("[SDK] this PC has the same SDK and puzzles as the host.", clientLog);
            string[] shows = clientLog.Split("show A");
            Assert.Contains("ButtonState at (0, 1, 0): TrackedPeckState (state 0", shows[1]);
            Assert.Contains("ButtonState at (0, 1, 0): TrackedPeckState (state 1", shows[2]);
            Assert.Contains("Sync_holder ButtonState at (0, 1, 0): TrackedPeckState (state 1", shows[2]);
            // onPressed sets child 1, Spot, inactive, and the client shows that too.
            Assert.Contains("  Spot (inactive) at (3, 0, 4)", shows[2]);
        }
    }

    [Fact]
    public void ALateJoinerSeesTheSwitchAPlayerIsHolding()
    {
        var (host, client) = Two(g => g.Pack("a.puzzlepack", ButtonPuzzle("t.a", "A"), StartTests.Bundle));
        using (host) using (client)
        {
            string port = Game.FreePort().ToString();
            using Running h = host.Live("--port", port);
            h.WaitFor("1 of 1 puzzle(s) loaded");
            // The button is held before the client joins, so the client only learns of it as a
            // late joiner.
            h.Send("wait 1", "hold A/Button");
            using Running c = client.Live("--join", "127.0.0.1:" + port);
            c.WaitFor(Built);
            c.Send("wait 4", "show A/Button/VanillaButton/ButtonSwitch");
            Assert.Matches(@"ButtonSwitch at \(0, 1, 0\): PeckSwitch \(ticket \d+ held\)", c.Finish());
        }
    }

    [Fact]
    public void ALateJoinerGetsTheSpawnedTileTheDealAndThenALightAndATimerStartedOnTheHost()
    {
        var (host, client) = Two(g => g.Pack("deal.puzzlepack", Kit.Puzzle("t.deal", "Deal", new[]
        {
            Kit.S(0, "PuzzleDisplay"), Kit.S(1, "PuzzlePegTile", Kit.F("image", "int", "3")), Kit.S(2, "PuzzleLight"),
            Kit.S(3, "PuzzleButton", Kit.Event("onPressed", Kit.Call("2|BigPuzzleSDK.PuzzleLight|0", "TurnOn"), Kit.Call("4|BigPuzzleSDK.PuzzleTimer|0", "StartTimer"))),
            Kit.S(4, "PuzzleTimer"),
        }), Kit.Bundle("", "One", "Tile", "Lamp", "Button", "Timer")));
        using (host) using (client)
        {
            string port = Game.FreePort().ToString();
            using Running h = host.Live("--port", port);
            h.WaitFor("1 of 1 puzzle(s) loaded");
            // Showing the spawned tile on the host puts its network identity in the host log for
            // the check below.
            h.Send("wait 1", "show PuzzleTile");
            using Running c = client.Live("--join", "127.0.0.1:" + port);
            c.WaitFor(Built);
            c.Send("wait 7", "show PuzzleTile", "show Deal/One", "show Deal/Lamp/VanillaLight");
            // The host presses only after the client's first lamp show, so lamp[1] is before the
            // press and lamp[2] after it.
            c.WaitFor("show Deal/Lamp");
            h.Send("hold Deal/Button");
            c.Send("wait 2", "show Deal/Lamp/VanillaLight", "show Deal/Timer/VanillaTimer/textFront");
            string clientLog = c.Finish(), hostLog = h.Finish();

            // The client's tile must carry the same scene id and net id as the host's.
            string identity = System.Text.RegularExpressions.Regex.Match(hostLog, @"NetworkIdentity \(scene id B1[0-9A-F]+, net id \d+\)").Value;
            Assert.NotEmpty(identity);
            Assert.Contains("PuzzleTile at (1, 1, 0): " + identity, clientLog);
            Assert.Contains("PegTileRenderer (PegTileA3 from PegTilesA)", Kit.Shown(clientLog, "Deal/One"));
            string[] lamp = clientLog.Split("show Deal/Lamp/VanillaLight");
            Assert.Contains("Light (off", lamp[1]);
            Assert.Contains("Light (on", lamp[2]);
            // Accepts any reading from 00:50 to 00:59.
            Assert.Matches(@"textFront at \(4, 1\.5, 0\): TextMeshProUGUI \(""00:5\d""\)", Kit.Shown(clientLog, "Deal/Timer/VanillaTimer/textFront"));
        }
    }

    [Fact]
    public void ALoopingSoundPlaysAtTheSamePlaceOnTheHostAndOnALateJoiner()
    {
        // A 10 second looping clip, so playback positions lie in [0, 10).
        var (host, client) = Two(g => g.Pack("hum.puzzlepack", Kit.Puzzle("t.hum", "Hum", Array.Empty<object>()), """
            { "assets": [ { "name": "Hum", "type": "AudioClip", "fields": { "length": 10 } },
              { "name": "puzzle", "children": [ { "name": "Hum", "components": [ { "type": "AudioSource", "fields": { "clip": { "asset": "Hum" }, "loop": true } } ] } ] } ] }
            """));
        using (host) using (client)
        {
            string port = Game.FreePort().ToString();
            using Running h = host.Live("--port", port);
            h.WaitFor("1 of 1 puzzle(s) loaded");
            using Running c = client.Live("--join", "127.0.0.1:" + port);
            c.WaitFor(Built);
            Thread.Sleep(1000);
            h.Send("show Hum/Hum");
            c.Send("show Hum/Hum");
            string clientLog = c.Finish(), hostLog = h.Finish();

            // Both players place the loop by the host's clock, so at the same moment it is at the same place.
            static double At(string log) => double.Parse(System.Text.RegularExpressions.Regex.Match(log, @"playing Hum at ([\d.]+)s").Groups[1].Value,
                System.Globalization.CultureInfo.InvariantCulture);
            // The distance wraps around the loop: host 9.9 and client 0.1 give apart 9.8, and
            // min(9.8, 0.2) = 0.2, which passes.
            double hostAt = At(hostLog), clientAt = At(clientLog), apart = Math.Abs(hostAt - clientAt);
            Assert.True(Math.Min(apart, 10 - apart) < 0.3, $"host at {hostAt} s, client at {clientAt} s");
        }
    }

    [Fact]
    public void StateInAPartSwitchedOnLaterStillReachesTheClient()
    {
        // Part starts inactive, and its child Inner gets the second PuzzleButton through path
        // "1/0".
        const string bundle = """
            { "assets": [ { "name": "puzzle", "children": [
                { "name": "Button", "components": [ { "type": "MeshRenderer" }, { "type": "BoxCollider" } ] },
                { "name": "Part", "active": false, "children": [
                    { "name": "Inner", "components": [ { "type": "MeshRenderer" }, { "type": "BoxCollider" } ] } ] } ] } ] }
            """;
        var (host, client) = Two(g => g.Pack("part.puzzlepack", Kit.Puzzle("t.part", "Part", new[]
        {
            Kit.S(0, "PuzzleButton", Kit.Event("onPressed", Kit.Call("1|UnityEngine.GameObject|0", "SetActive", "bool", "1"))),
            new { path = "1/0", typeName = "BigPuzzleSDK.PuzzleButton", enabled = true, fields = Array.Empty<object>() },
        }), bundle));
        using (host) using (client)
        {
            var (h, c) = host.HostFor(client);
            c.WaitFor(Built);
            // Inner is held only after Part has been switched on by the first button.
            h.Send("wait 1", "hold Part/Button", "wait 1", "release", "hold Part/Part/Inner");
            c.Send("wait 4", "show Part/Part/Inner");
            string clientLog = c.Finish();
            h.Finish();
            Assert.Contains("Sync_holder ButtonState at (0, 0, 0): TrackedPeckState (state 1", Kit.Shown(clientLog, "Part/Part/Inner"));
        }
    }

    [Fact]
    public void CreatorKeysNeedEveryPlayerAndOnlyTheHostReloads()
    {
        var (host, client) = Two(g =>
        {
            g.Pack("a.puzzlepack", ButtonPuzzle("t.a", "A"), StartTests.Bundle);
            // Creator keys are on for both players in the first session.
            g.Config("[Creator]\nDevKeys = true\n");
        });
        using (host) using (client)
        {
            var (h, c) = host.HostFor(client);
            c.WaitFor(Built);
            c.Send("wait 1", "key ctrl+F2");
            // The client's Ctrl+F2 is refused; only the host may reload.
            c.WaitFor("Ctrl+F2: only the host can reload the puzzles.");
            h.Send("wait 10", "key ctrl+F2");
            c.WaitFor("[Puzzle] the host reloaded the puzzles; reloading here too");
            // The second Built line comes from the reload that follows the host's.
            c.WaitFor(Built, times: 2);
            string clientLog = c.Finish(), hostLog = h.Finish();
            // Host and client each report one load at start and one after the reload.
            Assert.Equal(2, StartTests.AllOf(hostLog, "1 of 1 puzzle(s) loaded").Count);
            Assert.Equal(2, StartTests.AllOf(clientLog, Built).Count);
            // The client's wait for the host's list starts over with the reload, not with the connection.
            Assert.DoesNotContain("still waiting for the host's list", clientLog);

            // With the host's keys off, a new session refuses Ctrl+F2 on the client even though
            // the client's config still has them on.
            host.Config("[Creator]\nDevKeys = false\n");
            (h, c) = host.HostFor(client);
            c.WaitFor(Built);
            c.Send("wait 1", "key ctrl+F2");
            c.WaitFor("[Puzzle] Creator keys are off in this session: every player needs DevKeys turned on.");
            c.Finish();
            h.Finish();
        }
    }
}

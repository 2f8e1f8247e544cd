/*
 * Starts real host and client game processes on a free local port and checks the joining side.
 * This covers the lobby data read before joining, the popup that lists missing and out-of-date
 * puzzles, and the gate that lets in only players who have the SDK plugin. The xUnit collection
 * "Two players" keeps these tests from running in parallel with the other tests in that
 * collection.
 */
namespace BigPuzzleSDK.Tests;

/// <summary>Joining a world: the lobby's puzzle list, the join popup, the join gate and the host's notices.</summary>
[Collection("Two players")]
public class JoinTests
{
    /// <summary>
    /// Renames the "Spot" child in StartTests.Bundle, so that two packs with the same puzzle id and
    /// name differ in content.
    /// </summary>
    private static string Bundle(string marker) => StartTests.Bundle.Replace("\"Spot\"", "\"" + marker + "\"");

    [Fact]
    public void TheLobbyTellsAJoiningPlayerWhatItLacksAndThePopupBacksOut()
    {
        using Game host = new(), client = new();
        // Host has Alpha and Beta built with "One", and the client only Beta built with "Two": one
        // puzzle is missing and one is out of date.
        host.Pack("a.puzzlepack", StartTests.Puzzle("t.a", "Alpha"), StartTests.Bundle);
        host.Pack("b.puzzlepack", StartTests.Puzzle("t.b", "Beta"), Bundle("One"));
        client.Pack("b.puzzlepack", StartTests.Puzzle("t.b", "Beta"), Bundle("Two"));
        string port = Game.FreePort().ToString();
        using Running h = host.Live("--port", port, "--password", "pw");
        // The client may only start joining once the host logs that it is hosting.
        h.WaitFor("hosting on");
        using Running c = client.Live("--join", "127.0.0.1:" + port);
        c.WaitFor("[JoinPopup] shown over the password screen");
        // The correct password is sent while the popup covers the field, then the popup is
        // cancelled and the password menu shown.
        c.Send("password pw", "show BigPuzzleSDK Join Popup", "press BigPuzzleSDK Join Popup/CancelButton (SDK)", "wait 1", "show Menus/PasswordMenu");
        string log = c.Finish();
        h.Finish();

        // The popup locks the password field under it: nothing typed there gets the player in.
        Assert.Contains("the password field can't be typed into", log);
        // Even the right password, pw, counts as wrong while the popup is up.
        Assert.Contains("wrong password", log);

        Assert.Contains("[LobbyData] (read before joining) SDK data found in the lobby: BWSDK1, SDK 1.0.0, 2 puzzle(s)", log);
        Assert.Contains("[LobbyData] this PC is missing 1 of the host's puzzle(s) and has 1 out of date (Beta).", log);
        Assert.Contains("PuzzleSDK versions don't match host:</noparse></nobr></b>\n<color=#FF5A5A><noparse>Missing puzzle(s):\nAlpha</noparse></color>\n<color=#FF5A5A><noparse>Out of date:\nBeta</noparse></color>", log);
        Assert.Contains("[Info   :      Game] stopped joining", log);
        Assert.Contains("PasswordMenu (inactive)", log);
    }

    [Fact]
    public void APlayerWithTheSdkIsLetInAndOneWithoutIsTurnedAwayWithANotice()
    {
        using Game host = new(), client = new(), plain = new();
        foreach (Game g in new[] { host, client }) g.Pack("a.puzzlepack", StartTests.Puzzle("t.a", "Alpha"), StartTests.Bundle);
        // Removing the plugin dll makes this third game join as a player without the SDK.
        File.Delete(Path.Combine(plain.Plugins, "BigPuzzleSDK.dll"));
        string port = Game.FreePort().ToString();
        using Running h = host.Live("--port", port);
        h.WaitFor("hosting on");
        using Running c = client.Live("--join", "127.0.0.1:" + port, "--name", "Bob");
        // Waiting for the build means Bob is fully in before the SDK-less players try.
        c.WaitFor("built 1 of the host's 1 puzzle(s)");
        // Eve and Max join in turn; each run ends once the host has closed its connection.
        string[] refused = new[] { "Eve", "Max" }.Select(name =>
        {
            using Running p = plain.Live("--join", "127.0.0.1:" + port, "--name", name);
            p.WaitFor("the host closed the connection");
            return p.Finish();
        }).ToArray();
        // The notice is shown right away and again after 21 seconds; the second show must no
        // longer list the refused players.
        h.Send("show BigPuzzleSDK Notice", "wait 21", "show BigPuzzleSDK Notice");
        string clientLog = c.Finish(), hostLog = h.Finish();

        Assert.Contains("[SdkGate] join request sent with the version '1.0sdk' (the lobby has SDK data).", clientLog);
        Assert.Contains("[SdkGate] join request from 'Bob': version '1.0sdk', has the SDK.", hostLog);
        Assert.Contains("[Warning:      Game] the host turned the join away (code 2): This world uses custom puzzles. Install the Big Puzzle SDK to join.", refused[0]);
        Assert.Contains("[SdkGate] join request from 'Eve': version '1.0', no SDK -> refused.", hostLog);
        Assert.Contains("[SdkGate] the game refused a join: code 2, message 'This world uses custom puzzles. Install the Big Puzzle SDK to join.'.", hostLog);
        // shown[1] is the first notice output and shown[2] the one after the wait.
        string[] shown = hostLog.Split("show BigPuzzleSDK Notice");
        Assert.Contains("<noparse>Eve tried to join without the SDK</noparse>", shown[1]);
        Assert.Contains("<noparse>Max tried to join without the SDK</noparse>", shown[1]);
        Assert.DoesNotContain("tried to join", shown[2]);
    }
}

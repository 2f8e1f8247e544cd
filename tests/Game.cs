using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BigPuzzleSDK.Tests;

/// <summary>
/// A game folder with the plug-in installed as a player installs it, and runs of the stand-in game on
/// it: one process a run, fed a command script, its log read back.
/// </summary>
public sealed class Game : IDisposable
{
    private static readonly string Bin = AppContext.BaseDirectory;

    public string Folder { get; } = Directory.CreateTempSubdirectory("bpsdk-").FullName;
    public string Plugins => Path.Combine(Folder, "BepInEx", "plugins");

    public Game()
    {
        Directory.CreateDirectory(Plugins);
        File.Copy(Path.Combine(Bin, "BigPuzzleSDK.dll"), Path.Combine(Plugins, "BigPuzzleSDK.dll"));
    }

    /// <summary>Writes a .puzzlepack: puzzle.json (null for none), puzzle.bundle (null for none) and script DLLs.</summary>
    public string Pack(string file, object puzzle, string bundle, params (string name, byte[] dll)[] scripts)
    {
        string path = Path.Combine(Plugins, file);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        if (puzzle != null) Write(zip, "puzzle.json", puzzle as string ?? JsonSerializer.Serialize(puzzle));
        if (bundle != null) Write(zip, "puzzle.bundle", bundle);
        foreach (var (name, dll) in scripts)
            using (var s = zip.CreateEntry("scripts/" + name + ".dll").Open()) s.Write(dll);
        return path;
    }

    private static void Write(ZipArchive zip, string name, string text)
    {
        using var w = new StreamWriter(zip.CreateEntry(name).Open());
        w.Write(text);
    }

    private string gameFiles = Bin;

    /// <summary>
    /// Later runs use a copy of the stand-in game whose world lacks the entries of these names: a lobby
    /// where those areas are not loaded.
    /// </summary>
    public void WorldWithout(params string[] names)
    {
        gameFiles = Directory.CreateDirectory(Path.Combine(Folder, "gamefiles")).FullName;
        foreach (string file in Directory.GetFiles(Bin))
        {
            string name = Path.GetFileName(file);
            if (name.StartsWith("StandInGame.") || name.StartsWith("Mono.Cecil") || name is "GameStubs.dll" or "0Harmony.dll")
                File.Copy(file, Path.Combine(gameFiles, name));
        }
        JsonNode world = JsonNode.Parse(File.ReadAllText(Path.Combine(Bin, "world.json")), null,
            new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
        JsonArray objects = world["objects"].AsArray();
        foreach (JsonNode entry in objects.ToArray())
            if (names.Contains((string)entry["name"])) objects.Remove(entry);
        File.WriteAllText(Path.Combine(gameFiles, "world.json"), world.ToJsonString());
    }

    public void Config(string text)
    {
        string dir = Path.Combine(Folder, "BepInEx", "config");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "garnetor.BigPuzzleSDK.cfg"), text);
    }

    /// <summary>Runs the game on these commands, in fast time and single player, and returns its log.</summary>
    public string Run(params string[] commands) => Start(commands, "--fast", "--port", "0").Finish();

    /// <summary>Starts the game on these commands (ending with quit); its log is read as it comes.</summary>
    public Running Start(string[] commands, params string[] options)
    {
        string script = Path.Combine(Folder, $"script{Guid.NewGuid():N}.txt");
        File.WriteAllLines(script, commands.Append("quit"));
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (string a in new[] { Path.Combine(gameFiles, "StandInGame.dll"), "--game", Folder, "--script", script }.Concat(options))
            info.ArgumentList.Add(a);
        return new Running(Process.Start(info));
    }

    /// <summary>The game reading its commands as they are sent; multiplayer tests drive two of these.</summary>
    public Running Live(params string[] options)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (string a in new[] { Path.Combine(Bin, "StandInGame.dll"), "--game", Folder }.Concat(options))
            info.ArgumentList.Add(a);
        return new Running(Process.Start(info));
    }

    /// <summary>This game hosting on a free port and the other joining it once it listens.</summary>
    public (Running host, Running client) HostFor(Game client)
    {
        string port = FreePort().ToString();
        Running host = Live("--port", port);
        host.WaitFor("hosting on");
        return (host, client.Live("--join", "127.0.0.1:" + port));
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public void Dispose()
    {
        if (Environment.GetEnvironmentVariable("BPSDK_KEEP") != null) return;
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

/// <summary>
/// The tests that run two players run on their own, so two game processes in real time have the machine to
/// themselves.
/// </summary>
[CollectionDefinition("Two players", DisableParallelization = true)]
public class TwoPlayers { }

/// <summary>A game process and its log so far.</summary>
public sealed class Running : IDisposable
{
    private readonly Process process;
    private readonly System.Text.StringBuilder log = new();

    public Running(Process process)
    {
        this.process = process;
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (log) log.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (log) log.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string Log { get { lock (log) return log.ToString(); } }

    /// <summary>Commands for a game reading standard input.</summary>
    public void Send(params string[] commands)
    {
        foreach (string c in commands) process.StandardInput.WriteLine(c);
        process.StandardInput.Flush();
    }

    /// <summary>Waits until the log holds the text (so many times).</summary>
    public void WaitFor(string text, int seconds = 60, int times = 1)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (Log.Split(text).Length <= times)
        {
            if (process.HasExited || DateTime.UtcNow > until) throw new TimeoutException($"no '{text}' in:\n{Log}");
            Thread.Sleep(50);
        }
    }

    /// <summary>The whole log once the game has quit (a game reading standard input is told to).</summary>
    public string Finish(int seconds = 120)
    {
        if (process.StartInfo.RedirectStandardInput) Send("quit");
        if (!process.WaitForExit(seconds * 1000)) { process.Kill(true); throw new TimeoutException("the game did not quit:\n" + Log); }
        process.WaitForExit();
        if (Environment.GetEnvironmentVariable("BPSDK_KEEP") != null) File.WriteAllText(Path.Combine(Path.GetTempPath(), $"bpsdk-log-{process.Id}.txt"), Log);
        return Log;
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill(true);
        process.Dispose();
    }
}

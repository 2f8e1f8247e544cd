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

    public Process Start(string[] commands, params string[] options)
    {
        string script = Path.Combine(Folder, $"script{Guid.NewGuid():N}.txt");
        File.WriteAllLines(script, commands.Append("quit"));
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (string a in new[] { Path.Combine(gameFiles, "StandInGame.dll"), "--game", Folder, "--script", script }.Concat(options))
            info.ArgumentList.Add(a);
        return Process.Start(info);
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
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

public static class ProcessExtensions
{
    /// <summary>The whole log once the game has quit (stderr after stdout).</summary>
    public static string Finish(this Process p, int seconds = 120)
    {
        var output = p.StandardOutput.ReadToEndAsync();
        var errors = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(seconds * 1000)) { p.Kill(true); throw new TimeoutException("the game did not quit:\n" + output.Result); }
        return output.Result + errors.Result;
    }
}

// Stand-in for the game and its mod loader: lays out a game folder, loads the plug-ins under
// BepInEx/plugins as BepInEx does, loads the world (world.json), runs the frames, starts the world and
// spawns the local player, then carries out the player's commands, one a line, from a script file or
// standard input. A second instance joins the first over loopback TCP (--join).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Mirror;
using StandIn;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandInGame
{
    public static class Program
    {
        private const float FrameSeconds = 1f / 60f;

        private static bool fast;
        private static readonly ManualLogSource game = new ManualLogSource("Game");

        public static int Main(string[] args)
        {
            string folder = "game", script = null, address = "127.0.0.1", join = null, password = null, name = "Player";
            int port = 7777;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--game": folder = args[++i]; break;
                    case "--script": script = args[++i]; break;
                    case "--fast": fast = true; break;
                    case "--address": address = args[++i]; break;
                    case "--port": port = int.Parse(args[++i]); break;
                    case "--join": join = args[++i]; break;
                    case "--password": password = args[++i]; break;
                    case "--name": name = args[++i]; break;
                    // The lobby's size, as its host set it up: 2, 3 or 4 players.
                    case "--players": PlayerCountSwapper.playerCount = (PlayerCountSwapper.PlayerCount)int.Parse(args[++i]); break;
                    default:
                        Console.Error.WriteLine("usage: StandInGame [--game folder] [--script file] [--fast] [--address ip] [--port n] [--password text] [--join ip:port] [--name player] [--players 2|3|4]");
                        return 2;
                }
            }

            Paths.GameRootPath = Path.GetFullPath(folder);
            foreach (string dir in new[] { Paths.PluginPath, Paths.ConfigPath, Paths.CachePath, Path.Combine(Paths.GameRootPath, "AppData") })
                Directory.CreateDirectory(dir);
            Application.persistentDataPath = Path.Combine(Paths.GameRootPath, "AppData");

            LoadPlugins();
            Engine.Frame(FrameSeconds);
            World.Load(Path.Combine(AppContext.BaseDirectory, "world.json"));

            var commands = new Commands(game);
            if (join != null)
            {
                string[] hostPort = join.Split(':');
                NetworkClient.OnDisconnected = () => game.LogWarning("the host closed the connection");
                Lobby.Join(hostPort[0], hostPort.Length > 1 ? int.Parse(hostPort[1]) : port, name, game);
                game.LogInfo($"joining the host at {join}");
            }
            else
            {
                NetworkServer.OnConnected = conn => game.LogInfo($"a player connected (connection {conn.connectionId})");
                NetworkServer.OnReady = conn =>
                {
                    game.LogInfo($"a player joined (connection {conn.connectionId})");
                    World.SpawnPlayer(conn);
                };
                NetworkServer.OnDisconnected = conn => game.LogInfo($"a player left (connection {conn.connectionId})");
                NetworkServer.StartHost(address, port);
                Lobby.Host(password);
                NetworkServer.handlers[Commands.PlayerAction] = new NetworkMessageDelegate((conn, reader, channel) => commands.RunAs(conn.identity, reader.ReadString()));
                game.LogInfo(port > 0 ? $"hosting on {address}:{port}" : "hosting, with no listener for other players");
            }

            WorldManager.OnWorldManagerStart?.Invoke();
            if (join == null) World.SpawnPlayer(NetworkServer.localConnection);

            TextReader input = script != null ? new StreamReader(script) : Console.In;
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = input.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            while (true)
            {
                if (lines.TryTake(out string line))
                {
                    if (!commands.Run(line.Trim())) break;
                    continue;
                }
                if (lines.IsCompleted) break;
                Step();
            }
            game.LogInfo("quit");
            return 0;
        }

        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static double lastFrame;

        /// <summary>
        /// One frame: the network's messages, then the engine's frame. Unless --fast, frames keep to the
        /// wall clock, so two game processes share one time however busy the machine is.
        /// </summary>
        internal static void Step()
        {
            NetworkServer.Update();
            NetworkClient.Update();
            float delta = FrameSeconds;
            if (!fast)
            {
                double left = lastFrame + FrameSeconds - clock.Elapsed.TotalSeconds;
                if (left > 0) Thread.Sleep((int)Math.Ceiling(left * 1000));
                double now = clock.Elapsed.TotalSeconds;
                delta = (float)Math.Min(now - lastFrame, 1.0);
                lastFrame = now;
            }
            Engine.Frame(delta);
        }

        internal static void Wait(float seconds)
        {
            float until = Time.time + seconds;
            while (Time.time < until) Step();
        }

        /// <summary>What BepInEx's chainloader does: each [BepInPlugin] class gets its log and config, then Load.</summary>
        private static void LoadPlugins()
        {
            var loader = new ManualLogSource("BepInEx");
            // Plug-ins load in file and type order, with no sorting by [BepInDependency] and no
            // skipping of plug-ins whose dependencies are missing; BepInEx's chainloader does
            // both.
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(dll).GetTypes(); }
                catch (Exception e)
                {
                    loader.LogError($"Could not load {Path.GetFileName(dll)}: {e.GetType().Name}: {e.Message}");
                    continue;
                }
                foreach (Type type in types)
                {
                    var info = type.GetCustomAttribute<BepInPlugin>();
                    if (info == null || !typeof(BasePlugin).IsAssignableFrom(type)) continue;
                    loader.LogMessage($"Loading [{info.Name} {info.Version}]");
                    try
                    {
                        var plugin = (BasePlugin)Activator.CreateInstance(type);
                        // Log and Config are set only after the constructor returns, so a
                        // plug-in's constructor sees them null; BepInEx's BasePlugin constructor
                        // creates both itself.
                        plugin.Log = new ManualLogSource(info.Name);
                        plugin.Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
                        plugin.Load();
                    }
                    catch (Exception e)
                    {
                        loader.LogError($"Error loading [{info.Name}]: {e}");
                    }
                }
            }
        }
    }
}

// Stand-in for BepInEx 6 (IL2CPP): the plug-in attribute and base class, its log source, its config file
// and its folders. The stand-in game (stubs/Game) plays the mod loader that fills them in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>The mod loader's folders; the loader sets GameRoot before any plug-in loads.</summary>
    public static class Paths
    {
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public BepInEx.Logging.ManualLogSource Log { get; set; }
        public BepInEx.Configuration.ConfigFile Config { get; set; }
        public abstract void Load();
    }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    /// <summary>The plug-in imports this namespace (coroutine helpers) but calls nothing in it.</summary>
    internal static class NamespaceMarker { }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    /// <summary>A named log; every line goes to the loader's console as "[Level:Source] text".</summary>
    public class ManualLogSource
    {
        public static TextWriter Console { get; set; } = System.Console.Out;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            TextWriter console = Console;
            lock (console) console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        }

        /// <summary>
        /// This stub has no LogDebug or LogFatal, which BepInEx's ManualLogSource offers, and it
        /// writes each line only to the console, with no listeners such as the log file.
        /// </summary>
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
    }
}

namespace BepInEx.Core.Logging.Interpolation
{
    /// <summary>The plug-in imports this namespace (interpolated log handlers) but calls nothing in it.</summary>
    internal static class NamespaceMarker { }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        internal ConfigEntry(ConfigFile file, T value) { this.file = file; this.value = value; }

        private readonly ConfigFile file;
        private T value;

        public T Value
        {
            get => value;
            set { this.value = value; file.Save(); }
        }
    }

    /// <summary>An .ini-style file: "[Section]", "# description", "Key = value".</summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> read = new Dictionary<string, string>();
        private readonly List<(string section, string key, string description, Func<string> value)> bound = new();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    read[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (read.TryGetValue(section + "." + key, out string text))
            {
                // Text is turned into a value through Convert.ChangeType here, so an enum setting
                // in the file fails and falls back to the default, where BepInEx's own converter
                // reads enum names.
                try { value = (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture); }
                catch (Exception) { value = defaultValue; }
            }
            // A second Bind of the same section and key adds another entry, so the key is written
            // twice on save, unlike BepInEx, which hands back the entry already bound.
            var entry = new ConfigEntry<T>(this, value);
            bound.Add((section, key, description, () => Convert.ToString(entry.Value, System.Globalization.CultureInfo.InvariantCulture)));
            Save();
            return entry;
        }

        internal void Save()
        {
            var sb = new StringBuilder();
            string section = null;
            foreach (var b in bound)
            {
                if (b.section != section) { section = b.section; sb.AppendLine().AppendLine($"[{section}]").AppendLine(); }
                sb.AppendLine("## " + b.description).AppendLine($"{b.key} = {b.value()}").AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, sb.ToString().TrimStart());
        }
    }
}

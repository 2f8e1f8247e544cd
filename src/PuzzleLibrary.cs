/*
 * Loads puzzle pack archives (zip files holding an asset bundle, a puzzle.json description and
 * script DLLs) into the shared static list packs, identifying each by the SHA-256 of its bytes.
 * Scan rebuilds that list: files whose bytes match a pack from the previous scan reuse that
 * object, and the rest go through Read, which extracts the bundle into a cache folder named by
 * hash, parses the JSON and loads the scripts. Scan then drops repeated ids and sorts by id.
 * ChooseTower keeps a single Tower pack or adds the embedded built-in one, and CleanCache deletes
 * cached bundles that no pack refers to. FindHostPack, TypeOf and OpenBundle then work from packs
 * and builtInTower.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using BepInEx;
using UnityEngine;

namespace BigPuzzleSDK;

internal static class PuzzleLibrary
{
    /// <summary>
    /// Cleared and refilled by each Scan; a pack whose file bytes are unchanged is carried over as
    /// the same object.
    /// </summary>
    internal static readonly List<PuzzlePack> packs = new List<PuzzlePack>();

    // Used when no pack in the profile is a Tower. A real tower pack in the profile takes precedence.
    private const string BuiltInTowerResource = "BigPuzzleSDK.DefaultTower.puzzlepack";

    /// <summary>
    /// Set by every Scan, even when a profile tower wins, so FindHostPack and CleanCache still see
    /// it when it isn't in packs.
    /// </summary>
    internal static PuzzlePack builtInTower;

    /// <summary>
    /// Given to Read as the path, then replaced in fileName by "DefaultTower".
    /// </summary>
    internal const string BuiltInTowerPath = "(built into BigPuzzleSDK.dll)";

    // Where extracted bundles are cached, named by the pack's hash.
    private static string CacheDir => Path.Combine(Paths.CachePath, "BigPuzzleSDK");

    // Reads every .puzzlepack found, reusing packs whose bytes haven't changed.
    internal static void Scan()
    {
        Stopwatch loadTimer = Stopwatch.StartNew();

        // Keyed by hash, so packs with identical bytes collapse to one entry; whatever is left
        // after the loop goes to ChooseTower so the built-in tower can reuse its earlier object.
        var previous = new Dictionary<string, PuzzlePack>();
        foreach (PuzzlePack pack in packs) previous[pack.hash] = pack;
        packs.Clear();

        foreach (string path in BigPuzzleEditor.FindPuzzlePacks())
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                // The hex hash is the reuse key, the cache file name and half of the key
                // FindHostPack matches.
                string hash = Convert.ToHexString(SHA256.HashData(bytes));

                if (previous.TryGetValue(hash, out PuzzlePack unchanged))
                {
                    // Removed so a second file with the same bytes in this scan isn't given the
                    // same object; that file is read afresh and then dropped by the id check
                    // below.
                    previous.Remove(hash);
                    unchanged.path = path;                                 // may have just been moved into or out of a subfolder
                    unchanged.fileName = Path.GetFileNameWithoutExtension(path);
                    packs.Add(unchanged);
                    continue;
                }

                // Read returns null after logging for a pack it rejects; a corrupt zip or bad JSON
                // throws instead and only this file is skipped.
                PuzzlePack pack = Read(path, bytes, hash);
                if (pack != null) packs.Add(pack);
            }
            catch (Exception e)
            {
                Plugin.log.LogError($"[Puzzle] Could not read {Path.GetFileName(path)}: {e.GetType().Name}: {e.Message}");
            }
        }

        // The same id in twice (a copy, or a backup left in place) is one puzzle, not two.
        var byId = new Dictionary<string, PuzzlePack>();
        // Iterates a copy because entries are removed inside the loop; the first pack found with
        // an id is kept.
        foreach (PuzzlePack pack in packs.ToArray())
        {
            if (byId.TryGetValue(pack.id, out PuzzlePack already))
            {
                Plugin.log.LogWarning($"[Puzzle] '{pack.name}' is installed more than once; only loading {already.path}. Skipped: {pack.path}");
                packs.Remove(pack);
            }
            else byId[pack.id] = pack;
        }

        // Ordered by id, not filesystem order, which varies by platform.
        packs.Sort((a, b) => string.CompareOrdinal(a.id, b.id));

        // Runs after the sort so that when several Towers are installed, towers[0] is the one with
        // the lowest id.
        ChooseTower(previous);

        // Sorted again because ChooseTower may have appended the built-in tower at the end.
        packs.Sort((a, b) => string.CompareOrdinal(a.id, b.id));
        // Runs after the final list is settled, so only bundles of packs actually loaded are kept.
        CleanCache();
        Plugin.log.LogInfo($"[Puzzle] Read {packs.Count} puzzle pack(s) in {loadTimer.Elapsed.TotalMilliseconds:F0} ms");
    }

    // The gourd tower: the built-in one if nothing in the
    // profile says another pack is a Tower.
    private static void ChooseTower(Dictionary<string, PuzzlePack> previous)
    {
        // Read on every scan, even when a profile tower will win, so builtInTower always matches
        // the embedded bytes.
        builtInTower = ReadBuiltInTower(previous);

        List<PuzzlePack> towers = packs.FindAll(p => TypeOf(p) == PuzzleType.Tower);
        if (towers.Count > 0)
        {
            // Example: with Tower packs "a.tower" and "b.tower", "a.tower" stays and "b.tower" is
            // removed from packs with a warning.
            for (int i = 1; i < towers.Count; i++)
            {
                Plugin.log.LogWarning($"[Puzzle] Only one gourd tower can be loaded: using '{towers[0].name}' ({towers[0].path}), skipping '{towers[i].name}' ({towers[i].path}).");
                packs.Remove(towers[i]);
            }
            return;
        }

        if (builtInTower == null) return;
        // Adding it would give two packs one id, which the duplicate check in Scan keeps from
        // happening for profile packs.
        if (packs.Exists(p => p.id == builtInTower.id))
        {
            Plugin.log.LogWarning("[Puzzle] A pack with the built-in tower's id is installed but isn't a Tower; not loading the built-in tower.");
            return;
        }

        packs.Add(builtInTower);
        Plugin.log.LogInfo("[Puzzle] No gourd tower installed: using the built-in one.");
    }

    private static PuzzlePack ReadBuiltInTower(Dictionary<string, PuzzlePack> previous)
    {
        try
        {
            byte[] bytes;
            using (Stream resource = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(BuiltInTowerResource))
            {
                // A null stream means the assembly holds no resource by that name.
                if (resource == null) return null;                          // no tower was shipped with this build
                using (MemoryStream memory = new MemoryStream())
                {
                    resource.CopyTo(memory);
                    bytes = memory.ToArray();
                }
            }

            string hash = Convert.ToHexString(SHA256.HashData(bytes));
            // Prefers the current object if the bytes match, then an object from the previous scan
            // (the tuple removes its entry while yielding it), and only then a fresh Read.
            PuzzlePack pack = builtInTower != null && builtInTower.hash == hash   // a reload: keep the pack already read
                ? builtInTower
                : previous.TryGetValue(hash, out PuzzlePack unchanged) ? (previous.Remove(hash), unchanged).unchanged
                : Read(BuiltInTowerPath, bytes, hash);
            if (pack == null) return null;

            // Reset even on reuse, since a reused object may have been read from a profile file
            // with the same bytes.
            pack.path = BuiltInTowerPath;
            pack.fileName = "DefaultTower";

            if (TypeOf(pack) != PuzzleType.Tower) Plugin.log.LogWarning("[Puzzle] The built-in tower's PuzzleSDK isn't set to Puzzle Type Tower.");
            return pack;
        }
        catch (Exception e)
        {
            Plugin.log.LogError($"[Puzzle] Could not read the built-in tower: {e.GetType().Name}: {e.Message}");
            return null;
        }
    }

    // Looks a pack up by the key a client sends: its id and hash.
    internal static PuzzlePack FindHostPack(string key)
    {
        // Matching on id plus hash means a client with a different build of the same puzzle finds
        // nothing rather than the wrong content.
        // The id is compared as the host sends it, with the protocol's separators replaced.
        PuzzlePack found = packs.Find(p => SdkHandshake.Clean(p.id) + ":" + p.hash == key);
        // Checked apart from packs because the built-in tower is left out of packs when a profile
        // tower wins or its id clashes.
        if (found == null && builtInTower != null && SdkHandshake.Clean(builtInTower.id) + ":" + builtInTower.hash == key) found = builtInTower;
        return found;
    }

    // What sort of exhibit a pack is, read before its bundle is loaded.
    internal static PuzzleType TypeOf(PuzzlePack pack)
    {
        // A pack with no data or no scripts counts as a plain Puzzle.
        if (pack?.data?.scripts == null) return PuzzleType.Puzzle;

        // The PuzzleSDK script's puzzleType field says what the pack is.
        foreach (PuzzleScriptData script in pack.data.scripts)
        {
            string typeName = script.typeName ?? "";
            // Only the first script whose type name matches decides; any later match is never
            // looked at.
            if (typeName == "BigPuzzleSDK" || typeName == "PuzzleSDK" || typeName.EndsWith(".PuzzleSDK"))
            {
                if (script.fields == null) return PuzzleType.Puzzle;
                foreach (PuzzleFieldData field in script.fields)
                    if (field.name == "puzzleType" && int.TryParse(field.value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int value) && Enum.IsDefined(typeof(PuzzleType), value))
                        return (PuzzleType)value;
                return PuzzleType.Puzzle;
            }
        }
        return PuzzleType.Puzzle;
    }

    private static PuzzlePack Read(string path, byte[] bytes, string hash)
    {
        PuzzlePack pack = new PuzzlePack
        {
            path = path,
            fileName = Path.GetFileNameWithoutExtension(path),
            hash = hash,
            bundlePath = Path.Combine(CacheDir, hash + ".bundle"),
        };
        // Keyed by file name without extension, so two DLLs of the same name in different
        // subfolders leave only the later one.
        Dictionary<string, byte[]> scripts = new Dictionary<string, byte[]>();
        bool hasBundle = false;

        using (ZipArchive archive = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read))
        {
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                // Backslashes are normalised so entries written with Windows separators still
                // match the names below.
                string name = entry.FullName.Replace('\\', '/');
                if (name == "puzzle.bundle")
                {
                    hasBundle = true;
                    // Extracts only if no cached file exists or its length differs; since the file
                    // is named by hash, an equal length is taken as already extracted.
                    if (!File.Exists(pack.bundlePath) || new FileInfo(pack.bundlePath).Length != entry.Length)
                    {
                        Directory.CreateDirectory(CacheDir);
                        using (Stream source = entry.Open())
                        using (FileStream target = File.Create(pack.bundlePath))
                            source.CopyTo(target);
                    }
                }
                else if (name == "puzzle.json")
                {
                    // Without puzzle.json, data stays null: format counts as 0 and name and id
                    // fall back to the file name.
                    using (StreamReader reader = new StreamReader(entry.Open()))
                        pack.data = JsonSerializer.Deserialize<PuzzlePackData>(reader.ReadToEnd());
                }
                else if (name.StartsWith("scripts/") && name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                {
                    using (Stream source = entry.Open())
                    using (MemoryStream memory = new MemoryStream())
                    {
                        source.CopyTo(memory);
                        scripts[Path.GetFileNameWithoutExtension(name)] = memory.ToArray();
                    }
                }
            }
        }

        if (!hasBundle)
        {
            Plugin.log.LogError($"[Puzzle] Invalid puzzle pack {Path.GetFileName(path)}: puzzle.bundle is missing (was it exported with the old exporter?).");
            return null;
        }

        // Format 5 is the highest read: 6 is rejected, 4 or a missing version (0) loads with a
        // warning.
        int format = pack.data != null ? pack.data.formatVersion : 0;
        if (format > 5)
        {
            Plugin.log.LogError($"[Puzzle] {Path.GetFileName(path)} was exported with a newer SDK (format {format}; this mod reads up to {5}). Update BigPuzzleSDK to load it.");
            return null;
        }
        if (format < 5)
        {
            Plugin.log.LogWarning($"[Puzzle] {Path.GetFileName(path)} was exported with an older SDK (format {format}); some settings or event calls may be missing. Re-export it with the current SDK.");
        }

        pack.name = pack.data != null && !string.IsNullOrEmpty(pack.data.rootName) ? pack.data.rootName : pack.fileName;
        if (pack.data != null && !string.IsNullOrEmpty(pack.data.puzzleId))
            pack.id = pack.data.puzzleId;
        else
        {
            // Example: "MyPuzzle.puzzlepack" gets id "file:mypuzzle", so the id changes whenever
            // the file is renamed.
            pack.id = "file:" + pack.fileName.ToLowerInvariant();
            Plugin.log.LogWarning($"[Puzzle] {Path.GetFileName(path)} has no puzzle id (exported with an older exporter). Re-export it, or renaming the file will break multiplayer.");
        }
        // Script assemblies are loaded only after every check has passed.
        pack.assemblies = PuzzleLoader.LoadCreatorAssemblies(scripts);
        return pack;
    }

    internal static AssetBundle OpenBundle(PuzzlePack pack)
    {
        // A null bundle is logged here and still returned, so callers must handle null.
        AssetBundle bundle = BundleAccess.LoadBundle(pack.bundlePath);
        if (bundle == null) Plugin.log.LogError($"[Puzzle] Could not open the asset bundle of '{pack.name}' ({pack.fileName}).");
        return bundle;
    }

    // Drop cached bundles whose pack is gone. Keyed by hash, so nothing goes stale.
    private static void CleanCache()
    {
        try
        {
            if (!Directory.Exists(CacheDir)) return;
            // Case-insensitive so a cached name matches its hash however its case differs.
            HashSet<string> keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (PuzzlePack pack in packs) keep.Add(Path.GetFileName(pack.bundlePath));
            // Kept even when it isn't in packs, so its extracted bundle survives for a later scan.
            if (builtInTower != null) keep.Add(Path.GetFileName(builtInTower.bundlePath));
            foreach (string file in Directory.GetFiles(CacheDir))
                if (!keep.Contains(Path.GetFileName(file)))
                {
                    // A file that can't be deleted is left in place and tried again on the next
                    // scan.
                    try { File.Delete(file); }
                    catch (Exception) { }
                }
        }
        catch (Exception e)
        {
            // Any failure here only logs; the scan result itself is unaffected.
            Plugin.log.LogWarning($"[Puzzle] Could not tidy the bundle cache: {e.Message}");
        }
    }
}

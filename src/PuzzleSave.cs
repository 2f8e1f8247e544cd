using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Mirror;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace BigPuzzleSDK;

/// <summary>
/// Keeps the modded puzzles with the game's own save.
///
/// Each game save gets its own file ([uid].json) that records, for every loaded
/// puzzle pack, whether its puzzle was won, where its gourd was, the items that
/// were held, buoy lights, written text and switch positions. The file is
/// written after the game has saved, read when a load builds the puzzles, and
/// removed when the game deletes the save.
/// </summary>
internal static partial class PuzzleSave
{
    /// <summary>
    /// The folder under the game's save folder (persistentDataPath/user_data)
    /// that holds the files, one per game save ([uid].json).
    ///
    /// A file that is still only in the old folder is copied into this one
    /// when its game save loads, and the copy in the old folder is left there.
    /// </summary>
    private static string Folder => Path.Combine(Application.persistentDataPath, "user_data", "BigPuzzleSDK");

    /// <summary>
    /// Where the files lived before (the game's plugin folder). Copied from
    /// when no file is in the new place yet, so nobody loses the first run.
    /// </summary>
    private static string OldFolder => Path.Combine(Paths.PluginPath, "BigPuzzleSDK", "saves");

    /// <summary>The format version written into each file.</summary>
    private const int FormatVersion = 1;

    private static Dictionary<string, SavedPuzzle> entries; // packId -> record; null until this load's game save is read
    private static string entriesUid;                  // the game save those `entries` were read from
    private static Dictionary<string, SavedPuzzle> reloadSnapshot; // from a puzzle reload: what was captured before it, reused instead of reading the file again
    private static bool applied;                       // this load's audit has run
    private static bool gourdsPlaced;                  // and this load's gourds have been put down

    // -- The game's save ------------------------------------------------------

    /// <summary>Hooks the game's own saving and deleting.</summary>
    internal static void InstallHooks(Harmony harmony)
    {
        try
        {
            // After the game has written its own: its file must exist before this adds to it.
            MethodInfo write = AccessTools.Method(typeof(SaveManager), nameof(SaveManager.WriteCurrentSaveData));
            // Throwing here sends a missing method to the same warning as a failed patch.
            if (write == null) throw new MissingMethodException("SaveManager.WriteCurrentSaveData not found");
            harmony.Patch(write, postfix: new HarmonyMethod(typeof(PuzzleSave).GetMethod(nameof(AfterGameSaved), BindingFlags.Static | BindingFlags.NonPublic)));
        }
        catch (Exception e) { Plugin.log.LogWarning($"[Save] could not hook the game's save ({e.GetType().Name}: {e.Message}); modded puzzle progress will not be saved"); }

        try
        {
            MethodInfo delete = AccessTools.Method(typeof(SaveManager), nameof(SaveManager.Delete));
            if (delete == null) throw new MissingMethodException("SaveManager.Delete not found");
            harmony.Patch(delete, prefix: new HarmonyMethod(typeof(PuzzleSave).GetMethod(nameof(BeforeGameDeleted), BindingFlags.Static | BindingFlags.NonPublic)));
        }
        catch (Exception e) { Plugin.log.LogWarning($"[Save] could not hook save deletion ({e.GetType().Name}: {e.Message}); deleted saves leave their puzzle file behind"); }
    }

    private static void AfterGameSaved()
    {
        try
        {
            if (!NetworkServer.active) return;   // the host is the one who writes it
            // Until ApplyGourds has run, Capture would see the puzzles as freshly built, and
            // writing then would overwrite the file's gourd positions with those build-time ones.
            if (!gourdsPlaced) return;           // not this load's audit yet: the gourds aren't back where they belong - see `gourdsPlaced`
            string uid = CurrentUid();
            if (uid == null) return;             // the title screen: nothing is being played
            // A game save other than the one whose entries are held would get this save's records
            // merged into its file.
            if (uid != entriesUid) return;       // not the save this play loaded
            // What was read for this load, updated with where everything is now.
            entries = Capture();
            Write(uid, entries);
        }
        catch (Exception e) { Plugin.log.LogWarning($"[Save] could not save modded puzzle progress: {e.GetType().Name}: {e.Message}"); }
    }

    /// <summary>
    /// Runs before the game deletes a save: its puzzle file is removed with it.
    ///
    /// The file is REMOVED, not emptied, and if it belongs to the save this
    /// play loaded, what was read from it is forgotten too.
    /// </summary>
    private static void BeforeGameDeleted(SaveData __0)
    {
        try
        {
            string uid = __0?.filenameUid;
            if (string.IsNullOrEmpty(uid)) return;
            // Made safe as CurrentUid makes it, so this is the name the file was written under.
            foreach (char bad in Path.GetInvalidFileNameChars()) uid = uid.Replace(bad, '_');
            string file = FileFor(uid);
            if (File.Exists(file))
            {
                File.Delete(file);
                Plugin.log.LogInfo($"[Save] the game deleted a save; removed its puzzle progress ({Path.GetFileName(file)})");
            }
            if (uid == entriesUid)
            {
                // Clearing these stops AfterGameSaved from writing the file back under the deleted
                // uid, since entriesUid no longer matches.
                entries = null;     // and if a play is still going, the next one reads a game save that no longer has a file
                entriesUid = null;
                applied = false;
                gourdsPlaced = false;
            }
        }
        catch (Exception e) { Plugin.log.LogWarning($"[Save] could not remove the deleted save's puzzle progress: {e.GetType().Name}: {e.Message}"); }
    }

    /// <summary>
    /// True once this load's audit has run but its gourds have not been put
    /// back yet.
    /// </summary>
    internal static bool GourdsPending => applied && !gourdsPlaced;

    internal static void BeforeBuild()
    {
        applied = false;     // fresh puzzles, fresh gourds
        gourdsPlaced = false;
    }

    internal static void SnapshotForReload()
    {
        // Capturing before the gourds are placed would record them at their build positions rather
        // than where the player left them, so a snapshot is taken only after this load's placement
        // has run.
        if (!NetworkServer.active || !gourdsPlaced) return;   // only the finished outcome - never one still in mid-rebuild
        reloadSnapshot = Capture();
    }

    /// <summary>
    /// Runs when the game has built this load's puzzles: reads this save's
    /// file and marks the puzzles that were won.
    /// </summary>
    internal static void ApplyBuilt()
    {
        if (!NetworkServer.active) return;
        string uid = CurrentUid();
        if (uid == null) { Plugin.log.LogWarning("[Save] no game save is loaded, so modded puzzle progress isn't loaded or saved"); return; }
        // A reload reuses the snapshot only when the same game save is still loaded; on any other
        // save the snapshot is dropped below and the file is read, so one save's state never lands
        // in another save's file.
        if (reloadSnapshot != null && uid == entriesUid) entries = reloadSnapshot;   // the puzzle reload: reuse what was captured then
        else { entries = Read(uid); entriesUid = uid; }                              // a game save's file - missing or broken is a first run
        reloadSnapshot = null;
        foreach (var sdk in LoadedPuzzles())
        {
            SavedPuzzle saved;
            if (!(entries.TryGetValue(sdk.packId, out saved) && saved != null) || !saved.won) continue;
            // The gourd goes back at the second pass, once every loader has
            // finished with the world.
            sdk.RestoreWon();
            PuzzleGourdVice vice = ViceOf(sdk);
            if (vice == null) continue;
            // A lost gourd with no visible pillow is released at the second pass, so its vice is
            // not emptied here.
            if (GourdOf(saved) == Lost && PillowOf(sdk) == null) continue;
            vice.StartEmpty();
        }
        applied = true;
    }

    /// <summary>
    /// Runs once the game's own loaders are done: puts each won puzzle's gourd
    /// back where the file says it was - on a tower plinth, at the spawn area,
    /// on its pillow, or released - and does the same for gourds held in boxes.
    /// </summary>
    internal static void ApplyGourds()
    {
        if (!NetworkServer.active || !applied || entries == null) return;
        var slots = TowerSlots();
        int used = 0, placed = 0, wasWon = 0;
        foreach (var sdk in LoadedPuzzles())
        {
            SavedPuzzle saved;
            if (!(entries.TryGetValue(sdk.packId, out saved) && saved != null) || !saved.won) continue;
            wasWon++;
            PuzzleGourdVice vice = ViceOf(sdk);
            if (vice == null || vice.Gourd == null) continue;
            string gourd = GourdOf(saved);
            // With more tower gourds than free plinths, the extras fall through to the spawn area
            // below.
            if (gourd == Tower && used >= slots.Count)
                Plugin.log.LogInfo($"[Save] '{sdk.transform.root.name}': its gourd was in the tower, but {TowerReport(slots.Count, used)}; it goes to the spawn area");
            bool ok;
            // Plinths are filled in LoadedPuzzles order (packId, ordinal), so the same file fills
            // the same plinths each load; box gourds then take the plinths left over.
            if (gourd == Tower && used < slots.Count) ok = vice.PlaceGourdIn(slots[used++]);
            else if (gourd == Tower || gourd == Held) ok = vice.PlaceGourdAt(SpawnSpot());
            else
            {
                PuzzlePillow fell = PillowOf(sdk);
                if (fell != null)
                {
                    fell.Show();   // it fell onto the ground, not onto the plinth
                    ok = vice.PlaceGourdAt(fell.transform.position + Vector3.up * 0.5f);
                }
                else
                {
                    vice.Release();   // it is nowhere in the save: the gourd is released
                    ok = true;
                }
            }
            if (ok) placed++; else Plugin.log.LogWarning($"[Save] could not put back the gourd of '{sdk.transform.root.name}' ({gourd})");
        }
        // A puzzle's gourd may also be held by a box.
        foreach (var sdk in LoadedPuzzles())
        {
            PuzzleBox box = PuzzleBox.HolderOf(sdk.transform.root);
            if (box == null || box.Gourd == null) continue;
            SavedPuzzle saved;
            // A puzzle this file holds remembers where its gourd was, and the
            // box's gourd follows that; with no record it stays in its box.
            string gourd = entries.TryGetValue(sdk.packId, out saved) && saved != null && !string.IsNullOrEmpty(saved.gourd) ? GourdOf(saved) : null;
            bool ok;
            // A box gourd with no record, or a record with no gourd field, goes back into its box
            // rather than counting as lost.
            if (gourd == null) ok = box.PlaceInBox();
            else if (gourd == Tower && used < slots.Count) ok = box.PlaceGourdIn(slots[used++]);
            else if (gourd == Tower || gourd == Held) ok = box.PlaceGourdAt(SpawnSpot());
            else
            {
                PuzzlePillow fell = PillowOf(sdk);
                ok = box.PlaceGourdAt(fell != null ? fell.transform.position + Vector3.up * 0.5f : SpawnSpot());
                if (fell != null) fell.Show();
            }
            if (ok) placed++; else Plugin.log.LogWarning($"[Save] could not put back the gourd of '{sdk.transform.root.name}' ({gourd ?? "in its box"})");
        }
        // Anything the player was carrying goes to the spawn area.
        int held = PlaceHeldItems();
        // Set even when some placements failed, so saving is not held back for the rest of the
        // play by one gourd.
        gourdsPlaced = true;   // the gourds are back where they belong: the file may be written about this load

        if (held > 0) Plugin.log.LogInfo($"[Save] {held} held item(s) put at the spawn area");
        if (wasWon > 0 || entries.Count > 0)
            Plugin.log.LogInfo($"[Save] modded puzzle progress loaded: {wasWon} won puzzle(s), {placed} gourd(s) put back");
    }

    /// <summary>
    /// Puts back what the file says about each pack's items: held ones go to
    /// the spawn area, buoys get their light back, and written text is
    /// restored. Returns how many held items were moved.
    /// </summary>
    private static int PlaceHeldItems()
    {
        int moved = 0;
        foreach (var sdk in LoadedPuzzles())
        {
            SavedPuzzle saved;
            if (!(entries.TryGetValue(sdk.packId, out saved) && saved != null) || saved.items == null) continue;
            int world = sdk.transform.root.GetInstanceID();
            foreach (var pair in saved.items)
            {
                string state = pair.Value ?? "";
                // Item states are "held", "on", "off", "held on" or "held off", as Capture writes
                // them; a null value counts as none of these.
                bool held = state == Held || state.StartsWith("held ");
                bool on = state == "on" || state.EndsWith(" on");
                bool hasLight = on || state == "off" || state.EndsWith(" off");
                ulong id = IdOf(pair.Key);
                foreach (var item in SavedHeldItems())
                {
                    // The ID alone can repeat across packs, so the owner's scene root must also
                    // match; the owner name in the key is not compared.
                    if (item.ItemId != id || item.Owner.transform.root.GetInstanceID() != world) continue;
                    PuzzleVanillaItem buoy = BuoyOf(item);
                    if (buoy != null && hasLight) buoy.RestoreLight(on);
                    if (held && item.SavesOnReload)
                    {
                        item.SendTo(SpawnSpot());
                        moved++;
                    }
                    break;
                }
            }
        }
        foreach (var sdk in LoadedPuzzles())
        {
            SavedPuzzle saved;
            if (!(entries.TryGetValue(sdk.packId, out saved) && saved != null) || saved.texts == null) continue;
            int world = sdk.transform.root.GetInstanceID();
            foreach (var pair in saved.texts)
            {
                ulong id = IdOf(pair.Key);
                foreach (var item in SavedHeldItems())
                {
                    var vanilla = item as PuzzleVanillaItem;
                    if (vanilla == null || vanilla.ItemId != id || vanilla.Owner.transform.root.GetInstanceID() != world) continue;
                    vanilla.RestoreText(pair.Value);
                    break;
                }
            }
        }
        return moved;
    }

    /// <summary>
    /// A switch's key within its puzzle: its name and sibling index, and those
    /// of each parent up to the scene root.
    /// </summary>
    private static string SwitchKey(PuzzleSwitch s)
    {
        string key = s.name + "#" + s.transform.GetSiblingIndex();
        // Stops below the scene root, so the root's name is not part of the key; a key looks like
        // "Door#0/Lever#2".
        for (Transform walk = s.transform.parent; walk != null && walk != s.transform.root; walk = walk.parent)
            key = walk.name + "#" + walk.GetSiblingIndex() + "/" + key;
        return key;
    }

    /// <summary>
    /// Whether a switch was on when this pack's save-file was written -
    /// false when there is no record of it: a first run, a switch that
    /// appeared later, or a stored value other than "on".
    /// </summary>
    internal static bool SwitchWasOn(PuzzleSwitch s)
    {
        if (!NetworkServer.active || !applied || entries == null) return false;
        try
        {
            int world = s.transform.root.GetInstanceID();
            foreach (var sdk in LoadedPuzzles())
            {
                // Only the first loaded puzzle with the switch's scene root is consulted.
                if (sdk.transform.root.GetInstanceID() != world) continue;
                SavedPuzzle saved;
                string state;
                return entries.TryGetValue(sdk.packId, out saved) && saved != null
                    && saved.switches != null && saved.switches.TryGetValue(SwitchKey(s), out state)
                    && state == "on";
            }
        }
        catch (Exception e) { Plugin.log.LogWarning($"[Save] could not read the saved position of switch '{s.name}': {e.GetType().Name}: {e.Message}"); }
        return false;
    }

    /// <summary>
    /// An item's key: the owner's name plus the item's ID.
    /// </summary>
    private static string KeyOf(ISavedHeld item) => item.Owner.name + " [" + item.ItemId + "]";

    private static PuzzleVanillaItem BuoyOf(ISavedHeld item)
    {
        var vanilla = item as PuzzleVanillaItem;
        return vanilla != null && vanilla.IsBuoy ? vanilla : null;
    }

    /// <summary>Every modded item and every vanilla item copy whose state is saved.</summary>
    private static IEnumerable<ISavedHeld> SavedHeldItems()
    {
        foreach (PuzzleItem item in PuzzleItem.Items()) yield return item;
        foreach (var copy in PuzzleVanillaCopy.all)
        {
            var vanilla = copy as PuzzleVanillaItem;
            if (vanilla != null) yield return vanilla;
        }
    }

    /// <summary>The item ID between the last brackets of a key, or 0.</summary>
    private static ulong IdOf(string key)
    {
        int open = key.LastIndexOf('[');
        int close = key.LastIndexOf(']');
        ulong id;
        // For "Crate [42]" this gives 42; a key with no brackets or a non-number between them
        // gives 0.
        return open >= 0 && close > open && ulong.TryParse(key.Substring(open + 1, close - open - 1), out id) ? id : 0;
    }

    /// <summary>The active pack puzzles (not towers), ordered by pack id.</summary>
    private static List<PuzzleSDK> LoadedPuzzles()
    {
        var puzzles = new List<PuzzleSDK>();
        foreach (var sdk in PuzzleSDK.all.ToArray())
        {
            if (sdk == null || string.IsNullOrEmpty(sdk.packId) || sdk.puzzleType == PuzzleType.Tower) continue;
            if (!sdk.gameObject.activeInHierarchy) continue;
            puzzles.Add(sdk);
        }
        // Ordinal ordering keeps the gourd-to-plinth order independent of the culture and of load
        // order.
        puzzles.Sort((a, b) => string.CompareOrdinal(a.packId, b.packId));
        return puzzles;
    }

    /// <summary>
    /// The records as they stand now: what was read for this load, with every
    /// loaded puzzle's record replaced by its current state. A switch that has
    /// not settled yet keeps the position it had in the earlier record.
    /// </summary>
    private static Dictionary<string, SavedPuzzle> Capture()
    {
        // Starts from a copy of the read records, so packs that are not loaded this time keep
        // their records instead of being dropped from the file.
        var result = new Dictionary<string, SavedPuzzle>(entries ?? new Dictionary<string, SavedPuzzle>());
        foreach (var sdk in LoadedPuzzles())
        {
            var saved = new SavedPuzzle { name = sdk.transform.root.name, won = sdk.IsWon };
            if (sdk.IsWon)
            {
                PuzzleGourdVice vice = ViceOf(sdk);
                if (vice != null) saved.gourd = WhereIs(vice.Gourd);
            }
            PuzzleBox box = PuzzleBox.HolderOf(sdk.transform.root);
            if (box != null && box.GourdTaken) saved.gourd = WhereIs(box.Gourd);
            int world = sdk.transform.root.GetInstanceID();
            foreach (var item in SavedHeldItems())
            {
                if (item.Owner.transform.root.GetInstanceID() != world) continue;
                bool held = item.SavesOnReload && item.CountsAsHeld();
                PuzzleVanillaItem buoy = BuoyOf(item);
                var vanilla = item as PuzzleVanillaItem;
                string text;
                if (vanilla != null && vanilla.TryGetWrittenText(out text))
                {
                    if (saved.texts == null) saved.texts = new Dictionary<string, string>();
                    saved.texts[KeyOf(item)] = text;
                }
                if (buoy == null && !held) continue;
                if (saved.items == null) saved.items = new Dictionary<string, string>();
                saved.items[KeyOf(item)] = buoy == null ? Held : (held ? "held " : "") + (buoy.LightOn ? "on" : "off");
            }
            Dictionary<string, string> before = null;
            SavedPuzzle old;
            if (result.TryGetValue(sdk.packId, out old) && old != null) before = old.switches;
            foreach (var sw in PuzzleSwitch.all.ToArray())
            {
                if (sw == null || sw.transform.root.GetInstanceID() != world) continue;
                string key = SwitchKey(sw);
                string state = sw.IsOn ? "on" : "off";
                // An unsettled switch keeps its earlier recorded state; with no earlier record it
                // is left out, so SwitchWasOn reports false for it next load rather than a
                // mid-motion position.
                if (!sw.Settled && (before == null || !before.TryGetValue(key, out state))) continue;
                if (saved.switches == null) saved.switches = new Dictionary<string, string>();
                saved.switches[key] = state;
            }
            result[sdk.packId] = saved;
        }
        return result;
    }

    /// <summary>
    /// A record's name for a thing that is not down: `held`.
    /// </summary>
    internal const string Held = "held";

    /// <summary>
    /// A record's name for a gourd that is on a tower plinth.
    /// </summary>
    internal const string Tower = "tower";

    /// <summary>
    /// The gourd is neither held nor in the tower.
    /// </summary>
    internal const string Lost = "lost";

    /// <summary>
    /// Where a gourd is now: held by a player, pinned on a plinth of the tower, or else lost.
    /// </summary>
    internal static string WhereIs(GameObject gourd)
    {
        Prop prop = gourd != null ? gourd.GetComponent<Prop>() : null;
        if (prop == null) return Lost;
        if (prop.exclusiveHolder != null || prop.isInInventory) return Held;
        PropHome home = prop.currentHome;
        if (home == null) return Lost;
        foreach (var plinth in TowerSlots(false))
            if (plinth != null && plinth.Home != null && plinth.Home.Pointer == home.Pointer) return Tower;
        return Lost;
    }

    /// <summary>
    /// What a record calls this gourd. Only two positions are saved: a
    /// record that names neither - written by an older version, or by nothing
    /// at all - counts as lost.
    /// </summary>
    private static string GourdOf(SavedPuzzle saved)
    {
        string gourd = saved.gourd;
        return gourd == Held || gourd == Tower ? gourd : Lost;
    }

    /// <summary>
    /// The puzzle's vice: the first one in the same scene root, or else one
    /// below the puzzle itself.
    /// </summary>
    private static PuzzleGourdVice ViceOf(PuzzleSDK sdk)
    {
        int world = sdk.transform.root.GetInstanceID();
        foreach (var v in PuzzleGourdVice.all)
            if (v != null && v.transform.root.GetInstanceID() == world) return v;
        return sdk.GetComponentInChildren<PuzzleGourdVice>(true);
    }

    /// <summary>
    /// The pillow the puzzle put the gourd onto - null when there is none, or
    /// when it has been hidden away by `PuzzleHider`.
    /// </summary>
    private static PuzzlePillow PillowOf(PuzzleSDK sdk)
    {
        var pillow = sdk.GetComponentInChildren<PuzzlePillow>(true);
        return pillow != null && !PuzzleHider.IsHidden(pillow.transform) ? pillow : null;
    }

    /// <summary>What is wrong with a tower that has no free plinth - written
    /// out off what is there now: how many tower puzzles, tower plinths, tower
    /// buttons and modded puzzles of type Puzzle are loaded, and how many of
    /// the free plinths are already in use.</summary>
    private static string TowerReport(int slots, int used)
    {
        int towers = 0, buttons = 0, plinths = 0, puzzles = 0;
        foreach (var sdk in PuzzleSDK.all)
            if (sdk != null && sdk.puzzleType == PuzzleType.Tower && sdk.gameObject.activeInHierarchy)
            { towers++; plinths += sdk.GetComponentsInChildren<PuzzleGourdPlinth>(true).Length; }
        foreach (var b in TowerButton.all) if (b != null) buttons++;
        foreach (var sdk in PuzzleSDK.all)
            if (sdk != null && sdk.puzzleType == PuzzleType.Puzzle && sdk.gameObject.activeInHierarchy) puzzles++;
        if (towers == 0) return "no puzzle with Puzzle Type = Tower is loaded";
        return $"the tower has no free plinth ({used} of {slots} in use filled; tower plinths {plinths}, tower buttons {buttons}, modded puzzles of type Puzzle {puzzles})";
    }

    /// <summary>
    /// The plinths gourds go up to. Where an active tower has its button, the
    /// button's own slots; otherwise the active plinths of the first active
    /// tower found, only the free ones unless `free` is false.
    /// </summary>
    private static List<PuzzleGourdPlinth> TowerSlots(bool free = true)
    {
        foreach (var b in TowerButton.all)
        {
            if (b == null || !b.gameObject.activeInHierarchy) continue;
            PuzzleSDK sdk = b.GetComponentInParent<PuzzleSDK>();
            // A button outside a tower puzzle is skipped; its slots are returned as the button has
            // them, without the free or active filter used below.
            if (sdk != null && sdk.puzzleType == PuzzleType.Tower) return b.Slots;
        }
        foreach (var sdk in PuzzleSDK.all)
        {
            if (sdk == null || sdk.puzzleType != PuzzleType.Tower || !sdk.gameObject.activeInHierarchy) continue;
            var found = new List<PuzzleGourdPlinth>();
            foreach (var p in sdk.GetComponentsInChildren<PuzzleGourdPlinth>(false))
                if (p != null && !(free && p.HasGourd)) found.Add(p);
            return found;
        }
        return new List<PuzzleGourdPlinth>();
    }

    /// <summary>
    /// Where gourds and items that have to go somewhere go: the game's item
    /// spawn spot, or else a step in front of the local player, or else the
    /// world's origin.
    /// </summary>
    private static Vector3 SpawnSpot()
    {
        try
        {
            InventorySpawn spawn = UnityEngine.Object.FindObjectOfType<InventorySpawn>();
            if (spawn != null) return spawn.GetNextSpawnPosition() + Vector3.up * 0.5f;
        }
        catch (Exception e) { Plugin.log.LogWarning($"[Save] could not find the item spawn spot: {e.GetType().Name}: {e.Message}"); }
        NetworkIdentity player = NetworkClient.localPlayer;
        if (player != null) return player.transform.position + player.transform.forward * 1.5f + Vector3.up;
        return Vector3.zero;
    }

    /// <summary>
    /// The uid of the game save that is loaded, made safe as a file name;
    /// null when none is.
    /// </summary>
    private static string CurrentUid()
    {
        try
        {
            string uid = SaveManager.instance?.currentData?.filenameUid;
            if (string.IsNullOrEmpty(uid)) return null;
            // A uid containing, say, '/' becomes '_' here, so two uids that differ only in such
            // characters share one file.
            foreach (char bad in Path.GetInvalidFileNameChars()) uid = uid.Replace(bad, '_');
            return uid;
        }
        catch (Exception e) { Plugin.log.LogWarning($"[Save] could not read which game save is loaded: {e.GetType().Name}: {e.Message}"); return null; }
    }

    private static string FileFor(string uid) => Path.Combine(Folder, uid + ".json");

    /// <returns>
    /// The file's record of each of this game save's puzzles, by packId. Empty
    /// for a first run, and for a file that cannot be read - which is moved
    /// aside first, so its progress is not overwritten by the next save.
    /// </returns>
    private static Dictionary<string, SavedPuzzle> Read(string uid)
    {
        string file = FileFor(uid);
        var puzzles = new Dictionary<string, SavedPuzzle>();
        if (!File.Exists(file))
        {
            // The folder before this one, until this game save has been written
            // once: it is from here that old files are carried over.
            string old = Path.Combine(OldFolder, uid + ".json");
            try
            {
                if (File.Exists(old))
                {
                    Directory.CreateDirectory(Folder);
                    // The copy happens only when no new file exists, so it never overwrites
                    // progress already written in the new folder.
                    File.Copy(old, file);
                    Plugin.log.LogInfo($"[Save] copied {Path.GetFileName(old)} from the old save folder to {Folder}");
                }
            }
            catch (Exception e) { Plugin.log.LogWarning($"[Save] could not copy the old save file: {e.GetType().Name}: {e.Message}"); }
            // The copy may have failed; then this load starts as a first run.
            if (!File.Exists(file)) return puzzles;
        }
        try
        {
            var data = System.Text.Json.JsonSerializer.Deserialize<PuzzleSaveData>(File.ReadAllText(file));
            if (data != null && data.formatVersion > FormatVersion)
                Plugin.log.LogWarning($"[Save] {Path.GetFileName(file)} was written by a newer BigPuzzleSDK; reading what this version understands");
            // A file whose JSON is "null" or has no puzzles counts as empty rather than broken,
            // and is not moved aside.
            return data?.puzzles ?? puzzles;
        }
        catch (Exception e)
        {
            // Set aside, so what is in the file now cannot be overwritten by
            // the write that will follow.
            string aside = Path.Combine(Folder, uid + ".broken-" + System.DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json");
            // If the move fails, the unreadable file stays in place and is overwritten by the next
            // save.
            try { File.Move(file, aside); } catch (Exception) { /* it may be open elsewhere: left to be written over */ }
            Plugin.log.LogError($"[Save] {Path.GetFileName(file)} could not be read ({e.GetType().Name}: {e.Message}); moved it to {Path.GetFileName(aside)} and starting fresh");
            return puzzles;
        }
    }

    /// <summary>
    /// Writes whole: a crash mid-way must never leave the next start's file half
    /// there - the Write-Temp-and-Move is the ordinary, atomic way to keep it.
    /// </summary>
    private static void Write(string uid, Dictionary<string, SavedPuzzle> puzzles)
    {
        Directory.CreateDirectory(Folder);
        string file = FileFor(uid);
        string temp = file + ".tmp";
        var data = new PuzzleSaveData { formatVersion = FormatVersion, puzzles = puzzles };
        File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(data, JsonOptions));
        // Moving with overwrite replaces the old file in one step; a crash before it leaves only
        // the .tmp file and the previous file intact.
        File.Move(temp, file, true);
    }

    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };
}

using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Core.Logging.Interpolation;
using HarmonyLib;
using Mirror;

namespace BigPuzzleSDK;

// Puts the installed puzzle list into the game's own EOSPrivateLobbyManager lobby attributes, so a lobby carries it
// and anyone about to join can see which of the host's puzzles this PC lacks.
//
// The attributes:
//   bpsdk  = BWSDK1|<sdk>|<list hash>|<count>                    - the summary
//   bpsdk_ = the entry keys, nine characters each (see Add), EntriesPerChunk per attribute in bpsdk_0.. in order
//   bpsdk_n= the human names, "<6 id chars><name>|" per puzzle, up to NameChunkChars per attribute in bpsdk_n0..
// Where the names are not there, missing puzzles are only counted.
//
// A lobby without this data clears the join popup; the join itself is never blocked for it.
internal static class LobbyData
{
    // Summary is first, so a client that stops reading once it has what it wants still learns the SDK version and
    // the count of what it is missing.
    private const string Protocol = "BWSDK1";
    private const string KeyMain = "bpsdk";
    private const string KeyList = "bpsdk_";
    private const string KeyNames = "bpsdk_n";
    private const int NameChars = 24;     // longest human name we publish
    private const int NameChunkChars = 900;
    private const int IdChars = 6;        // of the id's SHA-256: ~16.7M ids, collisions possible in principle
    private const int VersionChars = 3;   // of the pack hash
    private const int EntryChars = IdChars + VersionChars;   // 9: what the receiver matches on
    private const int EntriesPerChunk = 100;
    private const int MaxChunks = 8;      // 8 x 100 = 800 ids; the names use up to 8 chunks as well

    private static MethodInfo updateAttribute;
    private static MethodInfo tryGetString;

    private static bool reportedPublishFail;
    private static bool reportedReadFail;
    private static int publishLogs;
    private static int readLogs;

    internal static void Install(Harmony harmony)
    {
        Type manager = null;
        Type extensions = null;
        try
        {
            manager = FindType("EOSPrivateLobbyManager");
            extensions = FindType("LobbyDetailsExtensions");
            if (manager == null) throw new MissingMemberException("type EOSPrivateLobbyManager not found");

            updateAttribute = AccessTools.Method(manager, "UpdateAttribute");
            // Without the extension method, reading is not hooked at all (see below), while
            // writing still can be.
            if (extensions != null) tryGetString = AccessTools.Method(extensions, "TryGetStringAttribute");
        }
        catch (Exception e)
        {
            // The SDK still works as an SDK - the lobby just doesn't carry the list.
            Plugin.log.LogWarning($"[LobbyData] could not find the game's lobby code ({e.GetType().Name}: {e.Message}); the lobby won't carry the puzzle list.");
            return;
        }

        bool publish = false;
        bool read = false;
        try
        {
            if (updateAttribute != null)
            {
                harmony.Patch(updateAttribute, postfix: new HarmonyMethod(typeof(LobbyData).GetMethod(nameof(UpdateAttributePostfix), BindingFlags.NonPublic | BindingFlags.Static)));
                publish = true;
            }
        }
        catch (Exception e) { Plugin.log.LogWarning($"[LobbyData] could not hook EOSPrivateLobbyManager.UpdateAttribute ({e.GetType().Name}: {e.Message}); the lobby won't carry the puzzle list."); }

        try
        {
            MethodInfo convert = AccessTools.Method(manager, "ConvertToLobbyInfo");
            if (convert != null && tryGetString != null)
            {
                harmony.Patch(convert, postfix: new HarmonyMethod(typeof(LobbyData).GetMethod(nameof(ConvertPostfix), BindingFlags.NonPublic | BindingFlags.Static)));
                read = true;
            }
        }
        catch (Exception e) { Plugin.log.LogWarning($"[LobbyData] could not hook EOSPrivateLobbyManager.ConvertToLobbyInfo ({e.GetType().Name}: {e.Message}); this PC can't read a lobby's puzzle list."); }

        Plugin.log.LogInfo($"[LobbyData] hooks: writing the list {(publish ? "ready" : "NOT available")}, reading it {(read ? "ready" : "NOT available")}.");
    }

    // If TypeByName finds nothing, load the assemblies the type may live in and look again.
    private static Type FindType(string name)
    {
        Type type = AccessTools.TypeByName(name);
        if (type != null) return type;
        // An assembly that is absent is ignored; only the second lookup decides.
        foreach (string asm in new[] { "Mirror.Transports", "Shipmates.Scripts", "com.Epic.OnlineServices" })
            try { Assembly.Load(asm); } catch (Exception) { }
        return AccessTools.TypeByName(name);
    }

    private static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();

    private static void Add(List<Entry> list, HashSet<string> seen, PuzzlePack pack)
    {
        // A hash shorter than VersionChars would make the slice below throw, so such packs are
        // left out.
        if (pack == null || string.IsNullOrEmpty(pack.id) || string.IsNullOrEmpty(pack.hash) || pack.hash.Length < VersionChars) return;
        // Two entries with the same id and hash say the same thing.
        string full = pack.id + ":" + pack.hash;
        if (!seen.Add(full)) return;
        // The key: the first IdChars hex digits of the id's SHA-256, then the first VersionChars of the pack hash.
        string key = Hex(SHA256.HashData(Encoding.UTF8.GetBytes(pack.id)))[..IdChars] + pack.hash[..VersionChars].ToLowerInvariant();
        list.Add(new Entry { key = key, full = full, name = string.IsNullOrEmpty(pack.name) ? pack.id : pack.name });
    }

    private static List<Entry> Local(bool host)
    {
        var list = new List<Entry>();
        var seen = new HashSet<string>();
        foreach (PuzzlePack pack in PuzzleLibrary.packs) Add(list, seen, pack);
        // A joining PC also counts the built-in puzzle as installed.
        if (!host) Add(list, seen, PuzzleLibrary.builtInTower);

        // A fixed order, so the list and its hash depend only on what is installed.
        list.Sort((a, b) => string.CompareOrdinal(a.full, b.full));
        return list;
    }

    private static string OverallHash(List<Entry> entries)
    {
        var joined = new StringBuilder();
        foreach (Entry entry in entries) joined.Append(entry.full).Append('\n');
        // This is only the first 8 hex digits of the SHA-256 over every "id:hash" line, each
        // ending in a newline.
        return Hex(SHA256.HashData(Encoding.UTF8.GetBytes(joined.ToString())))[..8];
    }

    private static void UpdateAttributePostfix(object __instance, object update)
    {
        // Every Set below goes through the hooked UpdateAttribute and lands back here, so without
        // this flag each added attribute would start another full round of adding.
        if (adding) return;   // ours - our own Set calls go through the hooked method too
        AddTo(__instance, update, "the game adding an attribute");
    }

    // Adds the SDK's attributes to one lobby modification through the game's own UpdateAttribute.
    private static void AddTo(object manager, object modification, string via)
    {
        try
        {
            if (manager == null || modification == null || updateAttribute == null) return;
            // The same native modification can reach this hook through several managed proxies, so its pointer is its
            // identity; pointers get reused, so bound the set.
            long pointer = PointerOf(modification);
            // A pointer of 0 means the wrapper gave no usable pointer; such a modification is
            // never deduplicated and gets the attributes every time.
            if (pointer != 0 && !alreadyAdded.Add(pointer)) return;
            // Clearing after the add keeps at most 65 pointers; a reused pointer that is still in
            // the set would wrongly skip a new modification.
            if (alreadyAdded.Count > 64) alreadyAdded.Clear();
            // Set only after the dedupe check, and reset in finally, so an exception cannot leave
            // the hook disabled.
            adding = true;

            List<Entry> packs = Local(host: true);
            int count = packs.Count;
            // The list chunks hold at most EntriesPerChunk * MaxChunks entries.
            if (count > EntriesPerChunk * MaxChunks) Plugin.log.LogWarning($"[LobbyData] {count} puzzles are installed but the lobby list only holds {EntriesPerChunk * MaxChunks}; the rest aren't listed.");
            // The list is already sorted by id and hash, so the cut always keeps the ordinally
            // first 800 entries.
            if (count > EntriesPerChunk * MaxChunks) packs = packs.GetRange(0, EntriesPerChunk * MaxChunks);
            count = packs.Count;
            // The hash and count are taken after the cut, so they describe exactly what the chunks
            // carry.
            string hash = OverallHash(packs);
            Set(manager, modification, KeyMain, $"{Protocol}|1.0.0|{hash}|{count}");

            int chunks = 0;
            // With 250 entries this writes bpsdk_0 and bpsdk_1 with 100 keys (900 characters) each
            // and bpsdk_2 with 50 keys (450 characters); chunks ends at 3.
            for (int i = 0; i < count; i += EntriesPerChunk, chunks++)
            {
                var keys = new StringBuilder();
                for (int j = i; j < Math.Min(count, i + EntriesPerChunk); j++) keys.Append(packs[j].key);
                Set(manager, modification, KeyList + chunks, keys.ToString());
            }

            // Human names for the join failure popup, one "<6 id chars><name>|" per puzzle, packed into up to MaxChunks
            // chunks. Best effort and LAST - the key lists are what the join needs.
            var names = new StringBuilder();
            int nameChunks = 0;
            foreach (Entry entry in packs)
            {
                // The separator and line breaks are replaced so a name cannot split an entry or
                // break the popup layout.
                string shown = entry.name.Replace('|', ' ').Replace('\n', ' ').Replace('\r', ' ').Trim();
                if (shown.Length > NameChars) shown = shown[..NameChars].TrimEnd();
                // The 6-character id prefix is the same one used in the key, so the receiver can
                // find a name from a missing key.
                string part = entry.key[..IdChars] + shown + "|";   // prefix matching is how the receiver looks a name up
                // The names.Length check lets a single part go into an empty chunk even when it
                // alone is over the limit. A part is at most 6 + 24 + 1 = 31 characters.
                if (names.Length + part.Length > NameChunkChars && names.Length > 0)
                {
                    // Not enough room for the whole list: the first chunks carry as many names as fit
                    if (nameChunks >= MaxChunks) { names.Clear(); break; }
                    Set(manager, modification, KeyNames + nameChunks++, names.ToString());
                    names.Clear();
                }
                names.Append(part);
            }
            // This writes the final, partly filled chunk, unless all MaxChunks chunks are already
            // used.
            if (names.Length > 0 && nameChunks < MaxChunks) Set(manager, modification, KeyNames + nameChunks++, names.ToString());

            if (publishLogs++ < 10) Plugin.log.LogInfo($"[LobbyData] added the SDK's attributes to the lobby (via {via}): {count} puzzle(s) in {chunks} list attribute(s), list hash {hash}.");
        }
        catch (Exception e)
        {
            // Report once; reflection wraps the real exception
            if (reportedPublishFail) return;
            reportedPublishFail = true;
            // Calls made through MethodInfo.Invoke throw TargetInvocationException, so the inner
            // exception holds the real cause.
            Exception inner = e.InnerException ?? e;
            Plugin.log.LogWarning($"[LobbyData] could not add the SDK's attributes to the lobby: {inner.GetType().Name}: {inner.Message}");
        }
        finally { adding = false; }
    }

    // Native pointers of the modifications already handled.
    private static readonly HashSet<long> alreadyAdded = new();
    private static bool adding;

    private static long PointerOf(object wrapper)
    {
        try
        {
            PropertyInfo p = wrapper.GetType().GetProperty("Pointer");
            return p != null ? ((IntPtr)p.GetValue(wrapper)).ToInt64() : 0;
        }
        catch (Exception) { return 0; }
    }

    private static void Set(object manager, object modification, string key, string value)
        => updateAttribute.Invoke(manager, new object[] { modification, key, value });

    private static void ConvertPostfix(object[] __args)
    {
        try
        {
            // The first argument of ConvertToLobbyInfo is the lobby details object that the
            // attributes are read from.
            if (__args == null || __args.Length < 1 || __args[0] == null || tryGetString == null) return;
            object details = __args[0];

            // An active server means this PC is the host reading its own lobby back, not a client
            // about to join.
            bool host = NetworkServer.active;
            string mode = host ? "host, read back from the lobby" : "read before joining";

            string info = Get(details, KeyMain);
            // Only a non-host joining a lobby with the SDK's data goes through the SDK's join gate.
            if (!host)
            {
                // This is set on every read, including a lobby without data, so a flag left from
                // an earlier lobby does not carry over.
                SdkJoinGate.JoiningSdkLobby = info != null;
                if (info != null) SdkJoinGate.InstallClient();
            }
            if (info == null)
            {
                JoinPopup.Clear();
                if (readLogs++ < 20) Plugin.log.LogInfo($"[LobbyData] ({mode}) this lobby has no SDK data: the host doesn't have the SDK, or it didn't publish its list.");
                return;
            }
            string[] parts = info.Split('|');
            // Only the count field is parsed; a wrong protocol or version still goes on to the
            // comparison and is reported below.
            if (parts.Length < 4 || !int.TryParse(parts[3], out int total))
            {
                JoinPopup.Clear();
                Plugin.log.LogWarning($"[LobbyData] ({mode}) the lobby's SDK data isn't in a format this PC understands: '{info}'");
                return;
            }

            bool showReads = readLogs++ < 20;
            if (showReads) Plugin.log.LogInfo($"[LobbyData] ({mode}) SDK data found in the lobby: {parts[0]}, SDK {parts[1]}, {total} puzzle(s), list hash {parts[2]}.");
            // This compares both the protocol tag and the SDK version, exactly as a string.
            if ((parts[0] != Protocol || parts[1] != "1.0.0") && showReads)
                Plugin.log.LogWarning($"[LobbyData] the host's SDK ({parts[0]} {parts[1]}) is not this PC's ({Protocol} 1.0.0).");

            var joined = new StringBuilder();
            int chunks = 0;
            // The loop reads only as many chunks as the count needs, for example 3 for 250, and
            // never more than MaxChunks. The first missing chunk ends it.
            while (chunks * EntriesPerChunk < total && chunks < MaxChunks)
            {
                string chunk = Get(details, KeyList + chunks);
                if (chunk == null) break;
                joined.Append(chunk);
                chunks++;
            }
            string keys = joined.ToString();
            // Integer division drops a trailing partial entry, so Substring below never reads past
            // the end.
            int found = keys.Length / EntryChars;
            if (found != total) Plugin.log.LogWarning($"[LobbyData] the lobby says {total} puzzle(s) but its list holds {found} ({keys.Length} characters).");

            // Compare by KEY: the same id prefix with another hash prefix is the same puzzle in another version.
            var mine = new HashSet<string>();
            var byKey = new Dictionary<string, Entry>();
            foreach (Entry entry in Local(host))
            {
                mine.Add(entry.key);
                // When two local entries share an id prefix, the last one sorted wins, so the
                // out-of-date list names only that one.
                byKey[entry.key[..IdChars]] = entry;   // same id, another version: name them as OUT OF DATE
            }
            int missing = 0, stale = 0;
            var staleNames = new List<string>();
            var missingKeys = new List<string>();
            for (int i = 0; i < found; i++)
            {
                string key = keys.Substring(i * EntryChars, EntryChars);
                // An exact match on id prefix and version prefix means this PC has the puzzle.
                if (mine.Contains(key)) continue;
                if (byKey.TryGetValue(key[..IdChars], out Entry ours)) { stale++; staleNames.Add(ours.name); }
                else { missing++; missingKeys.Add(key[..IdChars]); }
            }

            if (showReads)
            {
                if (missing == 0 && stale == 0) Plugin.log.LogInfo($"[LobbyData] this PC has every puzzle the host lists ({found}); it has {mine.Count} installed.");
                else Plugin.log.LogInfo($"[LobbyData] this PC is missing {missing} of the host's puzzle(s) and has {stale} out of date{(stale > 0 ? " (" + string.Join(", ", staleNames) + ")" : "")}.");
            }

            // A popup only on a NON-host; on a host the reasons go to the log and the popup is cleared.
            var failures = new List<string>();
            if (parts[0] != Protocol || parts[1] != "1.0.0")
                failures.Add($"The host has SDK {parts[1]}, you have 1.0.0.");
            if (missing > 0)
            {
                // The host skips the name lookup because its popup is cleared anyway.
                List<string> names = host ? null : MissingNames(details, missingKeys);
                if (names != null && names.Count > 0)
                {
                    string listed = string.Join("\n", names.GetRange(0, Math.Min(8, names.Count)));
                    if (names.Count > 8) listed += $"\nand {names.Count - 8} more";
                    failures.Add("Missing puzzle(s):\n" + listed);
                }
                else failures.Add($"Missing {missing} puzzle(s) the host has.");
            }
            if (stale > 0) failures.Add("Out of date:\n" + string.Join("\n", staleNames));

            // Clearing here also removes a popup left from an earlier lobby that had failures.
            if (host || failures.Count == 0) JoinPopup.Clear();
            else JoinPopup.Set(failures.ToArray());
        }
        catch (Exception e)
        {
            if (reportedReadFail) return;
            reportedReadFail = true;
            Exception inner = e.InnerException ?? e;
            Plugin.log.LogWarning($"[LobbyData] could not read the lobby's SDK data: {inner.GetType().Name}: {inner.Message}");
        }
    }

    // The host-given names for what is missing, matched by the 6-character id prefix the chunks are keyed by
    private static List<string> MissingNames(object details, List<string> ids)
    {
        try
        {
            var names = new Dictionary<string, string>();
            for (int chunk = 0; chunk < MaxChunks; chunk++)
            {
                string part = Get(details, KeyNames + chunk);
                // Chunks are written without gaps, so the first absent one ends the names.
                if (part == null) break;
                foreach (string entry in part.Split('|'))
                    if (entry.Length > IdChars) names[entry[..IdChars]] = entry[IdChars..];
            }
            // Null makes the caller fall back to the count-only message.
            if (names.Count == 0) return null;

            var rows = new List<string>();
            foreach (string id in ids)
            {
                string name;
                rows.Add(names.TryGetValue(id, out name) ? name : "an unnamed puzzle");
            }
            return rows;
        }
        catch (Exception) { return null; }
    }

    private static string Get(object details, string key) => tryGetString.Invoke(null, new object[] { details, key }) as string;

    private class Entry { public string key, full, name; }
}

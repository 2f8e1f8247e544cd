using System;
using System.Collections.Generic;
using System.Text;
using Mirror;
using UnityEngine;

namespace BigPuzzleSDK;

/// Where the synced links of the puzzles are kept and how their values
/// travel between the host and the clients. Each link gets a key made of
/// the puzzle's pack id and the order it was created in, so links have to
/// be made in the same order on every PC.
internal static class SyncedStore
{
    private const string Tag = "sv";

    /// <summary>
    /// Called when a puzzle is built again. Its numbering restarts, so rebuilt links get the same
    /// keys; this PC's old links are dropped, and on the host the old values are too.
    /// </summary>
    public static void BeginPuzzle(string packId)
    {
        if (packId == null) return;
        counters[packId] = 0;
        string prefix = packId + "#";
        var senders = new System.Collections.Generic.List<string>();
        foreach (string k in live.Keys)
        {
            if (k.StartsWith(prefix, StringComparison.Ordinal)) senders.Add(k);
        }
        foreach (string k in senders) live.Remove(k);
        // Clients keep the values from the host, so a link made again can pick them up.
        if (!PuzzleSDK.IsHost) return;
        string startsWith = packId + "#";
        var stale = new System.Collections.Generic.List<string>();
        foreach (string k in values.Keys)
        {
            if (k.StartsWith(startsWith, StringComparison.Ordinal)) stale.Add(k);
        }
        foreach (string k in stale) values.Remove(k);
    }

    public static string? NextKey()
    {
        string? pack = PuzzleLoader.BuildPackId;
        if (pack == null) return null;
        counters.TryGetValue(pack, out int n);
        counters[pack] = n + 1;
        // Keys are "packId#n" with n counting from 0, e.g. "pack#0", "pack#1"; the same creation
        // order is needed on every PC.
        return pack + "#" + n;
    }

    public static void Add(SyncedLink link, string key, string name, string initial, bool isEvent)
    {
        // A later link with the same key replaces the earlier one.
        live[key] = link;
        if (PuzzleSDK.IsHost && !isEvent)
        {
            values[key] = new Stored { name = name, value = initial };
        }
    }

    public static bool TryGet(string key, out string value)
    {
        if (values.TryGetValue(key, out var stored))
        {
            value = stored.value;
            return true;
        }

        value = null!;
        return false;
    }

    public static void Host(string key, string name, string value)
    {
        values[key] = new Stored { name = name, value = value };
        Broadcast(key, name, value);
    }

    private class Stored { public string name; public string value; }

    // connections of clients with the same SDK version that have been sent
    // every value
    private static readonly HashSet<int> synced = new();

    /// An event fired on the host's PC: every synced client hears it.
    public static void HostEvent(string key, string argument)
    {
        // Only clients already in `synced` get events; one that joins later never hears what came
        // before.
        if (!NetworkServer.active || synced.Count == 0) return;
        try
        {
            string pack = "ev|" + Uri.EscapeDataString(key) + "|" + Uri.EscapeDataString(argument ?? "");
            foreach (var entry in NetworkServer.connections)
            {
                if (entry.Value == null || !synced.Contains(entry.Key)) continue;
                PlayerCommands.SendText(entry.Value, pack);
            }
        }
        catch (Exception e)
        {
            Plugin.log.LogWarning($"[Synced] could not send an event: {e.GetType().Name}: {e.Message}");
        }
    }

    /// An event fired on a client's PC goes to the host only.
    public static void ClientEvent(string key, string argument) =>
        PlayerCommands.SendToHost("ce|" + Uri.EscapeDataString(key) + "|" + Uri.EscapeDataString(argument ?? ""));

    /// A client's event arrived on the host's PC. `key` names the link, and
    /// the argument is passed on as it came, together with the player whose
    /// connection sent it. A client may send at most 30 events a second.
    public static void OnClientEvent(int connectionId, string text)
    {
        // Clients without the same SDK version are ignored before they count towards the limit.
        if (!SdkHandshake.HasSameVersion(connectionId)) return;

        float now = Time.unscaledTime;
        // The window is a fixed second shared by all connections, and every counter is reset
        // together when it ends.
        if (now - clientBurstStart >= 1f)
        {
            clientBurst.Clear();
            clientBurstStart = now;
        }
        clientBurst.TryGetValue(connectionId, out int burst);
        // Events past 30 in the window are dropped without a word.
        if (burst >= 30) return;
        clientBurst[connectionId] = burst + 1;

        string[] parts = text.Split('|');
        if (parts.Length < 3) return;

        // Events for keys this host has no link for are dropped.
        if (!live.TryGetValue(Uri.UnescapeDataString(parts[1]), out SyncedLink? link)) return;

        // The sender must match a listed player by connection; from an unknown connection nothing
        // is passed on.
        PuzzlePlayer? sender = PlayerRoster.WithConnection(connectionId);
        if (sender == null) return;

        link.ReceiveFromClient(sender, Uri.UnescapeDataString(parts[2]));
    }

    /// The host's PC: send the value to every synced client.
    public static void Broadcast(string key, string name, string value)
    {
        if (!NetworkServer.active || synced.Count == 0) return;
        try
        {
            string pack = Pack(key, name, value);
            foreach (var entry in NetworkServer.connections)
            {
                if (entry.Value == null || !synced.Contains(entry.Key)) continue;
                PlayerCommands.SendText(entry.Value, pack);
            }
        }
        catch (Exception e)
        {
            Plugin.log.LogWarning($"[Synced] could not send a value: {e.GetType().Name}: {e.Message}");
        }
    }

    private static string Pack(string key, string name, string value) =>
        "sv|" + Uri.EscapeDataString(key) + "|" + Uri.EscapeDataString(name) + "|" + Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? ""));

    private static float nextCheck;
    private static bool warnedBad;

    // how many events each client connection sent in the current second
    private static readonly Dictionary<int, int> clientBurst = new();
    private static float clientBurstStart;

    public static void Tick()
    {
        if (!NetworkServer.active)
        {
            if (synced.Count > 0) synced.Clear();
            return;
        }

        if (Time.unscaledTime < nextCheck) return;
        // Connections are checked at most twice a second.
        nextCheck = Time.unscaledTime + 0.5f;

        try
        {
            var present = new HashSet<int>();
            var local = NetworkServer.localConnection;
            foreach (var entry in NetworkServer.connections)
            {   // the host's own local connection is skipped
                var conn = entry.Value;
                // The host's own local connection is compared by native pointer and skipped.
                if (conn == null || (local != null && conn.Pointer == local.Pointer)) continue;

                int id = conn.connectionId;
                present.Add(id);
                if (!SdkHandshake.HasSameVersion(id))
                {
                    // Dropping a client whose version no longer matches means it is sent
                    // everything again if it matches later.
                    synced.Remove(id);
                    continue;
                }

                // A client is marked synced once the full set of values has gone out, so it goes
                // out only once per join, and again after a send that failed partway.
                if (synced.Contains(id)) continue;   // already has every value

                // a newly synced client gets every value kept so far
                foreach (var kv in values)
                    PlayerCommands.SendText(conn, Pack(kv.Key, kv.Value.name, kv.Value.value));
                synced.Add(id);
            }

            synced.RemoveWhere(id => !present.Contains(id));   // the people who left
        }
        catch (Exception e)
        {
            Plugin.log.LogWarning($"[Synced] {e.GetType().Name}: {e.Message}");
            // After a failure the next check waits 5 seconds.
            nextCheck = Time.unscaledTime + 5f;
        }
    }

    // the value of each synced link, by key: what the host keeps, what gets
    // re-sent to every SDK client, and what it was called
    private static readonly Dictionary<string, Stored> values = new();
    // how many links were made for each puzzle, by pack id, so the next link
    // of the same puzzle gets the next number
    private static readonly Dictionary<string, int> counters = new();
    // the links on this PC, by key, so a value that arrives finds the one it
    // goes to
    private static readonly Dictionary<string, SyncedLink> live = new();

    public static void OnMessage(string text)
    {
        try
        {
            string[] parts = text.Split('|');

            if (parts[0] == "ev")
            {
                // ev|<key>|<encoded argument>
                if (parts.Length < 3) return;
                string key = Uri.UnescapeDataString(parts[1]);
                if (live.TryGetValue(key, out var link)) link.ReceiveEvent(Uri.UnescapeDataString(parts[2]));
                return;
            }

            // Value messages need four parts: tag, key, name, Base64 value.
            if (parts.Length < 4) return;

            string name = Uri.UnescapeDataString(parts[1]);   // what the value is kept under
            string label = Uri.UnescapeDataString(parts[2]);         // what the host named it, to check the order is the same
            string value = Encoding.UTF8.GetString(Convert.FromBase64String(parts[3]));

            // A client keeps every value even before its link exists, so a link made later finds
            // it through TryGet.
            values[name] = new Stored { name = label, value = value };
            if (live.TryGetValue(name, out var synced)) synced.Receive(label, value);
        }
        catch (Exception e)
        {
            // Only the first bad message is logged.
            if (!warnedBad)
            {
                warnedBad = true;
                Plugin.log.LogWarning($"[Synced] could not read a value from the host: {e.GetType().Name}: {e.Message}");
            }
        }
    }
}

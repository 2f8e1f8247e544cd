using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Mirror;
using UnityEngine;

namespace BigPuzzleSDK
{
    /// <summary>
    /// The world's host announces its SDK version and list of puzzles through a beacon, and every player with
    /// the SDK answers with theirs. Both sides compare the two lists and log what doesn't match.
    /// </summary>
    internal static partial class SdkHandshake
    {
        private const ushort MessageId = 45405;
        private const string Protocol = "BWSDK1";

        private class Listed
        {
            public string hash;
            public string name;
            public int first = -1;
        }

        private class Player
        {
            public float since;
            public string answer;                 // the player's raw answer, kept whole
            public bool devKeys;
            public float nextBeacon;
            public int beaconsSent;
            public bool reported;
            public string name = "A player";
        }
        private static readonly Dictionary<int, Player> players = new Dictionary<int, Player>();
        private const float AnswerWithin = 45f;
        private const float AnswerDelay = .5f;

        private static SyncedValue beacon;
        private static SyncedValue devChannel;
        private static int loads;
        private static IntPtr answeredOn = IntPtr.Zero;
        private static int answeredValue;
        private static float answerAt;

        private static int pendingValue = 0;

        private static bool wasConnected;
        private static float nextClientCheck;
        private static float connectedAt;
        private static bool reportedRegister;
        private static bool reportedWaiting;
        private static bool reportedWaiting5;
        private static bool gotHostList;
        private static bool worldLoaded;
        private static int fallbackTries;
        private static float nextFallback;
        private static NetworkMessageDelegate clientHandler;
        private static NetworkMessageDelegate hostHandler;
        private static float nextHostCheck;
        private static bool clashReported;

        internal static void Prepare()
        {
            var editor = BigPuzzleEditor.instance;
            var owner = editor != null ? editor.transform : null;

            // Created once and reused on every later load; otherwise just its ticket is allocated.
            if (beacon == null && owner != null) beacon = new SyncedValue(owner, "sdk beacon", false, true);
            else Tickets.Allocate(1);
            // A second channel, for whether the host allows dev keys.
            if (devChannel == null && owner != null) devChannel = new SyncedValue(owner, "dev keys", false, true);
            else Tickets.Allocate(1);
            // Without an owner, tickets are still allocated so numbering stays aligned across
            // loads, but nothing registers.
            if (beacon == null) return;
            beacon.Register();
            if (devChannel != null) devChannel.Register();

            // Wraps within 1..100, so the pushed value always changes between loads and never
            // returns to 0, e.g. 99 -> 100 -> 1.
            loads = loads % 100 + 1;
            beacon.Push(loads);

            // Answers from the previous world don't count for this one.
            foreach (var player in players.Values)
            {
                // Only answers are cleared: beaconsSent and nextBeacon carry over, so the 1st and
                // 15th send logs don't repeat for players already present.
                player.answer = null;
                player.since = Time.unscaledTime;
                player.reported = false;
            }
        }

        internal static void Tick()
        {
            if (NetworkServer.active)
                HostTick();
            else
                ClientTick();
        }

        /// <summary>Our packs, our puzzles, and how many tickets each covers -- which is what has to match for the worlds' tickets to mean the same thing.</summary>
        private static string Describe()
        {
            var parts = new List<string>();
            foreach (var pack in PuzzleLibrary.packs)
            {
                // On the host, packs that have no tickets are left out.
                if (NetworkServer.active && pack.firstTicket < 0) continue;
                parts.Add(Clean(pack.id) + ":" + pack.hash + ":" + pack.firstTicket + ":" + Clean(pack.name));
            }
            // On a client, the built-in tower is listed too when it isn't one of the packs.
            var extra = PuzzleLibrary.builtInTower;
            if (!NetworkServer.active && extra != null && !PuzzleLibrary.packs.Contains(extra))
                parts.Add(Clean(extra.id) + ":" + extra.hash + ":-1:" + Clean(extra.name));
            // Fields: protocol, version, packs, dev flag. OnMessage reads dev keys with
            // EndsWith("|dev=1"), so the flag has to stay last.
            return Protocol + "|1.0.0|" + string.Join(";", parts) + "|dev=" + (LocalDevKeys ? "1" : "0");
        }

        private static bool LocalDevKeys => Plugin.devKeys != null && Plugin.devKeys.Value;

        /// <summary>
        /// Whether debug keybinds work here: only when this PC has them on and, in multiplayer, the host
        /// says every player has them on.
        /// </summary>
        internal static bool DevKeysAllowed
        {
            get
            {
                if (!LocalDevKeys) return false;
                if (NetworkServer.active) return HostAllowsDevKeys();
                // Single player, with neither server nor client active: the local setting alone
                // decides.
                if (!NetworkClient.active) return true;
                // A client trusts only the host's dev channel, and only once it has been
                // connected; value 1 is the one meaning "allowed".
                return devChannel != null && wasConnected && devChannel.TryGet(out int value) && value == 1;
            }
        }

        /// <summary>
        /// On the host: true only if every other connected player has answered and has dev keys on.
        /// </summary>
        private static bool HostAllowsDevKeys()
        {
            try
            {
                var local = NetworkServer.localConnection;
                var connections = NetworkServer.connections.GetEnumerator();
                while (connections.MoveNext())
                {
                    var entry = connections.Current;
                    var conn = entry.Value;
                    // The host's own connection is skipped, so the host never waits on itself.
                    if (conn == null || (local != null && conn.Pointer == local.Pointer)) continue;
                    // One player who has not answered yet is enough to keep dev keys off for
                    // everyone.
                    if (!players.TryGetValue(conn.connectionId, out var player) || player.answer == null) return false;
                    if (!player.devKeys) return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Plugin.log.LogWarning("[SDK] could not ask every player about dev keys: " + ex.Message);
                // Any failure while walking the connections counts as "not allowed".
                return false;
            }
        }

        /// <summary>The protocol's separators, out of the readable parts: a '|' inside would shift every field, a ';' inside a pack would invent two, and a ':' would shift its parts.</summary>
        internal static string Clean(string text) => (text ?? "").Replace("|", "/").Replace(";", ",").Replace(":", "-");

        internal static bool HasAnswered(int connectionId) => players.TryGetValue(connectionId, out var player) && player.answer != null;

        /// <summary>Starts the client side of the handshake over, as if the world had just loaded.</summary>
        internal static void AnswerAgain()
        {
            // Clearing answeredOn and answerAt makes the client side treat the beacon as not yet
            // answered.
            answeredOn = IntPtr.Zero;
            answerAt = 0;
            worldLoaded = true;
            gotHostList = false;
            fallbackTries = 0;
            nextFallback = Time.unscaledTime + 1f;
            connectedAt = Time.unscaledTime;
        }

        private static void OnHostList(NetworkConnection conn, NetworkReader reader, int channelId)
        {
            try
            {
                string text = ReadText(reader);
                if (text == null) return;

                gotHostList = true;
                // The arguments are the other way round from Compare: here the host's text comes
                // first, because problems are worded from this PC's side ("you ...").
                if (!Differences(text, Describe(), out var problems, out _))
                {
                    Plugin.log.LogInfo("[SDK] this PC has the same SDK and puzzles as the host.");
                }
                else
                {
                    Plugin.log.LogWarning("[SDK] this PC doesn't match the host: you " + string.Join("; ", problems) + ". Those puzzles won't be built here.");
                }

                // Parsed once more here, since Differences doesn't keep them, and handed on so the host's
                // puzzles can be queued with the host's numbering.
                if (Parse(text, out _, out var hostList) && BigPuzzleEditor.instance != null)
                {
                    var queue = new List<KeyValuePair<string, int>>();
                    foreach (var pair in hostList)
                        queue.Add(new KeyValuePair<string, int>(pair.Key + ":" + pair.Value.hash, pair.Value.first));
                    // Field 2 is the host's raw pack list, used as the queue's key; Parse has
                    // already confirmed there are at least three fields.
                    HostPuzzleQueue.key = text.Split('|')[2];
                    HostPuzzleQueue.puzzles = queue;
                }
            }
            catch (Exception ex)
            {
                Plugin.log.LogWarning("[SDK] could not read the host's list: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        internal static void Send(NetworkConnection conn, string text, ushort id = MessageId)
        {
            try
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                var w = new NetworkWriter();
                // The message id comes before the length, lowest byte first (45405 is 93 177), on
                // every send; ReadText does not read it.
                w.WriteByte((byte)id);
                w.WriteByte((byte)(id >> 8));
                int len = bytes.Length;
                // Length goes out as four bytes, lowest first; 300 becomes 44 1 0 0. ReadText
                // rebuilds it in the same order.
                for (int i = 0; i < 4; i++) w.WriteByte((byte)(len >> (8 * i)));
                w.WriteBytes(new Il2CppStructArray<byte>(bytes), 0, bytes.Length);
                conn.Send(w.ToArraySegment(), 0);
            }
            catch (Exception ex)
            {
                Plugin.log.LogWarning("[SDK] could not send the list of puzzles: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        internal static string ReadText(NetworkReader reader)
        {
            int len = 0;
            for (int i = 0; i < 4; i++) len |= ((int)reader.ReadByte()) << (8 * i);
            // A length above 64 KiB (0x10000), a negative one from a high top byte, or one longer
            // than what is left in the reader is rejected as null before any buffer is allocated.
            if (len < 0 || len > 0x10000 || len > reader.Remaining) return null;
            var il = new Il2CppStructArray<byte>(len);
            reader.ReadBytes(il, len);
            var bytes = new byte[len];
            // Copied byte by byte out of the IL2CPP array into a managed one so Encoding can
            // decode it.
            for (int i = 0; i < len; i++) bytes[i] = il[i];
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Ready connections that haven't answered yet get the beacon again every second; a player who still
        /// hasn't answered after AnswerWithin seconds is reported once.
        /// </summary>
        private static void HostTick()
        {
            // Runs at most every half second; after an exception this is pushed out to five
            // seconds.
            if (Time.unscaledTime < nextHostCheck) return;
            nextHostCheck = Time.unscaledTime + 0.5f;

            try
            {
                EnsureHandler(NetworkServer.handlers, ref hostHandler, OnMessage);
                var inWorld = new HashSet<int>();
                var local = NetworkServer.localConnection;
                var connections = NetworkServer.connections.GetEnumerator();
                while (connections.MoveNext())
                {
                    var entry = connections.Current;
                    var conn = entry.Value;
                    if (conn == null || (local != null && conn.Pointer == local.Pointer)) continue;  // the host's own connection isn't a visitor
                    int id = conn.connectionId;
                    inWorld.Add(id);
                    // Connections that aren't ready are still counted as in the world, so they
                    // aren't dropped below, but they get no record or beacon yet.
                    if (!conn.isReady) continue;

                    if (!players.TryGetValue(id, out var player))
                    {
                        player = new Player { since = Time.unscaledTime, name = NameOf(conn) };
                        players[id] = player;
                    }

                    // Every player with the mod answers the beacon. Keep resending
                    // until they do, and only warn about people who haven't said anything in a while.
                    if (player.answer == null && Time.unscaledTime >= player.nextBeacon && Time.unscaledTime - player.since > 2.5f)
                    {
                        player.nextBeacon = Time.unscaledTime + 1f;
                        if (beacon != null) beacon.Resend();
                        player.beaconsSent++;

                        // The 1st and 15th sends are logged, so the log doesn't fill up one line
                        // per second.
                        if (player.beaconsSent == 1)
                            Plugin.log.LogInfo("[SDK] " + player.name + " (connection " + id + ") is in the game; sending them the SDK beacon until they answer.");
                        if (player.beaconsSent == 15)
                            Plugin.log.LogWarning("[SDK] " + player.name + " (connection " + id + "): sent the beacon 15 times, no answer yet (" + (beacon != null ? beacon.DebugText() : "no beacon") + ").");
                    }

                    // Log once; OnMessage says so if they answer later.
                    if (player.answer == null && !player.reported && Time.unscaledTime - player.since > AnswerWithin)
                    {
                        player.reported = true;
                        Plugin.log.LogWarning("[SDK] " + player.name + " (connection " + id + ") hasn't answered: they probably don't have the Big Walk Puzzle SDK installed. Puzzles won't work for them.");
                    }
                }

                // Collected first and removed afterwards, because removing keys while enumerating
                // the dictionary would throw.
                var gone = new List<int>();
                foreach (int id in players.Keys) if (!inWorld.Contains(id)) gone.Add(id);
                foreach (int id in gone) players.Remove(id);

                if (devChannel != null)
                    devChannel.Push(LocalDevKeys && HostAllowsDevKeys() ? 1 : 0);
            }
            catch (Exception ex)
            {
                Plugin.log.LogWarning("[SDK] " + ex.GetType().Name + ": " + ex.Message);
                nextHostCheck = Time.unscaledTime + 5f;
            }
        }

        private static void OnMessage(NetworkConnection conn, NetworkReader reader, int channelId)
        {
            try
            {
                string text = ReadText(reader);
                if (text == null) return;
                int cid = conn.connectionId;

                if (!players.TryGetValue(cid, out var player))
                {
                    player = new Player { since = Time.unscaledTime, name = NameOf(conn) };
                    players[cid] = player;
                }

                // Late means a warning was already logged for this player. Setting reported
                // afterwards makes sure no warning comes after an answer.
                bool late = player.answer == null && player.reported;
                player.answer = text;
                player.devKeys = text.EndsWith("|dev=1");
                player.reported = true;

                if (late)
                    Plugin.log.LogInfo("[SDK] " + player.name + " (connection " + cid + ") answered after all (ignore the warning above).");

                Compare(player, cid, text, late);

                // Players who answered in our protocol get our list back.
                if (text.StartsWith(Protocol + "|"))
                    Send(conn, Describe());
            }
            catch (Exception ex)
            {
                Plugin.log.LogWarning("[SDK] could not read a player's answer: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static bool IsOlder(string a, string b)
        {
            // A version that doesn't parse counts as older; if only the host's fails to parse, the
            // player's is not older, and it is worded "newer".
            if (!Version.TryParse(a, out var va)) return true;
            return Version.TryParse(b, out var vb) && va < vb;
        }

        private static string NameOf(NetworkConnection conn)
        {
            try
            {
                var client = conn != null ? conn.TryCast<NetworkConnectionToClient>() : null;
                if (client != null)
                {
                    string name = NetworkConnectionToClientExtension.GetAuthedCredentials(client).displayName;
                    if (!string.IsNullOrWhiteSpace(name)) return name.Trim();
                }
            }
            catch (Exception) { }

            // Used when the connection isn't a client connection, has no usable display name, or
            // the lookup throws.
            return "A player";
        }

        private static void Compare(Player player, int cid, string text, bool late)
        {
            if (!Differences(Describe(), text, out var problems, out _))
            {
                Plugin.log.LogInfo("[SDK] " + player.name + " (connection " + cid + ") has the same SDK and puzzles as the host.");
            }
            else
            {
                Plugin.log.LogWarning("[SDK] " + player.name + " (connection " + cid + ") doesn't match the host: they " + string.Join("; ", problems) + ". Puzzles won't sync for them.");
            }
        }

        /// <summary>
        /// Whether the host and a player disagree about the SDK version or about any of the host's puzzles,
        /// compared by id and hash.
        /// </summary>
        private static bool Differences(string hostText, string playerText, out List<string> problems, out List<string> lines)
        {
            problems = new List<string>();
            // The same mismatches worded as short lines.
            lines = new List<string>();

            if (!Parse(hostText, out var hostVersion, out var host) || !Parse(playerText, out var playerVersion, out var theirs))
            {
                problems.Add("have an SDK that can't be compared");
                lines.Add("SDK (incompatible)");
                return true;
            }

            if (playerVersion != hostVersion)
            {
                problems.Add("have SDK " + playerVersion + " (the host has " + hostVersion + ")");
                lines.Add("SDK " + playerVersion + " (" + (IsOlder(playerVersion, hostVersion) ? "outdated" : "newer") + ")");
            }

            foreach (var pair in host)
            {
                string name = pair.Value.name;
                if (!theirs.TryGetValue(pair.Key, out var have))
                {
                    problems.Add("don't have '" + name + "'");
                    lines.Add(name + " (missing)");
                }
                else if (!string.Equals(have.hash, pair.Value.hash, StringComparison.OrdinalIgnoreCase))
                {
                    problems.Add("have a different version of '" + name + "'");
                    lines.Add(name + " (incorrect version)");
                }
            }

            return problems.Count > 0;
        }

        private static bool Parse(string text, out string version, out Dictionary<string, Listed> puzzles)
        {
            version = null;
            puzzles = null;

            var fields = (text ?? "").Split('|');
            // Anything under three '|' fields or without the protocol tag is not comparable;
            // Differences then reports the whole SDK as incompatible.
            if (fields.Length < 3 || fields[0] != Protocol) return false;
            version = fields[1];
            puzzles = new Dictionary<string, Listed>(StringComparer.Ordinal);
            foreach (var item in fields[2].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Split into at most four parts, so a name may hold further ':'; Clean replaces
                // them anyway on our side.
                var part = item.Split(new[] { ':' }, 4);
                if (part.Length < 4) continue;
                // An unreadable ticket number counts as -1, the same value Describe writes for a
                // pack with no tickets.
                if (!int.TryParse(part[2], out int first)) first = -1;
                // A later entry with the same id overwrites an earlier one. An empty name falls
                // back to the id.
                puzzles[part[0]] = new Listed { hash = part[1], first = first, name = part[3] != "" ? part[3] : part[0] };
            }

            return true;
        }
    }

    internal static class ReloadChannel
    {
        private static SyncedValue channel;
        private static int count;
        internal static Action onReload;

        internal static void Prepare()
        {
            // One per game, reused on every later load.
            if (channel != null) { Tickets.Allocate(1); channel.Register(); return; }

            var editor = BigPuzzleEditor.instance;
            var owner = editor != null ? editor.transform : null;
            if (owner == null) { Tickets.Allocate(1); return; }
            channel = new SyncedValue(owner, "reload", true, true);

            channel.onChanged = v =>
            {
                if (onReload != null) onReload.Invoke();
            };
            channel.Register();
        }

        internal static void Announce()
        {
            // Only the host announces; on clients this returns without doing anything.
            if (channel == null || !SyncedValue.IsHost) return;
            // Wraps within 1..100, like the beacon counter, so every announcement changes the
            // value and fires onChanged.
            count = count % 100 + 1;
            channel.Push(count);
        }
    }
}

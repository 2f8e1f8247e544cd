using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Mirror;
using UnityEngine;

namespace BigPuzzleSDK
{
    // Network-aware props built by puzzle packs. Every machine builds the same
    // props from the same pack in the same order, so each one gets a fixed scene
    // id derived from where it sits, and the host spawns them as scene objects
    // that every copy of the game can match up.
    internal static class NetItems
    {
        /// <summary>
        /// Keyed by Unity instance id, so an entry stays tied to one object and is wiped on every
        /// load.
        /// </summary>
        private static readonly Dictionary<int, ulong> idByObject = new Dictionary<int, ulong>();
        private static readonly HashSet<ulong> usedIds = new HashSet<ulong>();
        private static readonly List<NetworkIdentity> spawned = new List<NetworkIdentity>();
        private static readonly Dictionary<int, float> joinedAt = new Dictionary<int, float>();
        /// <summary>
        /// Both keyed by Mirror connection id; joinedAt and resendsDone always gain and lose an
        /// entry together.
        /// </summary>
        private static readonly Dictionary<int, int> resendsDone = new Dictionary<int, int>();

        internal static void BeginLoad()
        {
            // Every registry that holds ids from the previous load is emptied here, before any new
            // prop asks for an id.
            ModGourd.Clear();
            SoundPegAudio.Clear();
            SyncedValue.Clear();
            idByObject.Clear();
            usedIds.Clear();
            spawned.Clear();
        }

        // A fixed id for an object that sits in the scene: the FNV-1a hash of the
        // owner's full path and the slot, moved into a range of its own. An id
        // already handed out during this load moves on to the next free number.
        internal static ulong IdFor(Transform owner, string slot)
        {
            ulong hash = 14695981039346656037UL;
            string s = Templates.FullPath(owner) + "#" + slot;
            for (int i = 0; i < s.Length; i++)
            {
                // Each UTF-16 char is folded in whole, not byte by byte, so every machine must
                // build the same path text for the ids to agree.
                hash ^= s[i];
                hash *= 1099511628211UL;
            }
            // Keeps the low 56 bits and forces the top byte to 0xB1, so these ids cannot collide
            // with scene ids outside that range.
            hash = (hash & 0x00FFFFFFFFFFFFFFUL) | 0xB100000000000000UL;
            while (!usedIds.Add(hash)) hash++;
            return hash;
        }

        // Gives one prop its fixed scene id. On a client that is not the host it
        // is also filed under that id, so the server's spawn message finds it.
        internal static void Prepare(GameObject go, ulong id)
        {
            if (go == null) return;
            var ni = go.GetComponent<NetworkIdentity>();
            if (ni == null)
            {
                Plugin.log.LogWarning($"[Items] '{go.name}' has no network identity");
                return;
            }
            // Recorded even on the host so Spawn can put the id back if something resets sceneId
            // before spawning.
            idByObject[go.GetInstanceID()] = id;
            ni.sceneId = id;
            // Only a pure client files the object; on the host the server side spawns it and no
            // lookup is needed.
            if (!NetworkServer.active && NetworkClient.active)
            {
                try
                {
                    NetworkClient.spawnableObjects[id] = ni;
                }
                catch (Exception e) { Plugin.log.LogWarning($"[Items] could not register '{go.name}': {e.GetType().Name}: {e.Message}"); }
            }
        }

        // Spawns one network-aware prop on the host under its fixed id.
        internal static bool Spawn(GameObject go)
        {
            var log = Plugin.log;
            if (go == null || !NetworkServer.active) return false;
            var ni = go.GetComponent<NetworkIdentity>();
            if (ni == null) return false;
            // Without the fixed id the object spawns with whatever sceneId it has, which the
            // clients cannot match.
            if (idByObject.TryGetValue(go.GetInstanceID(), out var id)) ni.sceneId = id;
            else log.LogWarning($"[Items] '{go.name}' has no fixed id; other players will not get it");
            // Activated before spawning so the spawned object is live on the host.
            go.SetActive(true);
            try { NetworkServer.Spawn(go); }
            catch (Exception e) { log.LogWarning($"[Items] could not spawn '{go.name}': {e.GetType().Name}: {e.Message}"); return false; }
            spawned.Add(ni);
            return true;
        }

        // Sends one spawned prop again to every ready player other than the host.
        internal static void ResendNow(GameObject go)
        {
            if (go == null || !NetworkServer.active) return;
            var ni = go.GetComponent<NetworkIdentity>();
            // A netId of 0 means the prop was never spawned, so there is nothing to resend.
            if (ni == null || ni.netId == 0) return;
            try
            {
                var host = NetworkServer.localConnection;
                var all = NetworkServer.connections.GetEnumerator();
                while (all.MoveNext())
                {
                    var conn = all.Current.Value;
                    // The host's own connection already has the object, so it is skipped by
                    // comparing native pointers.
                    if (conn == null || !conn.isReady || (host != null && conn.Pointer == host.Pointer)) continue;
                    NetworkServer.SendSpawnMessage(ni, conn);
                }
            }
            catch (Exception e) { Plugin.log.LogWarning($"[Items] could not resend '{go.name}': {e.GetType().Name}: {e.Message}"); }
        }

        // On the host, sends every spawned prop and synced value again to each
        // ready player that has answered the handshake, at growing intervals after
        // they joined. Players that have left are forgotten.
        internal static void Tick()
        {
            // Scans at most twice a second; after an error the wait grows to five seconds.
            if (!NetworkServer.active || Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + 0.5f;
            // Props destroyed by Unity compare equal to null and would fail when read.
            spawned.RemoveAll(i => i == null);
            float now = Time.unscaledTime;
            try
            {
                var connected = new HashSet<int>();
                var host = NetworkServer.localConnection;
                var all = NetworkServer.connections.GetEnumerator();
                while (all.MoveNext())
                {
                    var pair = all.Current;
                    var conn = pair.Value;
                    if (conn == null || (host != null && conn.Pointer == host.Pointer)) continue;
                    int id = conn.connectionId;
                    connected.Add(id);
                    if (!conn.isReady) continue;
                    // Until the handshake is answered the schedule is cleared, so it starts from
                    // the answer, not from the connect.
                    if (!SdkHandshake.HasAnswered(id)) { joinedAt.Remove(id); resendsDone.Remove(id); continue; }
                    if (!joinedAt.ContainsKey(id)) { joinedAt[id] = now; resendsDone[id] = 0; }
                    int done = resendsDone[id];
                    // ResendAfter[n] is seconds since joining; a player gets the nth resend after
                    // 3, 6, 10, and so on, seven resends in all, then no more.
                    if (done >= ResendAfter.Length || now - joinedAt[id] < ResendAfter[done]) continue;
                    resendsDone[id] = done + 1;
                    SyncedValue.ResendAll();
                    foreach (var ni in spawned)
                    {
                        if (ni.netId == 0) continue;
                        try { NetworkServer.SendSpawnMessage(ni, conn); }
                        catch (Exception e) { Plugin.log.LogWarning($"[Items] resend failed: {e.GetType().Name}: {e.Message}"); }
                    }
                    // Runs after the spawn messages so holders are nudged once the props exist on
                    // the new player.
                    HeldJoinFix.NudgeHolders();
                }
                var stale = new List<int>();
                // Collected first because the dictionary cannot change while its keys are being
                // enumerated.
                foreach (int id in joinedAt.Keys) if (!connected.Contains(id)) stale.Add(id);
                foreach (int id in stale) { joinedAt.Remove(id); resendsDone.Remove(id); }
            }
            catch (Exception e) { Plugin.log.LogWarning($"[Items] {e.GetType().Name}: {e.Message}"); nextScan = Time.unscaledTime + 5f; }
        }

        // Removes every spawned prop on the host and restarts the resend
        // schedule of the players still joined.
        internal static void UnspawnAll()
        {
            if (!NetworkServer.active) return;
            foreach (var ni in spawned)
            {
                if (ni == null) continue;
                try { NetworkServer.Destroy(ni.gameObject); }
                catch (Exception e) { Plugin.log.LogWarning($"[Items] could not remove '{ni.name}': {e.GetType().Name}: {e.Message}"); }
            }
            spawned.Clear();
            // The keys are copied so the values can be set during the loop; props spawned after
            // this are resent on the same schedule as a fresh join.
            foreach (var id in new List<int>(joinedAt.Keys))
            {
                joinedAt[id] = Time.unscaledTime;
                resendsDone[id] = 0;
            }
        }

        private static readonly float[] ResendAfter = { 3f, 6f, 10f, 16f, 25f, 40f, 60f };
        private static float nextScan;
    }
}

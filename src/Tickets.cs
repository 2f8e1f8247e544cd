using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using Il2CppInterop.Runtime;

namespace BigPuzzleSDK
{
    // Hands out network ids (tickets) for the props a pack spawns. Every machine
    // walks the packs in the same order, so the ids agree. The run starts at
    // First and skips any number the game's own objects already carry.
    internal static class Tickets
    {
        private const int First = 1000;

        /// <summary>
        /// highest starts below First, so Summary shows an empty range until an id is handed out.
        /// </summary>
        private static int next = First, highest = First - 1;
        private static string current = "the SDK";
        private static HashSet<ushort> vanilla;
        private static int skipped;

        // Called when the game has finished building the puzzle scene, before the
        // pack is loaded.
        internal static void BeginLoad()
        {
            next = First;
            highest = First - 1;
            skipped = 0;
            current = "the SDK";
            // The game's own ids are collected once and reused on later loads.
            if (vanilla == null) vanilla = CollectVanilla();
        }

        // Starts the run for one puzzle; a start of First or above moves the
        // next id there.
        internal static int BeginPuzzle(string puzzleName, int startAt = -1)
        {
            current = "'" + puzzleName + "'";
            // A start below First is ignored and the run carries on from where it stands.
            if (startAt >= First) next = startAt;
            return next;
        }

        internal static string Summary()
        {
            return $"network ids {First}-{highest}" + (skipped > 0
                ? $", {skipped} skipped as the game's own (if this differs between PCs, nothing will sync)"
                : "");
        }

        internal static List<ushort> Allocate(int count, string owner = null, [CallerFilePath] string file = "")
        {
            var ids = new List<ushort>();
            if (vanilla == null) vanilla = CollectVanilla();
            while (ids.Count < count)
            {
                // Ids are ushort; once next passes 65535 the list returned can be shorter than
                // count.
                if (next > ushort.MaxValue)
                {
                    Plugin.log.LogError($"[Tickets] Ran out of network ids while loading {current}; the rest won't sync.");
                    break;
                }
                var id = (ushort)next++;
                // A skipped number still uses up its place, so every machine must see the same
                // game ids or the pack ids shift.
                if (vanilla.Contains(id)) { skipped++; continue; }
                ids.Add(id);
                if (id > highest) highest = id;
            }
            return ids;
        }

        // The game's own numbers: the tickets of every component of the ticketed
        // types, plus the ids already registered in the ticket office.
        private static HashSet<ushort> CollectVanilla()
        {
            var found = new HashSet<ushort>();
            // FindObjectsOfTypeAll also finds inactive objects and assets, so ids of objects not
            // yet active are still skipped.
            foreach (var type in new[] { Il2CppType.Of<PeckSwitch>(), Il2CppType.Of<TrackedPeckState>(), Il2CppType.Of<PropHome>() })
            {
                foreach (var obj in UnityEngine.Resources.FindObjectsOfTypeAll(type))
                {
                    try
                    {
                        // Objects that are not ITicketed, or fail the cast, are skipped.
                        var ticketed = obj.TryCast<LobbyNetworking.ITicketed>();
                        if (ticketed != null) found.Add(ticketed.ticket);
                    }
                    catch (Exception) { }
                }
            }
            try
            {
                var office = LobbyNetworking.TicketOffice.instance;
                if (office != null)
                {
                    var all = office.tickets.GetEnumerator();
                    while (all.MoveNext()) found.Add(all.Current.Key);
                }
            }
            catch (Exception) { }
            return found;
        }
    }
}

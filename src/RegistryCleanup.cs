/*
 * Clears out entries whose objects no longer exist, from the ticket office's dictionary and from
 * the prop and holder lists, and then calls PuzzleVanillaCopy.RegisterAgain. Each pass has its own
 * try block, so a failure in one still lets the others run.
 */
using System;
using BepInEx.Logging;

namespace BigPuzzleSDK
{
    // After a load, drops the entries whose objects have since been destroyed:
    // from the TicketOffice (a Dictionary<ushort, ITicketed>) and from the
    // game's lists of props and prop holders.
    internal static class RegistryCleanup
    {
        internal static void Run()
        {
            int tickets = 0, props = 0, homes = 0;
            try
            {
                var office = LobbyNetworking.TicketOffice.instance;
                if (office != null)
                {
                    // Keys are collected first and removed after the loop, because removing from
                    // the dictionary while enumerating it would break the enumerator.
                    var doomed = new System.Collections.Generic.List<ushort>();
                    var all = office.tickets.GetEnumerator();
                    while (all.MoveNext())
                    {
                        var pair = all.Current;
                        UnityEngine.Object owner = null;
                        try { if (pair.Value != null) owner = ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)pair.Value).TryCast<UnityEngine.Object>(); }
                        catch (Exception) { }
                        // Unity's == reports a destroyed object as null even when the reference is
                        // not null. The ReferenceEquals check keeps values that failed the cast,
                        // so only a null value or a destroyed Unity object is dropped.
                        if (pair.Value == null || (!ReferenceEquals(owner, null) && owner == null)) doomed.Add(pair.Key);
                    }
                    foreach (var key in doomed) office.tickets.Remove(key);
                    tickets = doomed.Count;
                }
            }
            catch (Exception e) { Plugin.log.LogWarning($"[Puzzle] could not tidy the network id list: {e.GetType().Name}: {e.Message}"); }
            try
            {
                var list = Prop.allProps;
                // The loop walks backwards so RemoveAt never shifts an index not yet visited. A
                // null list starts the loop at -2, so it does not run.
                for (int i = (list != null ? list.Count : -1) - 1; i >= 0; i--)
                    if (list[i] == null) { list.RemoveAt(i); props++; }
            }
            catch (Exception e) { Plugin.log.LogWarning($"[Puzzle] could not tidy the prop list: {e.GetType().Name}: {e.Message}"); }
            try
            {
                var list = PropHome.allPropHomes;
                for (int i = (list != null ? list.Count : -1) - 1; i >= 0; i--)
                    if (list[i] == null) { list.RemoveAt(i); homes++; }
            }
            catch (Exception e) { Plugin.log.LogWarning($"[Puzzle] could not tidy the holder list: {e.GetType().Name}: {e.Message}"); }
            PuzzleVanillaCopy.RegisterAgain();
        }
    }
}

// StateMirrors — keeps state-driven prefabs in step across machines.
//
// Every TrackedPeckState under a root gets a mirrored value. When that value
// changes, the same component on this machine is brought up to it through its
// own DoPeck, without announcing the change. Components listed in HoldStates
// also get a companion value that carries the acting player's rank, resolved
// here by sorting the players on their NetIds.
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Mirror;
using System;
using System.Collections.Generic;

namespace BigPuzzleSDK;

static class StateMirrors
{
    // Components whose mirror also carries the rank of the player holding them.
    internal static readonly HashSet<IntPtr> HoldStates = new();

    internal static void Setup(UnityEngine.Transform root)
    {
        foreach (var ts in root.GetComponentsInChildren(Il2CppType.Of<TrackedPeckState>(), true))
        {
            var st = ts != null ? ts.TryCast<TrackedPeckState>() : null;
            // Objects named with the Sync_ prefix are skipped and get no mirror.
            if (st == null || st.gameObject.name.StartsWith("Sync_")) continue;

            SyncedValue holderv = null;
            // The holder value is created before the mirror so the change handler can capture it.
            // If it is not Ready, the mirror runs without a companion.
            if (HoldStates.Contains(st.Pointer))
            {
                holderv = new SyncedValue(st.transform, "holder " + st.name, false, false);
                if (!holderv.Ready) holderv = null;
                else holderv.RegisterSoon();
            }

            var me = new SyncedValue(st.transform, "mirror " + st.name, false, false);
            if (!me.Ready) continue;             // unexpected object shape — stay off
            me.hostSource      = st;
            me.holderCompanion = holderv;
            var target = st;
            me.onChanged = v => ApplyHere(target, v, holderv);
            SyncedValue.mirrorBySource[st.Pointer] = me;
            me.RegisterSoon();
        }
    }

    static List<PlayerCharacter> PlayersByNetId()
    {
        var list = new List<PlayerCharacter>();
        foreach (var o in UnityEngine.Resources.FindObjectsOfTypeAll(Il2CppType.Of<PlayerCharacter>()))
        {
            var pc = o != null ? o.TryCast<PlayerCharacter>() : null;
            // Only objects in a valid scene count, so assets and prefabs found by
            // FindObjectsOfTypeAll do not shift the ranks.
            if (pc != null && pc.gameObject.scene.IsValid()) list.Add(pc);
        }
        // Ordered by NetId.
        list.Sort((a, b) => a.GetComponent<NetworkIdentity>().netId.CompareTo(
                            b.GetComponent<NetworkIdentity>().netId));
        return list;
    }

    /// <summary>
    /// Rank is 1-based: index 0 of the NetId-sorted list gives 1, so 0 means no holder or the
    /// player was not found. Any exception also yields 0.
    /// </summary>
    internal static int HolderRank(TrackedPeckState st)
    {
        try
        {
            var id = st.currentPeckContext.playerIdentity;
            if (id == null) return 0;
            var players = PlayersByNetId();
            for (int i = 0; i < players.Count; i++)
                if (players[i].GetComponent<NetworkIdentity>().netId == id.netId) return i + 1;
        }
        catch (Exception) { }
        return 0;
    }

    static void ApplyHere(TrackedPeckState st, int value, SyncedValue holder)
    {
        if (st == null) return;
        // Skipping an equal value keeps an echoed change from calling DoPeck again on a component
        // already in step.
        if (PeckValue.TryRead(st, out int now) && now == value) return;   // already in step
        try
        {
            var ctx = new PeckContext { state = value };
            // A rank outside 1..player count leaves playerIdentity unset, so the peck replays
            // without a player.
            if (holder != null && holder.TryGet(out int rank) && rank > 0)
            {
                var players = PlayersByNetId();
                if (rank <= players.Count)
                    ctx.playerIdentity = players[rank - 1].GetComponent<NetworkIdentity>();
            }
            // announce is false so applying a received value does not send it out again.
            st.DoPeck(ctx, announce: false);
        }
        catch (Exception ex) { Plugin.log.LogWarning(
            $"[Sync] could not catch up '{st.name}': {ex.GetType().Name}: {ex.Message.Split('\n')[0]}"); }
    }
}

/*
 * Hides this component's game object when its flag for the current lobby size is off, and records
 * the hidden transform in a static list shared by all instances. IsHidden then reports whether a
 * transform is, or sits under, a hidden one. The size comes from LobbySize, which falls back to 4.
 */
using System;
using System.Collections.Generic;
using BepInEx.Unity.IL2CPP.Utils;
using UnityEngine;

namespace BigPuzzleSDK;

public class PuzzleHider : MonoBehaviour
{
    private static readonly List<Transform> hidden = new();
    private static bool warned;
    internal bool show2 = true, show3 = true, show4 = true;

    public PuzzleHider(nint ptr) : base(ptr)
    {
    }

    internal void SetupHider()
    {
        var size = LobbySize();
        // Size 2 picks show2, 3 picks show3, and anything else (here only 4) picks show4.
        var visible = size == 2 ? show2 : size == 3 ? show3 : show4;
        if (visible) return;

        // Drops destroyed objects (Unity's overloaded == null), so stale entries don't pile up.
        hidden.RemoveAll(t => t == null);
        hidden.Add(transform);
        gameObject.SetActive(false);
        Plugin.log.LogInfo($"[PuzzleHider] '{name}' is hidden in {size}-player lobbies.");
    }

    internal static bool IsHidden(Transform t)
    {
        if (t == null || hidden.Count == 0) return false;
        // IsChildOf also matches descendants at any depth.
        foreach (var h in hidden)
            if (h != null && (t == h || t.IsChildOf(h))) return true;
        return false;
    }

    /// <summary>The current lobby's player count (2-4), or 4 when it isn't known.</summary>
    internal static int LobbySize()
    {
        var size = 0;
        try { size = (int)PlayerCountSwapper.playerCount; }
        catch (Exception e)
        {
            if (!warned) Plugin.log.LogWarning($"[PuzzleHider] couldn't read the game's player count: {e.GetType().Name}: {e.Message}");
        }
        // A failed read leaves 0, which falls through to the default.
        if (size is >= 2 and <= 4) return size;

        // Not set yet: assume a full 4-player lobby (don't hide), log once.
        var online = -1;
        try { online = PlayerNetworking.playerCount; } catch { }
        // Setting warned here also silences the exception warning above on later calls.
        if (!warned)
        {
            warned = true;
            Plugin.log.LogWarning($"[PuzzleHider] the game's player count isn't set yet (PlayerCountSwapper.playerCount = {size}, PlayerNetworking.playerCount = {online}); treating the lobby as 4 players.");
        }
        return 4;
    }
}

using System;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using UnityEngine;
using BepInEx.Logging;

namespace BigPuzzleSDK;

// Reads the game's `currentPeckContext.state`, reporting a failed read instead of throwing.
internal static class PeckValue
{
    internal static bool TryRead(TrackedPeckState st, out int value)
    {
        value = 0;
        // A null state reads as a failure, with value left at 0.
        if (st == null) return false;
        try
        {
            // Any throw on this read reports false with value 0 instead of passing it on.
            value = st.currentPeckContext.state;
            return true;
        }
        catch (Exception) { return false; }
    }
}

/*
 * Defines plain data classes describing a puzzle pack (format version, puzzle id, root name,
 * scripts with typed fields and event calls), plus two runtime helpers for multiplayer state.
 * HeldSwitchRefresh walks every loaded remote PlayerNetworking and replays its current held switch
 * through the game's own OnSetHeldSwitch handler via reflection. PoseRelease searches given root
 * objects for occupied PlayerPose components and tries to free each occupant by calling public
 * methods whose names match a fixed list. It logs the nearby method names once when nothing
 * matches.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;

namespace BigPuzzleSDK
{
    // ---- Field data types ----
    public class PuzzleFieldData
    {
        public string name { get; set; }
        public string kind { get; set; }
        public bool isArray { get; set; }
        public string value { get; set; }
        public List<string> items { get; set; }
    }

    public class PuzzleEventCall
    {
        public string target { get; set; }
        public string method { get; set; }
        public string argKind { get; set; }
        public string arg { get; set; }
    }

    public class PuzzleScriptData
    {
        public string path { get; set; }
        public string typeName { get; set; }
        public string assembly { get; set; }
        public bool enabled { get; set; }
        public List<PuzzleFieldData> fields { get; set; }
    }

    public class PuzzlePackData
    {
        // The pack format version this build understands
        internal const int SupportedFormat = 5;

        public int formatVersion { get; set; }
        public string puzzleId { get; set; }
        public string rootName { get; set; }
        public List<PuzzleScriptData> scripts { get; set; }
    }

    internal static class HeldSwitchRefresh
    {
        // Feeds each remote player's current held switch back through PlayerNetworking's own handler, so hands of players who were already holding a button show up
        internal static void Run()
        {
            try
            {
                // AccessTools.Method looks the method up by name, including non-public members,
                // and yields null when it is absent, which is handled just below.
                var handler = AccessTools.Method(typeof(PlayerNetworking), "OnSetHeldSwitch");
                if (handler == null)
                {
                    Plugin.log.LogWarning("[Hands] PlayerNetworking.OnSetHeldSwitch not found; players holding a button before you joined won't show their hand.");
                    return;
                }
                // FindObjectsOfTypeAll also returns objects that are not part of a loaded scene,
                // which is why the scene validity check follows.
                foreach (var obj in Resources.FindObjectsOfTypeAll(Il2CppType.Of<PlayerNetworking>()))
                {
                    var player = obj != null ? obj.TryCast<PlayerNetworking>() : null;
                    // The local player is skipped, so only other players' hands are refreshed.
                    if (player == null || !player.gameObject.scene.IsValid() || player.isLocalPlayer) continue;
                    var held = player.heldSwitch;
                    // An empty shell reference means the player is holding nothing, so there is
                    // nothing to replay.
                    if (held.shellReference.isEmpty) continue;
                    // The handler gets a default ShellReferenceWithActionNumber in its first slot
                    // and the current held switch in its second; a mismatched signature makes
                    // Invoke throw into the catch below.
                    handler.Invoke(player, new object[] { default(ShellReferenceWithActionNumber), held });
                }
            }
            catch (Exception ex)
            {
                // Any exception stops the whole loop, so players after the failing one are not
                // refreshed.
                Plugin.log.LogWarning("[Hands] could not refresh held switches: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }

    internal static class PoseRelease
    {
        internal static void EmptyPosesIn(IEnumerable<GameObject> roots)
        {
            foreach (var root in roots)
            {
                if (root == null) continue;
                try
                {
                    // Passing true includes inactive children in the search.
                    foreach (var comp in root.GetComponentsInChildren(Il2CppType.Of<PlayerPose>(), true))
                    {
                        var pose = comp != null ? comp.TryCast<PlayerPose>() : null;
                        if (pose == null) continue;
                        object occupant = null;
                        // A throwing occupant getter is treated the same as an empty pose.
                        try { occupant = pose.occupant; } catch (Exception) { }
                        if (occupant == null) continue;
                        if (!dumped)
                        {
                            dumped = true;
                        }
                        if (Release(pose, occupant))
                        {
                            continue;
                        }
                        // The static flag limits this warning to once per process, however many
                        // poses fail.
                        if (!reportedMissing)
                        {
                            reportedMissing = true;
                            Plugin.log.LogWarning("[PoseRelease] Could not find a way to stand a player up. Methods that might do it: " + Candidates(pose)
                                + " | on the occupant (" + occupant.GetType().Name + "): " + Candidates(occupant));
                        }
                    }
                }
                catch (Exception ex)
                {
                    Plugin.log.LogWarning("[PoseRelease] " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        // Tries the pose without arguments, then the pose with the occupant, then the occupant itself
        private static bool Release(PlayerPose pose, object occupant)
        {
            if (TryCall(pose, null)) return true;
            if (TryCall(pose, occupant)) return true;
            if (TryCall(occupant, null)) return true;
            return false;
        }

        /// <summary>
        /// Loops over LeaveNames in array order, so every method matching an earlier name is tried
        /// before any matching a later one.
        /// </summary>
        private static bool TryCall(object target, object arg)
        {
            var type = target.GetType();
            foreach (var want in LeaveNames)
            {
                foreach (var m in type.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                {
                    // A method qualifies by exact name or by a name that starts with the wanted
                    // one: with want "Release", both "Release" and "ReleaseAll" pass. "Leave" is
                    // listed before "LeavePose", so a method named "LeavePose" is already caught
                    // on the "Leave" pass.
                    if (m.Name != want && (!m.Name.StartsWith(want) || m.Name.StartsWith("On")))
                    {
                        continue;
                    }
                    var pi = m.GetParameters();
                    try
                    {
                        // A call without an argument needs a parameterless method; a call with an
                        // argument needs exactly one parameter whose type accepts it. A method
                        // that throws is skipped and the search goes on.
                        if (arg == null && pi.Length == 0) { m.Invoke(target, null); return true; }
                        if (arg != null && pi.Length == 1 && pi[0].ParameterType.IsInstanceOfType(arg)) { m.Invoke(target, new object[] { arg }); return true; }
                    }
                    catch (Exception) { }
                }
            }
            return false;
        }

        /// <summary>
        /// Lists public instance methods declared on the target's own type as "Name(paramCount)",
        /// leaving out accessors and other special-name members and names starting with
        /// NativeMethodInfoPtr.
        /// </summary>
        private static string AllMethods(object target)
        {
            var names = new System.Collections.Generic.List<string>();
            foreach (var m in target.GetType().GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly))
                if (!m.IsSpecialName && !m.Name.StartsWith("NativeMethodInfoPtr")) names.Add(m.Name + "(" + m.GetParameters().Length.ToString() + ")");
            return string.Join(", ", names);
        }

        /// <summary>
        /// Matches case-insensitively on substrings, so a method "StandUp" taking no parameters is
        /// reported as "StandUp(0)".
        /// </summary>
        private static string Candidates(object target)
        {
            var names = new System.Collections.Generic.List<string>();
            foreach (var m in target.GetType().GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly))
            {
                var low = m.Name.ToLowerInvariant();
                if (low.Contains("leave") || low.Contains("exit") || low.Contains("eject") || low.Contains("stand") || low.Contains("release") || low.Contains("pose"))
                    names.Add(m.Name + "(" + m.GetParameters().Length.ToString() + ")");
            }
            return string.Join(", ", names);
        }

        /// <summary>
        /// Array order sets the try order used by TryCall.
        /// </summary>
        private static readonly string[] LeaveNames = { "Evict", "Leave", "LeavePose", "ExitPose", "Exit", "ForceLeave", "ForceExit", "Eject", "KickOut", "Release", "Stand", "StandUp", "Unpose" };
        private static bool reportedMissing;
        private static bool dumped;
    }
}

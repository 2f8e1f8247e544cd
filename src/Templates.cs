/*
 * Looks up scene objects by a slash path whose first segment must match a root object's name, and
 * remembers each hit per path so later lookups skip the scene walk. Cached objects that have since
 * been destroyed are dropped and searched for again. FoundBySearch adds objects located some other
 * way to the same cache and logs where they were. Clone instantiates a template under a parent,
 * switches each PlayerCountSwapper inside it to its 4-player target, then deletes PlayerCharacter
 * children and clears PlayerPose fields; failures in those steps are logged, so the copy is still
 * returned.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BigPuzzleSDK;

/// <summary>
/// Finds live vanilla objects by their path in the loaded scenes, caches them, and makes
/// copies of them.
/// </summary>
internal static class Templates
{
    /// <summary>
    /// Keyed by the exact path string passed to Find or FoundBySearch; values can be destroyed
    /// Unity objects, which then compare equal to null.
    /// </summary>
    private static readonly Dictionary<string, GameObject> cache = new();

    /// <summary>First template found among alternative paths, for UI that exists in more than one place.</summary>
    internal static GameObject Find(params string[] paths)
    {
        if (paths == null) return null;
        foreach (var p in paths)
        {
            var t = Find(p);
            if (t != null) return t;
        }
        return null;
    }

    /// <summary>
    /// Locate a live vanilla object by path in the loaded scenes: the first segment names a
    /// root object, the rest is looked up below it. Found objects are cached by path.
    /// </summary>
    internal static GameObject Find(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        if (cache.TryGetValue(path, out var hit))
        {
            // A destroyed object reads as null through Unity's equality, so its stale entry is
            // removed and the scenes are searched again.
            if (hit != null) return hit;
            cache.Remove(path);
        }

        // Example: "Canvas/Menu/Button" gives root "Canvas" and rest "Menu/Button"; "Canvas" alone
        // gives an empty rest, so the root itself is returned.
        var slash = path.IndexOf('/');
        var root = slash < 0 ? path : path.Substring(0, slash);
        var rest = slash < 0 ? "" : path.Substring(slash + 1);
        for (var i = 0; i < SceneManager.sceneCount; i++)
        {
            var scene = SceneManager.GetSceneAt(i);
            if (!scene.isLoaded) continue;
            foreach (var r in scene.GetRootGameObjects())
            {
                // Several roots can share a name; if one lacks the rest of the path, the next root
                // and then the next loaded scene are tried.
                if (r == null || r.name != root) continue;
                var found = rest.Length == 0 ? r.transform : r.transform.Find(rest);
                if (found == null) continue;
                cache[path] = found.gameObject;
                return found.gameObject;
            }
        }

        return null;
    }

    internal static void FoundBySearch(UnityEngine.Component who, string variant, string path, GameObject found)
    {
        if (found == null) return;
        if (!string.IsNullOrEmpty(path)) cache[path] = found;
        // The label is the component's IL2CPP type name, or "?" without one, followed by the
        // variant when given.
        var name = (who != null ? who.GetIl2CppType().Name : "?") + (string.IsNullOrEmpty(variant) ? "" : " " + variant);
        Plugin.log.LogWarning($"[Template] {name}: not at \"{path}\"; found by searching at \"{FullPath(found.transform)}\"");
    }

    internal static GameObject Clone(GameObject template, Transform parent)
    {
        var copy = UnityEngine.Object.Instantiate(template, parent).Cast<GameObject>();

        // Switch the copy to its 4-player layout and drop players carried over from the template.
        UsePlayerCount4Look(copy);
        RemoveInheritedPlayers(copy);
        return copy;
    }

    private static void RemoveInheritedPlayers(GameObject copy)
    {
        try
        {
            var players = new List<GameObject>();
            // Inactive children are included; players are collected first and destroyed
            // afterwards, and the copy's own root is never removed even if its name matches.
            foreach (var component in copy.GetComponentsInChildren(Il2CppType.Of<Transform>(), true))
            {
                if (component == null || component.transform == copy.transform) continue;
                if (component.name.StartsWith("PlayerCharacter")) players.Add(component.gameObject);
            }

            foreach (var player in players)
            {
                // A player nested inside another is already gone with its parent, which reads as
                // null here and is skipped.
                if (player != null) UnityEngine.Object.DestroyImmediate(player);
            }

            foreach (var component in copy.GetComponentsInChildren(Il2CppType.Of<PlayerPose>(), true))
            {
                var pose = component != null ? component.TryCast<PlayerPose>() : null;
                if (pose == null) continue;
                // An exception on one pose is ignored and the remaining poses are still cleared.
                try
                {
                    pose.occupant = null;
                    pose.chosenPlayer = null;
                }
                catch (Exception)
                {
                }
            }
        }
        catch (Exception e)
        {
            // Only the first line of the exception message is logged.
            Plugin.log.LogWarning($"[Template] could not remove inherited players from '{copy.name}': {e.GetType().Name}: {e.Message.Split('\n')[0]}");
        }
    }

    private static void UsePlayerCount4Look(GameObject copy)
    {
        try
        {
            foreach (var component in copy.GetComponentsInChildren(Il2CppType.Of<PlayerCountSwapper>(), true))
            {
                var swapper = component != null ? component.TryCast<PlayerCountSwapper>() : null;
                if (swapper == null) continue;

                var four = swapper.target4;
                // Passing target4 as the object to keep means a 2- or 3-player slot that points at
                // the same object is not switched off.
                SetInside(copy, swapper.target2, four, false);
                SetInside(copy, swapper.target3, four, false);
                SetInside(copy, four, null, true);
                UnityEngine.Object.DestroyImmediate(swapper);
            }
        }
        catch (Exception e)
        {
            Plugin.log.LogWarning($"[Template] could not set up the 4-player look of '{copy.name}': {e.GetType().Name}: {e.Message}");
        }
    }

    private static void SetInside(GameObject copy, GameObject target, GameObject keep, bool on)
    {
        if (target == null || target == keep) return;
        // Targets outside the copy, such as objects still under the template, are left unchanged;
        // IsChildOf also accepts the copy itself.
        if (!target.transform.IsChildOf(copy.transform)) return;
        target.SetActive(on);
    }

    internal static string FullPath(Transform t)
    {
        var path = t.name;
        // Example: "Button" under "Menu" under root "Canvas" gives "Canvas/Menu/Button", the form
        // Find accepts; the scene name is not part of it.
        for (var p = t.parent; p != null; p = p.parent) path = p.name + "/" + path;
        return path;
    }
}

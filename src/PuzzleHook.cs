using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Fields;
using UnityEngine;

namespace BigPuzzleSDK;

/// <summary>
/// A script-made hook: a hook with the SDK's own hook behavior, with which items may hang on it decided from the script.
/// </summary>
/// <see cref="PuzzleVanillaCopy"/> covers a copy of one of the game's own props; this is for hooks scripts make
/// themselves.
public class PuzzleHook : PuzzleVanillaCopy
{
    /// <summary>Every hook that has been prepared, so a hook can be found by its home.</summary>
    private static readonly List<PuzzleHook> hooks = new List<PuzzleHook>();

    /// <summary>Which kind of the game's own item each prop has been spawned as.</summary>
    private static readonly Dictionary<nint, PuzzleVanillaItemType> itemKinds = new Dictionary<nint, PuzzleVanillaItemType>();

    /// <summary>The item hung on the hook by default.</summary>
    private PuzzleVanillaCopy defaultItem;

    /// <summary>The kinds of the game's own items this hook takes, the default item's included.</summary>
    private PuzzleHookAccepts effective;

    /// <summary>Whether the default item has been hung on this hook.</summary>
    private bool attached;

    /// <summary>Whether all the props it takes have been let hang on the hook.</summary>
    private bool grouped;

    /// <summary>The earliest time the hook is looked at again.</summary>
    private float nextWatch;

    /// <summary>The kind of hook.</summary>
    private PuzzleHookType hookType = PuzzleHookType.Standard;

    /// <summary>The kinds of the game's own items this hook takes.</summary>
    private PuzzleHookAccepts acceptedVanilla = PuzzleHookAccepts.Clock | PuzzleHookAccepts.PermoSign | PuzzleHookAccepts.SpareSign;

    /// <summary>The script items this hook takes.</summary>
    private List<PuzzleItem> acceptedCustom = new List<PuzzleItem>();

    public PuzzleHook(nint ptr) : base(ptr) { }

    /// <summary>
    /// Whether this hook is a backpack hanger rather than a wall hook.
    /// </summary>
    internal bool UsesPackHanger => hookType == PuzzleHookType.Backpack;

    /// <summary>
    /// Records which kind of the game's own item a prop has been spawned as.
    /// </summary>
    internal static void NoteKind(Prop prop, PuzzleVanillaItemType type)
    {
        if (prop != null) itemKinds[prop.Pointer] = type;
    }

    /// <summary>
    /// The flag an item kind stands for.
    /// </summary>
    private static PuzzleHookAccepts FlagOf(PuzzleVanillaItemType type) => (PuzzleHookAccepts)(1 << (int)type);

    /// <summary>
    /// Brings the hook's properties together, and records the hook where the SDK looks up its hooks.
    /// </summary>
    internal void Prepare()
    {
        // Worked out once here rather than per check; changes to what the hook takes after Prepare
        // are not seen until it runs again.
        effective = acceptedVanilla;
        // The default item's own kind is always added, so a hook takes back the item it started
        // with.
        if (defaultItem is PuzzleVanillaItem those && those != null) effective |= FlagOf(those.itemType);
        // Entries whose native hook was destroyed compare equal to null and are cleared out before
        // this hook is added.
        hooks.RemoveAll(h => h == null);
        hooks.Add(this);
    }

    /// <summary>
    /// Sets up the copy like the SDK's own hook: props carried as its children are removed, and an invisible hook's
    /// renderers are turned off.
    /// </summary>
    internal void SetupHook(GameObject copy)
    {
        List<GameObject> carried = new List<GameObject>();
        // Props built into the copied hook are destroyed, so the copy starts empty and only holds
        // what the script gives it.
        foreach (Component found in copy.GetComponentsInChildren(Il2CppType.Of<Prop>(), true))
        {
            Prop prop = found != null ? found.TryCast<Prop>() : null;
            if (prop != null && prop.gameObject != copy) carried.Add(prop.gameObject);
        }
        // Destroyed after the search rather than during it, so the list being walked is not
        // changed.
        foreach (GameObject prop in carried) UnityEngine.Object.DestroyImmediate(prop);
        if (hookType != PuzzleHookType.Invisible) return;
        foreach (Component found in copy.GetComponentsInChildren(Il2CppType.Of<Renderer>(), true))
        {
            Renderer rend = found != null ? found.TryCast<Renderer>() : null;
            if (rend != null) rend.enabled = false;
        }
    }

    /// <summary>
    /// The hook's wall hook or pack hanger home, or null.
    /// </summary>
    internal PropHome HookHome
    {
        get
        {
            foreach (PropHome home in Homes)
            {
                if (home == null) continue;
                string name = home.pinGroup.ToString();
                // Matched by the group's name, so a hook without either group has no home and
                // Watch does nothing for it.
                if (name == "WallHook" || name == "PackHanger") return home;
            }
            return null;
        }
    }

    /// <summary>
    /// The first prop of a copy, or null if it has none or it can't be read.
    /// </summary>
    private static Prop PropOf(PuzzleVanillaCopy copy)
    {
        if (copy == null) return null;
        try { return copy.FirstProp(out _); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Lets the default and accepted items hang on the hook's group, and on the host hangs the default item on the hook
    /// once. Runs at most every 0.3 seconds.
    /// </summary>
    internal void Watch()
    {
        if (Time.time < nextWatch) return;
        nextWatch = Time.time + 0.3f;
        PropHome home = HookHome;
        if (home == null) return;

        Prop made = PropOf(defaultItem);
        // Grouping is tried again every watch until every listed prop exists, since items may
        // spawn after the hook.
        if (!grouped)
        {
            bool done = true;
            if (defaultItem != null) done &= Group(made, home);
            foreach (PuzzleItem those in acceptedCustom) if (those != null) done &= Group(those.GameProp, home);
            grouped = done;
        }
        // Only the host hangs the default item, and only once: attached is set even on failure so
        // a failing hang is not retried every 0.3 seconds.
        if (attached || defaultItem == null || !PuzzleSDK.IsHost || made == null) return;
        if (!(made.gameObject.activeInHierarchy && all.Contains(this) && all.Contains(defaultItem))) return;
        try
        {
            // The item is unpinned first so it can be pinned to the hook even if it hangs
            // somewhere else; an unpin failure is ignored.
            made.ServerSetUnpinned();
        }
        catch (Exception) { }
        try
        {
            made.ServerSetPinned(home);
            attached = true;
        }
        catch (Exception error)
        {
            attached = true;
            Plugin.log.LogWarning("[PuzzleHook] '" + name + "': could not hang '" + defaultItem.name + "' on the hook: " + (error.InnerException ?? error).GetType().Name + ": " + (error.InnerException ?? error).Message);
        }
    }

    /// <summary>
    /// Adds a home's group to a prop's groups, so the prop may hang there, and records it in <see cref="primed"/>.
    /// Returns false only when there is no prop.
    /// </summary>
    private static bool Group(Prop prop, PropHome home)
    {
        if (prop == null) return false;
        try
        {
            Il2CppSystem.Collections.Generic.List<PropGroup> groups = prop.propGroups;
            PropGroup group = home.pinGroup;
            // The pair is recorded only when this call added the group, so a prop that had the
            // group on its own is never refused elsewhere.
            if (!groups.Contains(group)) { groups.Add(group); primed.Add(prop.Pointer + "|" + group); }
        }
        catch (Exception error)
        {
            Plugin.log.LogWarning("[PuzzleHook] could not let '" + prop.name + "' hang on a hook: " + error.GetType().Name + ": " + error.Message);
        }
        // True even when the group could not be added, so a prop that exists is not tried again.
        return true;
    }

    /// <summary>
    /// Whether a prop is one the hook takes.
    /// </summary>
    private bool Accepts(Prop prop)
    {
        nint pointer = prop.Pointer;
        Prop made = PropOf(defaultItem);
        if (made != null && made.Pointer == pointer) return true;
        foreach (PuzzleItem those in acceptedCustom)
        {
            Prop found = those != null ? those.GameProp : null;
            if (found != null && found.Pointer == pointer) return true;
        }
        // Named items are checked first; otherwise the prop's kind flag must be among the kinds
        // the hook takes.
        return (effective & KindOf(prop)) != 0;
    }

    /// <summary>
    /// A prop's kind of game-made item: as recorded when it was spawned, else from its groups or its name.
    /// </summary>
    private static PuzzleHookAccepts KindOf(Prop prop)
    {
        if (itemKinds.TryGetValue(prop.Pointer, out PuzzleVanillaItemType kind)) return FlagOf(kind);
        try
        {
            Il2CppSystem.Collections.Generic.List<PropGroup> groups = prop.propGroups;
            // The group checks come before the names, and within the names "PermoSign" is tested
            // before the broader "Sign".
            if (groups.Contains(PropGroup.PackItems)) return PuzzleHookAccepts.Backpack;
            if (groups.Contains(PropGroup.BeltItems)) return PuzzleHookAccepts.Belt;
            string name = prop.gameObject.name;
            if (name.Contains("PermoSign")) return PuzzleHookAccepts.PermoSign;
            if (name.Contains("Clock")) return PuzzleHookAccepts.Clock;
            if (name.Contains("Sign")) return PuzzleHookAccepts.SpareSign;
        }
        catch (Exception) { }
        return PuzzleHookAccepts.None;
    }

    /// <summary>
    /// Lets a prop hang on a script's hook ahead of time, if that hook takes it.
    /// </summary>
    internal static void Prime(Prop prop, PropHome home)
    {
        if (hooks.Count == 0 || home == null || prop == null) return;
        PuzzleHook hook = HookOf(home);
        // Refused props are not grouped, so they gain no group they could later be placed by.
        if (hook != null && hook.Accepts(prop)) Group(prop, home);
    }

    /// <summary>
    /// The script's hook a home belongs to, or null.
    /// </summary>
    private static PuzzleHook HookOf(PropHome home)
    {
        foreach (PuzzleHook hook in hooks)
        {
            if (hook == null) continue;
            PropHome group = hook.HookHome;
            if (group != null && group.Pointer == home.Pointer) return hook;
        }
        return null;
    }

    /// <summary>
    /// Decides whether a prop may be placed on a home: on a script's hook by what the hook takes, and elsewhere a prop that
    /// was given that home's group by a hook is refused. Returns whether the placing was decided here.
    /// </summary>
    internal static bool Decide(Prop prop, PropHome home, out bool ok)
    {
        ok = true;
        if (hooks.Count == 0 || home == null || prop == null) return false;
        PuzzleHook hook = HookOf(home);
        if (hook != null)
        {
            // A hook always decides for its own home, taking or refusing the prop by what it
            // accepts.
            ok = hook.Accepts(prop);
            if (ok) Group(prop, home);
            return true;
        }
        // A prop that was given this group by a hook is kept off the game's own homes of that group.
        if (primed.Count > 0 && primed.Contains(prop.Pointer + "|" + home.pinGroup)) ok = false;
        return primed.Count > 0 && primed.Contains(prop.Pointer + "|" + home.pinGroup) || false;
    }

    /// <summary>
    /// Every group a hook added to a prop, by the prop's pointer and the group.
    /// </summary>
    private static readonly HashSet<string> primed = new HashSet<string>();
}

using System;
using System.Collections.Generic;
using BepInEx.Core.Logging.Interpolation;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Fields;
using LobbyNetworking;
using Mirror;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BigPuzzleSDK;

internal class SyncedValue
{
    // An index so the hook can tell every watched state object apart while it passes by; strong references, but
    // these live as long as the connection they are made for, which is also where their state objects are made.
    private static readonly Dictionary<nint, SyncedValue> byState = new Dictionary<nint, SyncedValue>();
    internal static readonly List<SyncedValue> all = new List<SyncedValue>();

    // What the host watches itself. Each entry holds what was last seen there.
    private class HostWatch
    {
        public TrackedPeckState state;
        public Action<int> onChange;
        /// <summary>
        /// This starts at int.MinValue, so the first successful poll always counts as a change when
        /// the state couldn't be read at watch time.
        /// </summary>
        public int lastPolled = int.MinValue;
    }
    private static readonly Dictionary<nint, HostWatch> hostWatches = new Dictionary<nint, HostWatch>();
    private static readonly HashSet<nint> pendingWatches = new HashSet<nint>();
    private static readonly HashSet<SyncedValue> dirty = new HashSet<SyncedValue>();
    private static readonly List<SyncedValue> toRegister = new List<SyncedValue>();
    internal Action<int> onChanged;
    private static bool hooked;
    private static float nextPoll;

    // Whoever runs the game decides.
    internal static bool IsHost => NetworkServer.active;

    internal static readonly Dictionary<nint, SyncedValue> mirrorBySource = new Dictionary<nint, SyncedValue>();

    internal TrackedPeckState hostSource;
    internal SyncedValue holderCompanion;

    internal static void InstallHook(Harmony harmony)
    {
        try
        {
            var entry = AccessTools.Method(typeof(TrackedPeckState), "DoPeck");
            var patch = typeof(SyncedValue).GetMethod(nameof(DoPeckPostfix),
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            if (entry == null) throw new MissingMethodException("TrackedPeckState.DoPeck not found");
            harmony.Patch(entry, postfix: new HarmonyMethod(patch));
            hooked = true;
        }
        catch (Exception e)
        {
            // newer game builds changed the entry point; ten lookups a second keeps the mirrors current instead
            hooked = false;
            Plugin.log.LogWarning($"[Sync] could not hook state changes ({e.GetType().Name}: {e.Message}); " +
                                  $"checking 10 times a second instead");
        }
    }

    // Marks those watching this state object; on the host, also the mirrors of the same entry and whatever
    // registered a watch for this state object.
    private static void DoPeckPostfix(TrackedPeckState __instance)
    {
        // A non-empty byState stands for an active session. Without it, the host-only lookups
        // below are skipped too.
        if (__instance == null || byState.Count == 0) return;
        nint p = ((Il2CppObjectBase)__instance).Pointer;
        if (byState.TryGetValue(p, out var v)) dirty.Add(v);
        else if (IsHost)
        {
            if (mirrorBySource.TryGetValue(p, out v)) dirty.Add(v);
            // Watches are only queued here. RunHostWatches reads the value and runs the callback
            // on the next Tick, away from the game's own DoPeck call.
            if (hostWatches.ContainsKey(p)) pendingWatches.Add(p);
        }
    }

    // Watching without owning whatever the state is kept in: onChange gets what it said.
    internal static void WatchOnHost(TrackedPeckState st, Action<int> onChange)
    {
        if (st == null || onChange == null) return;
        var w = new HostWatch { state = st, onChange = onChange };
        if (PeckValue.TryRead(st, out int now)) w.lastPolled = now;
        hostWatches[((Il2CppObjectBase)st).Pointer] = w;
    }

    // Tells a watch it changed, once however it was noticed: straight away from the entry, or on the fallback pass.
    private static void RunHostWatches()
    {
        if (!IsHost || hostWatches.Count == 0) return;
        if (!hooked)
        {
            foreach (var s in hostWatches)
            {
                if (PeckValue.TryRead(s.Value.state, out int n))
                {
                    // A watch whose value can't be read is skipped and tried again on the next
                    // poll.
                    if (n != s.Value.lastPolled) pendingWatches.Add(s.Key);
                }
            }
        }
        if (pendingWatches.Count == 0) return;
        // The queue is copied and cleared before any callback runs. A callback that causes another
        // peck then queues for the next pass, rather than changing the list being walked.
        var todo = new List<nint>(pendingWatches);
        pendingWatches.Clear();
        foreach (var p in todo)
        {
            if (!hostWatches.TryGetValue(p, out var w) || w.state == null) continue;
            if (!PeckValue.TryRead(w.state, out int n)) continue;
            w.lastPolled = n;
            try { w.onChange(n); }
            catch (Exception e) { Plugin.log.LogWarning($"[Sync] watch on '{w.state.name}': {e.GetType().Name}: {e.Message}"); }
        }
    }

    // Called every frame: finishes the ones that couldn't be built yet, then sends what changed.
    internal static void Tick()
    {
        if (toRegister.Count > 0)
        {
            // The queue is emptied into a copy first because Register calls Notify, which runs
            // outside code that could queue more; a value still inactive queues itself again.
            var queued = toRegister.ToArray();
            toRegister.Clear();
            foreach (var v in queued) v.Register();
        }

        // Without the hook, everything gets looked at ten times a second instead.
        bool poll = !hooked && Time.unscaledTime >= nextPoll;
        if (poll)
        {
            nextPoll = Time.unscaledTime + 0.1f;
            foreach (var v in all)
                if (!IsHost || v.hostSource != null) dirty.Add(v);
        }
        if (hooked || poll) RunHostWatches();

        if (dirty.Count == 0) return;
        // This works from a copy, because Push on the host can trigger DoPeckPostfix, which adds
        // to dirty during the loop.
        var snapshot = new List<SyncedValue>(dirty);
        dirty.Clear();
        foreach (var v in snapshot)
        {
            if (IsHost) { if (v.hostSource != null) v.PushFromSource(); }
            else v.Notify();
        }
    }

    // One goes in the queue, and the per-frame pass finishes the job.
    internal void RegisterSoon() => toRegister.Add(this);

    private void PushFromSource()
    {
        if (!PeckValue.TryRead(hostSource, out int v)) return;
        // The holder's rank goes out before the value itself. Anyone reacting to the value can
        // then already read the rank.
        if (holderCompanion != null) holderCompanion.Push(StateMirrors.HolderRank(hostSource));
        Push(v);
    }
    private int lastNotified = int.MinValue;
    private int lastSent = int.MinValue;

    // Tells whoever is watching, when something new has arrived.
    private void Notify()
    {
        if (IsHost || onChanged == null) return;
        if (!TryGet(out int now) || now == lastNotified) return;
        lastNotified = now;
        try { onChanged(now); }
        catch (Exception e) { Plugin.log.LogWarning($"[Sync] '{label}': {e.GetType().Name}: {e.Message}"); }
    }
    private readonly string label;
    private readonly TrackedPeckState state;
    private readonly ushort ticket;

    // A complete component, made the way the game makes every one of these: by copying a finished one.
    internal SyncedValue(Transform parent, string label, bool oneShot = false, bool persistent = false)
    {
        this.label = label;
        this.oneShot = oneShot;
        this.persistent = persistent;
        GameObject o = null;
        Transform placement = null;
        try
        {
            GameObject proto = Prototype();
            if (proto != null)
            {
                o = Object.Instantiate(proto, proto.transform.parent).Cast<GameObject>();
                // The copy is made under the prototype's parent and moved to the requested parent
                // only after the state object is set up. The move happens near the end of the
                // constructor.
                placement = parent;                                  // after the copy
                state = o.GetComponent<TrackedPeckState>();
            }
            else
            {
                Plugin.log.LogWarning($"[Sync] '{label}': no game state to copy; making one from scratch");
                o = new GameObject();
                o.transform.SetParent(parent, false);
                state = o.AddComponent(Il2CppType.Of<TrackedPeckState>()).Cast<TrackedPeckState>();
            }
            o.name = "Sync_" + label;
            o.transform.localPosition = Vector3.zero;

            // Each synced value takes one ticket of its own. It also serves as the shell
            // reference, so the others can find the copy under the same ticket.
            ticket = Tickets.Allocate(1, $"synced value '{label}'")[0];
            state.ticket = ticket;
            state.shellReference = new SeaShell.ShellReference(ticket);
            // and none of the game's logic systems
            state.systemRefences = new Il2CppSystem.Collections.Generic.List<PeckSystemReference>();
            state.savableSystem = SavableSystem.NONE;
            state.saveIdentity = null;
            // With ignoreStateRepeats off and no initial state, every SetState is meant to reach
            // the others. It also means the copy never reverts to a starting value by itself.
            state.hasInitialState = false;                           // falling back on the starting state would repeat it
            state.initialState = 0;
            state.ignoreStateRepeats = false;
            startAction = state.currentPeckContext.actionNumber;
            startValue = state.currentPeckContext.state;

            if (placement != null) o.transform.SetParent(placement, false);
            all.Add(this);
            byState[((Il2CppObjectBase)state).Pointer] = this;
        }
        catch (Exception e)
        {
            Plugin.log.LogWarning($"[Sync] '{label}': could not create: {e.GetType().Name}: {e.Message}");
            state = null;
        }
    }

    private static GameObject prototype;
    private static TrackedPeckState cachedTemplate;

    private const string ButtonPath =
        "LandmarksNonChallenge/SpawnCourtyardandHubPlatform/Positioner/TeachingArea/Positioner" +
        "/ObjectsTeaching/Switch/PushButton/BasicPushButton";

    private static GameObject Prototype()
    {
        if (prototype != null) return prototype;
        var template = Template();
        if (template == null) return null;
        var holder = new GameObject("BigPuzzleSDK Sync Prototype");
        // The holder is inactive and survives scene loads. Its child prototype therefore never
        // runs, and it stays available for copying after the scene it came from is gone.
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);
        var p = Object.Instantiate(template.gameObject, holder.transform).Cast<GameObject>();
        // Children are destroyed from the last index down, so the indices still to visit stay
        // valid. Only Transform and TrackedPeckState survive on the prototype, which keeps copies
        // free of the button's other behaviour.
        for (int i = p.transform.childCount - 1; i >= 0; i--)
            Object.DestroyImmediate(p.transform.GetChild(i).gameObject);
        foreach (var c in p.GetComponents(Il2CppType.Of<Component>()))
        {
            if (c == null) continue;
            var t = c.GetIl2CppType().Name;
            if (t != "Transform" && t != "TrackedPeckState") Object.DestroyImmediate(c);
        }
        prototype = p;
        return prototype;
    }

    private static TrackedPeckState Template()
    {
        if (cachedTemplate != null) return cachedTemplate;
        var button = Templates.Find(ButtonPath);
        if (button == null) return null;
        var s = button.GetComponentInChildren(Il2CppType.Of<TrackedPeckState>(), true);
        cachedTemplate = s != null ? s.TryCast<TrackedPeckState>() : null;
        return cachedTemplate;
    }

    // Persistent ones carry on; everything else is dropped.
    internal static void Clear()
    {
        // Non-persistent values leave all and byState together, so the hook stops marking them.
        // The per-connection queues and watches are emptied in full.
        all.RemoveAll(v => !v.persistent);
        var keep = new List<KeyValuePair<nint, SyncedValue>>();
        foreach (var kv in byState) if (kv.Value.persistent) keep.Add(kv);
        byState.Clear();
        foreach (var kv in keep) byState[kv.Key] = kv.Value;
        dirty.Clear();
        toRegister.Clear();
        mirrorBySource.Clear();
        hostWatches.Clear();
        pendingWatches.Clear();
    }

    internal static void ResendAll()
    {
        if (!IsHost) return;
        foreach (var v in all)
        {
            // One-shot values are skipped because replaying them would fire them again. Values
            // never sent are skipped too.
            if (v.lastSent == int.MinValue || v.oneShot) continue;   // one-shots are deliberately sent nothing
            // nudging away and back forces a fresh send
            v.Set(v.lastSent >= 127 ? v.lastSent - 1 : v.lastSent + 1);
            v.Set(v.lastSent);
        }
    }

    // Nudging away and back forces a fresh send.
    internal void Resend()
    {
        if (!IsHost || lastSent == int.MinValue) return;
        Set(lastSent >= 127 ? lastSent - 1 : lastSent + 1);
        Set(lastSent);
    }

    internal bool Ready => state != null;
    // Whether the registered thing is still this one; wrapped because deleting a connection can take it away
    // underneath the ticket.
    internal bool Alive
    {
        get { try { return state != null; } catch (Exception) { return false; } }
    }

    // Whether the ticket office still answers to this one. A situation is read as still registered when there is
    // nothing left to ask about.
    internal bool IsRegistered()
    {
        // With no state object or no ticket office there is nothing to compare, so this reports
        // true. Callers should not read true as proof that a registration exists.
        if (state == null) return true;
        var office = TicketOffice.instance;
        if (office == null) return true;
        try
        {
            if (!office.tickets.TryGetValue(ticket, out var t) || t == null) return false;
            var u = t.TryCast<UnityEngine.Object>();
            // The ticket only counts as this one's when the office holds this very state object,
            // compared by native pointer. A ticket reused by another object reads as false.
            return u != null && u.Pointer == ((Il2CppObjectBase)state).Pointer;
        }
        catch (Exception) { return false; }
    }

    // The current and starting pick states (ticket, action number, state value).
    internal string DebugText()
    {
        try
        {
            var c = state.currentPeckContext;
            return $"'{label}' ticket {ticket}: action {c.actionNumber} state {c.state} (made with {startAction}/{startValue}), " +
                   $"received {received}, registered {IsRegistered()}";
        }
        catch (Exception e) { return $"'{label}': unreadable ({e.GetType().Name})"; }
    }

    private readonly bool oneShot;
    private readonly bool persistent;

    internal void Register()
    {
        if (state == null) return;
        // An inactive object is left unregistered until it is active: it goes back in the queue.
        // If the activity check itself throws, registration still goes ahead.
        try { if (!state.gameObject.activeInHierarchy) { RegisterSoon(); return; } } catch (Exception) { }
        var office = TicketOffice.instance;
        if (office == null) { Plugin.log.LogWarning($"[Sync] '{label}': no ticket office"); return; }
        try { office.tickets[ticket] = state.Cast<ITicketed>(); }
        catch (Exception e) { Plugin.log.LogWarning($"[Sync] '{label}': registration failed: {e.GetType().Name}: {e.Message}"); }
        // Registration ends with Notify so that a value which arrived before anyone was watching
        // is still delivered once.
        Notify();   // the game may have set a state while no one was watching
    }

    internal void ForgetReceived()
    {
        received = false;
        lastNotified = int.MinValue;
        if (state == null) return;
        try { var c = state.currentPeckContext; startAction = c.actionNumber; startValue = c.state; }
        catch (Exception) { }            // keeps whatever start it had
    }
    private int startAction;
    private int startValue;
    private bool received;

    internal void Set(int value)
    {
        if (state == null || !IsHost) return;
        if (value < sbyte.MinValue || value > sbyte.MaxValue)
        {
            Plugin.log.LogWarning($"[Sync] '{label}': {value} is out of range (-128 to 127); clamped");
            // Anything outside the range of -128 to 127 is clamped after a warning. For example,
            // 300 is sent as 127.
            value = Mathf.Clamp(value, sbyte.MinValue, sbyte.MaxValue);
        }
        try { state.SetState(value); }
        catch (Exception e) { Plugin.log.LogWarning($"[Sync] '{label}': SetState({value}) failed: {e.GetType().Name}: {e.Message.Split('\n')[0]}"); }
    }
    // Set, limited to real changes.
    internal void Push(int value)
    {
        // Only the host sends, and an unchanged value is not sent again. Set itself does not
        // remember lastSent, which is why Resend goes through it.
        if (!IsHost || value == lastSent) return;
        lastSent = value;
        Set(value);
    }

    // Whether there is anything new since the start; nothing is read until the state has moved from where it began.
    internal bool TryGet(out int value)
    {
        value = 0;
        if (state == null) return false;
        try
        {
            var st = state.currentPeckContext;
            // Until something differs from the action number and state captured at creation or at
            // ForgetReceived, nothing counts as received. This keeps the copy's leftover state
            // from being reported as news. After the first difference, every later read succeeds,
            // even one that returns to the start values.
            if (!received && st.actionNumber == startAction && st.state == startValue) return false;
            received = true;
            value = st.state;
            return true;
        }
        catch (Exception) { return false; }   // the component can vanish; try again next frame
    }
}

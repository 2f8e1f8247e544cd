using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using BepInEx.Core.Logging.Interpolation;
using BepInEx.Unity.IL2CPP.Utils;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Mirror;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BigPuzzleSDK;

/// <summary>
/// Synced variables for puzzle scripts. They have to be made while a puzzle is being
/// built, as fields of the script that owns them; one made outside that only works on
/// this PC and is reported in the log once.
/// </summary>
internal static class SyncedVars
{
    readonly static List<ISyncedVar> all = new List<ISyncedVar>();
    static bool warnedOutside;

    /// <summary>Steps every live synced variable and drops the ones that are gone.</summary>
    internal static void Tick()
    {
        // Walks backwards so that RemoveAt never shifts an unvisited entry into the slot just
        // passed.
        for (int i = all.Count - 1; i >= 0; i--)
        {
            var v = all[i];
            if (!v.Alive) { all.RemoveAt(i); continue; }
            v.Step();
        }
    }

    internal static void Add(ISyncedVar v)
    {
        all.Add(v);
    }

    internal static Transform Parent(string name)
    {
        var root = PuzzleLoader.BuildRoot;
        // The flag is shared by every synced variable, so only the first one made outside start-up
        // is logged.
        if (root == null && !warnedOutside)
        {
            warnedOutside = true;
            Plugin.log.LogWarning($"[SyncedVars] '{name}' was made outside a puzzle's start-up, so it can't be synced. Make synced variables as fields of your script (private readonly SyncedInt x = new SyncedInt(\"x\");).");
        }
        return root;
    }

    /// <summary>Calls each handler on its own, logging the ones that fail.</summary>
    internal static void Raise<T>(Action<T> handlers, T value, string name)
    {
        if (handlers == null) return;
        // Each handler is invoked separately so a throwing handler doesn't stop the ones after it.
        foreach (var d in handlers.GetInvocationList())
        {
            try { ((Action<T>)d).Invoke(value); }
            catch (Exception e)
            {
                // Reports the inner exception when there is one, since that holds the handler's
                // own error.
                var ex = e.InnerException ?? e;
                Plugin.log.LogWarning($"[SyncedVars] '{name}': a Changed handler failed: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }
}

/// <summary>
/// A whole number that everyone in the puzzle sees the same as the host: healths, scores,
/// step counts (range is -8388608 to 8388607). On clients a new value is only taken once
/// it has stayed the same for a tenth of a second.
/// </summary>
public class SyncedInt : ISyncedVar
{
    // 2^23 - 1: the value fits in three bytes.
    const int Limit = (1 << 23) - 1;
    const float SteadySeconds = 0.1f;

    /// <summary>
    /// Each channel carries one byte of the value as a number from -128 to 127.
    /// </summary>
    readonly SyncedValue[] channels = new SyncedValue[3];
    readonly string name;
    int value;
    /// <summary>
    /// int.MinValue means "nothing pending"; it lies outside the clamped range, so no decoded value
    /// can equal it.
    /// </summary>
    int pending = int.MinValue, steps;
    float pendingSince;

    public SyncedInt(string name, int initialValue = 0)
    {
        this.name = name ?? "";
        value = Mathf.Clamp(initialValue, -1 - Limit, Limit);
        var root = SyncedVars.Parent(this.name);
        if (root == null) return;
        // One channel per byte, so nothing rounds on the way.
        for (int i = 0; i < channels.Length; i++)
        {
            var c = new SyncedValue(root, $"synced int {this.name} {i}", false, false);
            if (!c.Ready)
            {
                // Clearing the first channel makes Alive false, and the variable is never added to
                // the list, so it stays local.
                channels[0] = null;
                Plugin.log.LogWarning($"[SyncedInt] '{this.name}': could not create its network state; it only changes on this PC.");
                return;
            }
            channels[i] = c;
            c.RegisterSoon();
        }
        SyncedVars.Add(this);
    }

    /// <summary>Raised with the new value on everyone's copy.</summary>
    public event System.Action<int> Changed;

    public int Value => value;

    public void Set(int newValue)
    {
        if (!PuzzleSDK.IsHost) return;
        newValue = Mathf.Clamp(newValue, -1 - Limit, Limit);
        if (newValue == value) return;
        value = newValue;
        // Before the second step nothing is pushed; the host sends its current value once on that
        // step, so earlier Sets aren't lost.
        if (steps >= 2) Send();
        SyncedVars.Raise(Changed, value, name);
    }

    public void Add(int amount)
    {
        if (!PuzzleSDK.IsHost) return;
        // Summed as long so large amounts can't overflow; e.g. 8388000 + 1000 clamps to 8388607.
        Set((int)Math.Max(-1L - Limit, Math.Min(Limit, (long)value + amount)));
    }

    /// <summary>
    /// The whole variable lives and dies with its first channel.
    /// </summary>
    bool ISyncedVar.Alive => channels[0] is { Alive: true };

    void ISyncedVar.Step()
    {
        steps++;
        // The first step does nothing; the host pushes once on the second, and later pushes come
        // only from Set.
        if (steps < 2) return;
        if (PuzzleSDK.IsHost) { if (steps == 2) Send(); return; }
        Receive();
    }

    void Send()
    {
        // Example: -1 gives u = 8388607, bytes 255, 255, 127, pushed as 127, 127, -1.
        long u = (long)value + Limit + 1; // 0 .. 2 * Limit + 1
        // Precedence reads this as (u >> (8 * i)) & 255, lowest byte first.
        for (int i = 0; i < 3; i++) channels[i].Push((int)(u >> 8 * i & 255) - 128);
    }

    void Receive()
    {
        long u = 0;
        for (int i = 0; i < 3; i++)
        {
            int b;
            // If any channel has no value yet, the old value is kept.
            if (!channels[i].TryGet(out b)) return;
            u |= (long)(b + 128) << 8 * i;
        }
        int n = (int)(u - Limit - 1);
        // Seeing the current value again drops any pending one, so a brief flicker is never taken
        // later.
        if (n == value) { pending = int.MinValue; return; }
        // The bytes come from separate channels, so a read during a change can mix old and new
        // bytes; a value is only taken once it has decoded the same for SteadySeconds.
        if (n != pending) { pending = n; pendingSince = Time.time; return; }
        if (Time.time - pendingSince < SteadySeconds) return;
        pending = int.MinValue;
        value = n;
        SyncedVars.Raise(Changed, value, name);
    }
}

/// <summary>
/// A yes/no value everyone sees the same as the host. Clients read the host's value on
/// every step.
/// </summary>
public class SyncedBool : ISyncedVar
{
    readonly SyncedValue channel;
    readonly string name;
    bool value;
    int steps;

    public SyncedBool(string name, bool initialValue = false)
    {
        this.name = name ?? "";
        value = initialValue;
        var root = SyncedVars.Parent(this.name);
        if (root == null) return;
        var c = new SyncedValue(root, $"synced bool {this.name}", false, false);
        if (!c.Ready)
        {
            Plugin.log.LogWarning($"[SyncedBool] '{this.name}': could not create its network state; it only changes on this PC.");
            return;
        }
        channel = c;
        channel.RegisterSoon();
        SyncedVars.Add(this);
    }

    /// <summary>Raised with the new value on everyone's copy.</summary>
    public event System.Action<bool> Changed;

    public bool Value => value;

    public void Set(bool newValue)
    {
        // Clients never change their copy here; they only take it from the host in Step.
        if (!PuzzleSDK.IsHost || newValue == value) return;
        value = newValue;
        if (channel != null && steps >= 2) channel.Push(value ? 1 : 0);
        SyncedVars.Raise(Changed, value, name);
    }

    bool ISyncedVar.Alive => channel is { Alive: true };

    void ISyncedVar.Step()
    {
        steps++;
        if (steps < 2) return;
        if (PuzzleSDK.IsHost) { if (steps == 2) channel.Push(value ? 1 : 0); return; }
        int n;
        if (!channel.TryGet(out n)) return;
        bool b = n != 0;
        // Only one channel, so a read can't mix values and no waiting period is needed.
        if (b == value) return;
        value = b;
        SyncedVars.Raise(Changed, value, name);
    }
}

/// <summary>
/// Something that happens for everyone in the puzzle when the host fires it. The handlers
/// run on every PC, the host's included, and an optional small number (-128 to 127) goes
/// along. Fires from before the second step are held back and sent then; clients catch up
/// on at most five fires that arrive between two messages.
/// </summary>
public class SyncedEvent : ISyncedVar
{
    // The fire counter wraps after this many fires.
    const int Cycle = 100;
    const int MaxCatchUp = 5;

    readonly SyncedValue counter, argument;
    readonly string name;
    readonly List<int> early = new List<int>();
    int fired, lastSeen = -1, steps;

    public SyncedEvent(string name)
    {
        this.name = name ?? "";
        var root = SyncedVars.Parent(this.name);
        if (root == null) return;
        var c = new SyncedValue(root, $"synced event {this.name}", true, false);
        var a = new SyncedValue(root, $"synced event arg {this.name}", true, false);
        if (!c.Ready || !a.Ready)
        {
            Plugin.log.LogWarning($"[SyncedEvent] '{this.name}': could not create its network state; it only runs on this PC.");
            return;
        }
        counter = c;
        argument = a;
        counter.onChanged = OnHostFired;
        counter.RegisterSoon();
        argument.RegisterSoon();
        SyncedVars.Add(this);
    }

    /// <summary>Raised with the accompanying number (0 when there is none) on everyone's copy.</summary>
    public event System.Action<int> Fired;

    /// <summary>Runs the event for everyone, this PC included. Host only; the number is clamped to -128..127.</summary>
    public void Fire(int argument = 0)
    {
        if (!PuzzleSDK.IsHost) return;
        argument = Mathf.Clamp(argument, -128, 127);
        if (counter != null)
        {
            if (steps >= 2) Send(argument);
            else early.Add(argument); // sent once the second step has been reached
        }
        // The host's handlers run at once, even while the fire is still held back in early.
        SyncedVars.Raise(Fired, argument, name);
    }

    void Send(int arg)
    {
        // Two values per fire, the number before the counter so a client that sees this
        // fire's counter always finds its number.
        argument.Set(arg);
        // Counts 1..Cycle and never 0: 100 becomes 1.
        fired = fired % Cycle + 1;
        counter.Push(fired);
    }

    /// <summary>
    /// Only the counter decides; the argument channel is not checked.
    /// </summary>
    bool ISyncedVar.Alive => counter != null && counter.Alive;

    void ISyncedVar.Step()
    {
        steps++;
        if (steps < 2 || early.Count == 0 || !PuzzleSDK.IsHost) return;
        // All held-back fires go out in one step, so clients may see only the last counter and
        // catch up to MaxCatchUp.
        foreach (int a in early) Send(a);
        early.Clear();
    }

    void OnHostFired(int value)
    {
        // Several fires since the last message mean several handler calls; anything past
        // MaxCatchUp is dropped.
        int count = 1;
        // Example: lastSeen 98 and value 3 give 5 calls. A gap of 0 still counts as one call, and
        // the first message seen counts as one.
        if (lastSeen >= 0) count = Mathf.Clamp(((value - lastSeen) % Cycle + Cycle) % Cycle, 1, MaxCatchUp);
        lastSeen = value;
        int a = 0;
        int got;
        // Every catch-up call gets the argument that is current now, not each fire's own number.
        if (argument != null && argument.TryGet(out got)) a = got;
        for (int i = 0; i < count; i++) SyncedVars.Raise(Fired, a, name);
    }
}

using System;
using System.Globalization;
using UnityEngine;

namespace BigPuzzleSDK;

/// One synced value or event of a puzzle, whatever its type. It is kept
/// and sent as text, under a key from SyncedStore, and lives as long as the
/// puzzle object that owns it.
internal sealed class SyncedLink : ISyncedVar
{
    private readonly string name;
    private readonly string? key;
    private readonly Transform? owner;
    private string current;
    private int steps;
    private bool warnedName;
    private readonly bool isEvent;

    internal Action<string>? Arrived;
    internal Action<PuzzlePlayer, string>? FromClient;

    internal static string Text(int number) => number.ToString(CultureInfo.InvariantCulture);

    internal SyncedLink(string kind, string name, string initial, bool isEvent = false)
    {
        this.isEvent = isEvent;
        this.name = name;
        // The value is kept even when the link is not registered; it then lives only on this PC.
        current = initial ?? "";
        owner = SyncedVars.Parent(kind + " " + name);
        // Without an owner or a pack id there is no key, and the link never sends or receives.
        if (owner == null) return;
        key = SyncedStore.NextKey();
        if (key == null) return;
        SyncedStore.Add(this, key, name, current, isEvent);
        SyncedVars.Add(this);
    }

    internal void Send(string value)
    {
        current = value;
        if (key != null) SyncedStore.Host(key, name, value);
    }

    internal void Fire(string argument)
    {
        if (key != null) SyncedStore.HostEvent(key, argument);
    }

    internal void ReceiveEvent(string argument)
    {
        Arrived?.Invoke(argument);
    }

    internal void FireToHost(string argument)
    {
        if (key != null) SyncedStore.ClientEvent(key, argument);
    }

    internal void ReceiveFromClient(PuzzlePlayer player, string argument)
    {
        FromClient?.Invoke(player, argument);
    }

    internal void Receive(string hostName, string value)
    {
        // A differing name means the key numbering differs between PCs; this is warned about once,
        // and the value is still applied.
        if (hostName != name && !warnedName)
        {
            warnedName = true;
            Plugin.log.LogWarning($"[Synced] '{name}' here is '{hostName}' on the host: the puzzle's synced variables are not made in the same order on every PC.");
        }

        Apply(value);
    }

    /// Values that arrive before the link has stepped twice are skipped;
    /// the second step picks up what is stored by then.
    private void Apply(string value)
    {
        // Both the skipped early values and repeats of the current one raise nothing.
        if (steps < 2 || value == current) return;
        current = value;
        Arrived?.Invoke(value);
    }

    bool ISyncedVar.Alive => owner != null;

    void ISyncedVar.Step()
    {
        steps++;
        // The second step does the catching up only once, and never for events.
        if (steps != 2 || key == null || isEvent) return;
        if (PuzzleSDK.IsHost)
        {
            // The host sends its current value out again in case a client got an older one.
            SyncedStore.Broadcast(key, name, current);
        }
        else if (SyncedStore.TryGet(key, out var stored))
        {
            Apply(stored);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Text;
using Mirror;
using UnityEngine;

namespace BigPuzzleSDK;

/// An event of the puzzle. When the host fires it, it arrives on the host
/// and on every client with the same SDK. When a client fires it, it goes
/// to the host only, as `FiredFromClient`. If you want to run something
/// when the event arrives, you have to attach it to the event with `+=` at
/// load time.
public class SyncedEvent<T>
{
    private readonly string name;
    private readonly SyncedLink link;

    public SyncedEvent(string name)
    {
        this.name = name ?? "";
        if (!EventArgument<T>.Supported)
        {
            Plugin.log.LogWarning($"[SyncedEvent] '{this.name}': SyncedEvent<{typeof(T).Name}> is not supported; use int, float, bool, string, Vector3, Vector2, Quaternion or PuzzlePlayer.");
        }

        link = new SyncedLink("event", this.name, "", isEvent: true);
        link.Arrived = OnArrived;
        link.FromClient = OnFromClient;
    }

    /// Fire the event. On the host it fires `Fired` on every PC; on a client
    /// it is sent to the host, which hears it through `FiredFromClient`.
    public void Fire(T argument = default!)
    {
        // An unsupported type is only warned about in the constructor; firing it then does nothing
        // at all, neither locally nor over the network.
        if (!EventArgument<T>.Supported) return;
        string text = EventArgument<T>.Encode(argument);
        if (!PuzzleSDK.IsHost)
        {
            link.FireToHost(text);
        }
        else
        {
            // The host round-trips its own argument through the encoder, so its handlers see
            // exactly what clients will decode, and an argument that cannot be decoded is not sent
            // either.
            if (!EventArgument<T>.Decode(text, out var kept)) return;
            // The clients are sent the event before the host's own handlers run.
            link.Fire(text);
            SyncedVars.Raise(Fired, kept, name);
        }
    }

    /// Fires on every PC when the host fires the event, with the argument
    /// that was given. The host fires it too.
    public event Action<T>? Fired;

    /// Fires on the host when a client fired the event, with the player who
    /// sent it and the argument. Attach it with `+=`.
    public event Action<PuzzlePlayer, T>? FiredFromClient;

    /// <summary>
    /// Only the host's broadcast lands here; an argument that does not decode is dropped without
    /// raising Fired.
    /// </summary>
    private void OnArrived(string text)
    {
        // a client got it from the host; decode only.
        if (EventArgument<T>.Decode(text, out var argument))
        {
            SyncedVars.Raise(Fired, argument, name);
        }
    }

    private void OnFromClient(PuzzlePlayer player, string text)
    {
        if (FiredFromClient == null) return;
        if (!EventArgument<T>.Decode(text, out var argument)) return;

        // Each handler runs alone, so one that throws does not keep the later ones from hearing
        // the event.
        foreach (Delegate handler in FiredFromClient.GetInvocationList())
        {
            try
            {
                ((Action<PuzzlePlayer, T>)handler)(player, argument);
            }
            catch (Exception e)
            {
                // The inner exception is logged when there is one, to show the handler's own
                // failure.
                Exception inner = e.InnerException ?? e;
                Plugin.log.LogWarning($"[SyncedEvent] '{name}': a FiredFromClient handler failed: {inner.GetType().Name}: {inner.Message}");
            }
        }
    }
}

/// A string the host keeps, that everybody can read.
public class SyncedString
{
    private readonly string name;
    private string value;
    private readonly SyncedLink link;
    private bool warnedCut;

    public SyncedString(string name, string initialValue = "")
    {
        this.name = name ?? "";
        // The initial value is cut the same way as a set one, so the value registered with the
        // store is the fitted text.
        value = SyncedText.Fit(initialValue, out _);
        link = new SyncedLink("string", this.name, value);
        link.Arrived = OnArrived;
    }

    public string Value => value;

    /// Change the text. Only the host changes it; longer than 16 KB, it is
    /// cut so that every PC gets exactly the same text. Nothing is sent if
    /// the text is already the same.
    public void Set(string newValue)
    {
        if (!PuzzleSDK.IsHost) return;
        string fitted = SyncedText.Fit(newValue, out bool cut);
        // Only the first cut of this string is logged; later cuts stay quiet.
        if (cut && !warnedCut)
        {
            warnedCut = true;
            Plugin.log.LogWarning($"[SyncedString] '{name}': the text is longer than {SyncedText.MaxBytes} bytes; it was cut off.");
        }

        // The comparison is made after cutting, so two long texts that differ only past the limit
        // count as the same and nothing is sent.
        if (fitted == value) return;

        value = fitted;
        link.Send(fitted);
        SyncedVars.Raise(Changed, value, name);
    }

    /// Fires on everybody whenever the text changes, with the new text. The
    /// host fires it too, just after the new text is out.
    public event Action<string>? Changed;

    private void OnArrived(string text)
    {
        // A value equal to the current one raises nothing, so handlers see changes only.
        if (text == value) return;
        value = text;
        SyncedVars.Raise(Changed, value, name);
    }
}

/// A dictionary (a table from a string to a string) the host keeps, that
/// everybody can read.
public class SyncedDict
{
    private readonly string name;
    private readonly SyncedLink link;
    /// <summary>
    /// Ordinal ordering keeps the serialized text byte-identical on every PC, whatever the culture
    /// or insertion order.
    /// </summary>
    private SortedDictionary<string, string> items = new(StringComparer.Ordinal);
    private bool warnedFull;

    public SyncedDict(string name)
    {
        this.name = name ?? "";
        link = new SyncedLink("dict", this.name, "");
        link.Arrived = OnArrived;
    }

    public int Count => items.Count;

    /// <summary>
    /// A copy is returned, so callers can iterate while the dict changes.
    /// </summary>
    public IReadOnlyCollection<string> Keys => new List<string>(items.Keys);

    public bool ContainsKey(string key) => key != null && items.ContainsKey(key);

    public bool TryGetValue(string key, out string value)
    {
        if (key != null && items.TryGetValue(key, out var found))
        {
            value = found;
            return true;
        }

        value = "";
        return false;
    }

    public string Get(string key, string fallback = "") =>
        key != null && items.TryGetValue(key, out var found) ? found : fallback;

    /// Store a value. Only the host stores; it returns false when the dict
    /// would then not fit into 16 KB anymore.
    public bool Set(string key, string value)
    {
        // Empty keys are refused because Parse drops any pair whose '=' is at index 0.
        if (!PuzzleSDK.IsHost || string.IsNullOrEmpty(key)) return false;
        value ??= "";
        // Storing the value a key already has counts as success but sends and raises nothing.
        if (items.TryGetValue(key, out var old) && old == value) return true;

        // Changes are made on a copy, so a change that would be too big leaves the live items
        // untouched.
        var next = new SortedDictionary<string, string>(items, StringComparer.Ordinal);
        next[key] = value;
        if (!Commit(next)) return false;

        SyncedVars.Raise(Changed, key, name);
        return true;
    }

    /// Delete a key. Only the host stores. Returns true when something had
    /// to change.
    public bool Remove(string key)
    {
        if (!PuzzleSDK.IsHost || key == null || !items.ContainsKey(key)) return false;

        var next = new SortedDictionary<string, string>(items, StringComparer.Ordinal);
        next.Remove(key);
        if (!Commit(next)) return false;

        SyncedVars.Raise(Changed, key, name);
        return true;
    }

    /// Empty the dict. Only the host stores.
    public void Clear()
    {
        if (!PuzzleSDK.IsHost || items.Count == 0) return;
        var keys = new List<string>(items.Keys);
        // Clear sends the empty text without going through Commit, since an empty dict always
        // fits.
        items = new SortedDictionary<string, string>(StringComparer.Ordinal);
        link.Send("");
        // Changed is raised once for every key that was there before.
        foreach (string k in keys)
        {
            SyncedVars.Raise(Changed, k, name);
        }
    }

    /// Pairs separated by &, each of them "key=value", everything escaped.
    /// Sorted, so that every load order gives the same text.
    private static string Serialize(SortedDictionary<string, string> entries)
    {
        var sb = new StringBuilder();
        foreach (var kv in entries)
        {
            if (sb.Length > 0) sb.Append('&');
            // Escaping keeps '&' and '=' inside keys and values from breaking the pairs; "a
            // b"="x&y" becomes "a%20b=x%26y".
            sb.Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value));
        }
        return sb.ToString();
    }

    private static SortedDictionary<string, string> Parse(string text)
    {
        var result = new SortedDictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(text)) return result;

        foreach (string pair in text.Split('&'))
        {
            int eq = pair.IndexOf('=');
            // A pair with no '=' or with an empty key is skipped.
            if (eq <= 0) continue;
            result[Uri.UnescapeDataString(pair.Substring(0, eq))] = Uri.UnescapeDataString(pair.Substring(eq + 1));
        }
        return result;
    }

    private bool Commit(SortedDictionary<string, string> next)
    {
        string text = Serialize(next);
        // The limit counts the whole serialized text, escaping included, so escaped characters use
        // up more than their own bytes.
        if (Encoding.UTF8.GetByteCount(text) > SyncedText.MaxBytes)
        {
            if (!warnedFull)
            {
                warnedFull = true;
                Plugin.log.LogWarning($"[SyncedDict] '{name}': that would take more than {SyncedText.MaxBytes} bytes in all, so it was not stored.");
            }
            return false;
        }

        items = next;
        link.Send(text);
        return true;
    }

    /// Fires on everybody whenever an entry changes, with the key that
    /// changed; the host fires it too. You can read the new value with
    /// `Get(key)`.
    public event Action<string>? Changed;

    private void OnArrived(string host)
    {
        var next = Parse(host);
        var changed = new List<string>();
        foreach (var kv in next)
        {
            // Keys that are new, or whose value changed, are gathered first, and the removed ones
            // after that.
            if (!items.TryGetValue(kv.Key, out var old) || old != kv.Value) changed.Add(kv.Key);
        }
        foreach (string k in items.Keys)
        {
            if (!next.ContainsKey(k)) changed.Add(k);
        }

        // Items are swapped in before any handler runs, so Get inside Changed already returns the
        // new value.
        items = next;
        foreach (string k in changed)
        {
            SyncedVars.Raise(Changed, k, name);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using Mirror;
using UnityEngine;

namespace BigPuzzleSDK;

/// <summary>A player in the world, as the puzzle scripts see one: the same id on every PC.</summary>
public class PuzzlePlayer
{
    internal PuzzlePlayer(PlayerNetworking networking)
    {
        Networking = networking;
        id = networking.netIdentity != null ? networking.netIdentity.netId.ToString(CultureInfo.InvariantCulture) : "";
    }

    /// <summary>The player's network id, as text.</summary>
    public string id { get; }

    /// <summary>Whether this is the player of this PC.</summary>
    public bool isLocal => Networking != null && Networking.isLocalPlayer;

    internal PlayerNetworking Networking { get; }

    internal PlayerCharacter Character => Networking != null ? Networking.playerCharacter : null;
}

/// <summary>The players in the world now, and this PC's own.</summary>
internal static class PlayerRoster
{
    private static readonly Dictionary<IntPtr, PuzzlePlayer> known = new Dictionary<IntPtr, PuzzlePlayer>();
    private static readonly HashSet<string> warned = new HashSet<string>();

    /// <summary>Every player in a loaded scene, each as the same PuzzlePlayer every time.</summary>
    internal static IEnumerable<PuzzlePlayer> View
    {
        get
        {
            var now = new List<PuzzlePlayer>();
            foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<PlayerNetworking>()))
            {
                var net = o != null ? o.TryCast<PlayerNetworking>() : null;
                if (net == null || !net.gameObject.scene.IsValid()) continue;
                if (!known.TryGetValue(net.Pointer, out var player) || player.id == "")
                    known[net.Pointer] = player = new PuzzlePlayer(net);
                now.Add(player);
            }
            return now;
        }
    }

    /// <summary>On the host: the listed player on that connection, or null for an unknown one.</summary>
    internal static PuzzlePlayer WithConnection(int connectionId)
    {
        foreach (PuzzlePlayer player in View)
        {
            var conn = player.Networking != null ? player.Networking.connectionToClient : null;
            if (conn != null && conn.connectionId == connectionId) return player;
        }
        return null;
    }

    internal static PlayerCharacter LocalCharacter()
    {
        var local = NetworkClient.localPlayer;
        var net = local != null ? local.GetComponent<PlayerNetworking>() : null;
        return net != null ? net.playerCharacter : null;
    }

    /// <summary>Logs a warning once for each key, so a fault that repeats does not fill the log.</summary>
    internal static void Warn(string key, string message)
    {
        if (warned.Add(key)) Plugin.log.LogWarning(message);
    }
}

/// <summary>How an event's argument of type T travels as text.</summary>
internal static class EventArgument<T>
{
    internal static readonly bool Supported =
        typeof(T) == typeof(int) || typeof(T) == typeof(float) || typeof(T) == typeof(bool) || typeof(T) == typeof(string)
        || typeof(T) == typeof(Vector3) || typeof(T) == typeof(Vector2) || typeof(T) == typeof(Quaternion) || typeof(T) == typeof(PuzzlePlayer);

    private static string N(float f) => f.ToString("R", CultureInfo.InvariantCulture);

    internal static string Encode(T argument) => argument switch
    {
        int i => i.ToString(CultureInfo.InvariantCulture),
        float f => N(f),
        bool b => b ? "1" : "0",
        string s => s,
        Vector3 v => N(v.x) + "," + N(v.y) + "," + N(v.z),
        Vector2 v => N(v.x) + "," + N(v.y),
        Quaternion q => N(q.x) + "," + N(q.y) + "," + N(q.z) + "," + N(q.w),
        PuzzlePlayer p => p.id,
        _ => "",
    };

    internal static bool Decode(string text, out T argument)
    {
        argument = default;
        object value = null;
        if (typeof(T) == typeof(string)) value = text ?? "";
        else if (typeof(T) == typeof(bool)) value = text == "1";
        else if (typeof(T) == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) value = i;
        else if (typeof(T) == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) value = f;
        else if (typeof(T) == typeof(PuzzlePlayer))
        {
            foreach (PuzzlePlayer p in PlayerRoster.View) if (p.id == text) value = p;
        }
        else if (Floats(text, out float[] n))
        {
            if (typeof(T) == typeof(Vector3) && n.Length == 3) value = new Vector3(n[0], n[1], n[2]);
            else if (typeof(T) == typeof(Vector2) && n.Length == 2) value = new Vector2(n[0], n[1]);
            else if (typeof(T) == typeof(Quaternion) && n.Length == 4) value = new Quaternion(n[0], n[1], n[2], n[3]);
        }
        if (value == null) return false;
        argument = (T)value;
        return true;
    }

    private static bool Floats(string text, out float[] numbers)
    {
        string[] parts = (text ?? "").Split(',');
        numbers = new float[parts.Length];
        for (int i = 0; i < parts.Length; i++)
            if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i])) return false;
        return true;
    }
}

/// <summary>
/// The text channel between the host and the players, a raw message like the handshake's own. The tag
/// before the first '|' says who takes a text: "sv" and "ev" (synced values and events) and "ua" (use
/// animations) go to the clients; "ce" (a client's event) and "iu" (a client's item use) go to the host.
/// </summary>
internal static class PlayerCommands
{
    private const ushort MessageId = 45406;
    private static NetworkMessageDelegate hostHandler;
    private static NetworkMessageDelegate clientHandler;

    internal static void SendText(NetworkConnection conn, string text) => SdkHandshake.Send(conn, text, MessageId);

    internal static void SendToHost(string text)
    {
        var conn = NetworkClient.connection;
        if (conn != null) SendText(conn, text);
    }

    /// <summary>Keeps both handlers in their tables.</summary>
    internal static void Tick()
    {
        if (NetworkServer.active) SdkHandshake.EnsureHandler(NetworkServer.handlers, ref hostHandler, OnHost, MessageId);
        else if (NetworkClient.active) SdkHandshake.EnsureHandler(NetworkClient.handlers, ref clientHandler, OnClient, MessageId);
    }

    private static string Tag(string text) => text.Split('|')[0];

    private static void OnHost(NetworkConnection conn, NetworkReader reader, int channelId)
    {
        string text = SdkHandshake.ReadText(reader);
        if (text == null) return;
        string tag = Tag(text);
        if (tag == "ce") SyncedStore.OnClientEvent(conn.connectionId, text);
        else if (tag == "iu") ItemUse.OnClientMessage(conn.connectionId, text);
    }

    private static void OnClient(NetworkConnection conn, NetworkReader reader, int channelId)
    {
        string text = SdkHandshake.ReadText(reader);
        if (text == null) return;
        string tag = Tag(text);
        if (tag == "sv" || tag == "ev") SyncedStore.OnMessage(text);
        else if (tag == "ua") ItemUseAnimation.OnMessage(text);
    }
}

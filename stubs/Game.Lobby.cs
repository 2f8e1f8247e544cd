// Stand-in for the game's lobby service (private lobbies with string attributes and a password) and its
// join check (Mirror.Authenticators.HouseAuthenticator with the join request message and Mirror's generated
// writer for it). The host's lobby lives in the host process; a joining player reads its attributes over the
// loopback link before sending the join request, which the host lets in or refuses.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

/// <summary>A lobby as a joining player reads it: its attributes.</summary>
public class LobbyDetails : Il2CppSystem.Object
{
    internal readonly Dictionary<string, string> attributes = new Dictionary<string, string>();
}

/// <summary>One change to the host's lobby: the attributes it sets.</summary>
public class LobbyModification : Il2CppSystem.Object
{
    internal readonly Dictionary<string, string> attributes = new Dictionary<string, string>();
}

/// <summary>What the game makes of a lobby it found.</summary>
public class LobbyInfo : Il2CppSystem.Object
{
    public bool hasPassword { get; set; }
}

public static class LobbyDetailsExtensions
{
    /// <summary>The attribute's value, or null when the lobby has none of that name.</summary>
    public static string TryGetStringAttribute(LobbyDetails details, string key) =>
        details != null && details.attributes.TryGetValue(key, out string value) ? value : null;
}

public class EOSPrivateLobbyManager : MonoBehaviour
{
    public EOSPrivateLobbyManager(IntPtr pointer) : base(pointer) { }

    public static EOSPrivateLobbyManager instance { get; private set; }

    /// <summary>The host's own lobby, as the service keeps it.</summary>
    internal readonly LobbyDetails hosted = new LobbyDetails();

    private void Awake() => instance = this;

    /// <summary>Makes the host's lobby: its name, the game's version and, when set, its password.</summary>
    internal void CreateLobby(string name, string password)
    {
        var update = new LobbyModification();
        UpdateAttribute(update, "name", name);
        UpdateAttribute(update, "version", Application.version);
        if (!string.IsNullOrEmpty(password)) UpdateAttribute(update, "password", password);
        foreach (var pair in update.attributes) hosted.attributes[pair.Key] = pair.Value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAttribute(LobbyModification update, string key, string value) => update.attributes[key] = value;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public LobbyInfo ConvertToLobbyInfo(LobbyDetails details) => new LobbyInfo
    {
        hasPassword = LobbyDetailsExtensions.TryGetStringAttribute(details, "password") != null,
    };
}

namespace Mirror
{
    /// <summary>The join request: the game's version and the player's name.</summary>
    public class InitialialAuthRequestMessage : Il2CppSystem.Object
    {
        public string versionNumber { get; set; }
        public string displayName { get; set; }
    }

    public static class GeneratedNetworkCode
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void _Write_InitialialAuthRequestMessage(NetworkWriter writer, InitialialAuthRequestMessage value)
        {
            writer.WriteString(value.versionNumber);
            writer.WriteString(value.displayName);
        }

        public static InitialialAuthRequestMessage _Read_InitialialAuthRequestMessage(NetworkReader reader) =>
            new InitialialAuthRequestMessage { versionNumber = reader.ReadString(), displayName = reader.ReadString() };
    }
}

namespace Mirror.Authenticators
{
    /// <summary>The host's check of a join request: the same game version is let in, anything else refused.</summary>
    public class HouseAuthenticator : MonoBehaviour
    {
        internal const ushort Request = 9, Answer = 10;

        public HouseAuthenticator(IntPtr pointer) : base(pointer) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnInitialAuthRequestMessage(NetworkConnectionToClient conn, InitialialAuthRequestMessage msg)
        {
            if (msg.versionNumber != Application.version)
            {
                DenyEntry(conn, 1, $"Your game version {msg.versionNumber} is not the host's {Application.version}.");
                return;
            }
            conn.isAuthenticated = true;
            conn.authenticationData = new AuthenticatedCredentials { displayName = msg.displayName };
            Send(conn, true, 0, "");
        }

        /// <summary>Turns the player away with the reason, and closes the connection.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DenyEntry(NetworkConnectionToClient conn, byte code, string message)
        {
            Send(conn, false, code, message);
            conn.Disconnect();
        }

        private static void Send(NetworkConnection conn, bool accepted, byte code, string message)
        {
            var w = new NetworkWriter();
            w.WriteUShort(Answer);
            w.WriteBool(accepted);
            w.WriteByte(code);
            w.WriteString(message);
            conn.Send(w.ToArraySegment(), 0);
        }
    }
}

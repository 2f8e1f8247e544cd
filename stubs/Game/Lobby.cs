// Stand-in for the game's lobby and joining: the host makes its lobby and answers a joining player's
// questions (the lobby's attributes, the join request); a joining player reads the lobby, types its
// password on the password screen when it has one, then sends the join request and, let in, is ready.
using BepInEx.Logging;
using Mirror;
using Mirror.Authenticators;
using UnityEngine;

namespace StandInGame
{
    internal static class Lobby
    {
        private const ushort DetailsRequest = 7, Details = 8;

        private static T Manager<T>() where T : Component => World.Find("GameManagers").GetComponent<T>();

        internal static void Host(string password)
        {
            Manager<EOSPrivateLobbyManager>().CreateLobby("Lobby", password);
            NetworkServer.handlers[DetailsRequest] = new NetworkMessageDelegate((conn, reader, channel) =>
            {
                var w = new NetworkWriter();
                w.WriteUShort(Details);
                var attributes = EOSPrivateLobbyManager.instance.hosted.attributes;
                w.WriteInt(attributes.Count);
                foreach (var pair in attributes) { w.WriteString(pair.Key); w.WriteString(pair.Value); }
                conn.Send(w.ToArraySegment(), 0);
            });
            NetworkServer.handlers[HouseAuthenticator.Request] = new NetworkMessageDelegate((conn, reader, channel) =>
                Manager<HouseAuthenticator>().OnInitialAuthRequestMessage((NetworkConnectionToClient)conn, GeneratedNetworkCode._Read_InitialialAuthRequestMessage(reader)));
        }

        internal static void Join(string address, int port, string name, ManualLogSource log)
        {
            NetworkClient.handlers[Details] = new NetworkMessageDelegate((conn, reader, channel) =>
            {
                var details = new LobbyDetails();
                for (int n = reader.ReadInt(); n > 0; n--) details.attributes[reader.ReadString()] = reader.ReadString();
                LobbyInfo info = EOSPrivateLobbyManager.instance.ConvertToLobbyInfo(details);
                if (!info.hasPassword) { Request(name); return; }
                log.LogInfo("the lobby has a password");
                World.Find("Menus/PasswordMenu").GetComponent<PasswordMenu>().Ask(LobbyDetailsExtensions.TryGetStringAttribute(details, "password"),
                    () => Request(name),
                    () => { log.LogInfo("stopped joining"); NetworkClient.connection?.Disconnect(); });
            });
            NetworkClient.handlers[HouseAuthenticator.Answer] = new NetworkMessageDelegate((conn, reader, channel) =>
            {
                bool accepted = reader.ReadBool();
                byte code = reader.ReadByte();
                string message = reader.ReadString();
                if (accepted) NetworkClient.Ready();
                else log.LogWarning($"the host turned the join away (code {code}): {message}");
            });
            NetworkClient.Connect(address, port);
            var ask = new NetworkWriter();
            ask.WriteUShort(DetailsRequest);
            NetworkClient.Send(ask.ToArraySegment());
        }

        /// <summary>The join request, written by Mirror's generated writer.</summary>
        private static void Request(string name)
        {
            var w = new NetworkWriter();
            w.WriteUShort(HouseAuthenticator.Request);
            GeneratedNetworkCode._Write_InitialialAuthRequestMessage(w, new InitialialAuthRequestMessage { versionNumber = Application.version, displayName = name });
            NetworkClient.Send(w.ToArraySegment());
        }
    }
}

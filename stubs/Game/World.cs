// Stand-in for the game's world: loads world.json into the scene, registers the ticketed pieces, keeps
// the player prefab, spawns players and finds objects by scene path.
using System.Collections.Generic;
using System.IO;
using Mirror;
using StandIn;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandInGame
{
    internal static class World
    {
        private static GameObject playerPrefab;

        internal static void Load(string file)
        {
            SceneData scene = Engine.LoadScene("World");
            Dictionary<string, Object> assets = SceneFile.Read(File.ReadAllText(file), scene);
            playerPrefab = (GameObject)assets["PlayerCharacter"];
            NetworkIdentity identity = playerPrefab.GetComponent<NetworkIdentity>();
            NetworkClient.prefabs[identity.assetId] = playerPrefab;
            LobbyNetworking.TicketOffice.RegisterAll();
            // The game has its first save loaded.
            SaveManager.instance.folder = Path.Combine(Application.persistentDataPath, "Saves");
            SaveManager.instance.currentData = new SaveData { filenameUid = "Save1" };
        }

        /// <summary>The host makes a player for a connection and spawns it for everyone.</summary>
        internal static void SpawnPlayer(NetworkConnectionToClient owner)
        {
            Transform spawn = Find("SpawnPoint")?.transform;
            GameObject player = (GameObject)Object.Instantiate(playerPrefab, spawn != null ? spawn.position : Vector3.zero, Quaternion.identity);
            NetworkServer.Spawn(player, owner);
            int count = 0;
            foreach (PlayerNetworking p in Resources.FindObjectsOfTypeAll<PlayerNetworking>())
                if (p.gameObject.scene.IsValid()) count++;
            PlayerNetworking.playerCount = count;
        }

        /// <summary>An object by its path from a root of a loaded scene, "Root/Child/Grandchild".</summary>
        internal static GameObject Find(string path)
        {
            string[] parts = path.Split('/', 2);
            var scenes = new List<SceneData>(Engine.Scenes) { Engine.DontDestroyScene };
            foreach (SceneData scene in scenes)
                foreach (GameObject root in scene.roots)
                {
                    if (root.name != parts[0]) continue;
                    if (parts.Length == 1) return root;
                    Transform found = root.transform.Find(parts[1]);
                    if (found != null) return found.gameObject;
                }
            return null;
        }
    }
}

// Stand-in for Mirror, the game's networking library: the server and client state, connections, raw
// messages dispatched by their ushort id to the handler tables, readers and writers, spawning (scene
// objects by sceneId, others from registered prefabs) and the network clock, which a client sets from the
// host's. Two game processes talk over one loopback TCP link (StandIn.Link); the host is also its own
// client, as in Mirror's host mode.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Mirror
{
    /// <summary>A raw message handler, made from a managed delegate as the interop layer allows.</summary>
    public class NetworkMessageDelegate : Il2CppSystem.Object
    {
        private readonly Action<NetworkConnection, NetworkReader, int> action;

        public NetworkMessageDelegate(Action<NetworkConnection, NetworkReader, int> action) { this.action = action; }

        public static implicit operator NetworkMessageDelegate(Action<NetworkConnection, NetworkReader, int> action) =>
            action == null ? null : new NetworkMessageDelegate(action);

        public void Invoke(NetworkConnection conn, NetworkReader reader, int channelId) => action(conn, reader, channelId);
    }

    public class NetworkWriter
    {
        private readonly MemoryStream data = new MemoryStream();

        public void WriteByte(byte value) => data.WriteByte(value);
        public void WriteBytes(Il2CppStructArray<byte> buffer, int offset, int count) => data.Write(buffer, offset, count);
        public void WriteBytes(byte[] buffer, int offset, int count) => data.Write(buffer, offset, count);
        public void WriteUShort(ushort value) { WriteByte((byte)value); WriteByte((byte)(value >> 8)); }
        public void WriteUInt(uint value) { for (int i = 0; i < 4; i++) WriteByte((byte)(value >> (8 * i))); }
        public void WriteULong(ulong value) { for (int i = 0; i < 8; i++) WriteByte((byte)(value >> (8 * i))); }
        public void WriteInt(int value) => WriteUInt((uint)value);
        public void WriteFloat(float value) => WriteUInt(BitConverter.SingleToUInt32Bits(value));
        public void WriteBool(bool value) => WriteByte(value ? (byte)1 : (byte)0);

        public void WriteString(string value)
        {
            byte[] bytes = value == null ? null : System.Text.Encoding.UTF8.GetBytes(value);
            WriteInt(bytes == null ? -1 : bytes.Length);
            if (bytes != null) WriteBytes(bytes, 0, bytes.Length);
        }

        public void WriteVector3(Vector3 v) { WriteFloat(v.x); WriteFloat(v.y); WriteFloat(v.z); }
        public void WriteQuaternion(Quaternion q) { WriteFloat(q.x); WriteFloat(q.y); WriteFloat(q.z); WriteFloat(q.w); }

        public ArraySegment<byte> ToArraySegment() => new ArraySegment<byte>(data.ToArray());
    }

    public class NetworkReader
    {
        private readonly byte[] data;
        private int position;

        public NetworkReader(ArraySegment<byte> segment) { data = segment.ToArray(); }

        public int Remaining => data.Length - position;

        public byte ReadByte()
        {
            if (position >= data.Length) throw new EndOfStreamException("ReadByte out of range");
            return data[position++];
        }

        public void ReadBytes(Il2CppStructArray<byte> into, int count)
        {
            if (count > Remaining) throw new EndOfStreamException("ReadBytes out of range");
            for (int i = 0; i < count; i++) into[i] = data[position++];
        }

        public ushort ReadUShort() => (ushort)(ReadByte() | (ReadByte() << 8));
        public uint ReadUInt() { uint v = 0; for (int i = 0; i < 4; i++) v |= (uint)ReadByte() << (8 * i); return v; }
        public ulong ReadULong() { ulong v = 0; for (int i = 0; i < 8; i++) v |= (ulong)ReadByte() << (8 * i); return v; }
        public int ReadInt() => (int)ReadUInt();
        public float ReadFloat() => BitConverter.UInt32BitsToSingle(ReadUInt());
        public bool ReadBool() => ReadByte() != 0;

        public string ReadString()
        {
            int length = ReadInt();
            if (length < 0) return null;
            if (length > Remaining) throw new EndOfStreamException("ReadString out of range");
            string s = System.Text.Encoding.UTF8.GetString(data, position, length);
            position += length;
            return s;
        }

        public Vector3 ReadVector3() => new Vector3(ReadFloat(), ReadFloat(), ReadFloat());
        public Quaternion ReadQuaternion() => new Quaternion(ReadFloat(), ReadFloat(), ReadFloat(), ReadFloat());
    }

    public class NetworkConnection : Il2CppSystem.Object
    {
        internal StandIn.Link link;

        public int connectionId { get; internal set; }
        public bool isReady { get; set; }
        public bool isAuthenticated { get; set; }
        public NetworkIdentity identity { get; internal set; }
        public object authenticationData { get; set; }

        /// <summary>Sends a whole message: its ushort id, then its payload.</summary>
        public virtual void Send(ArraySegment<byte> segment, int channelId = 0) => link?.Send(segment.ToArray());

        public void Disconnect() => link?.Close();
    }

    public class NetworkConnectionToClient : NetworkConnection
    {
        public NetworkConnectionToClient(int connectionId) { this.connectionId = connectionId; }
    }

    /// <summary>The host's connection to its own client: messages are handled in this process.</summary>
    public class LocalConnectionToClient : NetworkConnectionToClient
    {
        public LocalConnectionToClient() : base(0) { isReady = true; isAuthenticated = true; }
        /// <summary>
        /// Here the host's own client handles the message at once, inside this call; Mirror's local
        /// connection queues it for its next update instead.
        /// </summary>
        public override void Send(ArraySegment<byte> segment, int channelId = 0) => NetworkClient.Receive(segment.ToArray());
    }

    /// <summary>What a connection's authenticator accepted.</summary>
    public class AuthenticatedCredentials
    {
        public string displayName { get; set; }
    }

    public static class NetworkConnectionToClientExtension
    {
        public static AuthenticatedCredentials GetAuthedCredentials(NetworkConnectionToClient conn) =>
            conn.authenticationData as AuthenticatedCredentials ?? new AuthenticatedCredentials();
    }

    public class NetworkIdentity : MonoBehaviour
    {
        public NetworkIdentity(IntPtr pointer) : base(pointer) { }

        public ulong sceneId;
        public uint assetId;
        [NonSerialized] private uint id;
        [NonSerialized] internal bool hasSpawned;

        public uint netId { get => id; internal set => id = value; }
        public bool isLocalPlayer => NetworkClient.localPlayer == this;
        public NetworkConnectionToClient connectionToClient { get; internal set; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkBehaviour(IntPtr pointer) : base(pointer) { }

        public NetworkIdentity netIdentity => GetComponent<NetworkIdentity>();
        public bool isLocalPlayer => netIdentity != null && netIdentity.isLocalPlayer;
        public NetworkConnectionToClient connectionToClient => netIdentity?.connectionToClient;

        /// <summary>Marks the behaviour's synced values as changed: the host sends them to every client again.</summary>
        public void SetDirty()
        {
            // Unlike Mirror, which marks dirty bits and sends the changes at the behaviour's sync
            // interval, this stub sends all of the behaviour's synced values on every call. It
            // does so only while the server is active and the object has a net id.
            if (NetworkServer.active && netIdentity != null && netIdentity.netId != 0) NetworkServer.SendSyncVars(this, null, false);
        }

        /// <summary>The behaviour's synced values, as the host writes them for the clients.</summary>
        protected internal virtual void SerializeSyncVars(NetworkWriter writer) { }

        /// <summary>A client takes the host's values; with the object's spawn (initialState) no hooks run, as in Mirror.</summary>
        protected internal virtual void DeserializeSyncVars(NetworkReader reader, bool initialState) { }
    }

    /// <summary>The messages Mirror itself sends, by id.</summary>
    internal static class MessageIds
    {
        internal const ushort Spawn = 1, Destroy = 2, Ready = 3, SyncVars = 4, Time = 5;
    }

    public static class NetworkServer
    {
        public static bool active { get; private set; }
        public static LocalConnectionToClient localConnection { get; private set; }
        public static readonly Il2CppSystem.Collections.Generic.Dictionary<int, NetworkConnectionToClient> connections = new();
        public static readonly Il2CppSystem.Collections.Generic.Dictionary<ushort, NetworkMessageDelegate> handlers = new();
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();

        /// <summary>A player joined, is ready (authenticated and in the world) or left: the game answers these.</summary>
        public static Action<NetworkConnectionToClient> OnConnected, OnReady, OnDisconnected;

        private static uint lastNetId;
        private static int lastConnectionId;
        private static TcpListener listener;
        private static readonly ConcurrentQueue<Action> inbox = new ConcurrentQueue<Action>();

        /// <summary>Starts the host: the server, its own client, and a listener for other players.</summary>
        public static void StartHost(string address, int port)
        {
            active = true;
            localConnection = new LocalConnectionToClient();
            connections[0] = localConnection;
            NetworkClient.StartLocal(localConnection);
            // An authenticated client that is ready gets every object spawned so far.
            handlers[MessageIds.Ready] = new NetworkMessageDelegate((conn, reader, channel) =>
            {
                if (!conn.isAuthenticated || conn.isReady) return;
                conn.isReady = true;
                // The client's network clock follows the host's.
                var time = new NetworkWriter();
                time.WriteUShort(MessageIds.Time);
                time.WriteULong(BitConverter.DoubleToUInt64Bits(NetworkTime.time));
                conn.Send(time.ToArraySegment(), 0);
                foreach (NetworkIdentity identity in spawned.Values)
                    if (identity != null) SendSpawnMessage(identity, conn);
                OnReady?.Invoke((NetworkConnectionToClient)conn);
            });
            if (port <= 0) return;
            listener = new TcpListener(IPAddress.Parse(address), port);
            listener.Start();
            new Thread(Accept) { IsBackground = true, Name = "StandIn server" }.Start();
        }

        private static void Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                var conn = new NetworkConnectionToClient(Interlocked.Increment(ref lastConnectionId));
                conn.link = new StandIn.Link(client,
                    bytes => inbox.Enqueue(() => Dispatch(conn, bytes)),
                    () => inbox.Enqueue(() => Drop(conn)));
                inbox.Enqueue(() =>
                {
                    connections[conn.connectionId] = conn;
                    OnConnected?.Invoke(conn);
                });
            }
        }

        private static void Drop(NetworkConnectionToClient conn)
        {
            if (!connections.Remove(conn.connectionId)) return;
            OnDisconnected?.Invoke(conn);
            if (conn.identity != null) Destroy(conn.identity.gameObject);
        }

        internal static void Dispatch(NetworkConnection conn, byte[] bytes)
        {
            var reader = new NetworkReader(new ArraySegment<byte>(bytes));
            ushort id = reader.ReadUShort();
            if (handlers.TryGetValue(id, out NetworkMessageDelegate handler)) handler.Invoke(conn, reader, 0);
            else Debug.LogWarning($"[Mirror] server: no handler for message {id}");
        }

        /// <summary>Runs what arrived from the players, on the main thread, once a frame.</summary>
        public static void Update()
        {
            while (inbox.TryDequeue(out Action a)) a();
        }


        public static void SendToReady(ArraySegment<byte> message)
        {
            foreach (var entry in connections) if (entry.Value.isReady) entry.Value.Send(message, 0);
        }

        /// <summary>Gives the object a net id and spawns it on every ready client.</summary>
        public static void Spawn(GameObject obj, NetworkConnectionToClient owner = null)
        {
            if (!active) throw new InvalidOperationException("SpawnObject for " + obj.name + ", NetworkServer is not active. Cannot spawn objects without an active server.");
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            if (identity == null) throw new InvalidOperationException("SpawnObject " + obj.name + " has no NetworkIdentity. Please add a NetworkIdentity to " + obj.name);
            if (identity.netId != 0) return;
            identity.netId = ++lastNetId;
            identity.hasSpawned = true;
            identity.connectionToClient = owner;
            if (owner != null) owner.identity = identity;
            // The host's own client shares the server's objects.
            if (owner != null && owner == localConnection) NetworkClient.localPlayer = identity;
            spawned[identity.netId] = identity;
            NetworkClient.spawned[identity.netId] = identity;
            foreach (var entry in connections)
                if (entry.Value.isReady && entry.Value != localConnection) SendSpawnMessage(identity, entry.Value);
        }

        public static void SendSpawnMessage(NetworkIdentity identity, NetworkConnection conn)
        {
            var w = new NetworkWriter();
            w.WriteUShort(MessageIds.Spawn);
            w.WriteUInt(identity.netId);
            w.WriteULong(identity.sceneId);
            w.WriteUInt(identity.assetId);
            w.WriteBool(identity.connectionToClient == conn);
            w.WriteVector3(identity.transform.position);
            w.WriteQuaternion(identity.transform.rotation);
            conn.Send(w.ToArraySegment(), 0);
            foreach (NetworkBehaviour behaviour in identity.GetComponents<NetworkBehaviour>()) SendSyncVars(behaviour, conn, true);
        }

        /// <summary>A behaviour's synced values, to one connection or to every ready client.</summary>
        internal static void SendSyncVars(NetworkBehaviour behaviour, NetworkConnection only, bool initialState)
        {
            var w = new NetworkWriter();
            w.WriteUShort(MessageIds.SyncVars);
            w.WriteUInt(behaviour.netIdentity.netId);
            w.WriteInt(Array.IndexOf(behaviour.GetComponents<NetworkBehaviour>().ToArray(), behaviour));
            w.WriteBool(initialState);
            behaviour.SerializeSyncVars(w);
            if (only != null) only.Send(w.ToArraySegment(), 0);
            else foreach (var entry in connections)
                    if (entry.Value.isReady && entry.Value != localConnection) entry.Value.Send(w.ToArraySegment(), 0);
        }

        public static void Destroy(GameObject obj)
        {
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            if (identity != null && identity.netId != 0)
            {
                var w = new NetworkWriter();
                w.WriteUShort(MessageIds.Destroy);
                w.WriteUInt(identity.netId);
                foreach (var entry in connections)
                    if (entry.Value != localConnection) entry.Value.Send(w.ToArraySegment(), 0);
                spawned.Remove(identity.netId);
            }
            UnityEngine.Object.Destroy(obj);
        }
    }

    public static class NetworkClient
    {
        public static bool active { get; private set; }
        public static NetworkConnection connection { get; private set; }
        public static NetworkIdentity localPlayer { get; set; }
        public static readonly Il2CppSystem.Collections.Generic.Dictionary<ulong, NetworkIdentity> spawnableObjects = new();
        public static readonly Il2CppSystem.Collections.Generic.Dictionary<ushort, NetworkMessageDelegate> handlers = new();
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        public static readonly Dictionary<uint, GameObject> prefabs = new Dictionary<uint, GameObject>();

        /// <summary>The host is gone: the game answers this.</summary>
        public static Action OnDisconnected;

        private static readonly ConcurrentQueue<Action> inbox = new ConcurrentQueue<Action>();

        internal static void StartLocal(NetworkConnection toServer)
        {
            active = true;
            connection = toServer;
        }

        /// <summary>Connects to a host over the loopback link.</summary>
        public static void Connect(string address, int port)
        {
            var client = new TcpClient();
            client.Connect(address, port);
            var conn = new NetworkConnection();
            conn.link = new StandIn.Link(client,
                bytes => inbox.Enqueue(() => Receive(bytes)),
                () => inbox.Enqueue(() => { active = false; connection = null; OnDisconnected?.Invoke(); }));
            connection = conn;
            active = true;
            RegisterBuiltIns();
        }

        /// <summary>Tells the host this client is in the world (after it was let in).</summary>
        public static void Ready()
        {
            // Unlike Mirror's NetworkClient.Ready, which returns a bool and refuses when the
            // connection is missing or already ready, this stub makes no check and returns
            // nothing.
            connection.isReady = true;
            var w = new NetworkWriter();
            w.WriteUShort(MessageIds.Ready);
            connection.Send(w.ToArraySegment(), 0);
        }

        private static void RegisterBuiltIns()
        {
            handlers[MessageIds.Spawn] = new NetworkMessageDelegate((conn, reader, channel) => OnSpawn(reader));
            handlers[MessageIds.SyncVars] = new NetworkMessageDelegate((conn, reader, channel) =>
            {
                if (!spawned.TryGetValue(reader.ReadUInt(), out NetworkIdentity identity) || identity == null) return;
                NetworkBehaviour[] behaviours = identity.GetComponents<NetworkBehaviour>().ToArray();
                int index = reader.ReadInt();
                bool initial = reader.ReadBool();
                if (index >= 0 && index < behaviours.Length) behaviours[index].DeserializeSyncVars(reader, initial);
            });
            handlers[MessageIds.Time] = new NetworkMessageDelegate((conn, reader, channel) =>
                NetworkTime.offset = BitConverter.UInt64BitsToDouble(reader.ReadULong()) - Time.unscaledTimeAsDouble);
            handlers[MessageIds.Destroy] = new NetworkMessageDelegate((conn, reader, channel) =>
            {
                if (spawned.Remove(reader.ReadUInt(), out NetworkIdentity identity) && identity != null)
                {
                    if (identity.sceneId != 0) identity.gameObject.SetActive(false);
                    else UnityEngine.Object.Destroy(identity.gameObject);
                }
            });
        }

        private static void OnSpawn(NetworkReader reader)
        {
            uint netId = reader.ReadUInt();
            ulong sceneId = reader.ReadULong();
            uint assetId = reader.ReadUInt();
            bool owned = reader.ReadBool();
            Vector3 position = reader.ReadVector3();
            Quaternion rotation = reader.ReadQuaternion();
            // An object already spawned here is only brought up to date.
            spawned.TryGetValue(netId, out NetworkIdentity identity);
            if (identity == null && sceneId != 0)
            {
                if (!spawnableObjects.TryGetValue(sceneId, out identity) || identity == null)
                {
                    Debug.LogWarning($"[Mirror] client: spawn scene object not found for {sceneId:X}");
                    return;
                }
                spawnableObjects.Remove(sceneId);
                identity.gameObject.SetActive(true);
            }
            else if (identity == null && prefabs.TryGetValue(assetId, out GameObject prefab))
                identity = UnityEngine.Object.Instantiate(prefab, position, rotation).GetComponent<NetworkIdentity>();
            if (identity == null) return;
            identity.netId = netId;
            identity.transform.position = position;
            identity.transform.rotation = rotation;
            spawned[netId] = identity;
            if (owned) localPlayer = identity;
        }

        /// <summary>Dispatches one message from the server by its id.</summary>
        internal static void Receive(byte[] bytes)
        {
            var reader = new NetworkReader(new ArraySegment<byte>(bytes));
            ushort id = reader.ReadUShort();
            if (handlers.TryGetValue(id, out NetworkMessageDelegate handler)) handler.Invoke(connection, reader, 0);
            else if (!NetworkServer.active) Debug.LogWarning($"[Mirror] client: no handler for message {id}");
        }

        /// <summary>Runs what arrived from the host, on the main thread, once a frame.</summary>
        public static void Update()
        {
            while (inbox.TryDequeue(out Action a)) a();
        }

        /// <summary>Sends a message to the server; the host's own client hands it over directly.</summary>
        public static void Send(ArraySegment<byte> message)
        {
            if (NetworkServer.active) NetworkServer.Dispatch(NetworkServer.localConnection, message.ToArray());
            else connection?.Send(message, 0);
        }
    }

    public static class NetworkTime
    {
        /// <summary>The host's clock: its unscaled time, which clients follow through their offset.</summary>
        public static double offset;
        /// <summary>
        /// The offset is set once, from the host's time in the Time message it sends when the
        /// client becomes ready, with no allowance for transit delay. Mirror keeps adjusting its
        /// network time from the server for as long as the client is connected.
        /// </summary>
        public static double time => Time.unscaledTimeAsDouble + offset;
    }
}

namespace StandIn
{
    /// <summary>One TCP link: frames are a four-byte length and the message; a reader thread hands them on.</summary>
    public sealed class Link
    {
        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly object sendLock = new object();

        public Link(TcpClient client, Action<byte[]> received, Action closed)
        {
            this.client = client;
            client.NoDelay = true;
            stream = client.GetStream();
            new Thread(() =>
            {
                try
                {
                    var header = new byte[4];
                    while (ReadFully(header))
                    {
                        var body = new byte[BitConverter.ToInt32(header, 0)];
                        if (!ReadFully(body)) break;
                        received(body);
                    }
                }
                catch (Exception) { }
                closed();
            }) { IsBackground = true, Name = "StandIn link" }.Start();
        }

        private bool ReadFully(byte[] buffer)
        {
            for (int read = 0; read < buffer.Length;)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n <= 0) return false;
                read += n;
            }
            return true;
        }

        public void Send(byte[] message)
        {
            try
            {
                lock (sendLock)
                {
                    stream.Write(BitConverter.GetBytes(message.Length), 0, 4);
                    stream.Write(message, 0, message.Length);
                }
            }
            catch (Exception) { Close(); }
        }

        public void Close() { try { client.Close(); } catch (Exception) { } }
    }
}

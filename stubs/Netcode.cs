// Stand-in for the host game's netcode: a host and its clients on this machine joined over TCP,
// named messages handed between them, and the spawn manager's list of spawned objects. Messages
// arrive on a reader thread and are handed to their handlers in the frame step, as the engine does.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public sealed class FastBufferWriter : IDisposable
    {
        internal readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;
        /// <summary>
        /// Size and allocator are ignored and the stream grows as needed, whereas in Netcode for
        /// GameObjects a writer built this way holds only size bytes and a write past them throws.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator) { writer = new BinaryWriter(stream); }
        public void WriteValueSafe(string s) => writer.Write(s ?? "");
        public void Dispose() => writer.Dispose();
    }

    public sealed class FastBufferReader
    {
        private readonly BinaryReader reader;
        internal FastBufferReader(byte[] data) { reader = new BinaryReader(new MemoryStream(data)); }
        public void ReadValueSafe(out string s) => s = reader.ReadString();
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        internal readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        private readonly NetworkManager owner;
        internal CustomMessagingManager(NetworkManager owner) { this.owner = owner; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced) =>
            owner.Send(clientId, name, writer.stream.ToArray());
    }

    public sealed class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        internal ulong lastId;
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; private set; }

        /// <summary>Takes the next id of this machine's session; a host and its clients that
        /// spawn the same level in the same order share the ids.</summary>
        public void Spawn(bool destroyWithScene = false)
        {
            // Any side may spawn here and each process counts its own ids, whereas in Netcode for
            // GameObjects only the server spawns and clients take the id the server sends.
            NetworkSpawnManager sm = NetworkManager.Singleton.SpawnManager;
            NetworkObjectId = ++sm.lastId;
            sm.SpawnedObjects[NetworkObjectId] = this;
            IsSpawned = true;
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject.NetworkObjectId;
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();

        private TcpListener listener;
        private readonly Dictionary<ulong, BinaryWriter> peers = new Dictionary<ulong, BinaryWriter>();
        private readonly ConcurrentQueue<(ulong from, string name, byte[] data)> inbox = new ConcurrentQueue<(ulong, string, byte[])>();
        private ulong nextClient = 1;

        public IReadOnlyList<ulong> ConnectedClientsIds
        {
            get { lock (peers) return new[] { ServerClientId }.Concat(peers.Keys).ToList(); }
        }

        private void Awake()
        {
            Singleton = this;
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        /// <summary>Listens on the loopback address; returns the port (0 picks a free one).</summary>
        public int StartHost(int port)
        {
            // NetworkManager.StartHost takes no port and returns bool, leaving the address to its
            // transport; this stub binds the loopback address itself.
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            IsServer = IsListening = IsConnectedClient = true;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient c = listener.AcceptTcpClient();
                        ulong id;
                        var w = new BinaryWriter(c.GetStream());
                        lock (peers) { id = nextClient++; peers[id] = w; }
                        Write(w, "", BitConverter.GetBytes(id));
                        Read(c, id);
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public void StartClient(string address, int port)
        {
            var c = new TcpClient(address, port);
            lock (peers) peers[ServerClientId] = new BinaryWriter(c.GetStream());
            IsListening = true;
            Read(c, ServerClientId);
        }

        // An empty name is the host's welcome, with the client's id; a closed link enqueues null.
        private void Read(TcpClient c, ulong from) => new Thread(() =>
        {
            var r = new BinaryReader(c.GetStream());
            try { while (true) inbox.Enqueue((from, r.ReadString(), r.ReadBytes(r.ReadInt32()))); }
            catch (Exception) { inbox.Enqueue((from, null, null)); }
        }) { IsBackground = true }.Start();

        private static void Write(BinaryWriter w, string name, byte[] data)
        {
            lock (w) { w.Write(name); w.Write(data.Length); w.Write(data); w.Flush(); }
        }

        internal void Send(ulong clientId, string name, byte[] data)
        {
            BinaryWriter w;
            lock (peers) peers.TryGetValue(clientId, out w);
            if (w == null) return;
            try { Write(w, name, data); } catch (IOException) { }
        }

        private void Update()
        {
            while (inbox.TryDequeue(out var m))
            {
                // A dropped link only removes the peer, or shuts a client down; no
                // OnClientConnectedCallback or OnClientDisconnectCallback is raised here, as
                // NetworkManager raises them.
                if (m.name == null)
                {
                    lock (peers) peers.Remove(m.from);
                    if (!IsServer) Shutdown();
                }
                else if (m.name == "") IsConnectedClient = true;
                else if (CustomMessagingManager.handlers.TryGetValue(m.name, out var h)) h(m.from, new FastBufferReader(m.data));
            }
        }

        public void Shutdown()
        {
            IsServer = IsListening = IsConnectedClient = false;
            listener?.Stop();
            lock (peers) { foreach (var w in peers.Values) w.BaseStream.Close(); peers.Clear(); }
        }

        private void OnDestroy()
        {
            Shutdown();
            if (Singleton == this) Singleton = null;
        }
    }
}

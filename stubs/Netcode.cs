// Stand-in for the engine's network library: a NetworkManager that starts as host or client over a
// TCP connection (Address and Port; port 0 plays alone), spawned NetworkObjects with ids that a
// client gets when it connects and loses when the host despawns them, NetworkBehaviour.NetworkObject,
// and named messages written and read through FastBufferWriter / FastBufferReader, handled in the
// receiver's frame.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid,
        None,
        Temp,
        TempJob,
        Persistent
    }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public enum NetworkDelivery
    {
        Unreliable,
        UnreliableSequenced,
        Reliable,
        ReliableSequenced,
        ReliableFragmentedSequenced
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => _clients;

        /// <summary>The transport's connection data.</summary>
        public string Address = "127.0.0.1";
        public ushort Port;

        internal readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        internal ulong NextObjectId = 1;
        private readonly List<ulong> _clients = new List<ulong>();
        private readonly Dictionary<ulong, TcpClient> _peers = new Dictionary<ulong, TcpClient>();
        private TcpListener _listener;
        private ulong _nextClientId = 1;

        private const byte Approve = 1, Message = 2, SpawnObject = 3, DespawnObject = 4;

        private void Awake()
        {
            Singleton = this;
        }

        public bool StartHost()
        {
            if (Port != 0)
            {
                _listener = new TcpListener(IPAddress.Parse(Address), Port);
                _listener.Start();
            }
            IsServer = true;
            LocalClientId = ServerClientId;
            _clients.Add(ServerClientId);
            CustomMessagingManager = new CustomMessagingManager(this);
            return true;
        }

        /// <summary>Connects to the host, trying again for ten seconds while it is not listening yet.</summary>
        public bool StartClient()
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (true)
            {
                TcpClient tcp = new TcpClient();
                try
                {
                    tcp.Connect(Address, Port);
                    _peers[ServerClientId] = tcp;
                    break;
                }
                catch (SocketException)
                {
                    tcp.Dispose();
                    if (clock.Elapsed.TotalSeconds > 10)
                        return false;
                    Thread.Sleep(100);
                }
            }
            CustomMessagingManager = new CustomMessagingManager(this);
            return true;
        }

        public void Shutdown()
        {
            IsServer = false;
            CustomMessagingManager = null;
            _clients.Clear();
            _listener?.Stop();
            _listener = null;
            foreach (TcpClient peer in _peers.Values)
                peer.Dispose();
            _peers.Clear();
        }

        private void OnDestroy() => Shutdown();

        /// <summary>Takes in new clients, each with every spawned object, and handles what arrived.</summary>
        private void Update()
        {
            while (_listener != null && _listener.Pending())
            {
                ulong id = _nextClientId++;
                _peers[id] = _listener.AcceptTcpClient();
                _clients.Add(id);
                Frame(id, w => { w.Write(Approve); w.Write(id); });
                foreach (NetworkObject spawned in SpawnedObjects.Values.ToArray())
                    Frame(id, w => WriteSpawn(w, spawned));
            }

            foreach (KeyValuePair<ulong, TcpClient> peer in _peers.ToArray())
            {
                try
                {
                    BinaryReader reader = new BinaryReader(peer.Value.GetStream());
                    while (_peers.ContainsKey(peer.Key) && peer.Value.Available > 0)
                        Handle(peer.Key, reader);
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    Drop(peer.Key);
                }
            }
        }

        private void Handle(ulong sender, BinaryReader reader)
        {
            switch (reader.ReadByte())
            {
                case Approve:
                    LocalClientId = reader.ReadUInt64();
                    break;
                case Message:
                    string name = reader.ReadString();
                    byte[] payload = reader.ReadBytes(reader.ReadInt32());
                    CustomMessagingManager?.Receive(name, sender, payload);
                    break;
                case SpawnObject:
                    ReadSpawn(reader);
                    break;
                case DespawnObject:
                    if (SpawnedObjects.TryGetValue(reader.ReadUInt64(), out NetworkObject gone))
                    {
                        gone.IsSpawned = false;
                        SpawnedObjects.Remove(gone.NetworkObjectId);
                        Destroy(gone.gameObject);
                    }
                    break;
            }
        }

        /// <summary>An object is its id, its GameObject's name and each NetworkBehaviour's type and
        /// synchronized fields.</summary>
        private static void WriteSpawn(BinaryWriter w, NetworkObject spawned)
        {
            w.Write(SpawnObject);
            w.Write(spawned.NetworkObjectId);
            w.Write(spawned.gameObject.name);
            NetworkBehaviour[] behaviours = spawned.gameObject.components.OfType<NetworkBehaviour>().ToArray();
            w.Write(behaviours.Length);
            foreach (NetworkBehaviour behaviour in behaviours)
            {
                using (FastBufferWriter data = new FastBufferWriter(64, Allocator.Temp))
                {
                    behaviour.OnSynchronize(data);
                    w.Write(behaviour.GetType().AssemblyQualifiedName);
                    byte[] bytes = data.ToArray();
                    w.Write(bytes.Length);
                    w.Write(bytes);
                }
            }
        }

        private void ReadSpawn(BinaryReader reader)
        {
            ulong id = reader.ReadUInt64();
            GameObject go = new GameObject(reader.ReadString());
            NetworkObject networkObject = go.AddComponent<NetworkObject>();
            networkObject.NetworkObjectId = id;
            networkObject.IsSpawned = true;
            SpawnedObjects[id] = networkObject;
            for (int count = reader.ReadInt32(); count > 0; count--)
            {
                NetworkBehaviour behaviour = (NetworkBehaviour)go.AddComponent(Type.GetType(reader.ReadString(), true));
                behaviour.OnSynchronize(new FastBufferReader(reader.ReadBytes(reader.ReadInt32()), Allocator.Temp));
            }
        }

        internal void Spawned(NetworkObject spawned)
        {
            foreach (ulong peer in _peers.Keys.ToArray())
                Frame(peer, w => WriteSpawn(w, spawned));
        }

        internal void Despawned(ulong id)
        {
            foreach (ulong peer in _peers.Keys.ToArray())
                Frame(peer, w => { w.Write(DespawnObject); w.Write(id); });
        }

        /// <summary>Hands a named message to the peer it is for; a message to no connected peer goes
        /// nowhere.</summary>
        internal void Send(string name, ulong clientId, byte[] payload)
        {
            Frame(clientId, w =>
            {
                w.Write(Message);
                w.Write(name);
                w.Write(payload.Length);
                w.Write(payload);
            });
        }

        private void Frame(ulong peer, Action<BinaryWriter> write)
        {
            if (!_peers.TryGetValue(peer, out TcpClient tcp))
                return;
            try
            {
                MemoryStream frame = new MemoryStream();
                write(new BinaryWriter(frame));
                tcp.GetStream().Write(frame.ToArray(), 0, (int)frame.Length);
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                Drop(peer);
            }
        }

        private void Drop(ulong peer)
        {
            if (_peers.TryGetValue(peer, out TcpClient tcp))
                tcp.Dispose();
            _peers.Remove(peer);
            _clients.Remove(peer);
        }
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager _manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) => _manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            _manager.Send(messageName, clientId, messageStream.ToArray());
        }

        /// <summary>From the host, to every connected client but the host itself.</summary>
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (ulong client in _manager.ConnectedClientsIds)
            {
                if (client != _manager.LocalClientId)
                    _manager.Send(messageName, client, messageStream.ToArray());
            }
        }

        internal void Receive(string name, ulong senderClientId, byte[] payload)
        {
            if (_handlers.TryGetValue(name, out HandleNamedMessageDelegate handler))
                handler(senderClientId, new FastBufferReader(payload, Allocator.Temp));
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        private readonly MemoryStream _stream;
        private readonly BinaryWriter _writer;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            // The allocator and maxSize are ignored, and the stream grows without limit. In
            // Netcode, a maxSize below size fixes the capacity at size, and a safe write past it
            // throws.
            _stream = new MemoryStream(Math.Max(0, size));
            _writer = new BinaryWriter(_stream);
        }

        public void WriteValueSafe(in long value) => _writer.Write(value);
        public void WriteValueSafe(in ulong value) => _writer.Write(value);
        public void WriteValueSafe(in int value) => _writer.Write(value);
        public void WriteValueSafe(in bool value) => _writer.Write(value);
        /// <summary>
        /// oneByteChars is ignored, and the string is written in BinaryWriter's length-prefixed
        /// UTF-8 format; Netcode writes one byte per character when it is set.
        /// </summary>
        public void WriteValueSafe(string s, bool oneByteChars = false) => _writer.Write(s ?? string.Empty);

        public byte[] ToArray() => _stream.ToArray();

        public void Dispose() => _writer?.Dispose();
    }

    public struct FastBufferReader : IDisposable
    {
        private readonly BinaryReader _reader;

        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        {
            _reader = new BinaryReader(new MemoryStream(buffer, offset, length < 0 ? buffer.Length - offset : length));
        }

        public void ReadValueSafe(out long value) => value = _reader.ReadInt64();
        public void ReadValueSafe(out ulong value) => value = _reader.ReadUInt64();
        public void ReadValueSafe(out int value) => value = _reader.ReadInt32();
        public void ReadValueSafe(out bool value) => value = _reader.ReadBoolean();
        /// <summary>
        /// oneByteChars is ignored; the string is read in the format WriteValueSafe produces here.
        /// </summary>
        public void ReadValueSafe(out string s, bool oneByteChars = false) => s = _reader.ReadString();

        public void Dispose() => _reader?.Dispose();
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; internal set; }
        public bool IsSpawned { get; internal set; }

        public void Spawn(bool destroyWithScene = false)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsServer)
                throw new InvalidOperationException("Only the server can spawn objects.");
            NetworkObjectId = manager.NextObjectId++;
            IsSpawned = true;
            manager.SpawnedObjects[NetworkObjectId] = this;
            manager.Spawned(this);
        }

        public void Despawn(bool destroy = true)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (!IsSpawned || manager == null || !manager.IsServer)
                throw new InvalidOperationException("Only the server can despawn a spawned object.");
            IsSpawned = false;
            manager.SpawnedObjects.Remove(NetworkObjectId);
            manager.Despawned(NetworkObjectId);
            if (destroy)
                Destroy(gameObject);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();

        /// <summary>The fields a client gets with the object when it is spawned there.</summary>
        protected internal virtual void OnSynchronize(FastBufferWriter writer)
        {
        }

        protected internal virtual void OnSynchronize(FastBufferReader reader)
        {
        }
    }
}

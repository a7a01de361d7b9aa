// Stand-in for the engine's network library: a NetworkManager that starts as host, spawned
// NetworkObjects with ids, NetworkBehaviour.NetworkObject, and named messages written and read
// through FastBufferWriter / FastBufferReader.
using System;
using System.Collections.Generic;
using System.IO;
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
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => _clients;

        internal readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        internal ulong NextObjectId = 1;
        private readonly List<ulong> _clients = new List<ulong>();

        private void Awake()
        {
            Singleton = this;
        }

        public bool StartHost()
        {
            IsServer = IsClient = IsListening = true;
            LocalClientId = ServerClientId;
            _clients.Add(ServerClientId);
            CustomMessagingManager = new CustomMessagingManager(this);
            return true;
        }

        public void Shutdown()
        {
            IsServer = IsClient = IsListening = false;
            CustomMessagingManager = null;
            _clients.Clear();
        }

        /// <summary>Hands a named message to the peers it is for; with no client connected, a host's
        /// message to clients goes nowhere.</summary>
        internal virtual void Send(string name, ulong clientId, byte[] payload)
        {
        }
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager _manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) => _manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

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
            _stream = new MemoryStream(Math.Max(0, size));
            _writer = new BinaryWriter(_stream);
        }

        public int Length => (int)_stream.Length;

        public void WriteValueSafe(in long value) => _writer.Write(value);
        public void WriteValueSafe(in ulong value) => _writer.Write(value);
        public void WriteValueSafe(in int value) => _writer.Write(value);
        public void WriteValueSafe(in bool value) => _writer.Write(value);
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
        }

        public void Despawn(bool destroy = true)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (!IsSpawned || manager == null || !manager.IsServer)
                throw new InvalidOperationException("Only the server can despawn a spawned object.");
            IsSpawned = false;
            manager.SpawnedObjects.Remove(NetworkObjectId);
            if (destroy)
                Destroy(gameObject);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
    }
}

// Stand-in for the engine's networking (Unity.Netcode, Unity.Collections): one peer per process and
// no sockets. A message to this peer reaches its own handler; what goes to other peers is kept in
// CustomMessagingManager.Sent, and Deliver hands an incoming one to its handler, so a test (or the
// start) plays the other side.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Reliable, UnreliableSequenced }

    public struct ServerRpcParams { }

    public class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
        public bool IsSpawned { get; set; }
        public ulong OwnerClientId { get; set; }
        public bool IsOwner { get; set; }
    }

    /// <summary>Copies share one buffer, as they do in the real one.</summary>
    public struct FastBufferWriter : IDisposable
    {
        private readonly List<byte> bytes;
        public FastBufferWriter(int size, Collections.Allocator allocator) => bytes = new List<byte>(size);
        public void WriteValueSafe<T>(in T value) where T : unmanaged => bytes.AddRange(MemoryMarshal.AsBytes(new ReadOnlySpan<T>(in value)));
        public byte[] ToArray() => bytes.ToArray();
        public void Dispose() { }
    }

    public struct FastBufferReader
    {
        private readonly byte[] bytes;
        private int position;
        public FastBufferReader(byte[] bytes) { this.bytes = bytes; position = 0; }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            value = MemoryMarshal.Read<T>(bytes.AsSpan(position));
            position += Unsafe.SizeOf<T>();
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        /// <summary>The recipient of a message sent to all.</summary>
        public const ulong All = ulong.MaxValue;

        private readonly NetworkManager manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = [];
        public readonly List<(string Name, ulong To, byte[] Bytes)> Sent = [];

        internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate handler) => handlers[name] = handler;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        public void SendNamedMessage(string name, ulong to, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.Reliable)
        {
            if (to == manager.LocalClientId) Deliver(name, to, writer.ToArray());
            else Sent.Add((name, to, writer.ToArray()));
        }

        public void SendNamedMessageToAll(string name, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.Reliable)
        {
            Sent.Add((name, All, writer.ToArray()));
            Deliver(name, manager.LocalClientId, writer.ToArray());
        }

        /// <summary>An incoming message; false when nothing is registered for its name.</summary>
        public bool Deliver(string name, ulong sender, byte[] bytes)
        {
            if (!handlers.TryGetValue(name, out var handler)) return false;
            handler(sender, new FastBufferReader(bytes));
            return true;
        }
    }

    public class NetworkManager
    {
        public static NetworkManager Singleton { get; } = new();
        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        public void StartHost() => Start(true, 0);
        public void StartClient(ulong clientId) => Start(false, clientId);

        // Each start is a new connection, with a messaging manager of its own.
        private void Start(bool server, ulong clientId)
        {
            (IsServer, LocalClientId, IsListening, IsConnectedClient) = (server, clientId, true, true);
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        public void Shutdown()
        {
            (IsServer, IsListening, IsConnectedClient) = (false, false, false);
            CustomMessagingManager = null;
        }
    }
}

// FishNet replacement (not FishNet itself): a small in-process network with the surface the plug-in
// uses. Every broadcast is written to bytes with the GenericWriter registered for its type, read back
// with its GenericReader on delivery, and handed to the handlers registered on the receiving side. A
// host is server and local client in one; remote clients join in-process through Connect.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Object;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet
{
    public static class InstanceFinder
    {
        public static NetworkManager NetworkManager => NetworkManager.Instance;
        public static ServerManager ServerManager => NetworkManager == null ? null : NetworkManager.ServerManager;
        public static bool IsServerStarted => ServerManager?.Started == true;
        public static bool IsClientStarted => NetworkManager != null && NetworkManager.ClientManager.Started;
    }
}

namespace FishNet.Broadcast
{
    public interface IBroadcast { }
}

namespace FishNet.Transporting
{
    public enum Channel : byte { Reliable, Unreliable }
    public struct RemoteConnectionStateArgs { }
}

namespace FishNet.Managing
{
    public sealed class NetworkManager : MonoBehaviour
    {
        internal static NetworkManager Instance;
        readonly Dictionary<ushort, PrefabObjects> collections = new();
        public ServerManager ServerManager { get; }
        public ClientManager ClientManager { get; }

        NetworkManager()
        {
            ServerManager = new ServerManager(this);
            ClientManager = new ClientManager(this);
        }

        void Awake() => Instance = this;

        public T GetPrefabObjects<T>(ushort spawnableCollectionId, bool createIfMissing) where T : PrefabObjects, new()
        {
            if (!collections.TryGetValue(spawnableCollectionId, out PrefabObjects found) && createIfMissing) collections[spawnableCollectionId] = found = new T();
            return (T)found;
        }
    }

    public sealed class ServerManager
    {
        readonly NetworkManager manager;
        readonly List<Delegate> handlers = new();
        readonly List<NetworkConnection> clients = new();
        public bool Started { get; private set; }
        /// <summary>Raised when a remote client joins or leaves.</summary>
        public event Action<NetworkConnection, RemoteConnectionStateArgs> OnRemoteConnectionState;
        internal ServerManager(NetworkManager manager) => this.manager = manager;

        /// <summary>
        /// Started turns true at once here, with no transport. FishNet instead starts the
        /// transport's server and reports Started only once the transport says it is up.
        /// </summary>
        public void StartConnection() => Started = true;
        public void StopConnection(bool sendDisconnectMessage)
        {
            Started = false;
            foreach (NetworkConnection client in clients.ToArray()) Drop(client);
        }

        /// <summary>
        /// A remote client joining in-process under the lowest free client ID, as a transport hands
        /// them out again; what it sends reaches this server's handlers.
        /// </summary>
        public NetworkConnection Connect()
        {
            int id = 1;
            while (clients.Any(c => c.ClientId == id)) id++;
            var connection = new NetworkConnection(id, false, this);
            clients.Add(connection);
            OnRemoteConnectionState?.Invoke(connection, new RemoteConnectionStateArgs());
            return connection;
        }

        internal void Drop(NetworkConnection connection)
        {
            if (clients.Remove(connection)) OnRemoteConnectionState?.Invoke(connection, new RemoteConnectionStateArgs());
        }

        /// <summary>
        /// requireAuthentication is ignored, and there is no authentication here, so every sender
        /// reaches the handler. FishNet, when it is true, drops broadcasts from unauthenticated
        /// clients.
        /// </summary>
        public void RegisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler, bool requireAuthentication = true) where T : struct, IBroadcast => handlers.Add(handler);
        public void UnregisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler) where T : struct, IBroadcast => handlers.Remove(handler);

        /// <summary>To every client: the local one, and each remote one while the server runs.</summary>
        public void Broadcast<T>(T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            byte[] data = Serializer.Write(message);
            // Delivery happens inside this call, and the local client gets the message even while
            // the server is stopped. FishNet sends through the transport, so messages arrive on a
            // later tick, and a stopped server sends nothing.
            manager.ClientManager.Receive<T>(data, channel);
            if (Started) foreach (NetworkConnection client in clients) client.Received.Add(Serializer.Read<T>(data));
        }

        public void Broadcast<T>(NetworkConnection connection, T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            byte[] data = Serializer.Write(message);
            if (connection.IsLocalClient) manager.ClientManager.Receive<T>(data, channel);
            else connection.Received.Add(Serializer.Read<T>(data));
        }

        internal void Receive<T>(NetworkConnection from, byte[] data, Channel channel)
        {
            if (!Started) return;
            T message = Serializer.Read<T>(data);
            foreach (var handler in handlers.OfType<Action<NetworkConnection, T, Channel>>().ToArray()) handler(from, message, channel);
        }

        /// <summary>
        /// Only the ID, the owner and the server flag are set. Unlike FishNet, no OnStartServer or
        /// other network callbacks run, and spawning goes ahead even while the server is stopped.
        /// </summary>
        public void Spawn(GameObject go, NetworkConnection ownerConnection = null)
        {
            NetworkObject networkObject = go.GetComponent<NetworkObject>();
            // As in FishNet, the ID of an object that is gone is handed out again.
            int id = 1;
            while (UnityEngine.Object.FindObjectsByType<NetworkObject>(FindObjectsInactive.Include).Any(n => n.ObjectId == id)) id++;
            networkObject.ObjectId = id;
            networkObject.Owner = ownerConnection;
            foreach (NetworkBehaviour behaviour in networkObject.GetComponentsInChildren<NetworkBehaviour>(true)) behaviour.IsServerInitialized = Started;
        }

        public void Despawn(GameObject go) => UnityEngine.Object.Destroy(go);
    }

    public sealed class ClientManager
    {
        readonly NetworkManager manager;
        readonly List<Delegate> handlers = new();
        public bool Started { get; private set; }
        /// <summary>What this process sent while no server runs in it, read back, for whoever plays the server.</summary>
        public readonly List<object> Sent = new();
        /// <summary>This process's own connection to the server.</summary>
        public NetworkConnection Connection { get; }
        internal ClientManager(NetworkManager manager)
        {
            this.manager = manager;
            Connection = new NetworkConnection(0, true, manager.ServerManager);
        }

        public void StartConnection() => Started = true;
        public void RegisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast => handlers.Add(handler);
        public void UnregisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast => handlers.Remove(handler);
        /// <summary>
        /// Sends whether or not this client has started, unlike FishNet, which refuses to send
        /// while the client is inactive.
        /// </summary>
        public void Broadcast<T>(T message, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            byte[] data = Serializer.Write(message);
            if (manager.ServerManager.Started) manager.ServerManager.Receive<T>(Connection, data, channel);
            else Sent.Add(Serializer.Read<T>(data));
        }

        internal void Receive<T>(byte[] data, Channel channel)
        {
            if (!Started) return;
            T message = Serializer.Read<T>(data);
            foreach (var handler in handlers.OfType<Action<T, Channel>>().ToArray()) handler(message, channel);
        }
    }
}

namespace FishNet.Managing.Object
{
    public class PrefabObjects
    {
        public readonly List<NetworkObject> Prefabs = new();
        public int GetObjectCount() => Prefabs.Count;
        public void AddObject(NetworkObject networkObject, bool checkForDuplicates = false, bool initializeAdded = true)
        {
            if (!checkForDuplicates || !Prefabs.Contains(networkObject)) Prefabs.Add(networkObject);
        }
    }

    public sealed class SinglePrefabObjects : PrefabObjects { }
}

namespace FishNet.Connection
{
    public sealed class NetworkConnection
    {
        readonly ServerManager server;
        public int ClientId { get; }
        public bool IsLocalClient { get; }
        /// <summary>What the server sent to this remote client, read back, for whoever plays it.</summary>
        public readonly List<object> Received = new();
        internal NetworkConnection(int clientId, bool isLocalClient, ServerManager server)
        {
            ClientId = clientId;
            IsLocalClient = isLocalClient;
            this.server = server;
        }

        public void Disconnect(bool immediately) => server.Drop(this);

        /// <summary>Sent by the client playing this connection.</summary>
        public void Broadcast<T>(T message) where T : struct, IBroadcast => server.Receive<T>(this, Serializer.Write(message), Channel.Reliable);
    }
}

namespace FishNet.Object
{
    public sealed class NetworkObject : MonoBehaviour
    {
        public int ObjectId { get; internal set; }
        public NetworkConnection Owner { get; internal set; }
        public bool IsSpawnable { get; private set; }
        public void SetIsSpawnable(bool value) => IsSpawnable = value;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsServerInitialized { get; internal set; }
        public NetworkConnection Owner => GetComponentInParent<NetworkObject>()?.Owner;
    }
}

namespace FishNet.Object.Synchronizing
{
    /// <summary>
    /// A plain value here: nothing is sent to clients and there is no OnChange event, unlike
    /// FishNet's SyncVar.
    /// </summary>
    public sealed class SyncVar<T>
    {
        public T Value { get; set; }
    }
}

namespace FishNet.Serializing
{
    public sealed class Writer
    {
        readonly MemoryStream stream = new();
        readonly BinaryWriter writer;
        public Writer() => writer = new BinaryWriter(stream);
        public void WriteString(string value)
        {
            writer.Write(value != null);
            if (value != null) writer.Write(value);
        }
        internal byte[] ToArray() => stream.ToArray();
    }

    public sealed class Reader
    {
        readonly BinaryReader reader;
        internal Reader(byte[] data) => reader = new BinaryReader(new MemoryStream(data));
        public string ReadStringAllocated() => reader.ReadBoolean() ? reader.ReadString() : null;
    }

    public static class GenericWriter<T>
    {
        internal static Action<Writer, T> Write;
        public static void SetWrite(Action<Writer, T> write) => Write = write;
    }

    public static class GenericReader<T>
    {
        internal static Func<Reader, T> Read;
        public static void SetRead(Func<Reader, T> read) => Read = read;
    }

    internal static class Serializer
    {
        internal static byte[] Write<T>(T message)
        {
            var writer = new Writer();
            (GenericWriter<T>.Write ?? throw new InvalidOperationException("No writer registered for " + typeof(T).Name + "."))(writer, message);
            return writer.ToArray();
        }
        internal static T Read<T>(byte[] data) => (GenericReader<T>.Read ?? throw new InvalidOperationException("No reader registered for " + typeof(T).Name + "."))(new Reader(data));
    }
}

// Stand-in for Netcode for GameObjects: a host or a client over the NetworkTransport beside the NetworkManager, with
// connection approval, connected and disconnected callbacks, the NetworkLists of the spawned NetworkBehaviours sent to
// the clients when they change, and [ServerRpc]/[ClientRpc] methods routed by Harmony patches as Unity's code generation
// routes them. Arguments travel through the game's own NetworkSerialize.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using HarmonyLib;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkConfig
    {
        public byte[] ConnectionData = new byte[0];
    }

    public class NetworkManager : MonoBehaviour
    {
        public struct ConnectionApprovalRequest
        {
            public ulong ClientNetworkId;
            public byte[] Payload;
        }

        public class ConnectionApprovalResponse
        {
            /// <summary>
            /// Pending and CreatePlayerObject are never read here, so a response is judged as soon
            /// as the callback returns and no player object is made. In Netcode, Pending lets the
            /// approval be decided later, and CreatePlayerObject spawns the configured player
            /// prefab.
            /// </summary>
            public bool Approved, CreatePlayerObject, Pending;
        }

        private enum Message : byte { Connect, Approved, Disconnect, Lists, Rpc }

        private static readonly Harmony harmony = new Harmony("Unity.Netcode.Rpc");
        private static readonly HashSet<Type> patched = new HashSet<Type>();
        private static MethodBase delivering; // the rpc that runs here now, let through its patch

        private readonly Dictionary<ulong, ulong> clients = new Dictionary<ulong, ulong>(); // on the server: client id -> transport id
        private ulong nextClientId;

        public const ulong ServerClientId = 0; // the host's own client id

        public static NetworkManager Singleton { get; private set; }
        public NetworkConfig NetworkConfig { get; } = new NetworkConfig();
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public ulong LocalClientId { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening => IsServer || IsClient;
        private NetworkTransport Transport => GetComponent<NetworkTransport>();

        private void Awake() => Singleton = this;

        public bool StartHost()
        {
            Begin();
            IsServer = IsClient = true;
            LocalClientId = ServerClientId;
            if (Approve(ServerClientId, NetworkConfig.ConnectionData)) OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        public bool StartClient()
        {
            Begin();
            IsClient = true;
            Send(Transport.ServerClientId, Message.Connect, w => { w.Write(NetworkConfig.ConnectionData.Length); w.Write(NetworkConfig.ConnectionData); });
            return true;
        }

        public void Shutdown()
        {
            if (IsServer) foreach (ulong to in clients.Values) Send(to, Message.Disconnect);
            else if (IsClient) Send(Transport.ServerClientId, Message.Disconnect);
            IsServer = IsClient = false;
            clients.Clear();
        }

        // patches the rpcs of the scene's NetworkBehaviours and drops what an earlier session left in the transport
        private void Begin()
        {
            HarmonyMethod prefix = new HarmonyMethod(typeof(NetworkManager).GetMethod(nameof(RoutePrefix), BindingFlags.Static | BindingFlags.NonPublic));
            foreach (Type type in FindObjectsByType<NetworkBehaviour>().Select(b => b.GetType()).Where(patched.Add).ToList())
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (method.IsDefined(typeof(ServerRpcAttribute)) || method.IsDefined(typeof(ClientRpcAttribute))) harmony.Patch(method, prefix);
            while (Transport.Poll(out _, out _)) { }
            nextClientId = 1;
        }

        private bool Approve(ulong clientId, byte[] payload)
        {
            ConnectionApprovalResponse response = new ConnectionApprovalResponse();
            ConnectionApprovalCallback?.Invoke(new ConnectionApprovalRequest { ClientNetworkId = clientId, Payload = payload }, response);
            return ConnectionApprovalCallback == null || response.Approved;
        }

        private void Update()
        {
            while (IsListening && Transport.Poll(out ulong from, out byte[] data)) Receive(from, new BinaryReader(new MemoryStream(data)));
        }

        private void Receive(ulong from, BinaryReader reader)
        {
            Message message = (Message)reader.ReadByte();
            if (IsServer)
            {
                bool known = clients.ContainsValue(from);
                ulong sender = clients.FirstOrDefault(c => c.Value == from).Key;
                if (message == Message.Connect && !known) Connect(from, reader.ReadBytes(reader.ReadInt32()));
                else if (message == Message.Disconnect && known) { clients.Remove(sender); OnClientDisconnectCallback?.Invoke(sender); }
                else if (message == Message.Rpc && known) ReceiveRpc(reader, sender);
            }
            else if (from == Transport.ServerClientId)
            {
                if (message == Message.Approved) { LocalClientId = reader.ReadUInt64(); OnClientConnectedCallback?.Invoke(LocalClientId); }
                else if (message == Message.Disconnect) { IsClient = false; OnClientDisconnectCallback?.Invoke(LocalClientId); }
                else if (message == Message.Lists) ReadLists(reader);
                else if (message == Message.Rpc) ReceiveRpc(reader, Transport.ServerClientId);
            }
        }

        private void Connect(ulong from, byte[] payload)
        {
            ulong clientId = nextClientId++;
            if (!Approve(clientId, payload)) { Send(from, Message.Disconnect); return; }
            clients[clientId] = from;
            Send(from, Message.Approved, w => w.Write(clientId));
            SendLists();
            OnClientConnectedCallback?.Invoke(clientId);
        }

        private void Send(ulong to, Message message, Action<BinaryWriter> write = null)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write((byte)message);
            write?.Invoke(writer);
            Transport.Send(to, stream.ToArray());
        }

        // every NetworkList of the spawned NetworkBehaviours, by behaviour type and field name
        private static IEnumerable<(string, INetworkList)> Lists() =>
            (from behaviour in FindObjectsByType<NetworkBehaviour>()
             from field in behaviour.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
             where typeof(INetworkList).IsAssignableFrom(field.FieldType)
             select (behaviour.GetType().Name + "." + field.Name, (INetworkList)field.GetValue(behaviour))).DistinctBy(l => l.Item1);

        internal void SendLists()
        {
            if (!IsServer) return;
            foreach (ulong to in clients.Values)
                Send(to, Message.Lists, w => { foreach ((string name, INetworkList list) in Lists()) { w.Write(name); list.Write(w); } });
        }

        private static void ReadLists(BinaryReader reader)
        {
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                string name = reader.ReadString();
                Lists().First(l => l.Item1 == name).Item2.Read(reader);
            }
        }

        // the patch on every rpc: a call made by the game is routed; the call that delivers it runs the method
        private static bool RoutePrefix(NetworkBehaviour __instance, MethodBase __originalMethod, object[] __args)
        {
            if (delivering != null && delivering.MethodHandle == __originalMethod.MethodHandle) { delivering = null; return true; }
            if (Singleton != null && Singleton.IsListening) Singleton.Route(__instance, (MethodInfo)__originalMethod, __args);
            return false;
        }

        private void Route(NetworkBehaviour target, MethodInfo method, object[] args)
        {
            if (method.IsDefined(typeof(ServerRpcAttribute)))
            {
                if (IsServer) Deliver(target, method, args, LocalClientId);
                else Send(Transport.ServerClientId, Message.Rpc, w => WriteRpc(w, method, args));
                return;
            }
            if (!IsServer) return;
            IEnumerable<ulong> targets = args.OfType<ClientRpcParams>().Select(p => p.Send.TargetClientIds).FirstOrDefault()
                ?? clients.Keys.Prepend(LocalClientId).ToList();
            foreach (ulong clientId in targets)
            {
                if (clientId == LocalClientId) Deliver(target, method, args, LocalClientId);
                else if (clients.TryGetValue(clientId, out ulong to)) Send(to, Message.Rpc, w => WriteRpc(w, method, args));
            }
        }

        private static void WriteRpc(BinaryWriter writer, MethodInfo method, object[] args)
        {
            writer.Write(method.DeclaringType.AssemblyQualifiedName);
            writer.Write(method.Name);
            foreach (object arg in args.Where(a => !(a is ServerRpcParams || a is ClientRpcParams)))
            {
                if (arg is string text) writer.Write(text);
                else if (arg is INetworkSerializable value) value.NetworkSerialize(new BufferSerializer<IReaderWriter>(null, writer));
                else writer.Write(Convert.ToInt64(arg));
            }
        }

        private void ReceiveRpc(BinaryReader reader, ulong sender)
        {
            Type type = Type.GetType(reader.ReadString());
            MethodInfo method = type.GetMethod(reader.ReadString(), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            object[] args = method.GetParameters().Select(p => ReadArgument(reader, p.ParameterType)).ToArray();
            // The rpc goes to the first active behaviour of its type. Netcode addresses one
            // instance by its NetworkObject and behaviour index, so when there are several
            // instances of one type, every call reaches the same one here.
            NetworkBehaviour target = FindObjectsByType<NetworkBehaviour>().FirstOrDefault(b => b.GetType() == type);
            if (target != null) Deliver(target, method, args, sender);
        }

        private static object ReadArgument(BinaryReader reader, Type type)
        {
            if (type == typeof(ServerRpcParams) || type == typeof(ClientRpcParams)) return Activator.CreateInstance(type);
            if (type == typeof(string)) return reader.ReadString();
            if (typeof(INetworkSerializable).IsAssignableFrom(type))
            {
                INetworkSerializable value = (INetworkSerializable)Activator.CreateInstance(type);
                value.NetworkSerialize(new BufferSerializer<IReaderWriter>(reader, null));
                return value;
            }
            long number = reader.ReadInt64();
            return type.IsEnum ? Enum.ToObject(type, number) : Convert.ChangeType(number, type);
        }

        private static void Deliver(NetworkBehaviour target, MethodInfo method, object[] args, ulong sender)
        {
            for (int i = 0; i < args.Length; i++)
                if (args[i] is ServerRpcParams) args[i] = new ServerRpcParams { Receive = new ServerRpcReceiveParams { SenderClientId = sender } };
            delivering = method;
            try { method.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public abstract class NetworkTransport : MonoBehaviour
    {
        public abstract ulong ServerClientId { get; }
        public abstract void Send(ulong clientId, byte[] payload);
        public abstract bool Poll(out ulong clientId, out byte[] payload);
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        /// <summary>
        /// This is true for every behaviour whenever the manager is listening. In Netcode it
        /// reflects whether the behaviour's own NetworkObject has been spawned.
        /// </summary>
        public bool IsSpawned => NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening;
    }

    /// <summary>
    /// RequireOwnership is never checked in this stub. When it is true, Netcode refuses a server
    /// rpc sent by a client that does not own the object.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute { public bool RequireOwnership = true; }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { }

    public struct ServerRpcParams { public ServerRpcReceiveParams Receive; }
    public struct ServerRpcReceiveParams { public ulong SenderClientId; }
    public struct ClientRpcParams { public ClientRpcSendParams Send; }
    public struct ClientRpcSendParams { public IReadOnlyList<ulong> TargetClientIds; }

    public interface IReaderWriter { }

    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    // reads or writes values in the order the game's NetworkSerialize gives them
    public class BufferSerializer<T> where T : IReaderWriter
    {
        private readonly BinaryReader reader;
        private readonly BinaryWriter writer;

        public BufferSerializer(BinaryReader reader, BinaryWriter writer) { this.reader = reader; this.writer = writer; }

        public void SerializeValue<TValue>(ref TValue value) where TValue : unmanaged
        {
            if (writer != null) writer.Write(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1)));
            else value = MemoryMarshal.Read<TValue>(reader.ReadBytes(Unsafe.SizeOf<TValue>()));
        }

        public void SerializeValue(ref FixedString64Bytes value) => value = Text(value.ToString());
        public void SerializeValue(ref FixedString128Bytes value) => value = Text(value.ToString());

        private string Text(string text)
        {
            if (writer == null) return reader.ReadString();
            writer.Write(text);
            return text;
        }
    }

    internal interface INetworkList
    {
        void Write(BinaryWriter writer);
        void Read(BinaryReader reader);
    }

    /// <summary>
    /// This is empty in this stub. Netcode's version carries the kind of change, the index and the
    /// value.
    /// </summary>
    public struct NetworkListEvent<T> { }

    // kept by the server, sent whole to the clients on every change
    public class NetworkList<T> : IEnumerable<T>, INetworkList where T : struct, INetworkSerializable
    {
        private readonly List<T> items = new List<T>();

        public delegate void OnListChangedDelegate(NetworkListEvent<T> changeEvent);
        public event OnListChangedDelegate OnListChanged;

        public int Count => items.Count;
        /// <summary>
        /// The indexer is read-only here, whereas Netcode's NetworkList also lets an item be set
        /// through it.
        /// </summary>
        public T this[int index] => items[index];

        public void Add(T item) { items.Add(item); Changed(); }
        public void Insert(int index, T item) { items.Insert(index, item); Changed(); }
        public void RemoveAt(int index) { items.RemoveAt(index); Changed(); }
        public void Clear() { items.Clear(); Changed(); }

        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private void Changed()
        {
            // Listeners get a default event with no detail of what changed, unlike Netcode, which
            // fills in the change type, index and value.
            OnListChanged?.Invoke(default);
            if (NetworkManager.Singleton != null) NetworkManager.Singleton.SendLists();
        }

        void INetworkList.Write(BinaryWriter writer)
        {
            BufferSerializer<IReaderWriter> serializer = new BufferSerializer<IReaderWriter>(null, writer);
            writer.Write(items.Count);
            foreach (T item in items) { T copy = item; copy.NetworkSerialize(serializer); }
        }

        void INetworkList.Read(BinaryReader reader)
        {
            BufferSerializer<IReaderWriter> serializer = new BufferSerializer<IReaderWriter>(reader, null);
            items.Clear();
            for (int n = reader.ReadInt32(); n > 0; n--) { T item = default; item.NetworkSerialize(serializer); items.Add(item); }
            OnListChanged?.Invoke(default);
        }
    }
}

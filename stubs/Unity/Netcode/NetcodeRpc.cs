// Stands in for Unity Netcode's RPC code generation and message delivery. Netcode rewrites every
// [ServerRpc]/[ClientRpc] method so that calling it sends the call instead of running it; here the
// methods get that prologue when the first NetworkManager wakes (Harmony prefix); called while no
// network runs, an RPC does nothing, as in Netcode. A ServerRpc runs on the
// server (at once when called there, with the caller's id in ServerRpcParams); a ClientRpc, called
// on the server, runs on each target client (all connected ones by default; the host's own client at
// once). Remote calls travel as frames (int32 length, a kind byte: 0 for a call, another for the
// spawn messages of NetworkSpawnManager.cs; then type, object name, method and the
// arguments: strings, primitives, enums and INetworkSerializable values, a NetworkObjectReference as
// its network id) over the session's TCP connections, and run in the receiving NetworkManager's next
// frame, in the order they came.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Unity.Netcode
{
    public partial class NetworkObject
    {
        /// <summary>The NetworkManager that spawned this object (its behaviours' NetworkManager).</summary>
        internal NetworkManager SpawnManager;
    }

    public partial class NetworkManager
    {
        private static readonly HashSet<MethodBase> s_patched = new HashSet<MethodBase>();
        private static Harmony s_harmony;
        /// <summary>Set just before an RPC body is let run; its prologue takes it back.</summary>
        [ThreadStatic] private static bool s_executing;
        private readonly Queue<KeyValuePair<byte[], ulong>> m_inbox = new Queue<KeyValuePair<byte[], ulong>>();

        /// <summary>The scene objects of this manager: those under no other NetworkManager's root.</summary>
        private bool Owns(NetworkObject p_object)
        {
            NetworkManager l_manager = p_object.transform.root.GetComponentInChildren<NetworkManager>(true);
            return l_manager == null || l_manager == this;
        }

        private static void PatchRpcs()
        {
            lock (s_patched)
            {
                if (s_harmony == null) s_harmony = new Harmony("Unity.Netcode.Rpc");
                var l_prefix = new HarmonyMethod(typeof(NetworkManager).GetMethod(nameof(RpcPrologue), BindingFlags.Static | BindingFlags.NonPublic));
                foreach (Assembly l_assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] l_types;
                    try { l_types = l_assembly.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { l_types = e.Types.Where(t => t != null).ToArray(); }
                    foreach (Type l_type in l_types.Where(t => typeof(NetworkBehaviour).IsAssignableFrom(t)))
                        foreach (MethodInfo l_method in l_type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            if ((l_method.IsDefined(typeof(ServerRpcAttribute)) || l_method.IsDefined(typeof(ClientRpcAttribute))) && s_patched.Add(l_method))
                                s_harmony.Patch(l_method, prefix: l_prefix);
                }
            }
        }

        /// <summary>Runs instead of the RPC's body unless the body is meant to run here (returns true).</summary>
        private static bool RpcPrologue(NetworkBehaviour __instance, MethodBase __originalMethod, object[] __args)
        {
            if (s_executing)
            {
                s_executing = false;
                return true;
            }
            NetworkManager l_manager = __instance.NetworkManager;
            if (l_manager == null || !l_manager.IsListening)
                return false;
            if (__originalMethod.IsDefined(typeof(ServerRpcAttribute)))
            {
                if (l_manager.IsServer) Execute(__instance, __originalMethod, __args, l_manager.LocalClientId);
                else l_manager.Send(0, Encode(__instance, __originalMethod, __args));
                return false;
            }
            if (!l_manager.IsServer)
            {
                Debug.LogError($"[Netcode] Only the server can call the ClientRpc {__originalMethod.Name}.");
                return false;
            }
            ClientRpcParams l_params = __args.OfType<ClientRpcParams>().FirstOrDefault();
            IEnumerable<ulong> l_targets = l_params.Send.TargetClientIds ?? l_manager.ConnectedIds();
            byte[] l_frame = null;
            foreach (ulong l_target in l_targets.ToArray())
            {
                if (l_target == l_manager.LocalClientId) Execute(__instance, __originalMethod, __args, l_target);
                else l_manager.Send(l_target, l_frame ?? (l_frame = Encode(__instance, __originalMethod, __args)));
            }
            return false;
        }

        private IEnumerable<ulong> ConnectedIds()
        {
            lock (m_clients) return new[] { LocalClientId }.Concat(m_clients.Keys).ToArray();
        }

        private static void Execute(NetworkBehaviour p_target, MethodBase p_method, object[] p_args, ulong p_sender)
        {
            ParameterInfo[] l_parameters = p_method.GetParameters();
            for (int i = 0; i < l_parameters.Length; i++)
                if (l_parameters[i].ParameterType == typeof(ServerRpcParams))
                    p_args[i] = new ServerRpcParams { Receive = new ServerRpcReceiveParams { SenderClientId = p_sender } };
            s_executing = true;
            try { p_method.Invoke(p_target, p_args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            finally { s_executing = false; }
        }

        private void Send(ulong p_target, byte[] p_frame)
        {
            if (p_frame == null) return;
            TcpClient l_peer;
            if (IsServer) lock (m_clients) m_clients.TryGetValue(p_target, out l_peer);
            else l_peer = m_server;
            if (l_peer == null) return;
            try
            {
                NetworkStream l_stream = l_peer.GetStream();
                lock (l_peer)
                {
                    l_stream.Write(BitConverter.GetBytes(p_frame.Length), 0, 4);
                    l_stream.Write(p_frame, 0, p_frame.Length);
                }
            }
            catch (Exception e) when (e is System.IO.IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                Debug.LogWarning($"[Netcode] RPC to client {p_target} not delivered: {e.Message}");
            }
        }

        /// <summary>Called by the connection's reader thread; the call runs in the next frame.</summary>
        private void Receive(byte[] p_frame, ulong p_sender)
        {
            lock (m_inbox) m_inbox.Enqueue(new KeyValuePair<byte[], ulong>(p_frame, p_sender));
        }

        private void Update()
        {
            // Connections closed before the frames were taken: what they sent runs first.
            KeyValuePair<TcpClient, ulong>[] l_closed;
            lock (m_closed) { l_closed = m_closed.ToArray(); m_closed.Clear(); }
            KeyValuePair<byte[], ulong>[] l_frames;
            lock (m_inbox) { l_frames = m_inbox.ToArray(); m_inbox.Clear(); }
            foreach (KeyValuePair<byte[], ulong> l_frame in l_frames)
                if (IsListening) Dispatch(l_frame.Key, l_frame.Value);
            HandlePeers(l_closed);
        }

        private static byte[] Encode(NetworkBehaviour p_target, MethodBase p_method, object[] p_args)
        {
            var l_buffer = new FastBufferWriter();
            var l_writer = new BufferSerializerWriter(l_buffer);
            l_buffer.Writer.Write((byte)0);
            string l_type = p_target.GetType().FullName, l_name = p_target.name, l_method = p_method.Name;
            l_writer.SerializeValue(ref l_type);
            l_writer.SerializeValue(ref l_name);
            l_writer.SerializeValue(ref l_method);
            ParameterInfo[] l_parameters = p_method.GetParameters();
            for (int i = 0; i < l_parameters.Length; i++)
            {
                Type l_parameter = l_parameters[i].ParameterType;
                object l_value = p_args[i];
                if (l_parameter == typeof(ClientRpcParams) || l_parameter == typeof(ServerRpcParams)) continue;
                if (typeof(INetworkSerializable).IsAssignableFrom(l_parameter))
                {
                    l_buffer.Writer.Write(l_value != null);
                    ((INetworkSerializable)l_value)?.NetworkSerialize(new BufferSerializer<BufferSerializerWriter>(l_writer));
                }
                else if (l_parameter == typeof(string)) { string s = (string)l_value; l_writer.SerializeValue(ref s); }
                else if (l_parameter == typeof(bool)) l_buffer.Writer.Write((bool)l_value);
                else if (l_parameter == typeof(ulong)) l_buffer.Writer.Write((ulong)l_value);
                else if (l_parameter == typeof(int) || l_parameter.IsEnum) l_buffer.Writer.Write(Convert.ToInt32(l_value));
                else if (l_parameter == typeof(float)) l_buffer.Writer.Write((float)l_value);
                else
                {
                    Debug.LogError($"[Netcode] {p_method.Name}: a {l_parameter.Name} argument cannot be sent to another peer.");
                    return null;
                }
            }
            return l_buffer.ToArray();
        }

        private void Dispatch(byte[] p_frame, ulong p_sender)
        {
            var l_buffer = new FastBufferReader(p_frame);
            var l_reader = new BufferSerializerReader(l_buffer);
            byte l_kind = l_buffer.Reader.ReadByte();
            if (l_kind != 0)
            {
                ReadSpawnFrame(l_buffer.Reader, l_kind);
                return;
            }
            string l_type = null, l_name = null, l_methodName = null;
            l_reader.SerializeValue(ref l_type);
            l_reader.SerializeValue(ref l_name);
            l_reader.SerializeValue(ref l_methodName);
            NetworkBehaviour l_target = FindObjectsOfType<NetworkBehaviour>()
                .FirstOrDefault(b => b.GetType().FullName == l_type && b.name == l_name && b.NetworkManager == this && b.NetworkObject != null && b.NetworkObject.IsSpawned);
            MethodInfo l_method = l_target?.GetType().GetMethod(l_methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (l_method == null)
            {
                Debug.LogWarning($"[Netcode] No spawned {l_type} '{l_name}' here for {l_methodName}.");
                return;
            }
            ParameterInfo[] l_parameters = l_method.GetParameters();
            var l_args = new object[l_parameters.Length];
            for (int i = 0; i < l_parameters.Length; i++)
            {
                Type l_parameter = l_parameters[i].ParameterType;
                if (l_parameter == typeof(ClientRpcParams) || l_parameter == typeof(ServerRpcParams)) l_args[i] = Activator.CreateInstance(l_parameter);
                else if (typeof(INetworkSerializable).IsAssignableFrom(l_parameter))
                {
                    if (!l_buffer.Reader.ReadBoolean()) continue;
                    var l_value = (INetworkSerializable)Activator.CreateInstance(l_parameter);
                    l_value.NetworkSerialize(new BufferSerializer<BufferSerializerReader>(l_reader));
                    l_args[i] = l_value;
                }
                else if (l_parameter == typeof(string)) { string s = null; l_reader.SerializeValue(ref s); l_args[i] = s; }
                else if (l_parameter == typeof(bool)) l_args[i] = l_buffer.Reader.ReadBoolean();
                else if (l_parameter == typeof(ulong)) l_args[i] = l_buffer.Reader.ReadUInt64();
                else if (l_parameter.IsEnum) l_args[i] = Enum.ToObject(l_parameter, l_buffer.Reader.ReadInt32());
                else if (l_parameter == typeof(int)) l_args[i] = l_buffer.Reader.ReadInt32();
                else if (l_parameter == typeof(float)) l_args[i] = l_buffer.Reader.ReadSingle();
            }
            Execute(l_target, l_method, l_args, p_sender);
        }
    }
}

// Stands in for Unity Netcode's NetworkManager and UnityTransport: a host listens on the
// transport's address and port (TCP), clients connect to it, send it their approval payload
// (NetworkConfig.ConnectionData) and get an id from the host. In the frame after a client came, on
// the main thread, the host with NetworkConfig.ConnectionApproval has its ConnectionApprovalCallback
// judge the payload: a refused client gets the response's Reason in place of an id (its
// DisconnectReason; its disconnect callback fires in StartClient) and is closed unreported; the
// host's connect callback for a client fires in that frame, the disconnect callback in
// the frame after a peer's connection closed (a client's own, when the host left, before it shuts
// down), both on the main thread. The connections carry the RPC calls (NetcodeRpc.cs) and
// the objects spawned across peers from the prefab list, NetworkConfig.Prefabs (NetworkSpawnManager.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        public NetworkPrefabs Prefabs = new NetworkPrefabs();
        public bool ConnectionApproval;
        public byte[] ConnectionData;
    }

    public abstract class NetworkTransport : MonoBehaviour { }

    public partial class NetworkManager : MonoBehaviour
    {
        private static NetworkManager s_singleton;
        public static NetworkManager Singleton => s_singleton;

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public ulong LocalClientId { get; private set; }
        /// <summary>How many hosts this manager started (or tried to): the relay stand-in's sessions.</summary>
        internal int HostsStarted;

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;
        /// <summary>A refused client's: the host's reason.</summary>
        public string DisconnectReason { get; private set; }

        public struct ConnectionApprovalRequest
        {
            public byte[] Payload;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved;
            public string Reason;
        }

        private TcpListener m_listener;
        private TcpClient m_server;
        private readonly Dictionary<ulong, TcpClient> m_clients = new Dictionary<ulong, TcpClient>();
        /// <summary>The clients that came, with their payload and the listener that took them.</summary>
        private readonly Queue<(TcpClient Peer, ulong Id, byte[] Payload, TcpListener Listener)> m_connected = new Queue<(TcpClient, ulong, byte[], TcpListener)>();
        private readonly Queue<KeyValuePair<TcpClient, ulong>> m_closed = new Queue<KeyValuePair<TcpClient, ulong>>();
        private ulong m_nextId;

        // The RPCs get their prologue when the scene's manager wakes, so one called before any session does nothing.
        private void Awake()
        {
            s_singleton = this;
            PatchRpcs();
        }

        private UnityTransport Transport => (UnityTransport)NetworkConfig.NetworkTransport;

        public bool StartHost()
        {
            if (IsListening) return false;
            try
            {
                m_listener = new TcpListener(IPAddress.Parse(Transport.ConnectionData.Address), Transport.ConnectionData.Port);
                m_listener.Start();
            }
            catch (Exception e) when (e is SocketException || e is FormatException || e is ArgumentException)
            {
                Debug.LogError($"[Netcode] Host could not listen: {e.Message}");
                m_listener = null;
                HostsStarted++;
                return false;
            }
            IsListening = IsServer = IsHost = true;
            // Counted once listening: the relay's watcher never sees a started host that does not listen yet.
            System.Threading.Interlocked.Increment(ref HostsStarted);
            LocalClientId = 0;
            m_nextId = 1;
            TcpListener listener = m_listener;
            Task.Run(() => AcceptLoop(listener));
            SpawnSceneObjects();
            OnClientConnectedCallback?.Invoke(LocalClientId);
            return true;
        }

        public bool StartClient()
        {
            if (IsListening) return false;
            var client = new TcpClient();
            LocalClientId = 0;
            DisconnectReason = null;
            try
            {
                client.Connect(Transport.ConnectionData.Address, Transport.ConnectionData.Port);
                NetworkStream l_stream = client.GetStream();
                byte[] l_payload = NetworkConfig.ConnectionData ?? new byte[0];
                l_stream.Write(BitConverter.GetBytes(l_payload.Length).Concat(l_payload).ToArray(), 0, 4 + l_payload.Length);
                // The host answers in its frame: it runs in another process (one here would wait forever).
                LocalClientId = BitConverter.ToUInt64(ReadExactly(l_stream, 8), 0);
                // The id 0 (the host's own) refuses the client; the host's reason follows.
                if (LocalClientId == 0) DisconnectReason = Encoding.UTF8.GetString(ReadExactly(l_stream, BitConverter.ToInt32(ReadExactly(l_stream, 4), 0)));
            }
            catch (Exception e) when (e is SocketException || e is System.IO.IOException || e is ArgumentException)
            {
                Debug.LogError($"[Netcode] Client could not connect: {e.Message}");
            }
            if (LocalClientId == 0)
            {
                client.Close();
                OnClientDisconnectCallback?.Invoke(LocalClientId);
                return true;
            }
            m_server = client;
            IsListening = true;
            Task.Run(() => WatchPeer(client, LocalClientId));
            SpawnSceneObjects();
            OnClientConnectedCallback?.Invoke(LocalClientId);
            return true;
        }

        partial void SpawnSceneObjects();
        partial void DespawnSceneObjects();

        public void Shutdown()
        {
            if (IsListening) DespawnSceneObjects();
            IsListening = IsServer = IsHost = false;
            m_listener?.Stop();
            m_listener = null;
            m_server?.Close();
            m_server = null;
            lock (m_clients)
            {
                foreach (TcpClient client in m_clients.Values) client.Close();
                m_clients.Clear();
            }
        }

        private void AcceptLoop(TcpListener p_listener)
        {
            while (true)
            {
                TcpClient client;
                try { client = p_listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                ulong id = m_nextId++;
                Task.Run(() =>
                {
                    byte[] payload;
                    try { payload = ReadExactly(client.GetStream(), BitConverter.ToInt32(ReadExactly(client.GetStream(), 4), 0)); }
                    catch (Exception) { client.Close(); return; }
                    lock (m_connected) m_connected.Enqueue((client, id, payload, p_listener));
                });
            }
        }

        // Reads until the peer closes; the closing is handled in the next frame, after what the
        // peer sent.
        private void WatchPeer(TcpClient p_peer, ulong p_id)
        {
            try { while (true) Receive(ReadExactly(p_peer.GetStream(), BitConverter.ToInt32(ReadExactly(p_peer.GetStream(), 4), 0)), IsServer ? p_id : 0); }
            catch (Exception) { }
            lock (m_closed) m_closed.Enqueue(new KeyValuePair<TcpClient, ulong>(p_peer, p_id));
        }

        // On the main thread, for a peer of the running session: the host approves the clients that
        // came (or refuses them, giving the reason, and closes them), gives each approved one its id
        // and reports it (what they send is read from then on), closes its side of a client that
        // left and reports it gone; a client reports itself gone (the host left), then shuts down.
        private void HandlePeers(KeyValuePair<TcpClient, ulong>[] p_closed)
        {
            (TcpClient Peer, ulong Id, byte[] Payload, TcpListener Listener)[] l_connected;
            lock (m_connected) { l_connected = m_connected.ToArray(); m_connected.Clear(); }
            foreach (var l_peer in l_connected)
            {
                var l_response = new ConnectionApprovalResponse { Approved = l_peer.Listener == m_listener && !NetworkConfig.ConnectionApproval };
                if (l_peer.Listener == m_listener && NetworkConfig.ConnectionApproval) ConnectionApprovalCallback?.Invoke(new ConnectionApprovalRequest { Payload = l_peer.Payload }, l_response);
                byte[] l_reason = Encoding.UTF8.GetBytes(l_response.Reason ?? string.Empty);
                byte[] l_answer = l_response.Approved ? BitConverter.GetBytes(l_peer.Id) : new byte[8].Concat(BitConverter.GetBytes(l_reason.Length)).Concat(l_reason).ToArray();
                try { l_peer.Peer.GetStream().Write(l_answer, 0, l_answer.Length); }
                catch (Exception) { l_response.Approved = false; }
                if (!l_response.Approved)
                {
                    l_peer.Peer.Close();
                    continue;
                }
                lock (m_clients) m_clients[l_peer.Id] = l_peer.Peer;
                SendSpawned(l_peer.Id);
                OnClientConnectedCallback?.Invoke(l_peer.Id);
                Task.Run(() => WatchPeer(l_peer.Peer, l_peer.Id));
            }
            foreach (KeyValuePair<TcpClient, ulong> l_peer in p_closed)
            {
                if (IsServer)
                {
                    lock (m_clients)
                    {
                        if (!m_clients.TryGetValue(l_peer.Value, out TcpClient l_client) || l_client != l_peer.Key) continue;
                        m_clients.Remove(l_peer.Value);
                    }
                    l_peer.Key.Close();
                    DespawnOwnedBy(l_peer.Value);
                    OnClientDisconnectCallback?.Invoke(l_peer.Value);
                }
                else if (IsListening && m_server == l_peer.Key)
                {
                    OnClientDisconnectCallback?.Invoke(l_peer.Value);
                    Shutdown();
                }
            }
        }

        private static byte[] ReadExactly(NetworkStream p_stream, int p_count)
        {
            var bytes = new byte[p_count];
            for (int read = 0; read < p_count;)
            {
                int n = p_stream.Read(bytes, read, p_count - read);
                if (n == 0) throw new System.IO.IOException("connection closed");
                read += n;
            }
            return bytes;
        }
    }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : NetworkTransport
    {
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
        }

        public ConnectionAddressData ConnectionData;

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            ConnectionData = new ConnectionAddressData { Address = ipv4Address, Port = port };
        }
    }
}

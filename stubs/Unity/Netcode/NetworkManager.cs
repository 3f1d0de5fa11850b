// Stands in for Unity Netcode's NetworkManager and UnityTransport: a host listens on the
// transport's address and port (TCP), clients connect to it and get an id from the host; the
// host's connect callback for a client fires in the frame after it came, the disconnect callback in
// the frame after a peer's connection closed (a client's own, when the host left, before it shuts
// down), both on the main thread. The connections carry the RPC calls (../xrnet2/NetcodeRpc.cs) and
// the objects spawned across peers from the prefab list, NetworkConfig.Prefabs (NetworkSpawnManager.cs).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        public NetworkPrefabs Prefabs = new NetworkPrefabs();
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

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        private TcpListener m_listener;
        private TcpClient m_server;
        private readonly Dictionary<ulong, TcpClient> m_clients = new Dictionary<ulong, TcpClient>();
        private readonly Queue<KeyValuePair<TcpClient, ulong>> m_connected = new Queue<KeyValuePair<TcpClient, ulong>>();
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
                return false;
            }
            IsListening = IsServer = IsHost = true;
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
            try
            {
                client.Connect(Transport.ConnectionData.Address, Transport.ConnectionData.Port);
                LocalClientId = BitConverter.ToUInt64(ReadExactly(client.GetStream(), 8), 0);
            }
            catch (Exception e) when (e is SocketException || e is System.IO.IOException || e is ArgumentException)
            {
                Debug.LogError($"[Netcode] Client could not connect: {e.Message}");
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
                client.GetStream().Write(BitConverter.GetBytes(id), 0, 8);
                lock (m_clients) m_clients[id] = client;
                lock (m_connected) m_connected.Enqueue(new KeyValuePair<TcpClient, ulong>(client, id));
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

        // On the main thread, for a peer of the running session: the host reports the clients that
        // came (what they send is read from then on), closes its side of a client that left and
        // reports it gone; a client reports itself gone (the host left), then shuts down.
        private void HandlePeers(KeyValuePair<TcpClient, ulong>[] p_closed)
        {
            KeyValuePair<TcpClient, ulong>[] l_connected;
            lock (m_connected) { l_connected = m_connected.ToArray(); m_connected.Clear(); }
            foreach (KeyValuePair<TcpClient, ulong> l_peer in l_connected)
            {
                lock (m_clients) if (!m_clients.TryGetValue(l_peer.Value, out TcpClient l_client) || l_client != l_peer.Key) continue;
                SendSpawned(l_peer.Value);
                OnClientConnectedCallback?.Invoke(l_peer.Value);
                Task.Run(() => WatchPeer(l_peer.Key, l_peer.Value));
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

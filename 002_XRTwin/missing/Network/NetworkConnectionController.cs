// XRTwin's connection controller (missing from the first commit), written from its callers
// (NetworkStateMachine, NetworkStates, NetworkLobbyController, CreateSessionDialog): it starts a
// host or a client on Netcode's NetworkManager at the address and port of the session data (for a
// relay session, those of the relay's allocation: the host's session gets its join code, a joiner's
// code is resolved to the host's) and turns Netcode's callbacks into client and server events. A
// joiner gives its session's password with its connection; the host admits it only if the password
// is its session's (or its session has none), else refuses it with WRONG_PASSWORD.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Relay;
using UnityEngine;

namespace XRTwin.Network
{
    /// <summary>What the local peer learns about its own connection.</summary>
    public class ClientEvent
    {
        public delegate void ConnectionSucceedeedHandler();
        public delegate void ConnectionRefusedHandler(Error.Code p_code);
        public delegate void ConnectionLostHandler();

        public event ConnectionSucceedeedHandler ConnectionSucceedeed;
        public event ConnectionRefusedHandler ConnectionRefused;
        /// <summary>An established connection ended without being asked to.</summary>
        public event ConnectionLostHandler ConnectionLost;

        internal void RaiseSucceedeed() => ConnectionSucceedeed?.Invoke();
        internal void RaiseRefused(Error.Code p_code) => ConnectionRefused?.Invoke(p_code);
        internal void RaiseLost() => ConnectionLost?.Invoke();
    }

    /// <summary>What the host learns about its clients; the bool tells the host's own connection.</summary>
    public class ServerEvent
    {
        public event Action<ulong, bool> ClientConnected;
        public event Action<ulong> ClientDisconnected;

        internal void RaiseConnected(ulong p_id, bool p_isHost) => ClientConnected?.Invoke(p_id, p_isHost);
        internal void RaiseDisconnected(ulong p_id) => ClientDisconnected?.Invoke(p_id);
    }

    public class NetworkConnectionController : MonoBehaviour, INetworkController
    {
        private bool m_connecting;
        /// <summary>The manager of the running session (the scene's NetworkManager when it started).</summary>
        private NetworkManager m_manager;

        public NetworkDataModel NetworkDataModel { get; set; }
        public ClientEvent ClientEvent { get; } = new ClientEvent();
        public ServerEvent ServerEvent { get; } = new ServerEvent();

        /// <summary>Hosts at the session's connection address and port (a relay session: at its allocation, under its join code).</summary>
        public async Task StartHost()
        {
            if (NetworkDataModel.Session.connection.isRelay)
            {
                Allocation l_allocation = await RelayService.Instance.CreateAllocationAsync();
                SetConnection(l_allocation.RelayServer, await RelayService.Instance.GetJoinCodeAsync(l_allocation.AllocationId));
            }
            NetworkManager l_manager = Prepare();
            if (!l_manager.StartHost())
            {
                Release(l_manager);
                ClientEvent.RaiseRefused(Error.Code.HOST_FAILED);
            }
        }

        /// <summary>Joins the session at the connection address and port (a relay session: the host's, found by its join code).</summary>
        public async Task StartClient()
        {
            if (NetworkDataModel.Session.connection.isRelay)
            {
                try
                {
                    SetConnection((await RelayService.Instance.JoinAllocationAsync(NetworkDataModel.Session.connection.joinCode)).RelayServer, NetworkDataModel.Session.connection.joinCode);
                }
                catch (RelayServiceException)
                {
                    ClientEvent.RaiseRefused(Error.Code.SESSION_NOT_FOUND);
                    return;
                }
            }
            NetworkManager l_manager = Prepare();
            if (!l_manager.StartClient())
            {
                Release(l_manager);
                ClientEvent.RaiseRefused(Error.Code.CONNECTION_FAILED);
            }
        }

        /// <summary>The session connects at the relay's endpoint, under p_joinCode.</summary>
        private void SetConnection(RelayServer p_server, string p_joinCode)
        {
            Session l_session = NetworkDataModel.Session;
            l_session.connection.address = p_server.IpV4;
            l_session.connection.port = (ushort)p_server.Port;
            l_session.connection.joinCode = p_joinCode;
            NetworkDataModel.Session = l_session;
        }

        /// <summary>
        /// Stops the network. With p_notify the peer is leaving on its own (p_code tells why):
        /// the code is reported and the connection counts as lost.
        /// </summary>
        public void Disconnect(bool p_notify, Error.Code p_code)
        {
            m_connecting = false;
            NetworkManager l_manager = m_manager ?? NetworkManager.Singleton;
            Release(l_manager);
            l_manager.Shutdown();
            if (p_notify)
            {
                ClientEvent.RaiseRefused(p_code);
                ClientEvent.RaiseLost();
            }
        }

        /// <summary>
        /// Keeps the id and project a client received from the host, which found the client has
        /// its project. The client is in the session once the host's registry lists it (its lobby
        /// then shows that project and its name, which its messages carry).
        /// </summary>
        public void StashSessionData(Session p_session)
        {
            Session l_session = NetworkDataModel.Session;
            l_session.identification.id = p_session.identification.id;
            l_session.validation.project = p_session.validation.project;
            NetworkDataModel.Session = l_session;
            NetworkDataModel.ClientRegistry.ClientRegistryUpdated += OnRegistryUpdated;
        }

        private void OnRegistryUpdated(IReadOnlyClientRegistry p_registry)
        {
            if (!NetworkDataModel.ClientRegistry.HasClientConnected(NetworkDataModel.CurrentClientId))
            {
                return;
            }
            NetworkDataModel.ClientRegistry.ClientRegistryUpdated -= OnRegistryUpdated;
            if (m_connecting)
            {
                m_connecting = false;
                ClientEvent.RaiseSucceedeed();
            }
        }

        /// <summary>This machine's IPv4 address, the default a host offers; loopback if it has no other.</summary>
        public static string GetLocalIp()
        {
            IPAddress l_address = Dns.GetHostAddresses(Dns.GetHostName())
                .FirstOrDefault(p_address => p_address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(p_address));
            return (l_address ?? IPAddress.Loopback).ToString();
        }

        private NetworkManager Prepare()
        {
            NetworkManager l_manager = m_manager = NetworkManager.Singleton;
            Connection l_connection = NetworkDataModel.Session.connection;
            ((UnityTransport)l_manager.NetworkConfig.NetworkTransport).SetConnectionData(l_connection.address, l_connection.port);
            l_manager.NetworkConfig.ConnectionApproval = true;
            l_manager.NetworkConfig.ConnectionData = Encoding.UTF8.GetBytes(NetworkDataModel.Session.validation.password ?? string.Empty);
            l_manager.ConnectionApprovalCallback = Approve;
            m_connecting = true;
            l_manager.OnClientConnectedCallback += OnClientConnected;
            l_manager.OnClientDisconnectCallback += OnClientDisconnected;
            return l_manager;
        }

        /// <summary>On the host: a joiner is admitted if it gave the session's password, or the session has none.</summary>
        private void Approve(NetworkManager.ConnectionApprovalRequest p_request, NetworkManager.ConnectionApprovalResponse p_response)
        {
            string l_password = NetworkDataModel.Session.validation.password;
            p_response.Approved = string.IsNullOrEmpty(l_password) || Encoding.UTF8.GetString(p_request.Payload) == l_password;
            p_response.Reason = Error.Code.WRONG_PASSWORD.ToString();
        }

        private void Release(NetworkManager p_manager)
        {
            p_manager.OnClientConnectedCallback -= OnClientConnected;
            p_manager.OnClientDisconnectCallback -= OnClientDisconnected;
            NetworkDataModel.ClientRegistry.ClientRegistryUpdated -= OnRegistryUpdated;
        }

        private void OnClientConnected(ulong p_id)
        {
            NetworkManager l_manager = m_manager;
            bool l_isSelf = p_id == l_manager.LocalClientId;
            if (l_isSelf)
            {
                Session l_session = NetworkDataModel.Session;
                l_session.identification.id = p_id;
                NetworkDataModel.Session = l_session;
            }
            if (l_manager.IsServer)
            {
                ServerEvent.RaiseConnected(p_id, l_isSelf);
            }
            // The host is in its session at once; a client once the host has checked its project (StashSessionData).
            if (l_isSelf && l_manager.IsServer)
            {
                m_connecting = false;
                ClientEvent.RaiseSucceedeed();
            }
        }

        private void OnClientDisconnected(ulong p_id)
        {
            NetworkManager l_manager = m_manager;
            if (l_manager.IsServer && p_id != l_manager.LocalClientId)
            {
                ServerEvent.RaiseDisconnected(p_id);
                return;
            }
            Release(l_manager);
            if (m_connecting)
            {
                m_connecting = false;
                ClientEvent.RaiseRefused(Enum.TryParse(l_manager.DisconnectReason, out Error.Code l_code) ? l_code : Error.Code.CONNECTION_FAILED);
            }
            else
            {
                ClientEvent.RaiseLost();
            }
        }
    }
}

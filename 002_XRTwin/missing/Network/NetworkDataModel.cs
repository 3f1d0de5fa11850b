// XRTwin's group-session data (missing from the first commit): the session a peer is in, the
// registry of connected clients, the lobby chat history, the colour palette and the model that
// holds them, written from NetworkLobbyController, the payloads and the lobby dialogs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GARTATRO.RuntimeEditor;

namespace XRTwin.Network
{
    /// <summary>One client of a session, as the lobby shows it and the payloads carry it.</summary>
    public struct ClientData
    {
        public string name;
        public byte displayDevice;
        public byte manipulationDevice;
        public byte bodyTracker;
        /// <summary>Ref of the client's palette colour.</summary>
        public string color;
        public bool hasSceneLoaded;
    }

    /// <summary>A lobby chat message; the server sets its time.</summary>
    public struct Message
    {
        public ulong ownerId;
        public string ownerName;
        public string content;
        public DateTime time;

        public Message(string p_content) : this()
        {
            content = p_content;
        }
    }

    public struct Identification
    {
        public string name;
        public byte device;
        public ulong id;
    }

    public struct Validation
    {
        /// <summary>Guid of the session's project.</summary>
        public string project;
        public string password;
    }

    public struct Connection
    {
        public string address;
        public ushort port;
        public bool isRelay;
        public string joinCode;
    }

    /// <summary>Who this peer is, which project the session runs and where it connects.</summary>
    public struct Session
    {
        public Identification identification;
        public Validation validation;
        public Connection connection;
    }

    /// <summary>Error codes of a failed or ended connection, with the text the dialogs show.</summary>
    public static class Error
    {
        public enum Code
        {
            UNKNOWN,
            HOST_FAILED,
            CONNECTION_FAILED,
            CLIENT_SCENE_MISMATCH,
            SESSION_NOT_FOUND,
            WRONG_PASSWORD,
        }

        public static string GetErrorMessage(Code p_code)
        {
            switch (p_code)
            {
                case Code.HOST_FAILED: return "The session could not be created on this address and port.";
                case Code.CONNECTION_FAILED: return "No session answered at this address and port.";
                case Code.CLIENT_SCENE_MISMATCH: return "The session's project is not in your project launcher.";
                case Code.SESSION_NOT_FOUND: return "No session has this session id.";
                case Code.WRONG_PASSWORD: return "The password does not match the session's.";
                default: return "The connection failed.";
            }
        }
    }

    public interface IReadOnlyClientRegistry : IEnumerable<KeyValuePair<ulong, ClientData>>
    {
        event Action<IReadOnlyClientRegistry> ClientRegistryUpdated;
        int Count { get; }
        ClientData this[ulong p_id] { get; }
    }

    /// <summary>Connected clients by id; every change raises ClientRegistryUpdated.</summary>
    public class ClientRegistry : IReadOnlyClientRegistry
    {
        private readonly SortedDictionary<ulong, ClientData> m_clients = new SortedDictionary<ulong, ClientData>();

        public event Action<IReadOnlyClientRegistry> ClientRegistryUpdated;

        public int Count => m_clients.Count;
        public ClientData this[ulong p_id] => m_clients[p_id];
        public IEnumerable<ulong> Ids => m_clients.Keys;
        public IEnumerable<ClientData> Clients => m_clients.Values;

        public bool HasClientConnected(ulong p_id) => m_clients.ContainsKey(p_id);

        public void AddClient(ulong p_id, ClientData p_data)
        {
            m_clients[p_id] = p_data;
            ClientRegistryUpdated?.Invoke(this);
        }

        public void RemoveClient(ulong p_id)
        {
            if (m_clients.Remove(p_id)) ClientRegistryUpdated?.Invoke(this);
        }

        /// <summary>Replaces the whole registry with the host's copy; ids[i] owns clients[i].</summary>
        public void ReplaceData(ulong[] p_ids, ClientData[] p_clients)
        {
            m_clients.Clear();
            for (int i = 0; i < p_ids.Length; i++) m_clients[p_ids[i]] = p_clients[i];
            ClientRegistryUpdated?.Invoke(this);
        }

        public void Clear()
        {
            m_clients.Clear();
            ClientRegistryUpdated?.Invoke(this);
        }

        /// <summary>
        /// The host has loaded the session's scene, so the clients waiting on it may start: the
        /// registry's views are told to read the clients' loaded states again.
        /// </summary>
        public void StartClientsWaiting() => ClientRegistryUpdated?.Invoke(this);

        public IEnumerator<KeyValuePair<ulong, ClientData>> GetEnumerator() => m_clients.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface IReadOnlyMessageHistory
    {
        event Action<Message> MessageAdded;
        /// <summary>The draft the chat stages before the send command.</summary>
        Message LocalMessage { get; set; }
    }

    /// <summary>The lobby chat: MessageAdded announces each message, in the order the server received it.</summary>
    public class MessageHistory : IReadOnlyMessageHistory
    {
        public event Action<Message> MessageAdded;
        public Message LocalMessage { get; set; }

        public void AddMessage(Message p_message)
        {
            MessageAdded?.Invoke(p_message);
        }

        public void Clear()
        {
            LocalMessage = default;
        }
    }

    /// <summary>The session palette; a colour is available while no client has picked it.</summary>
    public class ColorProvider
    {
        private readonly ColorInfo[] m_pallet;
        private readonly IReadOnlyClientRegistry m_registry;

        public ColorProvider(IEnumerable<ColorInfo> p_pallet, IReadOnlyClientRegistry p_registry)
        {
            m_pallet = p_pallet.ToArray();
            m_registry = p_registry;
        }

        public IReadOnlyList<ColorInfo> Pallet => m_pallet;

        public ColorInfo[] GetAllAvailable()
        {
            return m_pallet.Where(p_color => !m_registry.Any(p_client => p_client.Value.color == p_color.Ref)).ToArray();
        }

        public ColorInfo GetFirstAvailable() => GetAllAvailable().FirstOrDefault();

        /// <summary>The palette entry with this ref, else the first one.</summary>
        public ColorInfo GetColorInfo(string p_ref) => m_pallet.FirstOrDefault(p_color => p_color.Ref == p_ref) ?? m_pallet.FirstOrDefault();
    }

    public interface IReadOnlyNetworkDataModel
    {
        Session Session { get; }
        string Project { get; }
        string JoinCode { get; }
        string Password { get; }
    }

    /// <summary>Everything a peer knows about its group session.</summary>
    public class NetworkDataModel : IReadOnlyNetworkDataModel
    {
        private Session m_session;

        public NetworkDataModel(IEnumerable<ColorInfo> p_pallet)
        {
            ClientRegistry = new ClientRegistry();
            MessageHistory = new MessageHistory();
            ColorProvider = new ColorProvider(p_pallet, ClientRegistry);
            ClientRegistry.ClientRegistryUpdated += p_registry => ModelUpdated?.Invoke(this);
        }

        public event Action<IReadOnlyNetworkDataModel> ModelUpdated;

        public Session Session
        {
            get => m_session;
            set { m_session = value; ModelUpdated?.Invoke(this); }
        }

        public string Project => m_session.validation.project;
        public string JoinCode => m_session.connection.joinCode;
        public string Password => m_session.validation.password;
        public ulong CurrentClientId => m_session.identification.id;
        public ClientData CurrentClient => ClientRegistry.HasClientConnected(CurrentClientId) ? ClientRegistry[CurrentClientId] : default;

        public ClientRegistry ClientRegistry { get; }
        public IReadOnlyClientRegistry ReadOnlyClientRegistry => ClientRegistry;
        public MessageHistory MessageHistory { get; }
        public IReadOnlyMessageHistory ReadOnlyMessageHistory => MessageHistory;
        public ColorProvider ColorProvider { get; }

        /// <summary>
        /// Ends the session's state: clients, chat and session ids go; the local name, device and
        /// connection settings stay. The emptied registry is announced (ModelUpdated) while the
        /// session's project is still set, which the lobby's session view reads; the ids go after.
        /// </summary>
        public void Reset()
        {
            ClientRegistry.Clear();
            MessageHistory.Clear();
            m_session.identification.id = 0;
            m_session.validation = default;
        }
    }
}

// Stands in for the XDE engine's networking layer (XdeNetwork): the client configuration, the
// engine server (the process's embedded one: a plain loopback server), peers, and RPCs between
// the Unity clients of one session. Plain stand-in for a single client: the engine client joins the
// embedded server and sends nothing over it; an RPC whose mode includes this client runs the
// [XdeRPC] method locally, and synchronized RPCs reach only this client's own handlers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;

namespace XdeNetwork
{
    /// <summary>Marks a method that CallRPC may invoke by name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class XdeRPCAttribute : Attribute { }

    /// <summary>Who receives an RPC. Several spellings name one audience.</summary>
    public enum XdeRPCMode
    {
        ALL_INCLUDING_SELF,
        ALL = ALL_INCLUDING_SELF,
        All = ALL_INCLUDING_SELF,
        Broadcast = ALL_INCLUDING_SELF,
        XDERPCMODE_ALL = ALL_INCLUDING_SELF,
        OTHERS,
        Others = OTHERS,
        BroadcastOthers = OTHERS,
        MASTER,
        Master = MASTER,
        AUTHORITY,
        SERVER,
    }

    /// <summary>A networked object: its owning client and the RPCs of its components.</summary>
    public class XdeIdentity : MonoBehaviour
    {
        static int s_nextId;

        public string clientId = "player_1";
        public int id;

        /// <summary>
        /// Runs the [XdeRPC] method `method` of `target` (or of a component of this object) with
        /// `args` when the audience includes this client, that is every mode but OTHERS. The
        /// master, the authority and the server are this client when it runs alone.
        /// </summary>
        public void CallRPC(string method, XdeRPCMode mode = XdeRPCMode.ALL_INCLUDING_SELF, object target = null, params object[] args)
        {
            if (mode == XdeRPCMode.OTHERS) return;
            args = args ?? new object[0];
            IEnumerable<object> targets = target != null ? new[] { target } : GetComponents<MonoBehaviour>().Cast<object>();
            foreach (var t in targets)
            {
                var m = t.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(x => x.Name == method && x.IsDefined(typeof(XdeRPCAttribute), true) && x.GetParameters().Length == args.Length);
                if (m != null)
                {
                    m.Invoke(m.IsStatic ? null : t, args);
                    return;
                }
            }
            Debug.LogError($"XdeIdentity: no [XdeRPC] method {method} with {args.Length} arguments on {name}");
        }

        /// <summary>Gives every identity under `root` a fresh id and this client as owner; returns the ids.</summary>
        public static XSMList<int> ActivateLocalIdentities(GameObject root)
        {
            var ids = new XSMList<int>();
            foreach (var identity in root.GetComponentsInChildren<XdeIdentity>(true))
            {
                identity.id = ++s_nextId;
                ids.Add(identity.id);
            }
            return ids;
        }

        /// <summary>Gives the identities under `root`, in order, the ids another client activated.</summary>
        public static void ActivateRemoteIdentities(GameObject root, XSMList<int> ids)
        {
            var identities = root.GetComponentsInChildren<XdeIdentity>(true);
            for (int i = 0; i < identities.Length && i < ids.Count; i++) identities[i].id = ids[i];
        }
    }

    /// <summary>RPCs synchronized over the session, bound by topic.</summary>
    public class XdeRPCApi : MonoBehaviour
    {
        readonly Dictionary<string, Delegate> m_handlers = new Dictionary<string, Delegate>();

        public Task BindSynchronizedRPCAsync<T1>(string topic, Func<T1, Task> handler) => Bind(topic, handler);
        public Task BindSynchronizedRPCAsync<T1, T2>(string topic, Func<T1, T2, Task> handler) => Bind(topic, handler);
        public Task BindSynchronizedRPCAsync<T1, T2, T3>(string topic, Func<T1, T2, T3, Task> handler) => Bind(topic, handler);

        public Task UnbindSynchronizedRPCAsync(string topic)
        {
            m_handlers.Remove(topic);
            return Task.CompletedTask;
        }

        public Task CallSynchronizedRPCAsync<T1>(string topic, bool includeSelf, T1 a) => Call(topic, includeSelf, a);
        public Task CallSynchronizedRPCAsync<T1, T2>(string topic, bool includeSelf, T1 a, T2 b) => Call(topic, includeSelf, a, b);

        Task Bind(string topic, Delegate handler)
        {
            m_handlers[topic] = handler;
            return Task.CompletedTask;
        }

        Task Call(string topic, bool includeSelf, params object[] args)
        {
            if (!includeSelf || !m_handlers.TryGetValue(topic, out var handler)) return Task.CompletedTask;
            return (Task)handler.DynamicInvoke(args);
        }
    }

    public class ConnectionDescription
    {
        public string serverAddress = "127.0.0.1";
        public int serverPort = 8080;
        public string serverRealm = "xde";
        public string location = "";
        public bool useWss;
        public bool trustAllCertificates;

        public string getEndpoint() => (useWss ? "wss://" : "ws://") + serverAddress + ":" + serverPort + location;
    }

    public class ClientDescription
    {
        public string id = "player_1";
        public bool isPrimary = true;
        public bool useEmbeddedServer = true;
        public string role = "";
        public int unityPort;
        public int publisherPort;
        public ConnectionDescription connection = new ConnectionDescription();
    }

    /// <summary>This client's configuration.</summary>
    public class ClientConfig
    {
        public ClientDescription desc = new ClientDescription();
    }

    public static class ClientSettings
    {
        static readonly ClientConfig s_config = new ClientConfig();
        public static ClientConfig getClientSettings() => s_config;
    }

    /// <summary>The client's connection to the engine server.</summary>
    public class XsmClient
    {
        public event Func<Task> OnServerConnection;
        public event Action<string> OnOperationStarted;
        public event Action<string> OnOperationEnded;
        public xsm.XsmSession xsmClient = new xsm.XsmSession();

        System.Net.Sockets.TcpClient m_socket;

        /// <summary>
        /// Joins the server `connection` names; once joined, its OnServerConnection handlers run one
        /// after the other, on the caller's synchronization context (Unity's main thread). False
        /// when no server answers.
        /// </summary>
        internal async Task<bool> ConnectAsync(ConnectionDescription connection)
        {
            var socket = new System.Net.Sockets.TcpClient();
            try { await socket.ConnectAsync(connection.serverAddress, connection.serverPort); }
            catch (System.Net.Sockets.SocketException e)
            {
                socket.Close();
                Debug.LogWarning($"XsmClient: no engine server at {connection.serverAddress}:{connection.serverPort}: {e.Message}");
                return false;
            }
            Close();
            m_socket = socket;
            if (OnServerConnection != null)
                foreach (Func<Task> handler in OnServerConnection.GetInvocationList()) await handler();
            return true;
        }

        /// <summary>Leaves the server.</summary>
        internal void Close() => m_socket?.Close();
    }

    /// <summary>
    /// Starts or joins the engine server: ConnectToServer joins this process's embedded server on
    /// the described port (XsmZMQServer); StartProcess has no server executable to start and fails.
    /// </summary>
    public class XdeServer : MonoBehaviour
    {
        public ClientDescription ClientDescription = new ClientDescription();
        public bool ShowConsole;
        public string AdditionalArguments = "";

        public Task<bool> ConnectToServer() => Task.FromResult(ClientDescription.useEmbeddedServer && XsmZMQServer.Listen(ClientDescription.connection.serverPort));
        public Task<bool> StartProcess() => Task.FromResult(false);
    }

    /// <summary>
    /// The engine's embedded server, in the process: a plain server on loopback that accepts each
    /// connection and reads it until the client closes it. One a port, started by the first
    /// connection to that port; it lives as long as the process, so each scene of a process
    /// reaches the same one.
    /// </summary>
    public static class XsmZMQServer
    {
        public static string s_totp;
        public static string s_embeddedServerLog;

        static readonly Dictionary<int, System.Net.Sockets.TcpListener> s_listeners = new Dictionary<int, System.Net.Sockets.TcpListener>();

        /// <summary>Whether the embedded server listens on `port` (127.0.0.1), started now if it did not yet.</summary>
        public static bool Listen(int port)
        {
            lock (s_listeners)
            {
                if (s_listeners.ContainsKey(port)) return true;
                var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, port);
                try
                {
                    listener.Server.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReuseAddress, true);
                    listener.Start();
                }
                catch (System.Net.Sockets.SocketException e)
                {
                    Debug.LogWarning($"XsmZMQServer: the embedded server cannot listen on port {port}: {e.Message}");
                    return false;
                }
                s_listeners[port] = listener;
                Task.Run(() => Accept(listener));
                return true;
            }
        }

        static async Task Accept(System.Net.Sockets.TcpListener listener)
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        try { await client.GetStream().CopyToAsync(System.IO.Stream.Null); }
                        catch (System.IO.IOException) { } // the client reset the connection
                    }
                });
            }
        }
    }

    /// <summary>The client's connection: its description is this client's settings (ClientSettings).</summary>
    public class XdeConnection : MonoBehaviour
    {
        [Zenject.Inject] XsmClient m_client = null;

        public ClientDescription desc { get => ClientSettings.getClientSettings().desc; set => ClientSettings.getClientSettings().desc = value; }

        /// <summary>
        /// Connects the engine client to the server named in desc; the embedded server stands in
        /// for the server process on its port (started here if nothing listens there yet).
        /// </summary>
        public async void Connect()
        {
            XsmZMQServer.Listen(desc.connection.serverPort);
            await m_client.ConnectAsync(desc.connection);
        }

        void OnDestroy() => m_client?.Close();
    }

    /// <summary>The session's other clients (none when running alone) and its engine servers (the stand-in's own).</summary>
    public class XdePeersMonitor : MonoBehaviour
    {
        public string[] peerList = new string[0];
        public string[] serverList = { "xde_server" };
        public event Action OnPeersChanged;
    }

    public class XdeNetworkTransform : MonoBehaviour { }

    public class XdeDevice : MonoBehaviour { }
    public class XdePositionDevice : XdeDevice { }
    public class XdeVelocityDevice : XdeDevice { }

    public class XdeKinectSettings
    {
        static readonly XdeKinectSettings s_settings = new XdeKinectSettings();
        public bool kinectAzure;
        public bool fakeMode;
        public float period = 0.033f;
        public static XdeKinectSettings GetKinectSettings() => s_settings;
    }

    public class XdeOpenVRSettings
    {
        static readonly XdeOpenVRSettings s_settings = new XdeOpenVRSettings();
        public bool fakeMode;
        public float period = 0.011f;
        public static XdeOpenVRSettings getOpenVRSettings() => s_settings;
    }

    public class XdeLeapMotionSettings
    {
        static readonly XdeLeapMotionSettings s_settings = new XdeLeapMotionSettings();
        public bool leapUseHMD;
        public bool leapRunInBackground;
        public bool leapFakeMode;
        public static XdeLeapMotionSettings getLeapMotionSettings() => s_settings;
    }

    public class XdeXsensSettings
    {
        static readonly XdeXsensSettings s_settings = new XdeXsensSettings();
        public int updateRate = 60;
        public int radioChannel = 11;
        public static XdeXsensSettings getXsensSettings() => s_settings;
    }
}

namespace xsm
{
    /// <summary>The engine session's publish/subscribe channel; nothing is ever published by the stand-in.</summary>
    public class XsmSession
    {
        public Task bind_publish<T>(string topic, Action<T> handler) => Task.CompletedTask;
    }
}

namespace xsm.wamp
{
    public static class ClientSession
    {
        /// <summary>A signature of `key` valid for the current 30-second step (HMAC-SHA256, hex).</summary>
        public static string TimeBasedSignature(string key)
        {
            long step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
            using (var h = new System.Security.Cryptography.HMACSHA256(System.Text.Encoding.UTF8.GetBytes(key ?? "")))
                return BitConverter.ToString(h.ComputeHash(BitConverter.GetBytes(step))).Replace("-", "").ToLowerInvariant();
        }
    }
}

namespace XdeStereo
{
    /// <summary>An engine-rendered OpenGL window showing a camera; the stand-in keeps its placement only.</summary>
    public class XdeZMQOpenGlWindow : MonoBehaviour
    {
        public int left, top, width, height;
        public string shaderPath;
    }
}

namespace XdeRendering
{
    /// <summary>Renders a beam's nodes as a tube mesh; the stand-in keeps its settings only.</summary>
    public class XdeBeamMeshRenderer : MonoBehaviour
    {
        public int subDivisions;
        public float tangentFactor;
        public float radiusOverride;
        public int nbDisplayedPoints;
        public int ignoredStartNodes;
        public int ignoredEndNodes;
        public int nbEdges;
    }
}

/*
 * Runs the multiplayer lobby: it handles the session menu commands, opens lobby dialogs as the
 * network mode changes, and keeps the client registry and message history in step. On the host,
 * each remote connection triggers CheckSceneCompatibilityClientRpc for that client alone. That
 * client verifies it has the project, records the session and confirms through
 * ConfirmUserJoinServerRpc. When the host starts loading a scene, OpenSceneClientRpc sends every
 * other registered client into the same project, and each peer then reports hasSceneLoaded through
 * UpdateSelfClientData. Messages go through AddMessage, which the server stamps and broadcasts and
 * a client forwards to the server.
 */
using GARTATRO.RuntimeEditor;
using System;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using XRTwin.AppLogic;

namespace XRTwin.Network
{
    public partial class NetworkLobbyController : NetworkBehaviour, INetworkController, ICommandHandler
    {
        /// <summary>
        /// These command names are returned by Commands and matched in Validate and Execute; only
        /// the two public ones can be referenced from other classes.
        /// </summary>
        private const string START_COLLAB_CMD = "startcollab";
        public const string SEND_LOBBY_MESSAGE_CMD = "sendlobbymessage";
        public const string CREATESESSION_CMD = "createsession";
        private const string JOINSESSION_CMD = "joinsession";
        [Header("Project references")]
        [SerializeField]
        private XRApplication m_application = null;
        [SerializeField]
        private XRTwinProjectManager m_projectManager = null;

        [Header("Scene references")]
        [SerializeField]
        private MainWindow m_mainWindow = null;
        [SerializeField]
        private SimulationController m_simulationController = null;
        [SerializeField]
        private NetworkConnectionController m_connectionController = null;
        [SerializeField]
        private AppLogic.Scene.SceneSerializationController m_sceneSerializationController = null;
        [SerializeField]
        private global::Network.CommsController m_commsController = null;
        /// <summary>
        /// It is used without null checks by the connection, scene and message handlers, so it must
        /// be assigned through NetworkDataModel before any of them run.
        /// </summary>
        private NetworkDataModel m_networkDataModel;

        // Dialog services
        private NetworkDialogService m_networkDialogService;
        /// <summary>
        /// Set only when this peer enters client mode; the host path keeps no dialog here, so the
        /// close calls below do nothing on the host.
        /// </summary>
        private Dialog m_lobbyDialog;

        public NetworkDataModel NetworkDataModel { get => m_networkDataModel; set => m_networkDataModel = value; }

        /// <summary>
        /// A new array is built on every read, so callers can't change the registered command set.
        /// </summary>
        public string[] Commands
        {
            get
            {
                return new string[] 
                { 
                    START_COLLAB_CMD,
                    SEND_LOBBY_MESSAGE_CMD,
                    CREATESESSION_CMD,
                    JOINSESSION_CMD
                };
            }
        }

        private void Start()
        {
            m_networkDialogService = new NetworkDialogService(m_application);

            m_application.RegisterHandler(this);
            m_application.RegisterNetworkController(this);

            // These mode-machine subscriptions last until OnDestroy, unlike the connection events,
            // which follow OnEnable and OnDisable.
            m_application.NetworkModeMachine[NetworkMode.CLIENT].Entered += ClientEntered;
            m_application.NetworkModeMachine[NetworkMode.HOST].Entered += HostEntered;
            m_application.NetworkModeMachine[NetworkMode.DISCONNECTING].Entered += DisconnectingEntered;
        }

        private void OnDestroy()
        {
            m_application.NetworkModeMachine[NetworkMode.CLIENT].Entered -= ClientEntered;
            m_application.NetworkModeMachine[NetworkMode.HOST].Entered -= HostEntered;
            m_application.NetworkModeMachine[NetworkMode.DISCONNECTING].Entered -= DisconnectingEntered;
        }

        private void OnEnable()
        {
            // Connection events are handled only while the component is enabled.
            m_connectionController.ServerEvent.ClientConnected += ClientConnected;
            m_connectionController.ServerEvent.ClientDisconnected += ClientDisconnected;
        }

        private void OnDisable()
        {
            m_connectionController.ServerEvent.ClientConnected -= ClientConnected;
            m_connectionController.ServerEvent.ClientDisconnected -= ClientDisconnected;
        }

        public override void OnNetworkSpawn()
        {
            // Only the host follows scene loading, so that it can broadcast it, and sets Netcode
            // client synchronization to additive mode. Every peer, host included, listens for
            // SceneLoaded.
            if(IsHost)
            {
                m_sceneSerializationController.SceneLoading += OnStartSceneLoading;

                NetworkManager.Singleton.SceneManager.SetClientSynchronizationMode(LoadSceneMode.Additive);
            }

            m_sceneSerializationController.SceneLoaded += OnSceneLoaded;
        }

        public override void OnNetworkDespawn()
        {
            if(IsHost)
            {
                m_sceneSerializationController.SceneLoading -= OnStartSceneLoading;
            }

            // Despawn resets the shared data model on host and client alike.
            m_networkDataModel.Reset();

            m_sceneSerializationController.SceneLoaded -= OnSceneLoaded;
        }

        /// <summary>
        /// The host's own connection is registered directly from its local session with the first
        /// free color. Any other client gets no registry entry here and is first asked to check its
        /// project.
        /// </summary>
        private void ClientConnected(ulong p_clientId, bool p_isHost)
        {
            if(p_isHost)
            {
                m_networkDataModel.ClientRegistry.AddClient(p_clientId, new ClientData() 
                { 
                    name = m_networkDataModel.Session.identification.name,
                    displayDevice = m_networkDataModel.Session.identification.device,
                    color = m_networkDataModel.ColorProvider.GetFirstAvailable().Ref
                });
            }
            else
            {
                var l_clientParams = CreateTargetParams(p_clientId);
                // Targets only the new client, sending it the host's project id.
                CheckSceneCompatibilityClientRpc(m_networkDataModel.Project, l_clientParams);
            }
        }

        [ClientRpc (Delivery = RpcDelivery.Reliable)]
        private void CheckSceneCompatibilityClientRpc(string p_guid, ClientRpcParams p_clientRpcParams = default)
        {
            // Returns early once the local NetworkManager no longer listens, so a late RPC doesn't
            // act on a closed session.
            if (!NetworkManager.IsListening)
            {
                return;
            }

            // Rescans the project folder so the check below sees projects added since the last
            // scan.
            m_projectManager.UpdateProjectFolder();

            // Compare loaded scene to host scene
            if (!m_projectManager.Projects.Contains(p_guid))
            {
                Debug.LogError($"[XRTwinNetwork] Join a session with missing scene {p_guid}.");
                // A client lacking the host's project disconnects itself with
                // CLIENT_SCENE_MISMATCH and never confirms.
                m_connectionController.Disconnect(true, Error.Code.CLIENT_SCENE_MISMATCH);
                return;
            }

            // The stashed session holds only this client's id and the project guid.
            var l_session = new Session()
            {
                identification = new Identification()
                {
                    id = NetworkManager.LocalClientId
                },
                validation = new Validation()
                {
                    project = p_guid
                }
            };

            // Save session data
            m_connectionController.StashSessionData(l_session);
            
            // Register Project as the loaded project
            m_projectManager.CurrentProjectID = p_guid;

            // Confirm client lobby addition 
            var l_newClientData = new ClientDataPayload(new ClientData
            { 
                name = m_networkDataModel.Session.identification.name,
                displayDevice = m_networkDataModel.Session.identification.device,
                color = string.Empty
            });

            // Sends the local name and device, with an empty color, to ConfirmUserJoinServerRpc.
            ConfirmUserJoinServerRpc(l_newClientData);
        }

        private void ClientDisconnected(ulong p_clientId)
        {
            // Unregistered ids return early, so a second disconnect for the same id broadcasts
            // nothing.
            if(!m_networkDataModel.ClientRegistry.HasClientConnected(p_clientId))
            {
                return;
            }

            m_networkDataModel.ClientRegistry.RemoveClient(p_clientId);

            // Dispatch left client
            var l_param = CreateBroadcastParams(m_application.NetworkDataModel.ReadOnlyClientRegistry.Select(p_clientData => p_clientData.Key).Where(p_id => p_id != OwnerClientId).ToArray());
            // Removal comes first, so the departed id isn't targeted, and the owner id is filtered
            // out too. With registry ids 0, 3 and 5, owner 0, and client 3 leaving, only client 5
            // is told.
            DispatchUserLeftClientRpc(p_clientId, l_param);
        }

        [ClientRpc (Delivery = RpcDelivery.Reliable)]
        private void DispatchUserLeftClientRpc(ulong p_clientId, ClientRpcParams p_clientRpcParams = default)
        {
            if (!NetworkManager.IsListening)
            {
                return;
            }

            // Each remaining client drops the departed id from its own registry.
            m_networkDataModel.ClientRegistry.RemoveClient(p_clientId);
        }

        private void OnStartSceneLoading()
        {
            // Sent to every registered client except the owner, carrying the host's current
            // project id.
            var l_clientParams = CreateBroadcastParams(m_application.NetworkDataModel.ReadOnlyClientRegistry.Select(p_clientData => p_clientData.Key).Where(p_id => p_id != OwnerClientId).ToArray());
            OpenSceneClientRpc(m_projectManager.CurrentProjectID, l_clientParams);
        }

        [ClientRpc (Delivery = RpcDelivery.Reliable)]
        private void OpenSceneClientRpc(string p_guid, ClientRpcParams p_clientRpcParams = default)
        {
            if (!NetworkManager.IsListening)
            {
                return;
            }

            // Close session dialog
            if(m_lobbyDialog != null)
            {
                // The client lobby dialog is closed before switching into the project.
                m_lobbyDialog.Close(null);
                m_lobbyDialog = null;
            }

            // The id is stored before calling OpenCurrentProject, which takes no id of its own.
            m_projectManager.CurrentProjectID = p_guid;
            m_sceneSerializationController.OpenCurrentProject(XRApplicationMode.SIMULATION);
        }

        private void OnSceneLoaded()
        {
            var l_clientData = m_networkDataModel.CurrentClient;
            l_clientData.hasSceneLoaded = true;
            // Mark local client as loaded
            UpdateSelfClientData(l_clientData);

            if(IsHost)
            {
                // Once its own scene finishes loading, the host calls StartClientsWaiting on the
                // registry.
                m_networkDataModel.ClientRegistry.StartClientsWaiting();
            }
        }

        /// <summary>
        /// Always reports under this peer's LocalClientId, so it can update only the caller's own
        /// entry. The lobby dialogs receive it as their update callback.
        /// </summary>
        public void UpdateSelfClientData(ClientData p_newClientData)
        {
            UpdateClientDataServerRpc(NetworkManager.LocalClientId, new ClientDataPayload(p_newClientData));
        }

        public void AddMessage(Message p_message, bool p_writeData = true)
        {
            // When p_writeData is true, the sender's id and name are overwritten from the local
            // session; when false, the fields already in the message are kept.
            if(p_writeData)
            {
                p_message.ownerId = m_networkDataModel.Session.identification.id;
                p_message.ownerName = m_networkDataModel.CurrentClient.name;
            }

            if (IsServer)
            {
                // Only the server stamps the time, using its own local clock, and it stores the
                // message before broadcasting to every registered id except the owner. A client
                // forwards the unstamped message via AddMessageServerRpc.
                p_message.time = DateTime.Now;
                m_networkDataModel.MessageHistory.AddMessage(p_message);
                ClientRpcParams l_params = CreateBroadcastParams(m_networkDataModel.ClientRegistry.Ids.Where(p_id => p_id != OwnerClientId).ToArray());
                DispatchMessageClientRpc(new MessagePayload(p_message), l_params);
            }
            else
            {
                AddMessageServerRpc(new MessagePayload(p_message));
            }
        }

        public bool Validate(MenuItemValidationArgs p_args)
        {
            switch (p_args.Command)
            {
                // Only session creation depends on a feature flag; every other command validates.
                case CREATESESSION_CMD:
                    return m_application.FeatureRegistry.IsFeatureAvailable(FeatureRegistry.Feature.CREATE_GROUP_SESSION);
                case JOINSESSION_CMD:
                    return true;
                default:
                    return true;
            }
        }

        public void Execute(string p_cmd)
        {
            // The feature is checked again here, so a create command with the feature off falls
            // through and matches nothing else.
            if (p_cmd.Equals(CREATESESSION_CMD) && m_application.FeatureRegistry.IsFeatureAvailable(FeatureRegistry.Feature.CREATE_GROUP_SESSION))
            {
                OpenCreateSessionDialog();
                return;
            }

            // There is no return after the join dialog, but the later checks can't match the same
            // string.
            if(p_cmd.Equals(JOINSESSION_CMD))
            {
                OpenJoinSessionDialog();
            }

            if (p_cmd.Equals(START_COLLAB_CMD))
            {
                m_sceneSerializationController.OpenCurrentProject( XRApplicationMode.SIMULATION );
                return;
            }

            if (p_cmd.Equals(SEND_LOBBY_MESSAGE_CMD))
            {
                // The local draft is sent first, then cleared to default.
                AddMessage(m_networkDataModel.MessageHistory.LocalMessage);
                m_networkDataModel.MessageHistory.LocalMessage = default;
            }
        }

        private void OpenJoinSessionDialog()
        {
            // The XdeChecker process check runs first; on failure no dialog opens.
            if (!m_simulationController.XdeChecker.ValidateXDEProcess("Failed to join session."))
            {
                return;
            }

            m_networkDialogService.CreateJoinSessionDialog(m_connectionController.ClientEvent);
        }

        private void OpenCreateSessionDialog()
        {
            if(!m_simulationController.XdeChecker.ValidateXDEProcess("Failed to create session."))
            {
                return;
            }

            m_networkDialogService.CreateNewSessionDialog(m_projectManager, m_connectionController.ClientEvent);
        }

        private void ClientEntered()
        {
            // The client lobby dialog is kept so that the scene-open RPC and disconnection can
            // close it. HostEntered below keeps nothing.
            m_lobbyDialog = m_networkDialogService.CreateClientLobbyDialog(UpdateSelfClientData, m_commsController);
        }

        private void HostEntered()
        {
            m_networkDialogService.LinkHostLobbyCreation(UpdateSelfClientData, m_commsController);
        }

        private void DisconnectingEntered()
        {
            m_lobbyDialog?.Close(); // a client's lobby ends with its session (already closed if it left)
            // AfterLayout is subscribed before the mode switch so the handler is in place when the
            // launcher layout finishes. If the app is already in the launcher, no session-stopped
            // dialog opens.
            if(m_application.ApplicationModeMachine.CurrentState.Mode != XRApplicationMode.LAUNCHER)
            {
                m_mainWindow.AfterLayout += OnLauncherLayoutLoaded;
                m_application.SwitchMode(XRApplicationMode.LAUNCHER);
            }
        }

        private void OnLauncherLayoutLoaded(IWindowManager p_wm)
        {
            // Unsubscribes on the first call, so one switch opens one session-stopped dialog,
            // whose close callback does nothing.
            m_mainWindow.AfterLayout -= OnLauncherLayoutLoaded;

            // Open session stopped dialog
            m_networkDialogService.CreateSessionStoppedDialog(() => 
            {
            });
        }

        /// <summary>
        /// Wraps one id in a one-element target list for a single-client RPC.
        /// </summary>
        public static ClientRpcParams CreateTargetParams(ulong p_clientId)
        {
            return new ClientRpcParams
            {
                Send = new ClientRpcSendParams
                {
                    TargetClientIds = new ulong[1] { p_clientId }
                }
            };
        }

        /// <summary>
        /// Uses the given array as the target list unchanged.
        /// </summary>
        public static ClientRpcParams CreateBroadcastParams(ulong[] p_clientIds)
        {
            return new ClientRpcParams
            {
                Send = new ClientRpcSendParams
                {
                    TargetClientIds = p_clientIds
                }
            };
        }
    }
}

/*
 * Manages the networked player avatars of a studio scene: each slot in players can hold an avatar
 * instantiated from one of the prefab templates, and the slot index serves as the player id. The
 * primary client creates, switches and deletes avatars while the simulation is stopped, then
 * serializes every slot (template, network ids, pose, height, mass) plus the list of created slots
 * and sends it over an RPC topic. Other clients tear down their copies, rebuild them from that
 * data and activate remote identities with the received ids. Application-mode changes drive which
 * child nodes, colliders and cameras are active, which client owns each avatar's network
 * identities, and whether saved postures are captured or restored.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using UnityEngine;
using RalmeTor.Core;

namespace RalmeTor.Studio
{
    [RequireComponent(typeof(XdeNetwork.XdeIdentity))]
    [RequireComponent(typeof(XdeNetwork.XdeRPCApi))]
    public class PlayerManager : MonoBehaviour
    {
        public delegate void PlayerChangedHandler();
        /// <summary>
        /// Raised from PostConfigureAllPlayers, so it fires after every successful type switch,
        /// every reset and every rebuild from received data.
        /// </summary>
        public event PlayerChangedHandler PlayerChanged;

        public delegate void PlayerRefreshedHandler();
        /// <summary>
        /// Raised only by the list-based refresh, and only when at least one slot actually changed.
        /// </summary>
        public event PlayerRefreshedHandler PlayerRefreshed;

        private RalmeTor.Core.XdeScene xdeScene;

        private XdeNetwork.XdeIdentity xdeIdentity;

        private ObjectManager objectManager;

        private XdeNetwork.XdeRPCApi rpcApi;

        private XdeNetwork.XdePeersMonitor xdePeersMonitor;

        /// <summary>
        /// Injected client description; its id feeds ClientPlayerId and its primary flag decides
        /// who may push player data in SynchronizeMaster.
        /// </summary>
        [Zenject.Inject] private XdeNetwork.ClientConfig xdeClientConfig;

        [Zenject.Inject] private Zenject.DiContainer m_container;

        private const string request_sync_topic_rpc = "player.rpc_request_sync_topic";

        private const string send_player_data_topic_rpc = "player.rpc_send_player_data_topic";

        private const string update_morpho_topic_rpc = "player.rpc_update_morpho_topic";

        private const string update_authority_topic_rpc = "player.rpc_update_authority_topic";

        public GameObject sceneCamera;

        /// <summary>
        /// One entry per player slot; the list index is the player id. A slot exists whether or not
        /// its avatar is instantiated (player stays null until then).
        /// </summary>
        public List<PlayerDesc> players = new List<PlayerDesc>();

        /// <summary>
        /// Prefab per template id; playerTemplatesNames is kept index-aligned with this list by
        /// Awake.
        /// </summary>
        public List<GameObject> playerTemplates = new List<GameObject>();

        public List<string> playerTemplatesNames = new List<string>();

        /// <summary>
        /// Ids of slots instantiated from a template on this client; it is serialized so receivers
        /// know which slots to rebuild, and replaced wholesale on deserialization.
        /// </summary>
        private List<int> createdPlayers = new List<int>();

        /// <summary>
        /// Child paths under an avatar that are switched on only for the local client's own avatar
        /// during simulation or collaboration; missing paths are skipped.
        /// </summary>
        private List<string> simulationNodeNames = new List<string> {
            "VRMENU",
            "Devices/HTCVive",
            "Devices/SteamVR",
            "DesktopCamera",
            "Devices/HTC Hands Callbacks",
            "Devices/LeapMotionNodes",
            "Devices/ManusVR",
            "Devices/Noitom",
            "Devices/OpenVR",
        };

        /// <summary>
        /// Roots whose local transforms, with all descendants, are captured by SavePlayerPosture
        /// and restored by ResetPlayerPosture in this same order.
        /// </summary>
        private List<string> resetNodeNames = new List<string> {
            "Devices/RightHand",
            "Devices/LeftHand",
            "Devices/HeadPos",
            "Devices/HumanManager/FullBody",
            "Devices/HTCVive/XR Waist",
        };

        public RalmeTor.Core.Collision.XdeCollisionGroup collisionGroup;

        public RalmeTor.Core.Collision.XdeContactMaterial xdeContactMaterial;

        private float minHeight = 1.2f;

        private float maxHeight = 2.2f;

        private float minMass = 40;

        private float maxMass = 150;

        public int PlayerCount { get { return players.Count; } }
        /// <summary>
        /// True only for an index inside the slot list; it says nothing about whether the slot
        /// holds an instance, which PlayerIsCreated checks.
        /// </summary>
        public bool PlayerIsValid(int playerId) { return playerId >= 0 && playerId < players.Count; }

        public GameObject Player(int playerId)
        {
            if (!PlayerIsValid(playerId))
                return null;
            return players[playerId].player;
        }

        /// <summary>
        /// Builds a fresh list on each access, so it contains null entries for slots without an
        /// avatar.
        /// </summary>
        public List<GameObject> Players
        {
            get
            {
                List<GameObject> l = new List<GameObject>();
                for (int i = 0; i < players.Count; i++)
                {
                    l.Add(players[i].player);
                }
                return l;
            }
        }

        /// <summary>
        /// Returns -1 for an empty or out-of-range slot, otherwise the template id stored in the
        /// slot.
        /// </summary>
        public int PlayerType(int playerId)
        {
            if (!PlayerIsCreated(playerId))
                return -1;
            return players[playerId].templateId;
        }

        public List<int> PlayerTypes()
        {
            List<int> l = new List<int>();
            for (int i = 0; i < players.Count; i++)
                l.Add(PlayerType(i));
            return l;
        }

        /// <summary>
        /// Reads the live world transform of the instance; uncreated slots yield the identity
        /// displacement rather than their stored position.
        /// </summary>
        public cysario.unity.math.Displacement PlayerPosition(int playerId)
        {
            if (!PlayerIsCreated(playerId))
                return cysario.unity.math.Displacement.identity;
            return cysario.unity.math.Displacement.FromTransformWorld(players[playerId].player.transform);
        }

        public bool PlayerIsCreated(int playerId)
        {
            return PlayerIsValid(playerId) && players[playerId].player != null;
        }

        /// <summary>
        /// Parses the client id from its eighth character on and converts it to a zero-based slot,
        /// matching the "player_" + (i + 1) form written in UpdatePlayersAuthority; for example
        /// "player_3" gives 2. A differently shaped id makes int.Parse throw.
        /// </summary>
        public int ClientPlayerId { get { return int.Parse(xdeClientConfig.desc.id.Substring(7)) - 1; } }

        public bool ClientPlayerIsCreated { get { return PlayerIsCreated(ClientPlayerId); } }

        public bool PlayerIsHuman(int playerId)
        {
            return false;
        }

        /// <summary>
        /// Out-of-range ids fall back to 1.7, the same default a new PlayerDesc carries.
        /// </summary>
        public float PlayerHeight(int playerId)
        {
            if (!PlayerIsValid(playerId))
                return 1.7f;
            return players[playerId].height;
        }

        /// <summary>
        /// Out-of-range ids fall back to 60, matching the PlayerDesc default mass.
        /// </summary>
        public float PlayerMass(int playerId)
        {
            if (!PlayerIsValid(playerId))
                return 60;
            return players[playerId].mass;
        }

        public double[] GetPlayerMorphoParams(int playerId)
        {
            return new double[21];
        }

        public bool CheckPlayerMorpho(int playerId)
        {
            return true;
        }

        public bool PlayerShowSkin(int playerId)
        {
            return true;
        }

        public async Task<bool> PlayerIsAttached(int playerId)
        {
            bool isAttached = false;
            return await Task.FromResult(isAttached);
        }

        /// <summary>
        /// True only when the local client's avatar exists and at least one Camera under it is
        /// active and enabled; PostConfigureAllPlayers uses it to decide whether the scene camera
        /// is needed.
        /// </summary>
        public bool ClientPlayerHasCamera
        {
            get
            {
                if (!ClientPlayerIsCreated)
                    return false;
                Camera[] cameras = Player(ClientPlayerId).GetComponentsInChildren<Camera>();
                foreach (var c in cameras)
                {
                    if (c.isActiveAndEnabled)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Order matters: leaving simulation reactivates the head plane of slot 0; entering
        /// simulation pushes the primary's player data to every client first; leaving preparation
        /// saves postures before ownership moves. Authority is then set locally and broadcast to
        /// peers with the same flag, every avatar's node visibility is recomputed, and finally
        /// postures are restored on entering preparation or grab outlines rebound on entering
        /// simulation.
        /// </summary>
        public async Task ApplicationModeChanged(ApplicationManager.ApplicationMode previousMode, ApplicationManager.ApplicationMode newMode)
        {
            if (previousMode == ApplicationManager.ApplicationMode.SIMULATION)
                AvoidMotionSickness(0);
            if (newMode == ApplicationManager.ApplicationMode.SIMULATION)
                await SynchronizeAllClients();
            if (previousMode == ApplicationManager.ApplicationMode.PREPARATION)
                SavePlayersPostures();
            // Ownership goes to the primary for every mode except simulation, where each avatar is
            // handed to its own client.
            await UpdatePlayersAuthority(newMode != ApplicationManager.ApplicationMode.SIMULATION);
            await rpcApi.CallSynchronizedRPCAsync<bool>(update_authority_topic_rpc, false, newMode != ApplicationManager.ApplicationMode.SIMULATION);
            ResetAllPlayers();
            if (newMode == ApplicationManager.ApplicationMode.PREPARATION)
                ResetPlayersPostures();
            if (newMode == ApplicationManager.ApplicationMode.SIMULATION)
                UpdatePlayersOutlineGrab();
        }

        private void Awake()
        {
            // References are looked up once here and reused; the two components on this object are
            // guaranteed by the RequireComponent attributes.
            xdeScene = GameObject.FindObjectOfType<XdeScene>();

            xdeIdentity = GetComponent<XdeNetwork.XdeIdentity>();

            objectManager = GameObject.FindObjectOfType<ObjectManager>();

            rpcApi = this.GetComponent<XdeNetwork.XdeRPCApi>();
            if (rpcApi == null)
                Debug.LogError("Missing rpcAPI", this);

            xdePeersMonitor = GameObject.FindObjectOfType<XdeNetwork.XdePeersMonitor>();
            // Brings the name list to the template list's length: surplus names are removed from
            // the end, and missing names are derived from the template object's name.
            if (playerTemplates.Count != playerTemplatesNames.Count)
            {
                Debug.Log("The length of playerTemplates and playerTemplatesNames do not match. Filling with arbitrary data");
                while (playerTemplatesNames.Count > playerTemplates.Count)
                {
                    playerTemplatesNames.RemoveAt(playerTemplates.Count);
                }
                for (int i = playerTemplatesNames.Count; i < playerTemplates.Count; i++)
                {
                    if (playerTemplates[i] == null)
                    {
                        playerTemplatesNames.Add("INVALID");
                        continue;
                    }
                    // Derived name: strip every "Player", keep the text before the first
                    // underscore, upper-case it; for example "PlayerHuman_Male" becomes
                    // "Human_Male", then "HUMAN". A null template gets "INVALID" so indices stay
                    // aligned.
                    string ptName = playerTemplates[i].transform.name;
                    ptName = ptName.Replace("Player", "");
                    int firstUnderscoreIndex = ptName.IndexOf('_');
                    string ptFirstWord = firstUnderscoreIndex != -1 ? ptName.Substring(0, firstUnderscoreIndex) : ptName;
                    ptFirstWord = ptFirstWord.ToUpper();
                    playerTemplatesNames.Add(ptFirstWord);
                }
            }
        }

        /// <summary>
        /// async void, so the four bindings complete over later frames; an RPC arriving before its
        /// binding is in place has no handler here.
        /// </summary>
        private async void Start()
        {
            // Any client may request a sync; the handler only acts on the primary, see
            // SynchronizeMaster.
            await rpcApi.BindSynchronizedRPCAsync<string>(request_sync_topic_rpc, async (clientId) =>
            {
                await SynchronizeMaster(clientId);
            });

            // Bind RPC to receive data from master
            await rpcApi.BindSynchronizedRPCAsync<byte[], string>(send_player_data_topic_rpc, async (cfgs, clientId) =>
            {
                await SendHumanDataAsync(cfgs, clientId);
            });

            // Bind RPC to update morphology on local client
            await rpcApi.BindSynchronizedRPCAsync<int, bool, string>(update_morpho_topic_rpc, async (udId, master, clientId) =>
            {
                await UpdateBodyMorphologyAsync(udId, master, clientId, false);
            });

            // Bind RPC to set the authority
            await rpcApi.BindSynchronizedRPCAsync<bool>(update_authority_topic_rpc, async (toMaster) =>
            {
                await UpdatePlayersAuthority(toMaster);
            });
        }

        /// <summary>
        /// Unbinds the same four topics that Start bound.
        /// </summary>
        private async void OnDestroy()
        {
            await rpcApi.UnbindSynchronizedRPCAsync(request_sync_topic_rpc);
            await rpcApi.UnbindSynchronizedRPCAsync(send_player_data_topic_rpc);
            await rpcApi.UnbindSynchronizedRPCAsync(update_morpho_topic_rpc);
            await rpcApi.UnbindSynchronizedRPCAsync(update_authority_topic_rpc);
        }

        private void ShowSceneCamera(bool show)
        {
            sceneCamera.SetActive(show);
        }

        /// <summary>
        /// Creating a player means switching its slot to template 0.
        /// </summary>
        public async Task CreatePlayerAsync(int playerId)
        {
            await SwitchPlayerTypeAsync(playerId, 0);
        }

        /// <summary>
        /// The target is released before destruction so the object manager never keeps the
        /// transform of a destroyed avatar.
        /// </summary>
        public async Task DeletePlayerAsync(int playerId)
        {
            if (PlayerIsCreated(playerId) && objectManager.CurrentTarget == Player(playerId).transform)
            {
                objectManager.UnselectTarget();
            }
            // Template -1 destroys the instance without creating a new one.
            await SwitchPlayerTypeAsync(playerId, -1);
            // The stored position is cleared afterwards because the switch saved the deleted
            // avatar's last pose into it; without this a later create would reappear at that spot.
            if (PlayerIsValid(playerId))
                players[playerId].position = cysario.unity.math.Displacement.identity;
        }

        /// <summary>
        /// Returns true only when the slot changed. Refused cases: simulation not stopped, invalid
        /// id, same template already instantiated, or deleting an empty slot.
        /// </summary>
        public async Task<bool> SwitchPlayerTypeAsync(int playerId, int templateId)
        {
            if (xdeScene.SimulationState != SIMULATION_STATE.XSM_SCENE_STOPPED)
                return await Task.FromResult(false);
            if (!PlayerIsValid(playerId))
                return await Task.FromResult(false);
            if (PlayerIsCreated(playerId) && CheckPlayerMorpho(playerId) && templateId == players[playerId].templateId)
                return await Task.FromResult(false);
            if (!PlayerIsCreated(playerId) && templateId == -1)
                return await Task.FromResult(false);
            // The current world pose is stored before destruction so ConfigurePlayerAsync places
            // the replacement at the same spot.
            if (PlayerIsCreated(playerId))
            {
                players[playerId].position = cysario.unity.math.Displacement.FromTransformWorld(players[playerId].player.transform);
                await xdeScene.DestroyGameObjectAsync(players[playerId].player);
                createdPlayers.Remove(playerId);
            }
            // The template id is recorded even when it is -1 or out of range; in that case no
            // instance is made and the slot stays empty.
            players[playerId].templateId = templateId;
            if (templateId >= 0 && templateId < playerTemplates.Count && playerTemplates[templateId] != null)
            {
                players[playerId].player = Instantiate(playerTemplates[templateId]);
                // Configured as master, so fresh network ids are allocated and stored in the slot
                // for later serialization.
                await UpdatePlayerAsync(playerId, true);
                createdPlayers.Add(playerId);
                SavePlayerPosture(playerId);
            }
            PostConfigureAllPlayers();
            return await Task.FromResult(true);
        }

        /// <summary>
        /// Rebuilds a slot on a receiving client from its stored template id, activating identities
        /// with the ids received from the primary instead of allocating new ones.
        /// </summary>
        private async Task CreatePlayerSlaveAsync(int playerId)
        {
            if (!PlayerIsValid(playerId))
                return;
            await DeletePlayerSlaveAsync(playerId);
            players[playerId].player = Instantiate(playerTemplates[players[playerId].templateId]);
            await UpdatePlayerAsync(playerId, false);
        }

        private async Task DeletePlayerSlaveAsync(int playerId)
        {
            if (PlayerIsCreated(playerId))
            {
                await xdeScene.DestroyGameObjectAsync(players[playerId].player);
            }
        }

        public async void RefreshAllPlayers(List<int> playerTypes)
        {
            await RefreshAllPlayersAsync(playerTypes);
        }

        public async void RefreshAllPlayers(List<int> playerTypes, List<double[]> playerMorphoParams)
        {
            await RefreshAllPlayersAsync(playerTypes);
        }

        /// <summary>
        /// Heights, masses and positions are applied only for the first min(slots, positions)
        /// entries, so the height and mass lists must be at least that long; types are then applied
        /// through the list-based refresh.
        /// </summary>
        public async Task RefreshAllPlayersAsync(List<int> playerTypes, List<float> playerHeights, List<float> playerMasses, List<cysario.unity.math.Displacement> playerPos)
        {
            for (int i = 0; i < Mathf.Min(players.Count, playerPos.Count); i++)
            {
                players[i].height = playerHeights[i];
                players[i].mass = playerMasses[i];
                players[i].position = playerPos[i];
            }
            await RefreshAllPlayersAsync(playerTypes);
        }

        /// <summary>
        /// The loop bound comes from the morphology list, so the height and mass lists must be at
        /// least as long as it for the slots covered.
        /// </summary>
        public async void RefreshAllPlayers(List<int> playerTypes, List<float> playerHeights, List<float> playerMasses, List<int> playerModes, List<double[]> playerMorphoParams)
        {
            for (int i = 0; i < Mathf.Min(players.Count, playerMorphoParams.Count); i++)
            {
                players[i].height = playerHeights[i];
                players[i].mass = playerMasses[i];
            }
            await RefreshAllPlayersAsync(playerTypes);
        }

        /// <summary>
        /// Applies types slot by slot for min(slots, types) entries; each switch is awaited in turn
        /// and res records whether any of them changed something.
        /// </summary>
        public async Task<bool> RefreshAllPlayersAsync(List<int> playerTypes)
        {
            bool res = false;
            for (int i = 0; i < Mathf.Min(players.Count, playerTypes.Count); i++)
            {
                bool hasChanged = await SwitchPlayerTypeAsync(i, playerTypes[i]);
                res = hasChanged || res;
            }
            if (res)
                PlayerRefreshed?.Invoke();
            return res;
        }

        /// <summary>
        /// Recomputes node visibility for every slot, then the scene camera, and raises
        /// PlayerChanged once.
        /// </summary>
        public void ResetAllPlayers()
        {
            for (int i = 0; i < players.Count; i++)
            {
                PostConfigurePlayer(i);
            }
            PostConfigureAllPlayers();
        }

        /// <summary>
        /// The call names the method RPCSavePlayersPostures by string, so the two names must stay
        /// identical.
        /// </summary>
        public void SavePlayersPostures()
        {
            xdeIdentity.CallRPC("RPCSavePlayersPostures");
        }

        [XdeNetwork.XdeRPC]
        private void RPCSavePlayersPostures()
        {
            for (int i = 0; i < players.Count; i++)
            {
                SavePlayerPosture(i);
            }
        }

        /// <summary>
        /// Stores the root's world pose, then rebuilds resetInitPos from scratch by walking each
        /// reset root in list order; roots not found add no entries.
        /// </summary>
        private void SavePlayerPosture(int playerId)
        {
            if (!PlayerIsCreated(playerId))
                return;
            players[playerId].position = cysario.unity.math.Displacement.FromTransformWorld(players[playerId].player.transform);
            players[playerId].resetInitPos.Clear();
            for (int i = 0; i < resetNodeNames.Count; i++)
            {
                SavePlayerPosture(playerId, players[playerId].player.transform.Find(resetNodeNames[i]));
            }
        }

        /// <summary>
        /// Pre-order walk: the node's local pose is appended before its children. A root with two
        /// children adds three entries, and the next root starts at the following index.
        /// </summary>
        private void SavePlayerPosture(int playerId, Transform node)
        {
            if (node == null)
                return;
            players[playerId].resetInitPos.Add(cysario.unity.math.Displacement.FromTransformLocal(node));
            foreach (Transform ch in node)
            {
                SavePlayerPosture(playerId, ch);
            }
        }

        /// <summary>
        /// Like SavePlayersPostures, this invokes the RPC method by its string name.
        /// </summary>
        public void ResetPlayersPostures()
        {
            xdeIdentity.CallRPC("RPCResetPlayersPostures");
        }

        [XdeNetwork.XdeRPC]
        private void RPCResetPlayersPostures()
        {
            for (int i = 0; i < players.Count; i++)
            {
                ResetPlayerPosture(i);
            }
        }

        private void ResetPlayerPosture(int playerId)
        {
            if (!PlayerIsCreated(playerId))
                return;
            // Replay is stopped on every exporter under the avatar before the saved local
            // transforms are written back.
            foreach (var e in players[playerId].player.GetComponentsInChildren<RalmeTor.Core.Utils.XdeMultiCustomExporter>())
            {
                if (e != null)
                    e.StopReplaying();
            }
            // resetId is threaded through every root so entries are consumed in the exact order
            // SavePlayerPosture appended them; a hierarchy that differs from the saved one shifts
            // or overruns the indices.
            int resetId = 0;
            for (int i = 0; i < resetNodeNames.Count; i++)
            {
                resetId = ResetPlayerPosture(playerId, players[playerId].player.transform.Find(resetNodeNames[i]), resetId);
            }
        }

        /// <summary>
        /// Mirror of the save walk: writes entry resetId to the node, advances by one, recurses
        /// into children, and returns the next unused index; a missing node consumes nothing.
        /// </summary>
        private int ResetPlayerPosture(int playerId, Transform node, int resetId)
        {
            int newResetId = resetId;
            if (node == null)
                return newResetId;
            players[playerId].resetInitPos[newResetId].ToTransformLocal(node);
            newResetId++;
            foreach (Transform ch in node)
            {
                newResetId = ResetPlayerPosture(playerId, ch, newResetId);
            }
            return newResetId;
        }

        /// <summary>
        /// Configuration must precede PostConfigurePlayer, which only toggles nodes on an already
        /// placed and set-up instance.
        /// </summary>
        private async Task UpdatePlayerAsync(int playerId, bool isMaster)
        {
            await ConfigurePlayerAsync(playerId, isMaster);
            PostConfigurePlayer(playerId);
        }

        /// <summary>
        /// Places the new instance at the slot's stored pose, tags it for manipulation, ensures
        /// both culler components, forces the shared collision group and contact material, and
        /// numbers its device components.
        /// </summary>
        private async Task ConfigurePlayerAsync(int playerId, bool isMaster)
        {
            if (!PlayerIsCreated(playerId))
                return;
            players[playerId].position.ToTransformWorld(players[playerId].player.transform);

            players[playerId].player.tag = objectManager.manipulationFilterTag;
            if (players[playerId].player.GetComponent<AssemblyCuller>() == null)
                players[playerId].player.AddComponent<AssemblyCuller>();
            if (players[playerId].player.GetComponent<KinematicsCuller>() == null)
                players[playerId].player.AddComponent<KinematicsCuller>();

            RalmeTor.Core.XdeRigidBody[] _xdeRigidBodies = players[playerId].player.GetComponentsInChildren<RalmeTor.Core.XdeRigidBody>();
            for (int i = 0; i < _xdeRigidBodies.Length; ++i)
            {
                _xdeRigidBodies[i].collisionGroups.Clear();
                _xdeRigidBodies[i].collisionGroups.Add(collisionGroup);
            }
            foreach (var s in players[playerId].player.GetComponentsInChildren<RalmeTor.Core.XdeSkeleton>())
            {
                s.contactMaterial = xdeContactMaterial;
            }

            // Device and user ids are one-based: slot 0 drives device 1, slot 2 drives device 3.
            foreach (var d in players[playerId].player.GetComponentsInChildren<RalmeTor.Hand.XdeLeapSkeletonDevice>())
            {
                d.deviceId = playerId + 1;
            }
            foreach (var d in players[playerId].player.GetComponentsInChildren<RalmeTor.Hand.Device.LeapMotionTransform>())
            {
                d.deviceId = playerId + 1;
            }
            foreach (var d in players[playerId].player.GetComponentsInChildren<RalmeTor.Core.Device.OpenVRTransform>())
            {
                d.userId = playerId + 1;
            }
            foreach (var d in players[playerId].player.GetComponentsInChildren<RalmeTor.Core.Device.OpenVRButtonMatcher>())
            {
                d.userId = playerId + 1;
            }
            foreach (var d in players[playerId].player.GetComponentsInChildren<RalmeTor.Core.XdeOpenVRDevice>())
            {
                d.userId = playerId + 1;
            }
            // Identities start owned by "player_1"; UpdatePlayersAuthority reassigns them when the
            // mode changes.
            foreach (var d in players[playerId].player.GetComponentsInChildren<XdeNetwork.XdeIdentity>())
            {
                d.clientId = "player_1";
            }

            // Injection runs after every component above has been added or set, so injected
            // components see the final setup.
            m_container.InjectGameObject(players[playerId].player);
            await Task.FromResult(0);

            // The master allocates local identity ids and keeps them in idArray; serialization
            // sends that array so receivers activate the same ids through
            // ActivateRemoteIdentities.
            if (isMaster)
            {
                XSMList<int> playerIds = XdeNetwork.XdeIdentity.ActivateLocalIdentities(players[playerId].player);
                players[playerId].idArray = new xde_types.vector_int();
                players[playerId].idArray.data = playerIds;
            }
            else
            {
                XdeNetwork.XdeIdentity.ActivateRemoteIdentities(players[playerId].player, players[playerId].idArray.data);
            }
        }

        /// <summary>
        /// In preparation only preparation helpers show; in simulation and collaboration device
        /// nodes show only on the local client's own avatar; in reporting both are hidden. Other
        /// modes leave the avatar untouched.
        /// </summary>
        private void PostConfigurePlayer(int playerId)
        {
            if (!PlayerIsCreated(playerId))
                return;
            switch (ApplicationManager.CurrentMode)
            {
                case ApplicationManager.ApplicationMode.PREPARATION:
                    ShowPreparationNodes(playerId, true);
                    ShowSimulationNodes(playerId, false);
                    break;
                case ApplicationManager.ApplicationMode.SIMULATION:
                case ApplicationManager.ApplicationMode.COLLABORATION:
                    ShowPreparationNodes(playerId, false);
                    ShowSimulationNodes(playerId, playerId == ClientPlayerId);
                    break;
                case ApplicationManager.ApplicationMode.REPORTING:
                    ShowPreparationNodes(playerId, false);
                    ShowSimulationNodes(playerId, false);
                    break;
            }
        }

        /// <summary>
        /// In simulation and collaboration the scene camera is shown only while the local avatar
        /// has no working camera of its own.
        /// </summary>
        private void PostConfigureAllPlayers()
        {
            switch (ApplicationManager.CurrentMode)
            {
                case ApplicationManager.ApplicationMode.PREPARATION:
                case ApplicationManager.ApplicationMode.REPORTING:
                    ShowSceneCamera(true);
                    break;
                case ApplicationManager.ApplicationMode.COLLABORATION:
                case ApplicationManager.ApplicationMode.SIMULATION:
                    ShowSceneCamera(!ClientPlayerHasCamera);
                    break;
            }
            if (PlayerChanged != null) PlayerChanged();
        }

        /// <summary>
        /// The box collider follows the flag, but the head plane is switched off in every case;
        /// only AvoidMotionSickness turns it back on.
        /// </summary>
        private void ShowPreparationNodes(int playerId, bool activate)
        {
            BoxCollider coll = players[playerId].player.GetComponent<BoxCollider>();
            if (coll)
                coll.enabled = activate;
            Transform head = players[playerId].player.transform.Find("Devices/HeadPos/Plane");
            if (head != null)
                head.gameObject.SetActive(false);
        }

        /// <summary>
        /// Paths missing from a template are ignored, so templates need not contain every listed
        /// node.
        /// </summary>
        private void ShowSimulationNodes(int playerId, bool activate)
        {
            for (int i = 0; i < simulationNodeNames.Count; i++)
            {
                Transform nodeTarget = players[playerId].player.transform.Find(simulationNodeNames[i]);
                if (nodeTarget)
                    nodeTarget.gameObject.SetActive(activate);
            }
        }

        /// <summary>
        /// Reactivates the head plane that ShowPreparationNodes hides; it does nothing for an empty
        /// slot.
        /// </summary>
        public void AvoidMotionSickness(int playerId)
        {
            if (!PlayerIsCreated(playerId))
                return;
            Transform head = players[playerId].player.transform.Find("Devices/HeadPos/Plane");
            if (head != null)
                head.gameObject.SetActive(true);
        }

        /// <summary>
        /// Works scene-wide: every operator hands component is reinitialized and every grasp
        /// manipulator refreshes its parts, not just those under avatars.
        /// </summary>
        public void StartSimulation()
        {
            RalmeTor.Assembly.XdeAsbOperatorHands[] hands = FindObjectsOfType<RalmeTor.Assembly.XdeAsbOperatorHands>();
            for (int i = 0; i < hands.Length; i++)
                hands[i].Reinit();
            RalmeTor.Assembly.XdeAsbOperatorGraspManipulator[] graspManipulators = FindObjectsOfType<RalmeTor.Assembly.XdeAsbOperatorGraspManipulator>();
            for (int i = 0; i < graspManipulators.Length; i++)
                graspManipulators[i].UpdateParts();
        }

        public void StopSimulation()
        {
        }

        public void SetUserGeneratorMode(int playerId, int mode)
        {
        }

        public int GetUserGeneratorMode(int playerId)
        {
            return 0;
        }

        public string GetUserXmlFile(int playerId)
        {
            return "";
        }

        public async Task UpdateUserAsync(int playerId, float height, float mass)
        {
            await Task.FromResult(0);
        }

        public async Task UpdateUserAsync(int playerId, string xmlFile)
        {
            await Task.FromResult(0);
        }

        private async Task UpdateBodyMorphologyAsync(int playerId, bool isMaster, string clientId, bool cleanAfterGeneration)
        {
            await Task.FromResult(0);
        }

        private void UpdateHandsPosition(int playerId)
        {
        }

        public async void ScanKinectMorphology(int playerId)
        {
            await ScanKinectMorphologyAsync(playerId);
        }

        public async Task ScanKinectMorphologyAsync(int playerId)
        {
        }

        public async void ScanZedMorphology(int playerId)
        {
            await ScanZedMorphologyAsync(playerId);
        }

        public async Task ScanZedMorphologyAsync(int playerId)
        {
        }

        public void CalibrateUser(int playerId)
        {
        }

        public async void AttachUser(int playerId)
        {
            await Task.FromResult(0);
        }

        public async void DetachUser(int playerId)
        {
            await Task.FromResult(0);
        }

        /// <summary>
        /// Forwards the player id and flag to RPCShowPlayerSkin in Master mode.
        /// </summary>
        public void ShowPlayerSkin(int playerId, bool show)
        {
            xdeIdentity.CallRPC("RPCShowPlayerSkin", XdeNetwork.XdeRPCMode.Master, null, playerId, show);
        }

        [XdeNetwork.XdeRPC]
        private void RPCShowPlayerSkin(int playerId, bool show)
        {
        }

        /// <summary>
        /// Forwards the id and both flags to RPCShowXdeBody in Master mode.
        /// </summary>
        public void ShowXdeBody(int playerId, bool showUpper, bool showLower)
        {
            xdeIdentity.CallRPC("RPCShowXdeBody", XdeNetwork.XdeRPCMode.Master, null, playerId, showUpper, showLower);
        }

        [XdeNetwork.XdeRPC]
        private void RPCShowXdeBody(int playerId, bool showUpper, bool showLower)
        {
        }

        public System.Tuple<bool, bool> IsXdeBodyVisible(int playerId)
        {
            bool showUpper = false;
            bool showLower = false;
            return new System.Tuple<bool, bool>(showUpper, showLower);
        }

        /// <summary>
        /// Toggles the renderer of a direct-path child of skel; a missing skeleton, bone or
        /// renderer is a no-op.
        /// </summary>
        private void ShowSkeletonBone(Transform skel, string boneName, bool show)
        {
            if (skel == null)
                return;
            Transform bone = skel.Find(boneName);
            if (bone != null)
            {
                MeshRenderer rend = bone.GetComponent<MeshRenderer>();
                if (rend != null)
                    rend.enabled = show;
            }
        }

        /// <summary>
        /// False when the skeleton, the bone or its renderer is missing, otherwise the renderer's
        /// enabled state.
        /// </summary>
        private bool IsSkeletonBoneVisible(Transform skel, string boneName)
        {
            if (skel == null)
                return false;
            Transform bone = skel.Find(boneName);
            if (bone != null)
            {
                MeshRenderer rend = bone.GetComponent<MeshRenderer>();
                if (rend != null)
                    return rend.enabled;
            }
            return false;
        }

        /// <summary>
        /// Changes the display flag of the efforts viewer's entry for the bone's rigid body;
        /// missing viewer, skeleton, bone or body does nothing.
        /// </summary>
        private void ShowSkeletonBoneRatio(RalmeTor.Control.XdeControlEffortsViewer efforts, Transform skel, string boneName, bool show)
        {
            if (efforts == null || skel == null)
                return;
            Transform bone = skel.Find(boneName);
            if (bone != null)
            {
                RalmeTor.Core.XdeRigidBody body = bone.GetComponent<RalmeTor.Core.XdeRigidBody>();
                if (body != null)
                    efforts.bodyRatios[body].show = show;
            }
        }

        /// <summary>
        /// With toMaster every identity under every avatar goes to "player_1"; otherwise slot i
        /// goes to "player_" + (i + 1), e.g. slot 2 to "player_3", which is the form ClientPlayerId
        /// parses.
        /// </summary>
        public async Task UpdatePlayersAuthority(bool toMaster)
        {
            for (int i = 0; i < players.Count; i++)
            {
                if (PlayerIsCreated(i))
                {
                    foreach (var d in players[i].player.GetComponentsInChildren<XdeNetwork.XdeIdentity>())
                    {
                        d.clientId = toMaster ? "player_1" : "player_" + (i + 1);
                    }
                }
            }
            await Task.FromResult(0);
        }

        public void UpdatePlayersOutlineGrab()
        {
            xdeIdentity.CallRPC("RPCUpdatePlayersOutlineGrab");
        }

        /// <summary>
        /// Points every outline-grab component in the scene at the hands found under the local
        /// client's avatar; without a local avatar nothing changes.
        /// </summary>
        [XdeNetwork.XdeRPC]
        public void RPCUpdatePlayersOutlineGrab()
        {
            GameObject player = Player(ClientPlayerId);
            if (player == null)
                return;
            RalmeTor.Assembly.XdeAsbOperatorHands hands = player.GetComponentInChildren<RalmeTor.Assembly.XdeAsbOperatorHands>();
            RalmeTor.Assembly.XdeAsbOutlineGrab[] outlinedGrabs = FindObjectsOfType<RalmeTor.Assembly.XdeAsbOutlineGrab>();
            for (int i = 0; i < outlinedGrabs.Length; i++)
                outlinedGrabs[i].operatorHands = hands;
        }

        /// <summary>
        /// An empty client id means the data is meant for every client, see SendHumanDataAsync.
        /// </summary>
        public async Task SynchronizeAllClients()
        {
            await SynchronizeMaster("");
        }

        /// <summary>
        /// Asks the primary, through the sync topic, to push player data addressed only to this
        /// client's id.
        /// </summary>
        public async Task SynchronizeClient()
        {
            await rpcApi.CallSynchronizedRPCAsync<string>(request_sync_topic_rpc, false, xdeClientConfig.desc.id);
        }

        /// <summary>
        /// Only the primary acts, and only when at least one peer is connected; it sends the
        /// serialized slots and then runs the human generation step for the same target.
        /// </summary>
        private async Task SynchronizeMaster(string clientId)
        {
            if (!xdeClientConfig.desc.isPrimary || xdePeersMonitor.peerList.Length == 0)
                return;

            byte[] playersData = SerializePlayersData();

            await rpcApi.CallSynchronizedRPCAsync<byte[], string>(send_player_data_topic_rpc, false, playersData, clientId);

            await GenerateHumansAsync(clientId);
        }

        /// <summary>
        /// Runs on receivers. A non-empty client id different from ours is ignored. All local
        /// instances are destroyed first, the received data replaces every slot and createdPlayers,
        /// then only the listed slots are rebuilt.
        /// </summary>
        private async Task SendHumanDataAsync(byte[] playersData, string clientId)
        {
            if (clientId.Length > 0 && xdeClientConfig.desc.id != clientId)
                return;
            for (int i = 0; i < players.Count; i++)
            {
                await DeletePlayerSlaveAsync(i);
            }
            DeserializePlayersData(playersData);
            for (int i = 0; i < createdPlayers.Count; i++)
            {
                await CreatePlayerSlaveAsync(createdPlayers[i]);
            }
            PostConfigureAllPlayers();
        }

        private async Task GenerateHumansAsync(string clientId)
        {
            await Task.FromResult(0);
        }

        /// <summary>
        /// Must mirror SerializePlayersData field for field: per slot the template id, id array,
        /// pose, height and mass, then the created count and each created id. Any change to one of
        /// the three methods must be made in the others.
        /// </summary>
        private int PlayersDataSize()
        {
            int size = 0;
            for (int i = 0; i < players.Count; i++)
            {
                size += xde_types.xde_int.size(ref players[i].templateId);
                size += xde_types.xde_vector_int.size(ref players[i].idArray);
                cysario.unity.math.Displacement pos = players[i].position;
                // Created avatars contribute their live pose, exactly as serialization will write
                // it.
                if (PlayerIsCreated(i))
                    pos = cysario.unity.math.Displacement.FromTransformWorld(players[i].player.transform);
                size += xde_types.xde_displacementf.size(ref pos);
                // Height and mass are widened to double here and on the wire;
                // DeserializePlayersData casts them back to float.
                double h = players[i].height, m = players[i].mass;
                size += xde_types.xde_double.size(ref h);
                size += xde_types.xde_double.size(ref m);
            }
            int nCreated = createdPlayers.Count;
            size += xde_types.xde_int.size(ref nCreated);
            for (int i = 0; i < nCreated; i++)
            {
                int j = createdPlayers[i];
                size += xde_types.xde_int.size(ref j);
            }
            return size;
        }

        private byte[] SerializePlayersData()
        {
            // The buffer is sized up front; each serialize call returns the bytes written, which
            // advances dataId to the next field.
            byte[] data = new byte[PlayersDataSize()];
            int dataId = 0;
            for (int i = 0; i < players.Count; i++)
            {
                dataId += xde_types.xde_int.serialize(data, players[i].templateId, dataId);
                dataId += xde_types.xde_vector_int.serialize(data, players[i].idArray, dataId);
                cysario.unity.math.Displacement pos = players[i].position;
                if (PlayerIsCreated(i))
                    pos = cysario.unity.math.Displacement.FromTransformWorld(players[i].player.transform);
                dataId += xde_types.xde_displacementf.serialize(data, pos, dataId);
                dataId += xde_types.xde_double.serialize(data, players[i].height, dataId);
                dataId += xde_types.xde_double.serialize(data, players[i].mass, dataId);
            }
            dataId += xde_types.xde_int.serialize(data, createdPlayers.Count, dataId);
            for (int i = 0; i < createdPlayers.Count; i++)
            {
                dataId += xde_types.xde_int.serialize(data, createdPlayers[i], dataId);
            }
            return data;
        }

        /// <summary>
        /// Reads exactly players.Count slot records, so sender and receiver need the same number of
        /// slots. It only updates data; instantiation is left to SendHumanDataAsync.
        /// </summary>
        private void DeserializePlayersData(byte[] data)
        {
            int dataId = 0;
            for (int i = 0; i < players.Count; i++)
            {
                int tId = 0;
                dataId += xde_types.xde_int.deserialize(data, ref tId, dataId);
                xde_types.vector_int idArray = new xde_types.vector_int();
                dataId += xde_types.xde_vector_int.deserialize(data, ref idArray, dataId);
                cysario.unity.math.Displacement pos = new cysario.unity.math.Displacement();
                dataId += xde_types.xde_displacementf.deserialize(data, ref pos, dataId);

                players[i].templateId = tId;
                players[i].position = pos;
                players[i].idArray = idArray;
                double height = new double();
                double mass = new double();
                dataId += xde_types.xde_double.deserialize(data, ref height, dataId);
                dataId += xde_types.xde_double.deserialize(data, ref mass, dataId);
                players[i].height = (float)height;
                players[i].mass = (float)mass;
            }
            // The created list is replaced with the received one, so after a sync it reflects the
            // primary's slots rather than local history.
            createdPlayers.Clear();
            int nCreated = 0;
            dataId += xde_types.xde_int.deserialize(data, ref nCreated, dataId);
            for (int i = 0; i < nCreated; i++)
            {
                int j = 0;
                dataId += xde_types.xde_int.deserialize(data, ref j, dataId);
                createdPlayers.Add(j);
            }
        }

        /// <summary>
        /// Per-slot record: the instance (null when empty), template id, stored pose used when
        /// instantiating, network id array, saved posture entries in walk order, height and mass.
        /// </summary>
        [System.Serializable]
        public class PlayerDesc
        {
            /// <summary>
            /// Both constructors give the slot an empty id array so PlayersDataSize and
            /// serialization can read it before any avatar is created.
            /// </summary>
            public PlayerDesc()
            {
                position = cysario.unity.math.Displacement.identity;
                idArray = new xde_types.vector_int();
                idArray.data = new XSMList<int>();
            }
            public PlayerDesc(int tId, cysario.unity.math.Displacement pos, float h, float m)
            {
                templateId = tId;
                position = pos;
                height = h;
                mass = m;
                idArray = new xde_types.vector_int();
                idArray.data = new XSMList<int>();
            }
            public GameObject player = null;
            public int templateId;
            public cysario.unity.math.Displacement position;
            public xde_types.vector_int idArray;
            public List<cysario.unity.math.Displacement> resetInitPos = new List<cysario.unity.math.Displacement>();
            public float height = 1.7f;
            public float mass = 60;
        }
    }
}

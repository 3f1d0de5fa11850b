/*
 * Builds, swaps and configures the avatar object (the "scene part") of the current player entity,
 * and shows or hides its parts as the application moves between design, simulation and reporting
 * modes. OnEnable registers this controller as a command handler, subscribes to manager and
 * mode-machine events, and installs CreateScenePart as the manager's scene-part factory. In solo
 * mode the avatar is built directly through InstantiateSoloPlayer and InstantiatePlayerBase. In
 * networked mode a ServerRpc spawns it, and PlayerCreatedClientRpc passes the owner's copy to
 * OwnedPlayerSpawned. ConfigurePlayerScenePart caches the human manager and calibration component
 * of the last configured avatar, and the calibration, cotation and morphology methods all read
 * that shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AmplifyOcclusion;
using Battlehub.RTCommon;
using Interact;
using Interact.Ergonomics;
using Interact.Ergonomics.Calibration;
using Interact.Ergonomics.Puppet;
using Interact.Immersion;
using Interact.Immersion.Avatar;
using GARTATRO.RuntimeEditor;
using Network;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Serialization;
using RalmeTor.Assembly;
using RalmeTor.Core;
using RalmeTor.Core.Collision;
using RalmeTor.Ergo;
using RalmeTor.Hand;
using RalmeTor.Human;
using XdeNetwork;
using XRTwin.AppLogic;
using XRTwin.AppLogic.Scene.Cameras;
using XRTwin.Data;
using static XRTwin.Data.UserBehaviour;
using XRTwin.Network;
using XRTwin.Settings;
using XRTwin.UI;
using Zenject;
using Object = UnityEngine.Object;
using PlayerInfo = XRTwin.Data.UserBehaviour.PlayerInfo;

namespace XRTwin
{
    /// <summary>
    /// Network behaviour that also handles the "player" menu command. Its cached human manager,
    /// calibration and ergo-node fields describe a single avatar at a time: whichever was
    /// configured or instantiated last.
    /// </summary>
    public class PlayerController : NetworkBehaviour, ICommandHandler
    {
        /// <summary>
        /// Serves as the command name in Commands and Execute, and also as the window key passed to
        /// CreateDialogWindow.
        /// </summary>
        private const string PLAYER_CMD = "player";

        /// <summary>
        /// Paths below are relative to the player root and resolved with Transform.Find. The
        /// armature is active while animating and the dummy while not (see ActivateUserAnimation).
        /// </summary>
        private const string VR_ARMATURE_PATH = "Avatar/Armature";
        private const string VR_DUMMY_PATH = "Avatar/Armature_DUMMY";
        /// <summary>
        /// Desktop avatars toggle their root Collider instead of this child (see
        /// ShowPreparationUserParts).
        /// </summary>
        private const string VR_COLLIDERS_PATH = "Colliders";
        /// <summary>
        /// Its Head child is the only simulation node toggled, and all of its direct children are
        /// hidden in reporting.
        /// </summary>
        private const string VR_INTERACTION_PATH = "Interaction";

        [Header("XR Twin settings")]
        [SerializeField] private XRApplication m_application;
        [SerializeField] private SettingsController m_settingsController;
        [SerializeField] private CommsController m_commsController;
        [SerializeField] private PlayerLibrary m_library;
        /// <summary>
        /// Parent of every instantiated avatar, both solo and network-spawned; RPC handlers
        /// re-parent network objects under it.
        /// </summary>
        [SerializeField] private GameObject m_userRoot;
        [SerializeField] private DesktopCameraManipulatorTool m_manipulatorTool;
        /// <summary>
        /// Used to ignore and restore selection on the avatar around simulation, and to force the
        /// default layout for VR in reporting.
        /// </summary>
        [SerializeField] private LayerLayout m_layerLayout;

        [Header("XDE / Studio settings")]
        [SerializeField] private XdeScene m_xdeScene;

        [Header("Physics settings")]
        [SerializeField] private XdeCollisionGroup m_collisionGroup;
        [SerializeField] private XdeContactMaterial m_xdeContactMaterial;
        
        /// <summary>
        /// Its descriptor id filters UpdateBodyMorphologyAsync when a non-empty client id is given.
        /// </summary>
        [Inject] private ClientConfig m_xdeClientConfig;
        [Inject] private DiContainer m_container;

        /// <summary>
        /// Assigned in OnEnable. Most public methods dereference CurrentPlayer without a null
        /// check, so they require a current player.
        /// </summary>
        private PlayerEntityManager m_manager;
        /// <summary>
        /// Relative paths toggled by ShowSimulationUserParts; filled in OnEnable.
        /// </summary>
        private string[] m_simulationNodeNames;
        /// <summary>
        /// Names of armature children on the AvatarHead layer, gathered from the most recently
        /// instantiated template that has a ManikinManager. The list is cleared when a template
        /// without one is instantiated.
        /// </summary>
        private List<string> m_ergoLayerNodes;

        /// <summary>
        /// Returned by Validate. It is true only from entering DESIGN with a current player until
        /// leaving DESIGN.
        /// </summary>
        private bool m_enableCommands = false;

        /// <summary>
        /// Clamp bounds for UpdateUserAsync: height in the range 1.2 to 2.2, mass in the range 40
        /// to 150.
        /// </summary>
        private float m_minHeight = 1.2f;
        private float m_maxHeight = 2.2f;
        private float m_minMass = 40f;
        private float m_maxMass = 150f;

        /// <summary>
        /// Taken from the last avatar passed to ConfigurePlayerScenePart. Null means that avatar is
        /// not human, which makes PlayerIsHuman false.
        /// </summary>
        private XdeHumanManager m_xdeHumanManager;

        /// <summary>
        /// Assigned only when the configured avatar is human. Calibration calls reach the avatar
        /// through this field.
        /// </summary>
        private XRErgoCalibration m_ergoCalibration;

        /// <summary>
        /// Created in OnEnable with this controller; saves and resets postures for all player
        /// entities.
        /// </summary>
        private UserPostureService m_postureService;
        
        #region PUBLIC API

        /**
        \brief This event triggers when the instantiation of the current user object
            has started
        */
        public event System.Action RequestPlayerOwnerSpawn;
        
        /**
        \brief This event triggers when the instantiation of the current user object
            has completed
        */
        public event System.Action PlayerOwnerSpawned;

        /**
        \brief This event triggers when ergonomic calibration has started
        */
        public event System.Action PlayerCalibrationStarted;

        /**
        \brief This event triggers when ergonomic calibration has finished
        */
        public event System.Action PlayerCalibrationFinished;
        
        /// <summary>
        /// Returns a new single-element array on each access.
        /// </summary>
        public string[] Commands => new string[] { PLAYER_CMD };

        /// <summary>
        /// Null when there is no current player or it has no scene part. m_manager must already be
        /// set by OnEnable.
        /// </summary>
        public GameObject PlayerScenePart => m_manager.CurrentPlayer?.ScenePart;

        /// <summary>
        /// Has no null guard, so it requires a current player whose PlayerInfo carries a rule.
        /// </summary>
        public PlayerDevice.DisplayDevice PlayerDisplayDevice => m_manager.CurrentPlayer.PlayerInfo.playerRule.DisplayDevice;

        /// <summary>
        /// Reflects the last configured avatar, not a particular entity.
        /// </summary>
        public bool PlayerIsHuman => m_xdeHumanManager != null;

        /// <summary>
        /// True for non-human setups. Otherwise it reads showMesh from the first XdeHumanoid under
        /// the given entity's scene part.
        /// </summary>
        public bool PlayerShowSkin(PlayerEntity p_entity)
        {
            return m_xdeHumanManager == null || p_entity.ScenePart.GetComponentInChildren<XdeHumanoid>().showMesh;
        }

        #endregion

        #region MONOBEHAVIOUR
        
        /// <summary>
        /// m_manager must be assigned before RegisterEvents, because the manager subscriptions and
        /// factory installation are skipped while it is null.
        /// </summary>
        private void OnEnable()
        {
            IOC.Register(this);
            
            m_postureService = new UserPostureService(this);

            // Only the Head node under Interaction is toggled between simulation and other modes.
            m_simulationNodeNames =
                new string[]
                {
                    $"{VR_INTERACTION_PATH}/Head"
                };
            
            m_ergoLayerNodes = new List<string>();

            m_manager = m_application.DataModel.Managers.Players;

            // Commands stay disabled until DESIGN mode is entered with a current player.
            m_enableCommands = false;

            RegisterEvents();

            // Registered last, so the events are wired before the application can route commands
            // here.
            m_application.RegisterHandler(this);
        }

        /// <summary>
        /// Mirrors OnEnable: it unsubscribes everything and clears the scene-part factory.
        /// </summary>
        private void OnDisable()
        {
            UnregisterEvents();
            
            m_application.UnregisterHandler(this);
        }

        #endregion

        #region EVENTS

        /// <summary>
        /// m_manager and DataModel.Managers.Players are the same object, so each removal runs both
        /// OnPlayerRemoved (physics deactivation) and OnEntitiesRemoved (camera cleanup).
        /// </summary>
        private void RegisterEvents()
        {
            if (m_manager != null)
            {
                m_manager.EntitiesRemoved += OnPlayerRemoved;
                m_manager.EntitiesCleaned += OnPlayerRemoved;

                // The manager calls this factory whenever it needs a scene part for an entity.
                m_manager.ScenePartCreator = CreateScenePart;
            }

            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Entered += OnDesignEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Exited += OnDesignExited;

            m_application.ApplicationModeMachine[XRApplicationMode.SIMULATION].Entered += OnSimulationEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.SIMULATION].Exited += OnSimulationExited;
            
            // REPORTING has only an Entered handler; leaving reporting needs no player-side reset
            // here.
            m_application.ApplicationModeMachine[XRApplicationMode.REPORTING].Entered += OnReportingEntered;

            m_application.DataModel.Managers.Players.EntitiesRemoved += OnEntitiesRemoved;
        }

        private void UnregisterEvents()
        {
            if (m_manager != null)
            {
                m_manager.EntitiesRemoved -= OnPlayerRemoved;
                m_manager.EntitiesCleaned -= OnPlayerRemoved;

                // Cleared so the manager stops calling into a disabled controller.
                m_manager.ScenePartCreator = null;
            }

            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Entered -= OnDesignEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Exited -= OnDesignExited;

            m_application.ApplicationModeMachine[XRApplicationMode.SIMULATION].Entered -= OnSimulationEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.SIMULATION].Exited -= OnSimulationExited;
            
            m_application.ApplicationModeMachine[XRApplicationMode.REPORTING].Entered -= OnReportingEntered;

            m_application.DataModel.Managers.Players.EntitiesRemoved -= OnEntitiesRemoved;
        }

        #endregion

        #region ICommandHandler

        /// <summary>
        /// Ignores its argument. The command is available only while m_enableCommands is set.
        /// </summary>
        public bool Validate(MenuItemValidationArgs p_args)
        {
            return m_enableCommands;
        }

        public void Execute(string p_cmd)
        {
            if (p_cmd == PLAYER_CMD)
            {
                // Opens the "Add User" dialog and fills it with the current player's display,
                // manipulation and body-tracker devices.
                Dialog currentDialog = m_application.WindowManager.CreateDialogWindow(PLAYER_CMD);
                currentDialog.HeaderText = "Add User";
                PlayerDialog playerDialog = currentDialog.GetDialogContent<PlayerDialog>().FirstOrDefault();

                var rule = m_manager.CurrentPlayer.PlayerInfo.playerRule;

                // The feature flag goes to the dialog, and ReplacePlayerScenePart checks it again
                // before acting.
                bool featureEnabled = m_application.FeatureRegistry
                    .IsFeatureAvailable(FeatureRegistry.Feature.ADD_ERGO_PLAYER);

                playerDialog.Initialize(rule.DisplayDevice, rule.ManipulationDevice, rule.BodyTracker, featureEnabled);
                // Each opened dialog adds its own subscription, and confirming it rebuilds the
                // avatar with the chosen rule.
                playerDialog.OkButtonClicked += ReplacePlayerScenePart;

                return;
            }
            
            Debug.LogWarning("PlayerController::Execute : Unknown command " + p_cmd);
        }

        #endregion

        #region USER PACKAGE MANAGEMENT

        /// <summary>
        /// Does nothing when the current player has no scene part. Otherwise it shows colliders,
        /// stops animation and moves the ergo nodes to the Default layer.
        /// </summary>
        public void PreparePlayerForDesign()
        {
            var playerGo = m_manager.CurrentPlayer.ScenePart;
            if (playerGo == null)
            {
                return;
            }

            ShowPreparationUserParts(playerGo, true);
            ActivateUserAnimation(false);
            SetErgoNodeLayer(playerGo, true);
        }

        /// <summary>
        /// Shows the Head interaction node and moves the ergo nodes to the AvatarHead layer.
        /// </summary>
        public void PreparePlayerForSimulation()
        {
            var playerGo = m_manager.CurrentPlayer.ScenePart;
            if (playerGo == null)
            {
                return;
            }
            ShowSimulationUserParts(playerGo, true);
            SetErgoNodeLayer(playerGo, false);
        }

        /// <summary>
        /// Freezes the avatar for reporting by stopping HMD transform publishing and hiding the
        /// interaction parts and colliders.
        /// </summary>
        public void PreparePlayerForReporting()
        {
            var playerGo = m_manager.CurrentPlayer.ScenePart;
            if (playerGo == null)
            {
                return;
            }

            var interaction = playerGo.transform.Find(VR_INTERACTION_PATH);

            if (interaction != null)
            {
                // Inactive children are searched too, so the publisher is found even when its
                // object is hidden.
                var publisher = interaction.GetComponentInChildren<PublishHMDTransform>(true);
                if (publisher != null)
                {
                    publisher.enabled = false;
                }

                // Only direct children of Interaction are deactivated; the Interaction object
                // itself stays active.
                foreach (Transform part in interaction)
                {
                    part.gameObject.SetActive(false);
                }
            }

            ShowPreparationUserParts(playerGo, false);
            SetErgoNodeLayer(playerGo, true);
        }

        /// <summary>
        /// Turns animation back on for report playback without changing the visibility set up by
        /// PreparePlayerForReporting.
        /// </summary>
        public void PreparePlayerForPlayingReport()
        {
            ActivateUserAnimation(true);
        }

        public void ResetPlayerFromDesign()
        {
            var playerGo = m_manager.CurrentPlayer.ScenePart;
            if (playerGo == null)
            {
                return;
            }
            ShowPreparationUserParts(playerGo, false);
        }

        /// <summary>
        /// Hides the simulation nodes again and returns a VR avatar to its static dummy pose.
        /// </summary>
        public void ResetPlayerFromSimulation()
        {
            var playerGo = m_manager.CurrentPlayer.ScenePart;
            if (playerGo == null)
            {
                return;
            }
            ShowSimulationUserParts(playerGo, false);
            ActivateUserAnimation(false);
        }

        public void SavePlayersPostures()
        {
            m_postureService.SavePostures(m_manager.Entities);
        }

        public void ResetPlayersPostures()
        {
            m_postureService.ResetPostures(m_manager.Entities);
        }
        #endregion

        #region UNITY EVENTS HANDLERS

        private void OnEnableCommands()
        {
            m_enableCommands = true;
        }

        private void OnDisableCommands()
        {
            m_enableCommands = false;
        }

        /// <summary>
        /// This event is called when the application enters DESIGN mode.
        /// </summary>
        private void OnDesignEntered()
        {
            if (m_manager.CurrentPlayer == null)
            {
                return;
            }

            OnEnableCommands();
        }

        /// <summary>
        /// This event is called when the application exits DESIGN mode.
        /// </summary>
        private void OnDesignExited()
        {
            OnDisableCommands();
        }

        /// <summary>
        /// This event is called when the application enters SIMULATION mode.
        /// </summary>
        private void OnSimulationEntered()
        {
            var player = m_manager.CurrentPlayer;

            if (player == null)
            {
                return;
            }

            if (m_application.CurrentNetworkMode == NetworkMode.SOLO)
            {
                ActivateUserAnimation(true);
            }

            if (PlayerIsHuman)
            {
                // Replaces the whole selection with just the player entity before excluding it
                // from selection layers.
                m_application.DataModel.Selection.Entities = new(new [] {(SceneEntity)player});
                m_layerLayout.IgnoreSelection(player.ScenePart);

                if (PlayerIsHuman)
                {
                    // Starts ergonomic calibration for a human avatar as soon as simulation
                    // begins.
                    m_ergoCalibration.StartCalibration();
                }
            }
        }

        /// <summary>
        /// This event is called when the application exits SIMULATION mode.
        /// </summary>
        private void OnSimulationExited()
        {
            var player = m_manager.CurrentPlayer;

            if (player == null)
            {
                return;
            }

            // Only solo VR avatars have their puppet cleared on exit.
            if ((m_application.CurrentNetworkMode == NetworkMode.SOLO) && (player.PlayerInfo.playerRule.DisplayDevice == PlayerDevice.DisplayDevice.VR))
            {
                player.ScenePart.GetComponentInChildren<PuppetSpawnInvoker>(true).ClearPuppetAsync();
            }

            // ResetUser and RestoreSelection undo the calibration and IgnoreSelection done in
            // OnSimulationEntered.
            if (PlayerIsHuman)
            {
                ResetUser(player);
                m_layerLayout.RestoreSelection(player.ScenePart);
            }
        }

        /// <summary>
        /// This event is called when the application enters REPORTING mode.
        /// </summary>
        private void OnReportingEntered()
        {
            var player = m_manager.CurrentPlayer;

            if (player == null)
            {
                return;
            }

            ActivateUserAnimation(false);
            if(PlayerDisplayDevice == PlayerDevice.DisplayDevice.VR)
            {
                m_layerLayout.ForceDefault(player.ScenePart);
            }

            if (PlayerIsHuman)
            {
                StartUserCotation(player.ScenePart);
            }
        }

        #endregion

        #region PRIVATE METHODS

        /// <summary>
        /// Applies the toggle to the current player's scene part using that player's display
        /// device.
        /// </summary>
        private void ActivateUserAnimation(bool p_value)
        {
            ActivateUserAnimation(PlayerScenePart, m_manager.CurrentPlayer.PlayerInfo.playerRule.DisplayDevice, p_value);
        }

        /// <summary>
        /// Only VR avatars are affected. With p_value true the armature becomes active, the dummy
        /// inactive and AvatarIK enabled; false reverses this.
        /// </summary>
        private void ActivateUserAnimation(GameObject p_playerGO, PlayerDevice.DisplayDevice p_displayDevice , bool p_value)
        {
            if (p_displayDevice == PlayerDevice.DisplayDevice.VR)
            {
                var armature = p_playerGO.transform.Find(VR_ARMATURE_PATH);
                var tpose = p_playerGO.transform.Find(VR_DUMMY_PATH);

                // Avatars driven by a ManikinManager keep their armature state, so nothing is
                // toggled for them.
                if (p_playerGO.TryGetComponent<ManikinManager>(out _))
                {
                    return;
                }

                armature.gameObject.SetActive(p_value);
                tpose.gameObject.SetActive(!p_value);

                var avatarIK = p_playerGO.GetComponentInChildren<AvatarIK>();
                if (avatarIK != null)
                {
                    avatarIK.enabled = p_value;
                }
            }
        }

        /// <summary>
        /// A rule with a body tracker is silently ignored when the ergonomic-player feature is
        /// unavailable.
        /// </summary>
        private void ReplacePlayerScenePart(PlayerRule p_playerRule)
        {
            if (p_playerRule.BodyTracker != PlayerDevice.BodyTracker.NONE
                && !m_application.FeatureRegistry.IsFeatureAvailable(FeatureRegistry.Feature.ADD_ERGO_PLAYER))
            {
                return;
            }
            
            var player = m_manager.CurrentPlayer;

            if (player == null)
            {
                Debug.LogWarning("PlayerController::RecreatePlayerScenePart : No User entity found.");
                return;
            }

            // The old info is kept so the routine can compare display devices and offset the new
            // avatar.
            var previousInfo = player.PlayerInfo;

            // Create a new PlayerInfo instance to allow the property update to be detected.
            player.PlayerInfo = new PlayerInfo()
            {
                playerRule = p_playerRule,
                playerID = 0
            };

            // Runs as a coroutine because the old avatar is destroyed with Destroy and the routine
            // waits a frame.
            StartCoroutine(ReplacePlayerScenePartRoutine(player, previousInfo));
        }

        /// <summary>
        /// Rebuilds the avatar only while simulation is stopped and the entity has a scene part.
        /// The entity is deselected around the swap and reselected afterwards.
        /// </summary>
        private System.Collections.IEnumerator ReplacePlayerScenePartRoutine(PlayerEntity p_entity, PlayerInfo p_previousInfo)
        {
            if (m_xdeScene.SimulationState != SIMULATION_STATE.STOPPED || p_entity == null || p_entity.ScenePart == null)
            {
                yield break;
            }

            bool isSelected = m_application.DataModel.Selection.Entities.Contains(p_entity);

            if (isSelected)
            {
                 m_application.DataModel.Selection.RemoveEntities(new [] { p_entity });
            }

            // In networked mode this can rewrite the rule from the local client's registered
            // display device.
            PlayerInfo playerInfo = GetPlayerInfos(p_entity);

            Vector3 oldPosition = p_entity.ScenePart.transform.position;

            // Both flags mean "is desktop". With no previous info, old equals current, so the
            // position is kept unchanged.
            bool current = playerInfo.playerRule.DisplayDevice == PlayerDevice.DisplayDevice.DESKTOP;

            bool old = p_previousInfo != null ? p_previousInfo.playerRule.DisplayDevice == PlayerDevice.DisplayDevice.DESKTOP : current;

            // Camera data is removed before destruction, because the camera is found through the
            // old object.
            var camera = GetPlayerCamera(p_entity.ScenePart);
            m_application.SceneCameraManager.CameraInventory.RemoveCameraData(camera);
            
            // Removes the old avatar from the physics scene before it is destroyed.
            m_xdeScene.DeactivateGameObject(p_entity.ScenePart);

            Destroy(p_entity.ScenePart);
            // Destroy is deferred by Unity, so the routine waits until the end of the frame before
            // instantiating the replacement.
            yield return new WaitForEndOfFrame();
            
            // In networked mode this returns null: the position step is skipped and the manager
            // receives null until OwnedPlayerSpawned supplies the spawned object.
            GameObject replacementGO = InstantiatePlayer(playerInfo);

            if (replacementGO)
            {
                // Moving from desktop to VR lowers the avatar by 1.7 (y 1.7 becomes 0). Moving
                // from VR to desktop raises it by 1.7 (y 0 becomes 1.7).
                if (current != old)
                {
                    if (!current)
                    {
                        replacementGO.transform.position = new Vector3(oldPosition.x, oldPosition.y - 1.7f, oldPosition.z);

                    }
                    else
                    {
                        replacementGO.transform.position = new Vector3(oldPosition.x, oldPosition.y + 1.7f, oldPosition.z);
                    }
                }
                else
                {
                    replacementGO.transform.position = oldPosition;
                }
            }

            m_manager.ReplacePlayerScenePart(p_entity, replacementGO);

            // Reselect entity
            if (isSelected)
            {
                m_application.DataModel.Selection.AddEntities(new[] { p_entity });
            }
        }

        /// <summary>
        /// Synchronous counterpart of the coroutine, used by CreateScenePart. It uses
        /// DestroyImmediate because the replacement is built in the same call. It returns null
        /// while simulation runs, for a null entity, or when instantiation yields null, which is
        /// always the case in networked mode.
        /// </summary>
        private GameObject RecreatePlayerScenePart(PlayerEntity p_entity, PlayerInfo p_previousInfo = null)
        {
            if (m_xdeScene.SimulationState != SIMULATION_STATE.STOPPED || p_entity == null)
            {
                return null;
            }

            PlayerInfo playerInfo = GetPlayerInfos(p_entity);
            GameObject replacementGO;
            if (p_entity.ScenePart != null)
            {
                Vector3 oldPosition = p_entity.ScenePart.transform.position;

                bool current = playerInfo.playerRule.DisplayDevice == PlayerDevice.DisplayDevice.DESKTOP;

                // The only caller passes no previous info, so old equals current and this path
                // keeps the old position.
                bool old = p_previousInfo != null ? p_previousInfo.playerRule.DisplayDevice == PlayerDevice.DisplayDevice.DESKTOP : current;

                var camera = GetPlayerCamera(p_entity.ScenePart);
                m_application.SceneCameraManager.CameraInventory.RemoveCameraData(camera);

                m_xdeScene.DeactivateGameObject(p_entity.ScenePart);
                DestroyImmediate(p_entity.ScenePart);
                
                replacementGO = InstantiatePlayer(playerInfo);

                if (replacementGO)
                {
                    if (current != old)
                    {
                        if (!current)
                        {
                            replacementGO.transform.position = new Vector3(oldPosition.x, oldPosition.y - 1.7f, oldPosition.z);

                        }
                        else
                        {
                            replacementGO.transform.position = new Vector3(oldPosition.x, oldPosition.y + 1.7f, oldPosition.z);
                        }
                    }
                    else
                    {
                        replacementGO.transform.position = oldPosition;
                    }
                }
                else
                {
                    return null;
                }
            }
            else
            {
                // An entity without a rule gets a fresh PlayerInfo before instantiation.
                if (playerInfo.playerRule == null)
                {
                    // if no PlayerRule currently exist
                    playerInfo = new PlayerInfo();
                }
                
                replacementGO = InstantiatePlayer(playerInfo);

                if (replacementGO == null)
                {
                    return null;
                }
            }

            return replacementGO;
        }

        /// <summary>
        /// A non-player entity becomes null through the as-cast, so RecreatePlayerScenePart returns
        /// null for it.
        /// </summary>
        private GameObject CreateScenePart(Entity p_entity)
        {
            return RecreatePlayerScenePart(p_entity as PlayerEntity);
        }

        /// <summary>
        /// Returns the entity's own PlayerInfo object; in networked mode its rule is replaced in
        /// place. A DESKTOP client gets desktop with no manipulator and no tracker, a VR client
        /// gets controllers and keeps its tracker, and any other value becomes desktop keeping both
        /// devices. In solo mode the info is returned unchanged.
        /// </summary>
        private PlayerInfo GetPlayerInfos(PlayerEntity p_entity)
        {
            PlayerInfo playerInfo = p_entity.PlayerInfo;

            if (m_application.CurrentNetworkMode != NetworkMode.SOLO)
            {
                // The local client's registry entry, not the entity, decides the display device.
                var id = NetworkManager.Singleton.LocalClientId;
                switch (m_application.NetworkDataModel.ReadOnlyClientRegistry[id].displayDevice)
                {
                    case (int)PlayerDevice.DisplayDevice.DESKTOP:
                        playerInfo.playerRule = new PlayerRule(PlayerDevice.DisplayDevice.DESKTOP,
                            PlayerDevice.ManipulationDevice.NO_MANIPULATOR, PlayerDevice.BodyTracker.NONE);
                        break;
                    case (int)PlayerDevice.DisplayDevice.VR:
                        playerInfo.playerRule = new PlayerRule(PlayerDevice.DisplayDevice.VR,
                            PlayerDevice.ManipulationDevice.CONTROLLERS, playerInfo.playerRule.BodyTracker);
                        break;
                    default:
                        playerInfo.playerRule = new PlayerRule(PlayerDevice.DisplayDevice.DESKTOP,
                            playerInfo.playerRule.ManipulationDevice, playerInfo.playerRule.BodyTracker);
                        break;
                }
            }
            return playerInfo;
        }

        private CameraData GetCameraData(GameObject p_playerGO, int p_displayDevice)
        {
           var camera = GetPlayerCamera(p_playerGO);

           // DESKTOP gets a desktop play camera; any other value gets a VR play camera.
           return p_displayDevice == (int)PlayerDevice.DisplayDevice.DESKTOP
                ? m_application.SceneCameraManager.CameraFactory.CreateActorDesktopPlay(p_playerGO, camera)
                : m_application.SceneCameraManager.CameraFactory.CreateActorVRPlay(p_playerGO, camera);
        }

        /// <summary>
        /// In networked mode it raises RequestPlayerOwnerSpawn, asks the server to spawn the avatar
        /// and returns null; the object arrives later through PlayerCreatedClientRpc. In solo mode
        /// it returns the built avatar.
        /// </summary>
        private GameObject InstantiatePlayer(PlayerInfo p_playerInfo)
        {
            // For multiplayer, spawn/deactivate associated objects
            if (m_application.CurrentNetworkMode != NetworkMode.SOLO)
            {
                // Invoke HUD feedback
                if (RequestPlayerOwnerSpawn != null)
                {
                    RequestPlayerOwnerSpawn();
                }

                // Arguments are sent in the order display, body tracker, manipulation, matching
                // the RPC's parameters.
                InstantiatePlayerServerRpc((int)p_playerInfo.playerRule.DisplayDevice,
                    (int)p_playerInfo.playerRule.BodyTracker,(int)p_playerInfo.playerRule.ManipulationDevice);
                return null;
            }

            return InstantiateSoloPlayer((int)p_playerInfo.playerRule.DisplayDevice,
                (int)p_playerInfo.playerRule.BodyTracker,(int)p_playerInfo.playerRule.ManipulationDevice);
        }

        /// <summary>
        /// Instantiates under m_userRoot the first template whose three devices all match. The
        /// ambient-occlusion component follows the project's shadow setting.
        /// </summary>
        private GameObject InstantiatePlayerBase(int p_displayDevice, int p_bodyTracker, int p_manipulationDevice)
        {
            GameObject replacementGO = Instantiate(m_library.PlayerTemplates.FirstOrDefault(p_item => 
                    (int)p_item.PlayerRule.DisplayDevice == p_displayDevice && 
                    (int)p_item.PlayerRule.ManipulationDevice == p_manipulationDevice && 
                    (int)p_item.PlayerRule.BodyTracker == p_bodyTracker).Player,
                m_userRoot.transform);
            
            var ao = replacementGO.GetComponentInChildren<AmplifyOcclusionEffect>(true);
            ao.enabled = m_settingsController.CurrentProjectSettings.CurrentGraphicsSettings.shadowsEnabled;

            // Only ManikinManager avatars contribute ergo node names; any other template clears
            // the list so stale names are not applied.
            if (replacementGO.TryGetComponent<ManikinManager>(out _))
            {
                GatherSimulationLayerNode(replacementGO);
            }
            else
            {
                m_ergoLayerNodes.Clear();
            }

            // Initialize Settings Proxy
            var settingsProxy = replacementGO.GetComponentInChildren<InteractSettingsProxy>();
            if (settingsProxy)
            {
                settingsProxy.Settings = this.m_settingsController.GetInteractSettings();
            }

            // In DESIGN the ergo nodes go to Default and animation is off. In SIMULATION they go
            // to AvatarHead and animation is on.
            SetErgoNodeLayer(replacementGO, m_application.CurrentMode != XRApplicationMode.SIMULATION);
            ActivateUserAnimation(replacementGO, (PlayerDevice.DisplayDevice)p_displayDevice, m_application.CurrentMode != XRApplicationMode.DESIGN);
            // Every avatar, solo or networked, is renamed "User".
            replacementGO.name = "User";

            ApplyAvatarBranding(replacementGO);
            

            return replacementGO;
        }

        /// <summary>
        /// Applies the company logo and outfit colour to every renderer of the avatar, inactive
        /// ones included.
        /// </summary>
        private void ApplyAvatarBranding(GameObject p_playerGo)
        {
            bool useLogo = m_settingsController.ApplicationSettings.UseCompanyLogo;
            Color outfitColor = m_settingsController.ApplicationSettings.AvatarOutfitColor;

            var renderers = p_playerGo.GetComponentsInChildren<Renderer>(true);
            foreach (var r in renderers)
            {
                // Renderer.materials returns per-renderer instances, so the changes stay on this
                // avatar.
                foreach (var mat in r.materials)
                {
                    // The logo goes only on materials that expose _LogoTex and whose name contains
                    // "Top", and only when the logo setting is on.
                    if (useLogo && mat.HasProperty("_LogoTex") && mat.name.Contains("Top"))
                    {
                        Texture2D logoTexture = m_settingsController.LogoService.CachedLogoTexture; 
                        mat.SetTexture("_LogoTex", logoTexture);
                    }
                    
                    if (mat.HasProperty("_MaskColor"))
                    {
                        mat.SetColor("_MaskColor", outfitColor);
                    }
                }
            }
        }
        
        /// <summary>
        /// Solo build path: it hides the label billboard, applies physics settings and registers
        /// the avatar camera.
        /// </summary>
        private GameObject InstantiateSoloPlayer(int p_displayDevice, int p_bodyTracker, int p_manipulationDevice)
        {
            var replacementGO = InstantiatePlayerBase(p_displayDevice, p_bodyTracker, p_manipulationDevice);

            var labelBillboard = replacementGO.GetComponentInChildren<LabelBillboard>(true);

            if (labelBillboard != null)
            {
                labelBillboard.gameObject.SetActive(false);
            }

            // Configures physics and caches the human manager and calibration before the camera is
            // registered.
            ConfigurePlayerScenePart(replacementGO, p_displayDevice);

            var CameraData = GetCameraData(replacementGO, p_displayDevice);
            m_application.SceneCameraManager.CameraInventory.AddCameraData(CameraData);

            return replacementGO;
        }

        #region RPCs

        /// <summary>
        /// RequireOwnership is false, so any client may request its own avatar. The sender's client
        /// id becomes the owner of the spawned player object.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void InstantiatePlayerServerRpc(int p_displayDevice, int p_bodyTracker, int p_manipulationDevice, 
            ServerRpcParams p_serverRpcParams = default)
        {
            if (this.NetworkManager == null || !this.NetworkManager.IsListening)
            {
                return;
            }

            ulong clientId = p_serverRpcParams.Receive.SenderClientId;

            // Checks that a matching template with a non-null prefab exists, because
            // InstantiatePlayerBase picks the template without checking.
            bool templateExists = m_library.PlayerTemplates.Any(p_item =>
                p_item != null &&
                (int)p_item.PlayerRule.DisplayDevice == p_displayDevice &&
                (int)p_item.PlayerRule.ManipulationDevice == p_manipulationDevice &&
                (int)p_item.PlayerRule.BodyTracker == p_bodyTracker &&
                p_item.Player != null);

            if (!templateExists)
            {
                Debug.LogWarning("PlayerController::InstantiatePlayerServerRpc : No user template matches the requested devices.");
                return;
            }

            GameObject replacementGO = InstantiatePlayerBase(p_displayDevice, p_bodyTracker,p_manipulationDevice);
            NetworkObject networkObj = replacementGO.GetComponent<NetworkObject>();
            // Spawns the object as the sender's player object, then re-parents it under
            // m_userRoot.
            networkObj.SpawnAsPlayerObject(clientId);

            networkObj.transform.SetParent(m_userRoot.transform);

            // Invoke client RPC to inform other clients that a new user is spawned
            PlayerCreatedClientRpc(p_displayDevice, networkObj);
        }

        /// <summary>
        /// Runs on every client, the host included. Each client parents the object, sets up its
        /// billboard, and treats it as its own avatar or as a remote dummy.
        /// </summary>
        [ClientRpc]
        private void PlayerCreatedClientRpc(int p_displayDevice, NetworkObjectReference p_noReference)
        {
            if (this.NetworkManager == null || !this.NetworkManager.IsListening)
            {
                return;
            }

            // Resolves the network reference to the spawned object on this client.
            p_noReference.TryGet(out NetworkObject networkObject);
            networkObject.transform.SetParent((m_userRoot.transform));

            // Configure network player HUD
            var billboard = networkObject.GetComponentInChildren<NetworkLabelBillboard>();
            if (billboard != null)
            {
                // Client id 0 is the server in Netcode, so the host's avatar is flagged on its
                // billboard.
                m_application.ApplyUiAppearance(billboard.transform);
                
                // Set HUD
                billboard.IsHost = networkObject.OwnerClientId == 0;

                // Set voice HUD feedback
                if (m_commsController.TryGetUser(networkObject.OwnerClientId, out var user))
                {
                    // The billboard highlights while that user's voice channel reports speaking.
                    user.IsSpeakingChanged += billboard.HighLight;
                }
            }

            var clientData =
                m_application.NetworkDataModel.ReadOnlyClientRegistry[networkObject.OwnerClientId];
            
            // Set params
            if (networkObject.IsOwner)
            {
                OwnedPlayerSpawned(networkObject, p_displayDevice);
                
                // Hide HUD feedback
                if (billboard != null)
                {
                    billboard.gameObject.SetActive(false);
                }
            }
            else
            {
                DummyPlayerSpawned(networkObject, clientData);
            }

            // Set Player info
            var playerInfo = networkObject.GetComponentInChildren<Interact.PlayerInfo>();
            if (playerInfo != null)
            {
                var colorInfo = m_application.NetworkDataModel.ColorProvider.GetColorInfo(clientData.color);
                playerInfo.PlayerColor = colorInfo.Value;
                playerInfo.PlayerLabel.Text = clientData.name;
            }
        }

        /// <summary>
        /// Attaches the network object to the current player entity, then configures physics,
        /// settings and camera as the solo path does. It subscribes to despawn for cleanup and
        /// raises PlayerOwnerSpawned last.
        /// </summary>
        private void OwnedPlayerSpawned(NetworkObject p_networkObject, int p_displayDevice)
        {
            var player = m_manager.CurrentPlayer;
            var playerGO = p_networkObject.gameObject;
            m_manager.ReplacePlayerScenePart(player, playerGO);

            // Initialize Settings Proxy
            var settingsProxy = player.ScenePart.GetComponentInChildren<InteractSettingsProxy>();
            if (settingsProxy)
            {
                settingsProxy.Settings = this.m_settingsController.GetInteractSettings();
            }

            // Runs only for the owned avatar, so the cached human manager and calibration always
            // belong to the local user's avatar.
            ConfigurePlayerScenePart(playerGO, p_displayDevice);

            var playerCamera = GetPlayerCamera(playerGO);

            var CameraData = GetCameraData(playerGO, p_displayDevice);
            m_application.SceneCameraManager.CameraInventory.AddCameraData(CameraData);

            // Only in CLIENT network mode is the avatar prepared for simulation right after it
            // spawns.
            if (m_application.CurrentNetworkMode == NetworkMode.CLIENT)
            {
                PreparePlayerForSimulation();   
            }

            ActivateUserAnimation(true);

            p_networkObject.GetComponent<NetworkPlayer>().Despawned += OnNetworkPlayerDespawned;
            
            // Invoke HUD feedback
            PlayerOwnerSpawned?.Invoke();
        }

        /// <summary>
        /// Prepares a remote user's copy: culling, hand hierarchy, animation for that client's
        /// display device, and skinned meshes moved to the Default layer.
        /// </summary>
        private void DummyPlayerSpawned(NetworkObject p_networkObject, ClientData p_clientData)
        {
            var culler = p_networkObject.gameObject.GetComponent<NetworkCuller>();
            if (culler != null)
            {
                culler.Cull();
            }

            var netVrPlayer = p_networkObject.gameObject.GetComponent<NetworkVrPlayer>();
            if (netVrPlayer != null)
            {
                netVrPlayer.ReorganizeHandsHierarchy();
            }
            
            // The display device comes from the remote client's registry entry, not the local
            // player.
            ActivateUserAnimation(p_networkObject.gameObject, 
                (PlayerDevice.DisplayDevice)p_clientData.displayDevice , true);
            
            //Change avatar layer
            var layer = LayerMask.NameToLayer("Default");
            var skinObjects = p_networkObject.GetComponentsInChildren<SkinnedMeshRenderer>();
            foreach (var t in skinObjects)
            {
                t.gameObject.layer = layer;
            }
        }

        #endregion

        /// <summary>
        /// Handles both removal and cleaning. The entity list is copied first, and only player
        /// entities that still have a scene part are removed from physics.
        /// </summary>
        private void OnPlayerRemoved(IEnumerable<SceneEntity> p_entity)
        {
            foreach (var player in p_entity.OfType<PlayerEntity>().ToList())
            {
                if (player.ScenePart != null)
                {
                    m_xdeScene.DeactivateGameObject(player.ScenePart);
                }
            }
        }

        /// <summary>
        /// Removes the despawned avatar from physics. Camera data is dropped only for the local
        /// owner's avatar, and not in LAUNCHER mode.
        /// </summary>
        private void OnNetworkPlayerDespawned(NetworkBehaviour p_networkBehaviour)
        {
            if (p_networkBehaviour != null)
            {
                Debug.Log("---- [NetworkPlayer] OnNetworkDespawn 2 ");
                m_xdeScene.DeactivateGameObject(p_networkBehaviour.gameObject);

                if (p_networkBehaviour.IsOwner
                    && (m_application.ApplicationModeMachine.CurrentState.Mode != XRApplicationMode.LAUNCHER))
                {
                    var playerCamera = GetPlayerCamera(p_networkBehaviour.gameObject);
                    m_application.SceneCameraManager.CameraInventory.RemoveCameraData(playerCamera);
                }
            }
        }

        /// <summary>
        /// Records the names of the armature's direct children that are on the AvatarHead layer;
        /// deeper descendants are not examined.
        /// </summary>
        private void GatherSimulationLayerNode(GameObject p_playerGo)
        {
            var parts = p_playerGo.transform.Find(VR_ARMATURE_PATH);

            foreach (var part in parts)
            {
                // Enumerating a Transform yields object, hence the cast.
                var t = (Transform)part;
                var layer = ((Transform)part).gameObject.layer;
                if (LayerMask.LayerToName(layer) == "AvatarHead")
                {
                    m_ergoLayerNodes.Add(t.name);
                }
            }
        }

        /// <summary>
        /// Looks up the recorded names under the given avatar's armature. Visible puts them on the
        /// Default layer, hidden on AvatarHead.
        /// </summary>
        private void SetErgoNodeLayer(GameObject p_playerGo, bool p_visible)
        {
            var armature = p_playerGo.transform.Find(VR_ARMATURE_PATH);

            foreach (var nodeName in m_ergoLayerNodes)
            {
                var node = armature.Find(nodeName);
                node.gameObject.layer = p_visible ? LayerMask.NameToLayer("Default") : LayerMask.NameToLayer("AvatarHead");
            }
        }

        /// <summary>
        /// Each rigidbody ends up with exactly one collision group, and each skeleton gets the
        /// shared contact material. The avatar is then activated in the physics scene.
        /// </summary>
        private void ConfigurePlayerScenePart(GameObject p_playerGo, int p_displayDevice)
        {
            // set simulation parameters
            foreach (var rigidBody in p_playerGo.GetComponentsInChildren<XdeRigidBody>())
            {
                rigidBody.collisionGroups.Clear();
                rigidBody.collisionGroups.Add(m_collisionGroup);
            }
            foreach (var skeleton in p_playerGo.GetComponentsInChildren<XdeSkeleton>())
            {
                skeleton.contactMaterial = m_xdeContactMaterial;
            }

            // set identities clientIds
            foreach (var identity in p_playerGo.GetComponentsInChildren<XdeIdentity>())
            {
                // Every identity in the avatar receives the same fixed client id string.
                identity.clientId = "player_1";
            }

            // activate player in physic engine
            m_xdeScene.ActivateGameObject(p_playerGo);
            // Overwritten on every call; an avatar without a human manager resets it to null and
            // makes PlayerIsHuman false.
            m_xdeHumanManager = p_playerGo.transform.GetComponentInChildren<XdeHumanManager>();

            if (PlayerIsHuman)
            {
                var ergoCalibration = p_playerGo.GetComponent<XRErgoCalibration>();
                // Subscriptions are added to the new avatar's calibration component on every
                // configure call.
                ergoCalibration.CalibrationEvent += LaunchCalibrateAndAttach;
                ergoCalibration.OnCalibrationStarted += FireStartCalibration;
                ergoCalibration.OnCalibrationFinished += FireFinishedCalibration;
                m_ergoCalibration = ergoCalibration;
            }
        }

        /// <summary>
        /// Relays the calibration component's start event to this controller's public event.
        /// </summary>
        private void FireStartCalibration()
        {
            PlayerCalibrationStarted?.Invoke();
        }

        private void FireFinishedCalibration()
        {
            PlayerCalibrationFinished?.Invoke();
        }
        
        /// <summary>
        /// Returns null for a null object. Otherwise it prefers a camera tagged MainCamera
        /// (inactive ones included), falls back to the first camera, and returns null when there is
        /// none.
        /// </summary>
        private Camera GetPlayerCamera(GameObject p_scenePart)
        {
            if (p_scenePart == null)
            {
                return null;
            }

            var cameras = p_scenePart.GetComponentsInChildren<Camera>(true);

            var camera = cameras.FirstOrDefault(p_camera => p_camera.CompareTag("MainCamera"));

            return camera == null ? cameras.FirstOrDefault() : camera;
        }

        /// <summary>
        /// The branch is chosen by the current player's display device, not by the passed object.
        /// Desktop toggles the root Collider; VR toggles the Colliders child.
        /// </summary>
        private void ShowPreparationUserParts(GameObject p_playerGo, bool p_activate)
        {
            if (PlayerDisplayDevice == PlayerDevice.DisplayDevice.DESKTOP)
            {
                var cc = p_playerGo.GetComponent<Collider>();

                if (cc)
                {
                    cc.enabled = p_activate;
                }
            }
            else
            {
                var colliders = p_playerGo.transform.Find(VR_COLLIDERS_PATH);

                if (colliders != null)
                {
                    colliders.gameObject.SetActive(p_activate);
                }
            }
        }

        /// <summary>
        /// Paths that are missing from the avatar are skipped.
        /// </summary>
        private void ShowSimulationUserParts(GameObject p_scenePart, bool p_activate)
        {
            foreach (var path in m_simulationNodeNames)
            {
                Transform part = p_scenePart.transform.Find(path);
                if (part)
                {
                    part.gameObject.SetActive(p_activate);
                }
            }
        }

        #endregion

        #region PUBLIC METHODS

        /// <summary>
        /// Update Players on simulation start
        /// </summary>
        public void StartSimulation()
        {
            var handles = Object.FindObjectsOfType<XdeAsbOperatorHands>();

            foreach (var handle in handles)
            {
                handle.Reinit();
            }

            var graspers = Object.FindObjectsOfType<XdeAsbOperatorGraspManipulator>();

            foreach (var grasper in graspers)
            {
                grasper.UpdateParts();
            }
        }

        /// <summary>
        /// Does nothing for non-human avatars. Height and mass are clamped first: 2.5 becomes 2.2
        /// and 30 becomes 40. The morphology is then regenerated and the hands moved.
        /// </summary>
        public async void UpdateUserAsync(GameObject p_playerGo, float p_height, float p_mass)
        {
            if (!PlayerIsHuman)
            {
                return;
            }

            p_height = Mathf.Clamp(p_height, m_minHeight, m_maxHeight);
            p_mass = Mathf.Clamp(p_mass, m_minMass, m_maxMass);

            var xdeMorphologicalParameters = p_playerGo.GetComponentInChildren<XdeMorphologicalParameters>();
            xdeMorphologicalParameters.generatorMode = xde_types.human.morpho_parameters_generator.NORMAL;
            xdeMorphologicalParameters.stature = p_height;
            xdeMorphologicalParameters.mass = p_mass;

            // An empty client id skips the client filter; the master path is used with cleanup
            // afterwards.
            await UpdateBodyMorphologyAsync(p_playerGo, true, "", true);

            // Hands are moved only after the body has been regenerated, so they snap to the new
            // hand positions.
            UpdateHandsPosition(p_playerGo);
        }

        /// <summary>
        /// Update user morphology
        /// </summary>
        private async Task UpdateBodyMorphologyAsync(GameObject p_playerGo, bool p_isMaster, string p_clientId,
            bool p_cleanAfterGeneration)
        {
            if (p_clientId.Length > 0 && m_xdeClientConfig.desc.id != p_clientId)
            {
                return;
            }

            var xdeHumanoid = p_playerGo.GetComponentInChildren<XdeHumanoid>();

            // update physical body morphology
            var monitor = Object.FindObjectOfType<XdePeersMonitor>();
            if (xdeHumanoid != null)
            {
                // Proceeds when no peers monitor exists, or when it lists at least one server.
                if (monitor == null || monitor.serverList.Length != 0)
                {
                    if (m_xdeScene.SimulationState == SIMULATION_STATE.STOPPED)
                    {
                        if (p_isMaster)
                        {
                            await xdeHumanoid.GenerateSubComponentsAsync(false, p_cleanAfterGeneration);
                        }
                        else
                        {
                            await xdeHumanoid.GenerateClientSubComponentsAsync(false);
                        }
                    }
                }
            }

            var xdeMorphologicalParameters = p_playerGo.GetComponentInChildren<XdeMorphologicalParameters>();

            // update visual morphology
            var avatar = p_playerGo.transform.Find("Avatar");

            if (avatar)
            {
                // Visual scale is topHead / 1.78: a topHead of 1.78 gives scale 1, and 1.869 gives
                // 1.05.
                avatar.localScale = Vector3.one * ((float)xdeMorphologicalParameters.internalParams.topHead / 1.78f);
            }
        }

        /// <summary>
        /// Each active, enabled parametric hand is moved to its humanoid's left_hand or right_hand
        /// child; inactive hands are skipped.
        /// </summary>
        private void UpdateHandsPosition(GameObject p_playerGo)
        {
            var parametricHands = p_playerGo.GetComponentsInChildren<XdeParametricHand>();
            for (int i = 0; i < parametricHands.Length; ++i)
            {
                var path = parametricHands[i].parameters.isLeft ? "left_hand" : "right_hand";

                if (parametricHands[i].isActiveAndEnabled)
                {
                    parametricHands[i].transform.position = p_playerGo.GetComponentInChildren<XdeHumanoid>()
                        .transform.Find(path).position;
                }
            }
        }

        /// <summary>
        /// Input-action callback raised by the calibration component. It ignores the context and
        /// starts CalibrateAndAttach.
        /// </summary>
        public void LaunchCalibrateAndAttach(InputAction.CallbackContext p_ctx)
        { 
            CalibrateAndAttach();
        }

        /// <summary>
        /// Start calibration from the actual morphology
        /// </summary>
        private async Task CalibrateAndAttach()
        {
            if (!PlayerIsHuman)
            {
                return;
            }

            try
            {
                await m_ergoCalibration.StartCalibration();
            }
            catch (MissingTrackerException e)
            {
                // Remove calibrationEvent callback to prevent multiple dialog
                // Will be reactivated by dialog
                m_ergoCalibration.ListenToCalibrationEvent(false, m_ergoCalibration.OnStartCalibration);

                // Both dialog buttons re-enable listening to the calibration event and close the
                // dialog, so calibration can be retried.
                var dialog = m_application.WindowManager.CreateDialogWindow("warning");
                dialog.HeaderText = "Calibration failed";
                dialog.OkAction = (p_sender, _) =>
                {
                    m_ergoCalibration.ListenToCalibrationEvent(true, m_ergoCalibration.OnStartCalibration);
                    p_sender.Close(null, true);
                };
                dialog.CancelAction = (p_sender, _) =>
                {
                    m_ergoCalibration.ListenToCalibrationEvent(true, m_ergoCalibration.OnStartCalibration);
                    p_sender.Close(null, true);
                };

                var warningDialog = dialog.GetDialogContent<WarningDialog>().FirstOrDefault();
                // The exception's error message is appended to the user-facing text.
                warningDialog.Init(
                    m_application.IconLibrary.FetchDialog("warning").icon, 
                    "OK", 
                    null, 
                    "Could not calibrate avatar.", 
                    "Please check that all trackers are connected and try again.\n\n" + e.GetErrorMessage()
                );
                
                
                return;
            }
            
            StartUserCotation(PlayerScenePart);
        }

        /// <summary>
        /// Detach user
        /// </summary>
        public void DetachUser(PlayerEntity p_entity)
        {
            if (!PlayerIsHuman)
            {
                return;
            }

            // The calibration process is reset first. Cotation is stopped and reset before the trackers
            // are detached.
            CalibrationManager.ResetCalibrationProcess();

            StopUserCotation(p_entity.ScenePart);

            // detach trackers
            foreach (var handTracker in p_entity.ScenePart.GetComponentsInChildren<XdeHandTracker>())
            {
                if (handTracker.isActiveAndEnabled)
                {
                    handTracker.Detach();
                }
            }
            m_xdeHumanManager.DetachUser();
        }

        /// <summary>
        /// Same detach sequence as DetachUser, then users[0] gets the entity's stored height and
        /// weight back. Called when simulation is exited.
        /// </summary>
        private void ResetUser(PlayerEntity p_entity)
        {
            if (!PlayerIsHuman)
            {
                return;
            }

            CalibrationManager.ResetCalibrationProcess();
            
            StopUserCotation(p_entity.ScenePart);

            // detach trackers
            foreach (var handTracker in p_entity.ScenePart.GetComponentsInChildren<XdeHandTracker>())
            {
                if (handTracker.isActiveAndEnabled)
                {
                    handTracker.Detach();
                }
            }
            
            m_xdeHumanManager.DetachUser();
            
            // Restore the default height and weight of the user.
            m_xdeHumanManager.users[0].height = p_entity.UserHandler.Height;
            m_xdeHumanManager.users[0].mass = p_entity.UserHandler.Weight;
            m_xdeHumanManager.SetUser0Height(p_entity.UserHandler.Height);
            
        }

        #endregion

        #region ERGO COTATION

        /// <summary>
        /// All three outputs are null when there is no current player, no scene part, or no human
        /// avatar. Otherwise they hold the first posture cotation, the first viewer and every
        /// generic cotation.
        /// </summary>
        public void GetXdeCotation(out XdePostureCotation p_xdePostureCotation, out XdePostureCotationViewer p_viewer,out XdeGenericPostureCotation[] p_xdeGenericPostureCotation)
        {
            var player = m_manager.CurrentPlayer;
            if (player == null || player.ScenePart == null || !PlayerIsHuman)
            {
                p_xdePostureCotation = null;
                p_viewer = null;
                p_xdeGenericPostureCotation = null;
                return;
            }

            GameObject go = player.ScenePart;

            p_xdePostureCotation = go.GetComponentInChildren<XdePostureCotation>();
            p_viewer = go.GetComponentInChildren<XdePostureCotationViewer>();
            p_xdeGenericPostureCotation = go.GetComponentsInChildren<XdeGenericPostureCotation>();
        }

        /// <summary>
        /// Sets the avatar mode on the root ManikinManager; does nothing for a missing scene part
        /// or a non-human avatar.
        /// </summary>
        public void ShowPlayerSkin(PlayerEntity p_entity, ManikinManager.AvatarModes p_avatarMode)
        {
            GameObject playerGo = p_entity.ScenePart;
            if (playerGo == null || !PlayerIsHuman)
            {
                return;
            }

            playerGo.GetComponent<ManikinManager>().DefaultAvatar = p_avatarMode;
        }

        private void StartUserCotation(GameObject p_playerGo)
        {
            var cotations = p_playerGo.GetComponentsInChildren<XdeGenericPostureCotation>();

            foreach (var cotation in cotations)
            {
                cotation.StartCotation();
            }
        }

        /// <summary>
        /// Each cotation is stopped before it is reset, so no score is recorded after the reset.
        /// </summary>
        private void StopUserCotation(GameObject p_playerGo)
        {
            var cotations = p_playerGo.GetComponentsInChildren<XdeGenericPostureCotation>();

            foreach (var cotation in cotations)
            {
                cotation.StopCotation();
                cotation.ResetCotation();
            }
        }

        #endregion

        /// <summary>
        /// Runs for every removed entity, not only players. An entity without a scene part yields a
        /// null camera, which is passed to RemoveCameraData as is.
        /// </summary>
        private void OnEntitiesRemoved(IEnumerable<SceneEntity> p_event)
        {
            foreach (var entity in p_event)
            {
                var playerCamera = GetPlayerCamera(entity.ScenePart);
                m_application.SceneCameraManager.CameraInventory.RemoveCameraData(playerCamera);
            }
        }

    }
}

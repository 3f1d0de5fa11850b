using Battlehub.RTCommon;
using GARTATRO.RuntimeEditor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using RalmeTor.Assembly;
using RalmeTor.Core;
using RalmeTor.Studio;
using XRTwin.AppLogic;
using XRTwin.AppLogic.Scene.Cameras;
using XRTwin.Data;
using XRTwin.UI;
using static XRTwin.Data.UserBehaviour;
using static XRTwin.VirtuoseController;

namespace XRTwin
{
    /// <summary>
    /// Handles the device commands and owns the link between player device handlers, manipulator
    /// instances under the scene root and the physics preset, which is switched to HAPTIC while any
    /// Virtuose device exists.
    /// </summary>
    public class DeviceController : MonoBehaviour, ICommandHandler
    {
        [Serializable]
        public enum ManipulatorType
        {
            NONE,
            CUSTOM_VELOCITY_PROVIDER,
            KEYBOARD,
            SPACEMOUSE,
            VIRTUOSE,
            VIVE_TRACKER,
        }

        private const string DEVICE_CMD = "device";
        public const string ADDVIRTUOSE_CMD = "addvirtuose";
        public const string ADDVIVETRACKER_CMD = "addvivetracker";
        public const string ADDSPACEMOUSE_CMD = "addspacemouse";
        /// <summary>
        /// A new array is built on each access, so callers may change it without affecting the
        /// handler registration.
        /// </summary>
        public string[] Commands { get => new string[] { DEVICE_CMD, ADDVIRTUOSE_CMD, ADDVIVETRACKER_CMD, ADDSPACEMOUSE_CMD }; }

        [SerializeField] private XRApplication m_application;
        [SerializeField] private XdeScene m_scene;
        [SerializeField] private Settings.SettingsController m_settingsController;
        [SerializeField] private SceneLoader m_sceneLoader;
        [SerializeField] private PlayerController m_playerController;

        [SerializeField] private GameObject m_velocityProviderTemplate;
        [SerializeField] private GameObject m_keyboardTemplate;
        [SerializeField] private GameObject m_spacemouseTemplate;
        [SerializeField] private GameObject m_virtuoseTemplate;
        [SerializeField] private GameObject m_steamVRTemplate;
        [SerializeField] private GameObject m_sceneObjects;

        private VirtuoseController m_virtuoseController;

        /// <summary>
        /// Preset seen before the last manipulator add or scene load, restored when the last
        /// Virtuose goes away unless it was HAPTIC itself.
        /// </summary>
        private PhysicsEngineSettings.PhysicsEnginePreset m_previousPreset;

        // saving state of UI
        private bool m_changeManipulateType;
        /// <summary>
        /// Device index targeted by the next dialog-driven change; it is only read when
        /// m_changeManipulateType is true, and otherwise stays at its last value (0 initially).
        /// </summary>
        private int m_index;

        /// <summary>
        /// Return the first player entity in the data model
        /// </summary>
        private PlayerEntity PlayerEntity => m_application.DataModel.Managers.Players.Entities.FirstOrDefault();


        private void Start()
        {
            // Registration must precede any command routing; IOC registration lets the dialog
            // resolve this controller to issue later calls.
            m_application.RegisterHandler(this);
            IOC.Register(this);

            // The Virtuose controller is created here rather than in a field initializer, so
            // nothing that uses it is valid before Start has run.
            m_virtuoseController = new VirtuoseController();

            // EntitiesCleaned is routed to the same handler as EntitiesRemoved so that clearing
            // all players also disconnects grippers and removes devices.
            m_application.DataModel.Managers.Players.EntitiesRemoved += OnEntitiesRemoved;
            m_application.DataModel.Managers.Players.EntitiesCleaned += OnEntitiesRemoved;
            m_application.DataModel.Managers.Players.ComponentRemoved += OnComponentRemoved;
            m_sceneLoader.LoadingStarted += OnLoadingStarted;
            // Devices are rebuilt only after deserialization ends, because the old-id to
            // new-object map must be complete before it is looked up.
            m_application.DataModel.EndDataDeserialization += OnDeserializePlayer;
        }

        private void OnDestroy()
        {
            // Every subscription in Start is mirrored here; a missing unsubscribe would keep this
            // destroyed component reachable from the data model events.
            m_application.UnregisterHandler(this);

            m_application.DataModel.Managers.Players.EntitiesRemoved -= OnEntitiesRemoved;
            m_application.DataModel.Managers.Players.EntitiesCleaned -= OnEntitiesRemoved;
            m_application.DataModel.Managers.Players.ComponentRemoved -= OnComponentRemoved;
            m_sceneLoader.LoadingStarted -= OnLoadingStarted;
            m_application.DataModel.EndDataDeserialization -= OnDeserializePlayer;
        }

        public bool Validate(MenuItemValidationArgs p_args)
        {
            return IsCommandValid(p_args.Command);
        }

        public void Execute(string p_cmd)
        {
            // early out to avoid handling command shortcut in case the command is not meant to be executed
            if (!IsCommandValid(p_cmd))
            {
                Debug.LogWarning($"[{GetType().Name}] Received {p_cmd} command but feature required is not available.");

                return;
            }

            switch (p_cmd)
            {
                case DEVICE_CMD:
                    {
                        OpenDialog();
                        break;
                    }
                case ADDSPACEMOUSE_CMD:
                    {
                        OnCreateManipulator(ManipulatorType.SPACEMOUSE);
                        break;
                    }
                case ADDVIVETRACKER_CMD:
                    {
                        OnCreateManipulator(ManipulatorType.VIVE_TRACKER);
                        break;
                    }
                case ADDVIRTUOSE_CMD:
                    {
                        OnCreateManipulator(ManipulatorType.VIRTUOSE);
                        break;
                    }
                default:
                    {
                        Debug.LogWarning($"[{GetType().Name}] Received unhandled command : " + p_cmd);

                        return;
                    }
            }

            // Reached only for handled commands; the default branch returns before logging.
            Debug.Log($"[{GetType().Name}] Received command {p_cmd} and handled it.");
        }

        private bool IsCommandValid(string p_cmd)
        {
            switch (p_cmd)
            {
                case DEVICE_CMD:
                    {
                        // The dialog is allowed when at least one device kind can be added.
                        return (m_application.FeatureRegistry.IsFeatureAvailable(FeatureRegistry.Feature.ADD_SPACEMOUSE) ||
                                m_application.FeatureRegistry.IsFeatureAvailable(FeatureRegistry.Feature.ADD_VIVETRACKER) ||
                                m_application.FeatureRegistry.IsFeatureAvailable(FeatureRegistry.Feature.ADD_VIRTUOSE));
                    }

                case ADDSPACEMOUSE_CMD:
                    {
                        return m_application.FeatureRegistry.IsFeatureAvailable(FeatureRegistry.Feature.ADD_SPACEMOUSE);
                    }

                case ADDVIVETRACKER_CMD:
                    {
                        return m_application.FeatureRegistry.IsFeatureAvailable(FeatureRegistry.Feature.ADD_VIVETRACKER);
                    }

                case ADDVIRTUOSE_CMD:
                    {
                        return m_application.FeatureRegistry.IsFeatureAvailable(FeatureRegistry.Feature.ADD_VIRTUOSE);
                    }

                // Unknown commands count as valid here so that Execute reaches its default branch
                // and logs them as unhandled.
                default: return true;
            }
        }

        /// <summary>
        /// Puts the next device command into change mode for the device at p_index instead of
        /// appending a new device.
        /// </summary>
        public void OpenDeviceDialog(int p_index)
        {
            m_changeManipulateType = true;
            m_index = p_index;
            OpenDialog();
        }

        /// <summary>
        /// Returns a descriptor of the device observation frame
        /// </summary>
        /// <param name="p_manipulatorComplement">The manipulator whose the frame is considered</param>
        public void GetObservationFrameInfo(ManipulatorComplement p_manipulatorComplement, out ManipulatorComplement.CameraType p_cameraType, out int p_cameraIndex, out ManipulatorComplement.CameraFrame p_cameraFrame)
        {
            p_cameraType = p_manipulatorComplement.m_cameraType;
            p_cameraIndex = p_manipulatorComplement.m_cameraIndex;
            p_cameraFrame = p_manipulatorComplement.m_cameraFrame;
        }

        /// <summary>
        /// Sets the given device's observation frame based on the provided description.
        /// </summary>
        /// <param name="p_index">The index of the device</param>
        /// <param name="p_manipulatorComplement">The manipulator whose the frame is considered</param>
        /// <param name="p_cameraType">The type of the virtual camera to use as a frame of reference, if any</param>
        /// <param name="p_cameraIndex">The camera index</param>
        /// <param name="p_cameraFrame">The frame with the virtual camera associated</param>
        public void SetObservationFrameInfo(int p_index, ManipulatorComplement p_manipulatorComplement, ManipulatorComplement.CameraType p_cameraType, int p_cameraIndex, ManipulatorComplement.CameraFrame p_cameraFrame)
        {
            p_manipulatorComplement.m_cameraType = p_cameraType;
            p_manipulatorComplement.m_cameraIndex = p_cameraIndex;
            p_manipulatorComplement.m_cameraFrame = p_cameraFrame;

            // The stored camera choice and the applied transform are kept in step; with a
            // non-PLAYER camera type the frame is set to null.
            SetObservationFrame(p_index, GetCamera(p_cameraType, p_cameraFrame));
        }

        public void SetObservationFrame(Transform p_frame)
        {
            // Applies the same frame to every device of the first player, unlike the private
            // overload that targets one index.
            foreach (var l_deviceComplement in PlayerEntity.DeviceHandler)
            {
                l_deviceComplement.SetObservationFrame(p_frame);
            }
        }

        public Transform GetCamera(ManipulatorComplement.CameraType p_cameraType, ManipulatorComplement.CameraFrame p_cameraFrame)
        {
            // First throws when no actor camera in play mode exists, even for camera types that
            // never use it.
            CameraData l_actorCameraData = m_application.SceneCameraManager.CameraInventory.Inventory
                .Where((p_cameraData) => p_cameraData.Role == Role.ACTOR && p_cameraData.Mode == Mode.PLAY).First();

            switch (p_cameraType)
            {
                case ManipulatorComplement.CameraType.PLAYER:
                    {
                        return GetPlayerCamera(l_actorCameraData.Body, l_actorCameraData.Camera, p_cameraFrame);
                    }
            }

            // Only PLAYER cameras resolve to a transform; other types return null.
            return null;
        }

        /// <summary>
        /// Import a virtuose configuration file and apply the configuration on the virtuose
        /// </summary>
        /// <param name="p_index">The index of the device</param>
        /// <param name="p_path">The path to the configuration file</param>
        /// <returns>Returns true if the import is successful</returns>
        public bool ImportVirtuoseConfigurations(int p_index, string p_path)
        {
            // The configuration is applied only when the file loads, and InitVirtuose then ignores
            // devices that are not Virtuose.
            if (m_virtuoseController.LoadVirtuoseConfigurationFile(p_path, out VirtuoseConfig p_virtuoseConfig))
            {
                InitVirtuose(p_index, p_virtuoseConfig);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Save the current settings of a Virtuose handler for the device in a file
        /// </summary>
        /// <param name="p_index">The index of the device</param>
        /// <param name="p_virtuoseConfig">The configuration of a virtuose containing its configuration</param>
        /// <param name="p_path">The path to the file this method will write</param>
        public void SaveVirtuoseConfigurationFile(int p_index, VirtuoseConfig p_virtuoseConfig, string p_path = null)
        {
            m_virtuoseController.SaveVirtuoseConfigurationFile(p_index, p_virtuoseConfig, p_path);
        }

        /// <summary>
        /// Get the configuration of a virtuose
        /// </summary>
        /// <param name="p_index">The index of the device</param>
        /// <returns>The configuration of the virtuose</returns>
        public VirtuoseConfig GetVirtuoseSettings(int p_index)
        {
            return PlayerEntity.DeviceHandler[p_index].m_virtuoseConfig;
        }

        /// <summary>
        /// Check if the virtuose settings are loaded
        /// </summary>
        /// <param name="p_index">The index of the device</param>
        /// <returns>True if the settings are loaded</returns>
        public bool HasVirtuoseSettingsLoaded(int p_index)
        {
            return PlayerEntity.DeviceHandler[p_index].IsSettingLoaded;
        }

        /// <summary>
        /// Returns the same flag as HasVirtuoseSettingsLoaded.
        /// </summary>
        public bool IsSettingsApplayed(int p_index)
        {
            return PlayerEntity.DeviceHandler[p_index].IsSettingLoaded;
        }

        /// <summary>
        /// Test the connection of a virtuose
        /// </summary>
        /// <param name="p_ip">The IP address of the device</param>
        /// <param name="p_port">The port of the virtuose device</param>
        /// <returns>true if the virtuose is connected</returns>
        public async Task<bool> TestVirtuoseConnection(string p_ip, string p_port)
        {
            string l_address = string.IsNullOrWhiteSpace(p_port) ? $"{p_ip}" : $"{p_ip}#{p_port}";
            // Runs on a worker thread so a slow connection test does not block the Unity main
            // thread.
            return await Task.Run(() => m_virtuoseController.TestVirtuoseConnection(l_address));
        }

        /// <summary>
        /// Get the address of a virtuose
        /// </summary>
        /// <param name="p_index">The index of the device</param>
        /// <returns>The address of the virtuose for the device at the provided index</returns>
        public string GetVirtuoseAddress(int p_index)
        {
            return PlayerEntity.DeviceHandler[p_index].VirtuoseHandler.GetVirtuoseAddress();
        }

        /// <summary>
        /// Set the address of a virtuose
        /// </summary>
        /// <param name="p_index">The index of the device</param>
        /// <param name="p_address">The address of the virtuose as an IP address followed optionally by a port (eg. 127.0.0.1#50010)</param>
        public void SetVirtuoseAddress(int p_index, string p_address)
        {
            PlayerEntity.DeviceHandler[p_index].VirtuoseHandler.SetVirtuoseAddress(p_address);
        }

        /// <summary>
        /// Test the virtuose connection
        /// </summary>
        /// <param name="p_index">The index of the device</param>
        /// <returns>True if it can connect false if it cannot</returns>
        public async Task<bool> VirtuoseTestConnection(int p_index)
        {
            return await PlayerEntity.DeviceHandler[p_index].VirtuoseHandler.VirtuoseTestConnection();
        }

        /// <summary>
        /// Set the Virtuose Claw Configuration
        /// </summary>
        /// <param name="p_index">The index of the device</param>
        /// <param name="p_closeAngle">The closing angle of the gripper in sgrasp mode</param>
        /// <param name="p_openAngle">The opening angle of the gripper in sgrasp mode</param>
        /// <param name="p_positiveRotationButton">The button to press for a positive gripper rotation rate in sgrasp mode</param>
        /// <param name="p_negativeRotationButton">The button to press for a negative gripper rotation rate in sgrasp mode</param>
        /// <param name="p_triggerSource">The trigger source to use for gripper opening in sgrasp modes</param>
        /// <param name="p_triggerIndex">The trigger index to use for gripper opening in sgrasp modes</param>
        public void SetVirtuoseClawConfiguration(int p_index, float p_closeAngle, float p_openAngle, int p_positiveRotationButton, int p_negativeRotationButton, int p_triggerSource, int p_triggerIndex)
        {
            DeviceHandler l_deviceHandler = PlayerEntity.DeviceHandler[p_index];
            l_deviceHandler.ManipulatorComplement.SetButtons(p_closeAngle, p_openAngle, p_positiveRotationButton, p_negativeRotationButton, p_triggerSource, p_triggerIndex);

            // The robot configuration, when present, receives the same claw values as the
            // manipulator complement.
            if (l_deviceHandler.ManipulatorComplement.m_robotConfiguration != null)
            {
                RobotManager.ApplyConfiguration(l_deviceHandler.ManipulatorComplement.m_robotConfiguration.transform, p_closeAngle, p_openAngle, p_positiveRotationButton, p_negativeRotationButton, p_triggerSource, p_triggerIndex);
            }
        }

        /// <summary>
        /// Get the Virtuose Claw Configuration
        /// </summary>
        /// <param name="p_index">The index of the device</param>
        /// <param name="p_closeAngle">The closing angle of the gripper in sgrasp mode</param>
        /// <param name="p_openAngle">The opening angle of the gripper in sgrasp mode</param>
        /// <param name="p_positiveRotationButton">The button to press for a positive gripper rotation rate in sgrasp mode</param>
        /// <param name="p_negativeRotationButton">The button to press for a negative gripper rotation rate in sgrasp mode</param>
        /// <param name="p_triggerSource">The trigger source to use for gripper opening in sgrasp modes</param>
        /// <param name="p_triggerIndex">The trigger index to use for gripper opening in sgrasp modes</param>
        public void GetVirtuoseClawConfiguration(int p_index, out float p_closeAngle, out float p_openAngle, out int p_positiveRotationButton, out int p_negativeRotationButton, out int p_triggerSource, out int p_triggerIndex)
        {
            DeviceHandler l_deviceHandler = PlayerEntity.DeviceHandler[p_index];
            l_deviceHandler.ManipulatorComplement.GetButtons(out p_closeAngle, out p_openAngle, out p_positiveRotationButton, out p_negativeRotationButton, out p_triggerSource, out p_triggerIndex);

            if (l_deviceHandler.ManipulatorComplement.m_robotConfiguration != null)
            {
                // The angles are copied into doubles for the ref call; values read back into
                // l_closeAngle and l_openAngle are not copied to the out parameters, while the
                // button and trigger values are written through.
                double l_closeAngle = p_closeAngle, l_openAngle = p_openAngle;
                RobotManager.ReadConfiguration(l_deviceHandler.ManipulatorComplement.m_robotConfiguration.transform, ref l_closeAngle, ref l_openAngle, ref p_positiveRotationButton, ref p_negativeRotationButton, ref p_triggerSource, ref p_triggerIndex);
            }
        }

        /// <summary>
        /// Set the Force Factor of the virtual world in the Virtuose
        /// </summary>
        /// <param name="p_index">The index of the device</param>
        /// <param name="p_forceFactor">The force factor of the virtual world</param>
        public void SetVirtuoseForceFactor(int p_index, double p_forceFactor)
        {
            PlayerEntity.DeviceHandler[p_index].VirtuoseHandler.SetVirtuoseForceFactor(p_forceFactor);
        }

        /// <summary>
        /// Get the Force Factor of the virtual world in the Virtuose
        /// </summary>
        /// <param name="p_index"> The index of the device</param>
        public double GetVirtuoseForceFactor(int p_index)
        {
            return PlayerEntity.DeviceHandler[p_index].VirtuoseHandler.GetVirtuoseForceFactor();
        }

        /// <summary>
        /// Set the Speed Factor setting of the Virtuose
        /// </summary>
        /// <param name="p_index">The index of the device</param>
        /// <param name="p_controlFactor">The speed factor of the virtual world in the real one</param>
        /// <param name="p_controlTranslationActive">Whether or not translation speed factor is used</param>
        /// <param name="p_controlRadius">The radius of activation for translation speed control</param>
        /// <param name="p_controlRotationActive">Whether or not rotation speed factor is used</param>
        /// <param name="p_controlAngle">The angle of activation for rotation speed control</param>
        public void SetVirtuoseSpeedControl(int p_index, double p_controlFactor, bool p_controlTranslationActive, double p_controlRadius, bool p_controlRotationActive, double p_controlAngle)
        {
            PlayerEntity.DeviceHandler[p_index].VirtuoseHandler.SetVirtuoseSpeedControl(p_controlFactor, p_controlTranslationActive, p_controlRadius, p_controlRotationActive, p_controlAngle);
        }

        /// <summary>
        /// Get the Speed Factor setting of the Virtuose
        /// </summary>
        /// <param name="p_index"> The index of the device</param>
        public void GetVirtuoseSpeedControl(int p_index, out double p_controlFactor, out bool p_controlTranslationActive, out double p_controlRadius, out bool p_controlRotationActive, out double p_controlAngle)
        {
            PlayerEntity.DeviceHandler[p_index].VirtuoseHandler.GetVirtuoseSpeedControl(out p_controlFactor, out p_controlTranslationActive, out p_controlRadius, out p_controlRotationActive, out p_controlAngle);
        }

        /// <summary>
        /// Set the Virtuose Small Displacement gains
        /// </summary>
        /// <param name="p_index">The index of the device</param>
        /// <param name="p_kt">Translational stiffness factor for small displacements</param>
        /// <param name="p_bt">Translational damping factor for small displacements</param>
        /// <param name="p_kr">Rotational stiffness factor for small displacements</param>
        /// <param name="p_br">Rotational damping factor for small displacements</param>
        public void SetVirtuoseGains(int p_index, double p_kt, double p_bt, double p_kr, double p_br)
        {
            PlayerEntity.DeviceHandler[p_index].VirtuoseHandler.SetVirtuoseGains(p_kt, p_bt, p_kr, p_br);
        }

        /// <summary>
        /// Get the Virtuose Small Displacement gains
        /// </summary>
        /// <param name="p_index">The index of the device</param>
        /// <param name="p_kt">Translational stiffness factor for small displacements</param>
        /// <param name="p_bt">Translational damping factor for small displacements</param>
        /// <param name="p_kr">Rotational stiffness factor for small displacements</param>
        /// <param name="p_br">Rotational damping factor for small displacements</param>
        public void GetVirtuoseGains(int p_index, out double p_kt, out double p_bt, out double p_kr, out double p_br)
        {
            // Out parameters are definitely assigned here before the handler call.
            p_kt = p_kr = p_bt = p_br = 0;
            PlayerEntity.DeviceHandler[p_index].VirtuoseHandler.GetVirtuoseGains(out p_kt, out p_bt, out p_kr, out p_br);
        }

        /// <summary>
        /// Set the Virtuose Attach, Detach, Lock Buttons
        /// </summary>
        /// <param name="p_index">The index of the device</param>
        /// <param name="p_attachButton">Index of Attach button</param>
        /// <param name="p_detachButton">Index of Detach button</param>
        /// <param name="p_lockButton">Index of Locking button</param>
        public void SetVirtuoseButtons(int p_index, int p_attachButton, int p_detachButton, int p_lockButton = -1)
        {
            PlayerEntity.DeviceHandler[p_index].VirtuoseHandler.SetVirtuoseButtons(p_attachButton, p_detachButton, p_lockButton);
        }

        /// <summary>
        /// Get the Virtuose Attach, Detach, Lock Buttons
        /// </summary>
        /// <param name="p_index">The index of the device</param>
        /// <param name="p_attachButton">Index of Attach button</param>
        /// <param name="p_detachButton">Index of Detach button</param>
        /// <param name="p_lockButton">Index of Locking button</param>
        public void GetVirtuoseButtons(int p_index, out int p_attachButton, out int p_detachButton, out int p_lockButton)
        {
            PlayerEntity.DeviceHandler[p_index].VirtuoseHandler.GetVirtuoseButtons(out p_attachButton, out p_detachButton, out p_lockButton);
        }

        /// <summary>
        /// Set the Virtuose translation factor
        /// </summary>
        /// <param name="p_index">The index of the device</param>
        /// <param name="p_value">Gain applied from the move command to the effective move</param>
        public void SetTranslationFactor(int p_index, double p_value)
        {
            PlayerEntity.DeviceHandler[p_index].VirtuoseHandler.SetTranslationFactor(p_value);
        }

        /// <summary>
        /// Get the Virtuose translation factor
        /// </summary>
        /// <param name="p_index">The index of the device</param>
        /// <returns>The Gain applied from the move command to the effective move</returns>
        public double GetTranslationFactor(int p_index)
        {
            return PlayerEntity.DeviceHandler[p_index].VirtuoseHandler.GetTranslationFactor();
        }

        /// <summary>
        /// Set the Virtuose Base Frame
        /// </summary>
        /// <param name="p_index">The index of the device</param>
        /// <param name="p_baseFrame">The base frame of the virtuose</param>
        public void SetVirtuoseBaseFrame(int p_index, Vector3 p_baseFrame)
        {
            PlayerEntity.DeviceHandler[p_index].VirtuoseHandler.SetVirtuoseBaseFrame(p_baseFrame);
        }

        /// <summary>
        /// Get the Virtuose Base Frame
        /// </summary>
        /// <param name="p_index">The index of the device</param>
        /// <returns>translation part of the virtuose frame</returns>
        public Vector3 GetVirtuoseBaseFrame(int p_index)
        {
            return PlayerEntity.DeviceHandler[p_index].VirtuoseHandler.GetVirtuoseBaseFrame();
        }

        public string GetVirtuoseTriggerValue(int p_index, int p_trigger_mode, int p_trigger_index)
        {
            return PlayerEntity.DeviceHandler[p_index].VirtuoseHandler.GetVirtuoseTriggerValue(p_trigger_mode, p_trigger_index);
        }

        /// <summary>
        /// Get Device data at a specific index
        /// </summary>
        /// <param name="p_index">The index of the device</param>
        /// <returns>The device data at a specific index</returns>
        public Device GetDeviceDatas(int p_index)
        {
            PlayerEntity.TryGetBehaviour(Feature.USER, out UserBehaviour l_userBehaviour);

            // Index is checked against the serialized device list rather than the handler list;
            // TryGetBehaviour failing leaves l_userBehaviour null and throws here.
            if (p_index < 0 || p_index >= l_userBehaviour.devices.Count)
            {
                Debug.LogError($"DeviceController::GetDeviceDatas p_index out of range");
                return null;
            }

            return l_userBehaviour.devices[p_index];
        }

        public void SyncManipulatorToScenarioTarget(GameObject p_device, int p_index, XdeVelocityBasedManipulator p_manipulator, bool p_value)
        {
            PlayerEntity.TryGetBehaviour(Feature.USER, out UserBehaviour l_userBehaviour);
            // The flag is stored in the device data before the component is added or removed, so
            // it is persisted either way.
            l_userBehaviour.devices[p_index].m_syncToScenarioTarget = p_value;

            if (p_value)
            {
                var l_scenario = m_application.DataModel.Managers.Scenario.Current.ScenePart.GetComponent<XdeAsbScenario>();
                var l_component = p_device.AddComponent<XdeAsbManipulatorTargetAccordingScenario>();
                l_component.manipulator = p_manipulator;
                l_component.Scenario = l_scenario;
            }
            else
            {
                // Destroy is deferred to the end of the frame; with no such component Unity
                // receives null.
                Destroy(p_device.GetComponent<XdeAsbManipulatorTargetAccordingScenario>());
            }
        }

        /// <summary>
        /// Initialize, Open and save an <see cref="AddDeviceDialog"/>
        /// </summary>
        private void OpenDialog()
        {
            // The dialog is created before the player check, so it opens even when there is no
            // player.
            Dialog l_dialog = m_application.WindowManager.CreateDialogWindow(DEVICE_CMD);
            l_dialog.HeaderText = "Add Manipulator";
            AddDeviceDialog l_deviceDialog = l_dialog.GetDialogContent<AddDeviceDialog>().First();

            if (PlayerEntity == null)
            {
                return;
            }

            if (PlayerEntity.HasDeviceHandler())
            {
                // Pre-selects the type of the device at m_index; without change mode this is
                // whatever index was last stored.
                l_deviceDialog.InitialType = PlayerEntity.GetDeviceHandler(m_index).Type;
            }
        }

        /// <summary>
        /// Create a manipulator prefab and a data manipulator .
        /// </summary>
        /// <param name="p_newManipulatorType">The type of the manipulator to create</param>
        private void OnCreateManipulator(ManipulatorType p_newManipulatorType)
        {
            // Early out in case there is no player
            if (PlayerEntity == null)
            {
                return;
            }

            if (m_changeManipulateType)
            {
                // Change mode swaps the device at m_index; otherwise a new device is appended and
                // a DEVICE feature is added to all players.
                OnChangeManipulator(m_index, PlayerEntity, p_newManipulatorType);
            }
            else
            {
                OnAddManipulator(PlayerEntity, p_newManipulatorType);
                m_application.DataModel.Managers.Players.AddFeature(m_application.DataModel.Managers.Players.Entities, Feature.DEVICE);
            }

            // Notifies listeners after the handler list and device data are final.
            PlayerEntity.Manager.OnEntitiesDataUpdated(PlayerEntity);

            // Reset so a later add command appends instead of replacing.
            m_changeManipulateType = false;
        }

        /// <summary>
        /// Change manipulator.
        /// </summary>
        /// <param name="p_index">The index of the device</param>
        /// <param name="p_playerEntity">The player entity attached to the device</param>
        /// <param name="p_newManipulatorType">The new type of the manipulator</param>
        private void OnChangeManipulator(int p_index, PlayerEntity p_playerEntity, ManipulatorType p_newManipulatorType)
        {
            // Choosing the current type again does nothing, which avoids tearing down and
            // recreating an identical device.
            if (p_playerEntity.DeviceHandler[p_index].Type == p_newManipulatorType)
            {
                return;
            }

            // Removal happens first so that the new device does not keep the old index; the new
            // one is appended at the end.
            ChangeFeature(p_index);
            OnAddManipulator(p_playerEntity, p_newManipulatorType);
        }

        private void OnAddManipulator(PlayerEntity p_playerEntity, ManipulatorType p_manipulatorType)
        {
            // Captured before switching to HAPTIC so that removing the last Virtuose can return to
            // it.
            m_previousPreset = (PhysicsEngineSettings.PhysicsEnginePreset)m_settingsController.PhysicPreset;

            if (p_manipulatorType == ManipulatorType.VIRTUOSE)
            {
                m_settingsController.PhysicPreset = (int)PhysicsEngineSettings.PhysicsEnginePreset.HAPTIC;
            }

            GameObject l_manipulator = CreateManipulator(p_manipulatorType);

            ManipulatorComplement l_manipulatorComplement = new ManipulatorComplement(p_manipulatorType, m_scene, this);

            p_playerEntity.AddController(this, l_manipulatorComplement, l_manipulator);

            Device l_deviceData = new Device()
            {
                index = p_playerEntity.DeviceHandler.Count - 1,
                Type = p_manipulatorType,
                scenePart = l_manipulator.GetInstanceID()
            };

            // Must follow AddController, since it indexes into DeviceHandler by the new index.
            SetObservationFrame(l_deviceData.index, GetCamera(l_manipulatorComplement.m_cameraType, l_manipulatorComplement.m_cameraFrame));

            p_playerEntity.Device = l_deviceData;
        }

        private GameObject CreateManipulator(ManipulatorType p_manipulatorType)
        {
            GameObject l_model = null;
            // NONE has no template, so l_model stays null and the parent assignment below throws.
            switch (p_manipulatorType)
            {
                case ManipulatorType.CUSTOM_VELOCITY_PROVIDER:
                    {
                        l_model = Instantiate(m_velocityProviderTemplate);
                        break;
                    }
                case ManipulatorType.KEYBOARD:
                    {
                        l_model = Instantiate(m_keyboardTemplate);
                        break;
                    }
                case ManipulatorType.SPACEMOUSE:
                    {
                        l_model = Instantiate(m_spacemouseTemplate);
                        break;
                    }
                case ManipulatorType.VIRTUOSE:
                    {
                        l_model = Instantiate(m_virtuoseTemplate);
                        break;
                    }
                case ManipulatorType.VIVE_TRACKER:
                    {
                        l_model = Instantiate(m_steamVRTemplate);
                        break;
                    }
            }
            // Parents under the scene objects root so the manipulator is saved and cleared with
            // the scene.
            l_model.transform.parent = m_sceneObjects.transform;
            return l_model;
        }

        private void DestroyManipulator(DeviceHandler p_manipulatorComplement)
        {
            // Only devices with a robot configuration have a gripper to disconnect; the GameObject
            // itself is not destroyed here.
            if (p_manipulatorComplement.ManipulatorComplement.m_robotConfiguration != null)
            {
                p_manipulatorComplement.ManipulatorComplement.m_robotConfiguration.DisconnectGripper();
            }
        }

        private void SetObservationFrame(int p_index, Transform p_frame)
        {
            PlayerEntity.DeviceHandler[p_index].SetObservationFrame(p_frame);
        }

        private Transform GetPlayerCamera(GameObject p_body, Camera p_camera, ManipulatorComplement.CameraFrame p_cameraFrame)
        {
            switch (p_cameraFrame)
            {
                case ManipulatorComplement.CameraFrame.EYE_FRAME:
                    {
                        return p_camera.transform;
                    }
                case ManipulatorComplement.CameraFrame.BASE_FRAME:
                    {
                        // A child named Zero under the body is preferred as base frame; without it
                        // the camera root is used.
                        Transform l_zero = p_body.transform.Find("Zero");

                        if (l_zero != null)
                        {
                            return l_zero.transform;
                        }

                        return p_camera.transform.root;
                    }
                case ManipulatorComplement.CameraFrame.EYE_2D_FRAME:
                    {
                        Transform l_eyeFrame = p_camera.transform;

                        // Earlier projection objects are destroyed so that repeated calls leave
                        // only one projected eye frame.
                        var l_dummyChildren = p_body.GetComponentsInChildren<Transform2DProjection>();
                        Transform2DProjection l_eyeProjectionComponent = null;

                        foreach (var l_dummyChild in l_dummyChildren)
                        {
                            Destroy(l_dummyChild.gameObject);
                        }

                        // The projection object is placed next to the eye as its following
                        // sibling, with the same world pose.
                        GameObject l_projectionObject = new(l_eyeFrame.name + "(Projected)");
                        l_eyeProjectionComponent = l_projectionObject.AddComponent<Transform2DProjection>();

                        // Link the projected transform to the original eye frame
                        l_eyeProjectionComponent.projectedTransform = l_eyeFrame;

                        // Ensure the projection is correctly parented and positioned in the scene
                        l_projectionObject.transform.SetParent(l_eyeFrame.parent);
                        l_projectionObject.transform.SetPositionAndRotation(l_eyeFrame.transform.position, l_eyeFrame.transform.rotation);
                        l_projectionObject.transform.SetSiblingIndex(l_eyeFrame.GetSiblingIndex() + 1);

                        return l_eyeProjectionComponent.transform;
                    }
            }
            return null;
        }

        private void InitVirtuose(int p_index, VirtuoseConfig p_virtuoseController)
        {
            DeviceHandler l_deviceHandler = PlayerEntity.DeviceHandler[p_index];
            if (l_deviceHandler.Type == ManipulatorType.VIRTUOSE)
            {
                l_deviceHandler.InitVirtuose(p_virtuoseController);
            }
        }

        private void OnLoadingStarted()
        {
            // Records the preset in use before loading so the HAPTIC fallback logic has a baseline
            // after deserialization.
            m_previousPreset = (PhysicsEngineSettings.PhysicsEnginePreset)m_settingsController.PhysicPreset;
        }

        private void OnDeserializePlayer(IEnumerable<SceneEntity> p_entities)
        {
            foreach (var l_entity in p_entities)
            {
                if (l_entity.EntityType == EntityType.PLAYER)
                {
                    PlayerEntity l_playerEntity = (PlayerEntity)l_entity;

                    if (l_playerEntity.TryGetBehaviour(Feature.USER, out UserBehaviour l_userBehaviour))
                    {
                        // One DEVICE feature is added per saved device, keeping feature count and
                        // device list the same length.
                        for (int i = 0; i < l_userBehaviour.devices.Count; i++)
                        {
                            l_playerEntity.AddFeature(Feature.DEVICE);
                        }

                        foreach (var l_device in l_userBehaviour.devices)
                        {
                            // Devices whose scene part was not recreated are skipped and logged,
                            // so fewer handlers than saved devices can result.
                            if (!SceneSerializer.oldUidToNewGO.ContainsKey(l_device.scenePart))
                            {
                                Debug.LogError($"[XRTwin::DeviceController] Could not find scene part for device {l_device}");
                                continue;
                            }
                            GameObject l_manipulator = SceneSerializer.oldUidToNewGO[l_device.scenePart];

                            // Replaces the saved id with the live instance id so later saves
                            // reference the current object.
                            l_device.scenePart = l_manipulator.GetInstanceID();

                            ManipulatorComplement l_manipulatorComplement = new(l_device.Type, m_scene, this, l_device.CameraFrame, l_device.CameraIndex);

                            l_manipulatorComplement.SetButtons(l_device.m_closeAngle, l_device.m_openAngle,
                                l_device.m_positiveRotationButton, l_device.m_negativeRotationButton,
                                l_device.m_triggerSource, l_device.m_triggerIndex);

                            l_playerEntity.AddController(this, l_manipulatorComplement, l_manipulator);
                        }
                    }
                }
            }
        }

        private void OnEntitiesRemoved(IEnumerable<SceneEntity> p_event)
        {
            // The cast assumes every removed entity is a PlayerEntity; any other type throws.
            foreach (PlayerEntity l_player in p_event)
            {
                foreach (var l_deviceHandler in l_player.DeviceHandler)
                {
                    DestroyManipulator(l_deviceHandler);
                    l_deviceHandler.RemoveDevice();
                }

                // Controllers are cleared after each device has been removed, so the removals see
                // the full list.
                if (l_player.DeviceHandler.Any())
                {
                    l_player.ClearControllers();
                }
            }
        }

        private void OnComponentRemoved(int p_index, IEnumerable<Entity> p_entities, Feature p_feature)
        {
            foreach (PlayerEntity l_player in p_entities)
            {
                // The same index is removed from each player; a player with fewer devices throws
                // here.
                DeviceHandler l_deviceHandler = l_player.DeviceHandler[p_index];

                DestroyManipulator(l_deviceHandler);
                l_deviceHandler.RemoveDevice();
                l_player.RemoveController(p_index);

                // Remaining handlers are renumbered after removal, for example devices 0,1,2
                // becoming 0,1 after index 1 is removed.
                for (int i = 0; i < l_player.DeviceHandler.Count; i++)
                {
                    l_player.DeviceHandler[i].UpdateIndex(i);
                }
            }

            // Only the given players are checked for a remaining Virtuose, unlike ChangeFeature,
            // which checks all players.
            if ((p_entities as List<PlayerEntity> ?? p_entities.Cast<PlayerEntity>().ToList()).Any(p_current => p_current.DeviceHandler.Any(p_deviceHandler => p_deviceHandler.Type == ManipulatorType.VIRTUOSE)))
            {
                m_settingsController.PhysicPreset = (int)PhysicsEngineSettings.PhysicsEnginePreset.HAPTIC;
            }
            else if (m_previousPreset != PhysicsEngineSettings.PhysicsEnginePreset.HAPTIC)
            {
                m_settingsController.PhysicPreset = (int)m_previousPreset;
            }
            else
            {
                // When the saved preset was itself HAPTIC, REALITY is used so the scene does not
                // stay in haptic mode without a haptic device.
                m_settingsController.PhysicPreset = (int)PhysicsEngineSettings.PhysicsEnginePreset.REALITY;
            }
        }

        private void ChangeFeature(int p_index)
        {
            foreach (PlayerEntity l_player in m_application.DataModel.Managers.Players.Entities)
            {
                // Removes the device at p_index for every player, not only the first one; indexes
                // of the remaining handlers are renumbered afterwards.
                DeviceHandler l_deviceHandler = l_player.DeviceHandler[p_index];

                DestroyManipulator(l_deviceHandler);
                l_deviceHandler.RemoveDevice();
                l_player.RemoveController(p_index);

                for (int i = 0; i < l_player.DeviceHandler.Count; i++)
                {
                    l_player.DeviceHandler[i].UpdateIndex(i);
                }
            }

            // The preset is chosen before the replacement device is added; OnAddManipulator then
            // records this value as the previous preset.
            if (m_application.DataModel.Managers.Players.Entities.Any(p_current => p_current.DeviceHandler.Any(p_deviceHandler => p_deviceHandler.Type == ManipulatorType.VIRTUOSE)))
            {
                m_settingsController.PhysicPreset = (int)PhysicsEngineSettings.PhysicsEnginePreset.HAPTIC;
            }
            else if (m_previousPreset != PhysicsEngineSettings.PhysicsEnginePreset.HAPTIC)
            {
                m_settingsController.PhysicPreset = (int)m_previousPreset;
            }
            else
            {
                m_settingsController.PhysicPreset = (int)PhysicsEngineSettings.PhysicsEnginePreset.REALITY;
            }
        }
    }
}

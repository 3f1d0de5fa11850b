/*
 * Inspector panel for one device slot (m_index) of the selected player entities. OnActivation
 * stores the targets, and Init binds the string, object, bool and float editors to the
 * DeviceHandler that the first player returns for that index. UpdateUI then shows the SpaceMouse
 * or the Virtuose section. Buttons open the controller-type, observer-frame and advanced-settings
 * dialogs. Applying settings pushes a VirtuoseConfig into DeviceController and mirrors the claw
 * and trigger values into the player's UserBehaviour device. Config files are imported or saved
 * through Windows Forms dialogs. Start resolves DeviceController and SceneObjectController from
 * IOC, and the dialog handlers rely on both.
 */
using System;
using System.IO;
using System.Linq;
using Battlehub.RTCommon;
using Battlehub.RTEditor;
using Battlehub.Utils;
using GARTATRO.RuntimeEditor;
using LS.XRSuite.DesignSystem.Runtime;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using XRTwin.Data;
using XRTwin.UI;
using static Battlehub.Utils.Strong;
using static ManipulatorComplement;
using static XRTwin.VirtuoseController;
using DialogResult = System.Windows.Forms.DialogResult;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using SaveFileDialog = System.Windows.Forms.SaveFileDialog;
namespace XRTwin
{
    public class DeviceComponent : UI.Inspector.InspectorEditor
    {
        /// <summary>
        /// Window keys passed to CreateDialogWindow to choose which dialog opens.
        /// </summary>
        private const string CAMERA_OBSERVER = "cameraobserver";
        private const string CONTROLLER_SETTING = "settingconrtoller";

        // fields
        [SerializeField]
        private XRApplication m_application;
        [SerializeField]
        private Button m_openContextMenu;
        [SerializeField]
        private Button m_removeComponent;
        [SerializeField]
        private StringEditor m_controllerMode;
        [SerializeField]
        private ObjectEditor m_manupulatedObject;
        [SerializeField]
        private Button m_controllerModeBtn;
        [SerializeField]
        private BoolEditor m_targetAccordingScenario;
        [SerializeField]
        private StringEditor m_observerFrame;
        [SerializeField]
        private Button m_observerModeBtn;
        [SerializeField]
        private StringEditor m_configFile;
        [SerializeField]
        private Button m_saveConfig;
        [SerializeField]
        private Button m_configFileBtn;
        [SerializeField]
        private Button m_openSettingDialog;
        [SerializeField]
        private FloatEditor m_linearSpeed;
        [SerializeField]
        private FloatEditor m_angularSpeed;
        [SerializeField]
        private GameObject m_configurationVirtuose;
        [SerializeField]
        private GameObject m_configurationSpaceMouse;
        [SerializeField]
        private ComponentBehaviour m_componentBehaviour;

        /// <summary>
        /// Every selected entity: only the first one supplies the handler, but RemoveComponent acts
        /// on all of them.
        /// </summary>
        private Data.Entity[] m_targets;
        private PlayerEntity[] m_playerEntities;
        private DeviceHandler m_controllersHandler;
        private DeviceController m_deviceController;
        private VirtuoseConfig m_virtuoseConfig;
        private DeviceSettings m_deviceSettings;
        private WarningManager m_warningManager;
        
        /// <summary>
        /// Device slot edited by this panel; it is passed to every DeviceController call and to the
        /// settings dialog.
        /// </summary>
        private int m_index;
        /// <summary>
        /// UserBehaviour device at the same slot, which receives claw and camera-frame updates;
        /// null when the player has no UserBehaviour.
        /// </summary>
        private UserBehaviour.Device m_device;
        private SceneObjectController m_scene;
        
        // methods
        protected override void OnActivation(System.Collections.Generic.IEnumerable<SceneEntity> p_entities, int p_index = 0)
        {
            // Reuses the incoming array when it is already Entity[]; otherwise it copies the
            // sequence.
            m_targets = (p_entities is Entity[] array) ? array : p_entities.ToArray();

            // With an empty selection Init is skipped, so the bindings from an earlier activation
            // stay in place.
            if (m_targets.Length > 0)
            {
                m_index = p_index;
                Init();
            }
            // This is paired with the unsubscription in OnDeactivation, so handlers do not pile up
            // across activations.
            m_application.DataModel.DataUpdated += OnDataUpdated;

            new ComponentOption(m_application, Data.Feature.DEVICE, m_openContextMenu);
            // Active mode with the Default theme; OnDeactivation and a restriction switch back to
            // inactive with the Normal theme.
            m_componentBehaviour.SetMode(true, GARTATRO.RuntimeEditor.Theme.Default);
        }

        private void Init()
        {
            // Init Component Stuff 
            m_playerEntities = m_targets.Cast<PlayerEntity>().ToArray();
            // LINQ Cast throws if any selected entity is not a PlayerEntity.
            m_controllersHandler = m_playerEntities[0].GetDeviceHandler(m_index);

            // UpdateUI is handed to the manipulator-type editor so the configuration sections can
            // follow type changes.
            m_controllerMode.Init(m_controllersHandler, m_controllersHandler, PropertyInfo<DeviceHandler, string>((x) => x.ManipulatorType), null, string.Empty, null, null, UpdateUI);
            m_observerFrame.Init(m_controllersHandler, MemberInfo<DeviceHandler, string>((x) => x.CameraFrame), string.Empty);
            m_configFile.Init(m_controllersHandler, MemberInfo<DeviceHandler, string>((x) => x.FileName), string.Empty);
            m_manupulatedObject.Init(m_controllersHandler, MemberInfo<DeviceHandler, Transform>((x) => x.ManipulatedObject), string.Empty, FocusOnClick);
            m_targetAccordingScenario.Init(m_controllersHandler, MemberInfo<DeviceHandler, bool>((x) => x.IsTargetAccordingToScenario));
            // Speed editors are bound only for a SpaceMouse; for other types they keep whatever
            // binding they had before.
            if (m_controllersHandler.Type == DeviceController.ManipulatorType.SPACEMOUSE)
            {
                m_linearSpeed.Init(m_controllersHandler, MemberInfo<DeviceHandler, float>((x) => x.LinearSpeed));
                m_angularSpeed.Init(m_controllersHandler, MemberInfo<DeviceHandler, float>((x) => x.AngularSpeed));
            }
            UpdateUI();

            // m_device is cleared if the player has no user behaviour, and later callbacks then
            // leave it untouched.
            m_device = null;
            if (m_playerEntities[0].TryGetBehaviour<UserBehaviour>(Feature.USER, out var userBehaviour))
            {
                // ElementAt throws when the behaviour has fewer devices than m_index + 1.
                m_device = userBehaviour.devices.ElementAt(m_index);
            }
        }

        private void Start()
        {
            m_removeComponent.onClick.AddListener(RemoveComponent);
            m_controllerModeBtn.onClick.AddListener(OpenControllerTypeDialog);
            m_observerModeBtn.onClick.AddListener(OpenObserverModeDialog);
            m_configFileBtn.onClick.AddListener(LoadConfigFile);
            m_openSettingDialog.onClick.AddListener(OpenSettingDialog);
            m_saveConfig.onClick.AddListener(SaveConfig);

            m_deviceController = IOC.Resolve<DeviceController>();
            m_scene = IOC.Resolve<SceneObjectController>();
            // Saving stays disabled until OnApply sees a modified config with a file name.
            m_saveConfig.interactable = false;

            m_warningManager = new WarningManager(m_application);
        }

        private void OnDestroy()
        {
            m_controllerModeBtn.onClick.RemoveAllListeners();
            m_observerModeBtn.onClick.RemoveAllListeners();
            m_removeComponent.onClick.RemoveAllListeners();
            m_configFileBtn.onClick.RemoveAllListeners();
            m_openSettingDialog.onClick.RemoveAllListeners();
            m_saveConfig.onClick.RemoveAllListeners();
        }

        /// <summary>
        /// Any data update rebinds all editors to a freshly fetched handler; the updated entity
        /// itself is not checked.
        /// </summary>
        private void OnDataUpdated(Entity obj)
        {
            if (m_targets.Length > 0)
            {
                Init();
            }
        }

        private void OpenControllerTypeDialog()
        {
            m_deviceController.OpenDeviceDialog(m_index);
        }

        private void OpenObserverModeDialog()
        {
            // OK and double-click both go to OnObserverChanged; FinishedInitDialog is used to
            // preselect the current frame.
            var dialog = m_application.WindowManager.CreateDialogWindow(CAMERA_OBSERVER);

            dialog.HeaderText = "Observator frame";

            ObserverFrameTypeDialog observerFrameTypeDialog = dialog.Content.GetComponent<ObserverFrameTypeDialog>();
            observerFrameTypeDialog.OkButtonClicked += OnObserverChanged;
            observerFrameTypeDialog.DoubleClicked += OnObserverChanged;
            observerFrameTypeDialog.FinishedInitDialog += OnFinishedInitDialog;
        }

        private void OpenSettingDialog()
        {
            var dialog = m_application.WindowManager.CreateDialogWindow(CONTROLLER_SETTING);

            dialog.HeaderText = "Advanced manipulation  settings";

            // Gives the dialog the same controller and slot, so its Apply event reaches OnApply
            // for this device.
            m_deviceSettings = dialog.GetDialogContent<DeviceSettings>().FirstOrDefault();

            m_deviceSettings.DeviceController = m_deviceController;
            m_deviceSettings.Index = m_index;
            m_deviceSettings.Apply += OnApply;
        }

        private void OnApply(VirtuoseConfig p_virtuoseConfig,bool p_modifiedConfig)
        {
            // Kept for later saves, which write this config.
            m_virtuoseConfig = p_virtuoseConfig;

            // Each setting group is sent to DeviceController for this slot, and the handler is
            // then flagged as applied.
            m_deviceController.SetVirtuoseAddress(m_index, p_virtuoseConfig.address);
            m_deviceController.SetVirtuoseBaseFrame(m_index, m_virtuoseConfig.baseFrame);
            m_deviceController.SetTranslationFactor(m_index, m_virtuoseConfig.translationFactor);
            m_deviceController.SetVirtuoseClawConfiguration(m_index, m_virtuoseConfig.clawMin, m_virtuoseConfig.clawMax, m_virtuoseConfig.clawPlusButton, m_virtuoseConfig.clawMinusButton, m_virtuoseConfig.triggerSource, m_virtuoseConfig.triggerIndex);
            m_deviceController.SetVirtuoseForceFactor(m_index, m_virtuoseConfig.virtuoseForceFactor);
            m_deviceController.SetVirtuoseSpeedControl(m_index, m_virtuoseConfig.controlFactor, m_virtuoseConfig.controlTranslationActive, m_virtuoseConfig.controlRadius, m_virtuoseConfig.controlRotationActive, m_virtuoseConfig.controlAngle);
            m_deviceController.SetVirtuoseGains(m_index, m_virtuoseConfig.kt, m_virtuoseConfig.bt, m_virtuoseConfig.kr, m_virtuoseConfig.br);
            m_deviceController.SetVirtuoseButtons(m_index, m_virtuoseConfig.attachButton, m_virtuoseConfig.detachButton, m_virtuoseConfig.lockButton);
            m_controllersHandler.IsSettingApplied = true;

            // Saving is enabled only for a modified config that already has a file name; for
            // example, modified with a blank name leaves the button disabled.
            if (p_modifiedConfig && !string.IsNullOrWhiteSpace(m_configFile.GetValue(-1)))
            {
                m_saveConfig.interactable = true;
            }
            else
            {
                m_saveConfig.interactable = false;

            }
            // Keeps the UserBehaviour device in step with the claw and trigger settings just
            // applied.
            if (m_device != null)
            {
                m_device.m_closeAngle = m_virtuoseConfig.clawMin;
                m_device.m_openAngle = m_virtuoseConfig.clawMax;
                m_device.m_positiveRotationButton = m_virtuoseConfig.clawPlusButton;
                m_device.m_negativeRotationButton = m_virtuoseConfig.clawMinusButton;
                m_device.m_triggerSource = m_virtuoseConfig.triggerSource;
                m_device.m_triggerIndex = m_virtuoseConfig.triggerIndex;
            }
        }

        private void OnObserverChanged(CameraFrame p_cameraFrame)
        {
            // The handler stores the frame as its enum name string, while the device gets the enum
            // value.
            m_controllersHandler.CameraFrame = p_cameraFrame.ToString();
            if (m_device != null)
            {
                m_device.CameraFrame = p_cameraFrame;
            }

        }

        private void OnFinishedInitDialog(ObserverFrameTypeDialog p_observerFrame)
        {
            // Reads the current selection, not m_targets; First throws on an empty selection, and
            // non-player entities get no preselection.
            SceneEntity targetEntity = m_application.DataModel.Selection.Entities.First();

            if (targetEntity.EntityType == EntityType.PLAYER)
            {
                PlayerEntity playerEntity = targetEntity as PlayerEntity;
                p_observerFrame.InitDialog(playerEntity.GetDeviceHandler(m_index).TypeCameraFrame);
            }
        }

        /// <summary>
        /// At most one section is visible; types other than these two hide both.
        /// </summary>
        private void UpdateUI()
        {
            m_configurationSpaceMouse.SetActive(m_controllersHandler.Type == DeviceController.ManipulatorType.SPACEMOUSE);
            m_configurationVirtuose.SetActive(m_controllersHandler.Type == DeviceController.ManipulatorType.VIRTUOSE);
        }

        private void RemoveComponent()
        {
            Debug.Log($"[{GetType().Name}] Remove Device component at index {m_index}");
            // Removes the DEVICE feature at this slot from every selected player.
            m_application.DataModel.Managers.Players.RemoveFeature(m_index, m_playerEntities, Feature.DEVICE);
        }

        private void LoadConfigFile()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();

            openFileDialog.AutoUpgradeEnabled = false;
            openFileDialog.RestoreDirectory = true;
            // Existence is not checked here; the name is kept only when
            // ImportVirtuoseConfigurations reports success.
            openFileDialog.CheckFileExists = false;
            openFileDialog.Title = "Load Config File";
            openFileDialog.Filter = "xml (*.xml)|*.xml";

            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                if (m_deviceController.ImportVirtuoseConfigurations(m_index, openFileDialog.FileName))
                {
                    // Only the file name is stored, without its folder: "configs/arm.xml" becomes
                    // "arm.xml".
                    m_controllersHandler.FileName = Path.GetFileName(openFileDialog.FileName);
                    m_configFile.SetValue(Path.GetFileName(openFileDialog.FileName));
                }
            }
        }

        private void SaveConfigFile()
        {
            SaveFileDialog openFileDialog = new SaveFileDialog();

            openFileDialog.AutoUpgradeEnabled = false;
            openFileDialog.RestoreDirectory = true;
            openFileDialog.CheckFileExists = false;
            openFileDialog.Title = "Save Config File";
            openFileDialog.Filter = "xml (*.xml)|*.xml";

            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                // The current m_virtuoseConfig is written to the chosen path, and only the file
                // name is shown in the editor.
                m_deviceController.SaveVirtuoseConfigurationFile(m_index, m_virtuoseConfig, openFileDialog.FileName);
                m_configFile.SetValue(Path.GetFileName(openFileDialog.FileName));
            }
        }

        /// <summary>
        /// Watches the directory p_path for the listed kinds of change and sends Changed events to
        /// ReloadFile; FileSystemWatcher rejects a path that is not an existing directory.
        /// </summary>
        private void RegisterEvent(string p_path)
        {
            FileSystemWatcher fileSystemWatcher = new FileSystemWatcher
            {
                Path = p_path,
                NotifyFilter = NotifyFilters.Attributes
                  | NotifyFilters.CreationTime
                  | NotifyFilters.DirectoryName
                  | NotifyFilters.FileName
                  | NotifyFilters.LastAccess
                  | NotifyFilters.LastWrite
                  | NotifyFilters.Security
                  | NotifyFilters.Size
            };
            fileSystemWatcher.Changed += ReloadFile;
            fileSystemWatcher.EnableRaisingEvents = true;
        }

        private void UnregisterEvent(string p_path)
        {
            FileSystemWatcher fileSystemWatcher = new FileSystemWatcher
            {
                Path = p_path,
                NotifyFilter = NotifyFilters.Attributes
                  | NotifyFilters.CreationTime
                  | NotifyFilters.DirectoryName
                  | NotifyFilters.FileName
                  | NotifyFilters.LastAccess
                  | NotifyFilters.LastWrite
                  | NotifyFilters.Security
                  | NotifyFilters.Size
            };
            fileSystemWatcher.Changed -= ReloadFile;
            fileSystemWatcher.EnableRaisingEvents = true;
        }

        private void ReloadFile(object p_sender, FileSystemEventArgs p_e)
        {
        }

        protected override void OnDeactivation()
        {
            // Balances the subscription made in OnActivation.
            m_application.DataModel.DataUpdated -= OnDataUpdated;
            m_componentBehaviour.SetMode(false, GARTATRO.RuntimeEditor.Theme.Normal);
        }

        protected override void OnRestrictionChanged(bool p_isRestricted)
        {
            // A restricted panel uses the same inactive mode as deactivation.
            if (p_isRestricted)
            {
                m_componentBehaviour.SetMode(false, GARTATRO.RuntimeEditor.Theme.Normal);
            }
            else
            {
                m_componentBehaviour.SetMode(true, GARTATRO.RuntimeEditor.Theme.Default);
            }
        }

        private void SaveConfig()
        {
            // Without a file name this falls back to a Save As dialog; otherwise overwriting needs
            // confirmation first, handled by OnAccepted.
            if (string.IsNullOrWhiteSpace(m_configFile.GetValue(-1)))
            {
                SaveConfigFile();
                m_saveConfig.interactable = false;
            }
            else
            {
                m_warningManager.OpenWarningDialog(m_application.IconLibrary.FetchDialog("warning").icon, "Save manipulator settings", "Overwrite settings.", "Are you sure you want to overwrite your manipulator configuration settings?", "Save and overwrite", "Cancel").Accepted += OnAccepted;
            }
        }

        private void OnAccepted(GARTATRO.RuntimeEditor.DialogContent obj)
        {
            // No path is passed, so DeviceController chooses the destination for this slot's
            // config.
            m_deviceController.SaveVirtuoseConfigurationFile(m_index, m_virtuoseConfig, null);
            m_saveConfig.interactable = false;
        }

        private void FocusOnClick(object p_object)
        {
            // Only Transform values are handled; the object is mapped to its entity and the scene
            // focuses on it.
            if (p_object is Transform transformHandle)
            {
                Data.SceneEntity entity = m_application.DataModel.GetEntityFromObject(transformHandle.gameObject);
                m_scene.Focus(entity, true);
            }
        }
    }
}

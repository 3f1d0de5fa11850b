using System;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using XRTwin.AppLogic.Scene.Cameras;
using XRTwin.Network;

namespace XRTwin
{
    /// <summary>
    /// The application's mode machines and the scene controllers it hands out, joined by Init
    /// (ApplicationController.Awake).
    /// </summary>
    public partial class XRApplication
    {
        [SerializeField] private UI.EnvironmentLibrary m_environmentLibrary;
        [SerializeField] private cysario.unity.OctopclRaycastScene m_octopclRaycastScene;
        /// <summary>The colours the peers of a group session pick from.</summary>
        [SerializeField] private System.Collections.Generic.List<GARTATRO.RuntimeEditor.ColorInfo> m_pallet = new System.Collections.Generic.List<GARTATRO.RuntimeEditor.ColorInfo>();
        /// <summary>The scene objects the media and camera managers instantiate for their entities.</summary>
        [SerializeField] private GameObject m_imageReaderPrefab;
        [SerializeField] private GameObject m_videoReaderPrefab;
        [SerializeField] private GameObject m_virtualCameraPrefab;
        /// <summary>Turns the headset display and the VR inputs on while a VR camera is active.</summary>
        [SerializeField] private AppLogic.Scene.VRController m_vrController = new AppLogic.Scene.VRController();
        [SerializeField] private UnityEngine.InputSystem.UI.InputSystemUIInputModule m_inputModule;

        private NetworkDataModel m_networkDataModel;

        private ControllerCache m_controllers;
        private RaycastConfigurator m_raycastConfigurator;

        public ApplicationStateMachine ApplicationModeMachine { get; private set; }
        public NetworkStateMachine NetworkModeMachine { get; private set; }
        public NetworkDataModel NetworkDataModel => m_networkDataModel ?? (m_networkDataModel = new NetworkDataModel(m_pallet));
        public SceneCameraManager SceneCameraManager { get; private set; }
        public Settings.SettingsController SettingsController => m_controllers.settingsController;
        public DesktopNavigation NavigationController => m_controllers.desktopNavigation;
        public RaycastConfigurator RaycastConfigurator => m_raycastConfigurator ?? (m_raycastConfigurator = new RaycastConfigurator(RaycastController));
        public UI.EnvironmentLibrary EnvironmentLibrary => m_environmentLibrary;

        public XRApplicationMode CurrentMode => ApplicationModeMachine.CurrentState.Mode;
        public NetworkMode CurrentNetworkMode => NetworkModeMachine.CurrentState.Mode;

        /// <summary>
        /// Builds the data model, the camera manager and both mode machines from the scene's
        /// controllers; the application machine starts in LAUNCHER (which clears the data model).
        /// p_canStartSimulation gates every transition into SIMULATION. The editor's selection is
        /// joined to the data model's.
        /// </summary>
        public void Init(ControllerCache p_controllers, NetworkControllerCache p_networkControllers, Func<bool> p_canStartSimulation)
        {
            m_controllers = p_controllers;
            // The window manager the dialogs and settings pages resolve.
            Battlehub.RTCommon.IOC.Register<GARTATRO.RuntimeEditor.IWindowManager>(m_mainWindow);
            Battlehub.RTCommon.IOC.Register(m_mainWindow);
            DataModel.Managers.Images.ImageReaderPrefab = m_imageReaderPrefab;
            DataModel.Managers.Videos.VideoReaderPrefab = m_videoReaderPrefab;
            foreach (Data.VirtualCameraEntityManager l_cameras in DataModel.Managers.All.OfType<Data.VirtualCameraEntityManager>())
                l_cameras.SetCameraPrefab(m_virtualCameraPrefab);
            // The local player: the first player entity of the model (guess: one local player per instance).
            SceneCameraManager = new SceneCameraManager(() => DataModel.Managers.Players.Entities.OfType<Data.PlayerEntity>().FirstOrDefault());
            m_vrController.Init(m_inputModule);
            SceneCameraManager.CameraSelector.ActivatedCameraChanged += m_vrController.OnActiveCameraChanged;
            NetworkModeMachine = new NetworkStateMachine(p_networkControllers.connectionController, p_networkControllers.lobbyController, p_controllers.networkEntitySynchronizer);
            ApplicationModeMachine = new ApplicationStateMachine();
            ApplicationModeMachine.Initialize(this, p_controllers.playerController, p_controllers.simulationController, p_controllers.scenarioController,
                p_controllers.sceneController, p_controllers.replayController, p_controllers.resourceController, GetComponent<XRTwinProjectManager>() ?? FindObjectOfType<XRTwinProjectManager>(),
                p_controllers.toolsController, SceneCameraManager, p_canStartSimulation);
            // The handlers the application owns: node creation and the navigation's focus.
            RegisterHandler(new UI.NodeController(this));
            RegisterHandler(p_controllers.desktopNavigation);
            // What the focus command frames: the selected entities' scene objects.
            p_controllers.desktopNavigation.GetSelectedTransform = () => DataModel.Selection.Entities
                .Where(p_entity => p_entity.ScenePart != null).Select(p_entity => p_entity.ScenePart.transform).ToArray();
            // The editor's selection (what the Scene window picks, the transform handles' targets)
            // and the data model's (what the controllers, the hierarchy and the inspector read) are
            // one: each takes the other's when they differ. The objects the editor deletes take
            // their entities with them.
            Battlehub.RTCommon.IRTE l_editor = Battlehub.RTCommon.IOC.Resolve<Battlehub.RTCommon.IRTE>();
            l_editor.Selection.SelectionChanged += p_previous =>
            {
                if (!DataModel.Selection.GameObjects.SequenceEqual(l_editor.Selection.gameObjects))
                    DataModel.Selection.Entities = l_editor.Selection.gameObjects.Select(DataModel.GetEntityFromObject).Where(p_entity => p_entity != null && p_entity.HierarchyConfiguration.canSelect).ToList();
            };
            DataModel.Selection.SelectionChanged += () =>
            {
                if (!l_editor.Selection.gameObjects.SequenceEqual(DataModel.Selection.GameObjects))
                    l_editor.Selection.gameObjects = DataModel.Selection.GameObjects.ToArray();
            };
            l_editor.ObjectsDeleted += p_objects =>
            {
                foreach (GameObject l_object in p_objects)
                    if (DataModel.GetEntityFromObject(l_object) is Data.SceneEntity l_entity)
                        DataModel.DestroyEntity(l_entity);
            };
            Debug.Log($"[{nameof(XRApplication)}] Initialized in {CurrentMode}");
        }

        public Task SwitchMode(XRApplicationMode p_mode) => ApplicationModeMachine.SwitchMode(p_mode);

        public Task SwitchNetworkMode(NetworkMode p_mode)
        {
            NetworkModeMachine.TargetMode = p_mode;
            return NetworkModeMachine.NetworkEvaluateAsync();
        }

        /// <summary>Hands the shared network model to a network controller.</summary>
        public void RegisterNetworkController(INetworkController p_controller) => p_controller.NetworkDataModel = NetworkDataModel;

        /// <summary>Adds the point-cloud raycast engine beside Unity's, over the scene's Octopcl raycast scene.</summary>
        public void InitOctopclEngine()
        {
            if (m_octopclRaycastScene != null)
                RaycastConfigurator.CreateOctopclEngine(m_octopclRaycastScene);
        }
    }
}

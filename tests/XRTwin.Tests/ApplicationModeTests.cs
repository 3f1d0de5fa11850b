using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Battlehub.RTCommon;
using GARTATRO.RuntimeEditor;
using Interact.Simulation;
using RalmeTor.Assembly;
using RalmeTor.Core;
using RalmeTor.Studio;
using UnityEngine;
using UnityEngine.UI;
using UnityStandIn;
using XdeNetwork;
using Xunit;
using XRTwin.AppLogic.Scene;
using XRTwin.Data;
using XRTwin.Network;
using XRTwin.Physics.UI;

namespace XRTwin.Tests
{
    /// <summary>
    /// XRTwin's main scene as the scene asset holds it: the application, its controllers and
    /// ApplicationController, built inactive, wired, then activated (Awake, OnEnable, Start).
    /// </summary>
    internal sealed class MainScene
    {
        public XRApplication Application;
        public ApplicationController Controller;
        public XRTwinProjectManager Projects;
        public XRTopBar TopBar;
        public XdeServer XdeServer;
        public SceneSerializationController Serialization;
        public GameObject SceneObjects;
        /// <summary>
        /// An inactive part of the scene holding the controllers whose start needs the editor's
        /// window layout and viewports (not built here): the machines only call their methods. A
        /// wiring hook starts one by moving it out (SetParent(root)).
        /// </summary>
        public GameObject Unstarted;

        /// <summary>p_wire, when given, completes or replaces the wiring before the scene starts.</summary>
        public static MainScene Build(string p_projectsRoot, Action<GameObject, MainScene> p_wire = null)
        {
            var l_scene = new MainScene();
            var l_root = new GameObject("MainScene");
            l_root.SetActive(false);
            GameObject Child(string p_name)
            {
                var l_object = new GameObject(p_name);
                l_object.transform.SetParent(l_root.transform);
                return l_object;
            }

            GameObject l_unstarted = l_scene.Unstarted = Child("Unstarted");
            l_unstarted.SetActive(false);
            GameObject Unstarted(string p_name)
            {
                var l_object = new GameObject(p_name);
                l_object.transform.SetParent(l_unstarted.transform);
                return l_object;
            }

            MainEditor l_editor = Child("RTE").AddComponent<MainEditor>();
            MainWindow l_mainWindow = Child("MainWindow").AddComponent<MainWindow>();
            Host.Set(l_mainWindow, "m_defaultLayout", Child("DefaultLayout"));
            Host.Set(l_mainWindow, "m_launcherLayout", Child("LauncherLayout"));
            var l_frame = new GameObject("DialogFrame").AddComponent<Dialog>();
            l_frame.gameObject.SetActive(false);
            Host.Set(l_mainWindow, "m_dialogPrefab", l_frame);
            var l_warning = new GameObject("Warning");
            l_warning.SetActive(false);
            FillWidgets(l_warning.AddComponent<WarningDialog>());
            l_mainWindow.RegisterWindow(new WindowDescriptor { TypeName = "warning", ContentPrefab = l_warning });
            CursorSkinController l_cursors = Child("Cursors").AddComponent<CursorSkinController>();

            XRApplication l_application = l_scene.Application = Child("XRApplication").AddComponent<XRApplication>();
            Host.Set(l_application, "m_mainWindow", l_mainWindow);
            Host.Set(l_application, "m_cursorSkinController", l_cursors);
            var l_icons = ScriptableObject.CreateInstance<XRTwin.UI.IconLibrary>();
            Host.Set(l_icons, "m_dialog", new List<XRTwin.UI.DialogSprite> { new XRTwin.UI.DialogSprite { name = "warning" } });
            l_icons.GetType().GetMethod("OnEnable", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(l_icons, null);
            Host.Set(l_application, "m_iconLibrary", l_icons);
            var l_environments = ScriptableObject.CreateInstance<XRTwin.UI.EnvironmentLibrary>();
            Host.Set(l_environments, "m_environments", new List<XRTwin.UI.EnvironmentLibrary.Environment> { new XRTwin.UI.EnvironmentLibrary.Environment() });
            Host.Set(l_application, "m_environmentLibrary", l_environments);

            XdeScene l_xdeScene = Child("XdeScene").AddComponent<XdeScene>();
            l_scene.XdeServer = Child("XdeServer").AddComponent<XdeServer>();
            Child("InteractPhysics").AddComponent<InteractPhysicsManager>();
            GameObject l_sceneObjects = l_scene.SceneObjects = Child("SceneObjects");
            ScenarioManager l_scenarioManager = Child("ScenarioManager").AddComponent<ScenarioManager>();
            l_scenarioManager.sceneObjects = l_sceneObjects;
            var l_serializers = new List<PluginSerializer> { Child("Unity").AddComponent<UnitySerializer>(), Child("Studio").AddComponent<XdeStudioSerializer>(), Child("Custom").AddComponent<CustomSerializer>() };
            SceneLoader l_loader = Child("SceneLoader").AddComponent<SceneLoader>();
            l_loader.sceneObjects = l_sceneObjects;
            l_loader.pluginSerializers = l_serializers;
            var l_rules = Child("Collisions").AddComponent<RalmeTor.Core.Collision.XdeCollisionRuleSet>();

            XRTwinProjectManager l_projects = l_scene.Projects = Child("Projects").AddComponent<XRTwinProjectManager>();
            l_projects.RootDirectory = p_projectsRoot;

            XRTopBar l_topBar = l_scene.TopBar = Child("TopBar").AddComponent<XRTopBar>();
            Host.Set(l_topBar, "m_application", l_application);
            FillWidgets(l_topBar);
            l_topBar.RecordButton.gameObject.AddComponent<UIControl>();
            l_topBar.RecordButton.gameObject.AddComponent<Tooltip>();

            var l_simulation = Child("Simulation").AddComponent<SimulationController>();
            Host.Set(l_simulation, "m_application", l_application);
            Host.Set(l_simulation, "m_xdeServer", l_scene.XdeServer);
            Host.Set(l_simulation, "m_xdeScene", l_xdeScene);
            var l_scenario = Child("Scenario").AddComponent<ScenarioController>();
            Host.Set(l_scenario, "m_application", l_application);
            Host.Set(l_scenario, "m_scenarioManager", l_scenarioManager);
            var l_resources = Child("Resources").AddComponent<ResourceController>();
            Host.Set(l_resources, "m_application", l_application);
            var l_recorder = Child("Recorder").AddComponent<SceneRecorder>();
            var l_replay = Child("Replay").AddComponent<ReplayController>();
            Host.Set(l_replay, "m_application", l_application);
            Host.Set(l_replay, "m_projectManager", l_projects);
            Host.Set(l_replay, "m_sceneRecorder", l_recorder);
            var l_serialization = l_scene.Serialization = Child("Serialization").AddComponent<SceneSerializationController>();
            Host.Set(l_serialization, "m_application", l_application);
            Host.Set(l_serialization, "m_projectManager", l_projects);
            Host.Set(l_serialization, "m_sceneObjectsRoot", l_sceneObjects);
            Host.Set(l_serialization, "m_replayController", l_replay);
            Host.Set(l_serialization, "m_sceneLoader", l_loader);
            Host.Set(l_serialization, "m_pluginSerializers", l_serializers);
            Host.Set(l_serialization, "m_noPhysicsPluginSerializers", l_serializers);
            Host.Set(l_serialization, "m_collisions", l_rules);
            var l_settings = Child("Settings").AddComponent<Settings.SettingsController>();
            Host.Set(l_settings, "m_application", l_application);
            Host.Set(l_settings, "m_project", l_projects);
            Host.Set(l_settings, "m_xdeScene", l_xdeScene);
            Host.Set(l_settings, "m_xdeRules", l_rules);
            Host.Set(l_settings, "m_serializationController", l_serialization);
            Host.Set(l_settings, "m_defaultProjectSettings", ScriptableObject.CreateInstance<Settings.ProjectSettings>());
            Host.Set(l_settings, "m_interactSettings", ScriptableObject.CreateInstance<Interact.InteractSettings>());
            Host.Set(l_settings, "m_monitor", Child("ContactsMonitor").AddComponent<RalmeTor.Core.Collision.Monitoring.XdeCollisionGroupsMonitor>());
            Host.Set(l_settings, "m_xdeArrowDisplay", Child("ContactsDisplay").AddComponent<RalmeTor.Core.Collision.Monitoring.XdeContactsDisplay>());
            var l_comms = Child("Comms").AddComponent<global::Network.CommsController>();
            var l_players = Child("Players").AddComponent<PlayerController>();
            Host.Set(l_players, "m_application", l_application);
            Host.Set(l_players, "m_settingsController", l_settings);
            Host.Set(l_players, "m_commsController", l_comms);
            Host.Set(l_players, "m_userRoot", Child("Users"));
            Host.Set(l_players, "m_xdeScene", l_xdeScene);
            var l_navigation = Child("Navigation").AddComponent<DesktopNavigation>();
            Host.Set(l_navigation, "m_mainEditor", l_editor);
            Host.Set(l_navigation, "m_settingsController", l_settings);
            Host.Set(l_navigation, "m_cursorSkinController", l_cursors);
            var l_viewports = Child("Viewports").AddComponent<XRTwin.AppLogic.Scene.Cameras.ViewportController>();
            Host.Set(l_viewports, "m_application", l_application);
            Host.Set(l_viewports, "m_mainWindow", l_mainWindow);
            Host.Set(l_viewports, "m_desktopNavigation", l_navigation);
            var l_tools = Child("Tools").AddComponent<ToolsController>();
            Host.Set(l_tools, "m_application", l_application);
            Host.Set(l_tools, "m_mainWindow", l_mainWindow);
            Host.Set(l_tools, "m_viewportController", l_viewports);
            FillWidgets(l_tools);
            SceneObjectController l_sceneController = Unstarted("SceneController").AddComponent<SceneObjectController>();
            Host.Set(l_sceneController, "m_application", l_application);
            Host.Set(l_sceneController, "m_sceneObjects", l_sceneObjects);
            Host.Set(l_sceneController, "m_settingsController", l_settings);
            Host.Set(l_sceneController, "m_toolsController", l_tools);
            Host.Set(l_sceneController, "m_viewportController", l_viewports);
            Host.Set(l_sceneController, "m_sceneLoader", l_loader);
            Host.Set(l_sceneController, "m_xdeScene", l_xdeScene);
            Host.Set(l_sceneController, "m_layerLayout", ScriptableObject.CreateInstance<LayerLayout>());
            var l_mainWindowController = Unstarted("MainWindowController").AddComponent<MainWindowController>();
            Host.Set(l_mainWindowController, "m_application", l_application);
            Host.Set(l_mainWindowController, "m_mainWindow", l_mainWindow);
            Host.Set(l_mainWindowController, "m_playerController", l_players);
            Host.Set(l_mainWindowController, "m_viewportController", l_viewports);
            Host.Set(l_mainWindowController, "m_toolsController", l_tools);
            Host.Set(l_mainWindowController, "m_windowData", Child("Windows").AddComponent<WindowReference>());
            Host.Set(l_mainWindowController, "m_windowLibrary", ScriptableObject.CreateInstance<WindowLibrary>());
            Host.Set(l_mainWindowController, "m_menuCreator", Child("Menu").AddComponent<MenuCreator>());
            var l_connection = Child("Connection").AddComponent<NetworkConnectionController>();
            var l_lobby = Child("Lobby").AddComponent<NetworkLobbyController>();
            Host.Set(l_lobby, "m_application", l_application);
            Host.Set(l_lobby, "m_projectManager", l_projects);
            Host.Set(l_lobby, "m_mainWindow", l_mainWindow);
            Host.Set(l_lobby, "m_simulationController", l_simulation);
            Host.Set(l_lobby, "m_connectionController", l_connection);
            Host.Set(l_lobby, "m_sceneSerializationController", l_serialization);
            Host.Set(l_lobby, "m_commsController", l_comms);
            var l_physics = Child("Physics").AddComponent<PhysicsController>();
            Host.Set(l_physics, "m_application", l_application);
            Host.Set(l_physics, "m_kinematicsManager", Child("Kinematics").AddComponent<KinematicsManager>());
            Host.Set(Child("Webservices").AddComponent<WebserviceController>(), "m_application", l_application);
            var l_window = Child("NativeWindow").AddComponent<XRNativeWindowController>();
            Host.Set(l_window, "m_application", l_application);

            var l_controller = l_scene.Controller = Child("ApplicationController").AddComponent<ApplicationController>();
            Host.Set(l_controller, "m_application", l_application);
            Host.Set(l_controller, "m_project", l_projects);
            Host.Set(l_controller, "m_applicationWindow", l_window);
            Host.Set(l_controller, "m_controllerCache", new ControllerCache
            {
                topBar = l_topBar,
                sceneController = l_sceneController,
                playerController = l_players,
                simulationController = l_simulation,
                physicsController = l_physics,
                scenarioController = l_scenario,
                toolsController = l_tools,
                settingsController = l_settings,
                mainWindowController = l_mainWindowController,
                replayController = l_replay,
                commsController = l_comms,
                resourceController = l_resources,
                cursorSkinController = l_cursors,
                desktopNavigation = l_navigation,
                networkEntitySynchronizer = Child("Synchronizer").AddComponent<NetworkEntitiesSynchronizer>(),
                sceneSerializationController = l_serialization,
            });
            Host.Set(l_controller, "m_networkControllerCache", new NetworkControllerCache { connectionController = l_connection, lobbyController = l_lobby });

            p_wire?.Invoke(l_root, l_scene);
            // The editor and ApplicationController start first: its Awake initialises the
            // application (modes, data model) every other controller uses.
            l_controller.transform.SetAsFirstSibling();
            l_editor.transform.SetAsFirstSibling();
            l_root.SetActive(true);
            Host.Step();
            return l_scene;
        }

        /// <summary>A UI panel's widgets: each serialized widget field left empty gets its own child object.</summary>
        private static void FillWidgets(MonoBehaviour p_panel, int p_depth = 2)
        {
            for (Type l_type = p_panel.GetType(); l_type != typeof(MonoBehaviour); l_type = l_type.BaseType)
                foreach (var l_field in l_type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    if (typeof(Component).IsAssignableFrom(l_field.FieldType) && !l_field.FieldType.IsAbstract && l_field.GetValue(p_panel) == null)
                    {
                        var l_widget = new GameObject(l_field.Name);
                        l_widget.transform.SetParent(p_panel.transform);
                        Component l_component = l_widget.AddComponent(l_field.FieldType);
                        l_field.SetValue(p_panel, l_component);
                        if (p_depth > 0 && l_component is MonoBehaviour l_inner && !(l_inner is UnityEngine.EventSystems.UIBehaviour))
                            FillWidgets(l_inner, p_depth - 1);
                    }
        }
    }

    public class ApplicationModeTests : IDisposable
    {
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "xrtwin-modes-" + Guid.NewGuid().ToString("N"));
        private readonly List<string> m_errors = new List<string>();
        private TcpListener m_physicsServer;

        public ApplicationModeTests()
        {
            Host.Reset();
            Host.SetPaths(Path.Combine(m_root, "Data"), Path.Combine(m_root, "Persistent"));
            SynchronizationContext.SetSynchronizationContext(null);
            UnityEngine.Application.logMessageReceived += OnLog;
        }

        public void Dispose()
        {
            UnityEngine.Application.logMessageReceived -= OnLog;
            m_physicsServer?.Stop();
        }

        private void OnLog(string p_message, string p_stack, LogType p_type)
        {
            if (p_type == LogType.Exception || p_type == LogType.Error)
                m_errors.Add(p_message);
        }

        /// <summary>A physics server answering on 127.0.0.1, as the simulation checker needs.</summary>
        private void StartPhysicsServer(MainScene p_scene)
        {
            m_physicsServer = new TcpListener(IPAddress.Loopback, 0);
            m_physicsServer.Start();
            p_scene.XdeServer.ClientDescription.connection.serverAddress = "127.0.0.1";
            p_scene.XdeServer.ClientDescription.connection.serverPort = ((IPEndPoint)m_physicsServer.LocalEndpoint).Port;
        }

        /// <summary>A new project, made current, with the default player a scene load creates.</summary>
        private static void OpenNewProject(MainScene p_scene)
        {
            p_scene.Projects.CreateProject();
            // The project task runs on a worker: frames run until it has made the project's folders.
            Assert.True(Host.RunUntil(() => { Thread.Sleep(5); return Directory.Exists(p_scene.Projects.CurrentProject.ScreenshotsPath); }, 2000));
            AddDefaultPlayer(p_scene);
        }

        /// <summary>The player a scene or replay load creates (here without its avatar, built from the player library's prefabs).</summary>
        private static void AddDefaultPlayer(MainScene p_scene)
        {
            PlayerEntityManager l_players = p_scene.Application.DataModel.Managers.Players;
            Func<Entity, GameObject> l_avatar = l_players.ScenePartCreator;
            l_players.ScenePartCreator = null;
            l_players.CreateDefaultPlayer();
            l_players.ScenePartCreator = l_avatar;
        }

        private static XRApplicationMode Switch(MainScene p_scene, XRApplicationMode p_mode)
        {
            Task l_switch = p_scene.Application.SwitchMode(p_mode);
            Host.RunUntil(() => l_switch.IsCompleted, 200);
            Assert.True(l_switch.IsCompleted);
            if (l_switch.IsFaulted)
                throw l_switch.Exception.InnerException;
            return p_scene.Application.CurrentMode;
        }

        [Fact]
        public void ApplicationControllerStartsTheApplicationInTheLauncher()
        {
            MainScene l_scene = MainScene.Build(m_root);

            Assert.True(m_errors.Count == 0, string.Join("\n---\n", m_errors));
            Assert.Equal(XRApplicationMode.LAUNCHER, l_scene.Application.CurrentMode);
            Assert.Equal(NetworkMode.SOLO, l_scene.Application.CurrentNetworkMode);
            Assert.Contains(l_scene.Controller, l_scene.Application.CommandHandlers);
            Assert.IsType<CreateXRTwinProjectTask>(l_scene.Projects.CreateTask);
        }

        [Fact]
        public void ModesGoFromTheLauncherToDesignSimulationAndBackOnlyAlongTheirTransitions()
        {
            MainScene l_scene = MainScene.Build(m_root);
            OpenNewProject(l_scene);

            Assert.Equal(XRApplicationMode.DESIGN, Switch(l_scene, XRApplicationMode.DESIGN));
            Assert.Equal(XRApplicationMode.DESIGN, Switch(l_scene, XRApplicationMode.REPORTING));
            // The physics server does not answer: the simulation checker refuses and resets the play button.
            l_scene.TopBar.PlayButton.SetIsOnWithoutNotify(true);
            Assert.Equal(XRApplicationMode.DESIGN, Switch(l_scene, XRApplicationMode.SIMULATION));
            Assert.False(l_scene.TopBar.PlayButton.isOn);
            StartPhysicsServer(l_scene);
            Assert.Equal(XRApplicationMode.SIMULATION, Switch(l_scene, XRApplicationMode.SIMULATION));
            Assert.Equal(XRApplicationMode.SIMULATION, Switch(l_scene, XRApplicationMode.REPORTING));
            Assert.Equal(XRApplicationMode.DESIGN, Switch(l_scene, XRApplicationMode.DESIGN));
            Assert.Equal(XRApplicationMode.LAUNCHER, Switch(l_scene, XRApplicationMode.LAUNCHER));
            Assert.Empty(l_scene.Application.DataModel.Managers.Players.Entities);
            AddDefaultPlayer(l_scene);
            Assert.Equal(XRApplicationMode.REPORTING, Switch(l_scene, XRApplicationMode.REPORTING));
            Assert.Equal(XRApplicationMode.REPORTING, Switch(l_scene, XRApplicationMode.DESIGN));
            Assert.Equal(XRApplicationMode.LAUNCHER, Switch(l_scene, XRApplicationMode.LAUNCHER));
            Assert.Throws<InvalidOperationException>(() => l_scene.Application.ApplicationModeMachine.AddToTransition(XRApplicationMode.DESIGN, XRApplicationMode.REPORTING, null));
            Assert.True(m_errors.Count == 0, string.Join("\n---\n", m_errors));
        }

        [Fact]
        public void AScenarioStepThatCannotRunBlocksTheSimulationUntilAutoFixRemovesIt()
        {
            MainScene l_scene = MainScene.Build(m_root);
            OpenNewProject(l_scene);
            Switch(l_scene, XRApplicationMode.DESIGN);
            StartPhysicsServer(l_scene);
            XdeAsbScenario l_scenario = ScenarioManager.AddAssemblyScenario(l_scene.SceneObjects);
            // A placing step with no part and no keypoint to place it on.
            var l_step = new GameObject("Placing").AddComponent<XdeAsbPlacing>();
            l_step.transform.SetParent(l_scene.SceneObjects.transform);
            ScenarioManager.AddAssemblyStep(l_scenario, 0, l_step, true);

            Assert.Equal(XRApplicationMode.DESIGN, Switch(l_scene, XRApplicationMode.SIMULATION));
            WarningDialog l_warning = UnityEngine.Object.FindObjectsOfType<WarningDialog>().Single(p_dialog => p_dialog.SecondText.Contains("scenario"));
            l_warning.GetComponentInParent<Dialog>().Ok();

            Assert.True(Host.RunUntil(() => l_scene.Application.CurrentMode == XRApplicationMode.SIMULATION, 200));
            Assert.Empty(l_scenario.steps);
        }

        [Fact]
        public void CommandsRunOnTheHandlersRegisteredForThem()
        {
            MainScene l_scene = MainScene.Build(m_root);
            OpenNewProject(l_scene);
            Switch(l_scene, XRApplicationMode.DESIGN);
            StartPhysicsServer(l_scene);

            l_scene.Application.OnExecuteCommand("gotosimulation");
            Assert.True(Host.RunUntil(() => l_scene.Application.CurrentMode == XRApplicationMode.SIMULATION, 200));
            // ApplicationController refuses the launcher during a simulation, so the command does not run.
            l_scene.Application.OnExecuteCommand("gotolauncher");
            Host.Step(5);
            Assert.Equal(XRApplicationMode.SIMULATION, l_scene.Application.CurrentMode);
            l_scene.Application.OnExecuteCommand("stopsimulation");
            Assert.True(Host.RunUntil(() => l_scene.Application.CurrentMode == XRApplicationMode.DESIGN, 200));
        }
    }
}

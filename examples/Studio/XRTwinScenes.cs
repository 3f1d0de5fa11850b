// XRTwin's scenes as their assets hold them (the scenes are engine assets and are not written):
// the splash, and the main scene the splash's ApplicationManager.LoadStartScene opens, whose
// ApplicationController starts the application in LAUNCHER behind the licence check. Shared with
// tests/XRTwin.Tests, which start the same scene.
using System;
using System.Collections.Generic;
using System.Linq;
using Battlehub.RTCommon;
using GARTATRO.RuntimeEditor;
using Interact.Simulation;
using LicenseManager;
using LicenseManager.View;
using RalmeTor.Core;
using RalmeTor.Studio;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using UnityStandIn;
using XdeNetwork;
using XRTwin;
using XRTwin.AppLogic;
using XRTwin.AppLogic.Scene;
using XRTwin.Data;
using XRTwin.License;
using XRTwin.Network;
using XRTwin.Physics.UI;

namespace XRTwin.Example
{
    public static class XRTwinScenes
    {
        public const string Splash = "Splash";

        /// <summary>The splash (no notice file: the video plays at once, a blank placeholder clip) and the main scene.</summary>
        public static void Register()
        {
            Host.RegisterScene(Splash, s =>
            {
                var splash = new GameObject("Splash").AddComponent<XRTwin.ApplicationStartSplashScreen>();
                var video = splash.gameObject.AddComponent<VideoPlayer>();
                video.clip = new VideoClip();
                Host.Set(splash, "m_video", video);
                Host.Set(splash, "m_text", new GameObject("Notice").AddComponent<Text>());
                Host.Set(splash, "m_rawImage", new GameObject("Image").AddComponent<RawImage>());
                Host.Set(splash, "m_rawImages", new Texture[] { new Texture2D(2, 2), new Texture2D(2, 2) });
                Host.Set(splash, "m_passRGPD", new GameObject("PassRGPD"));
                Host.Set(splash, "m_subFolder", "RGPD");
                Host.Set(splash, "m_fileName", "notice");
            });
            // The start scene is XRTwin's main scene: its objects are built by Started once the host has loaded it.
            Host.RegisterScene(ApplicationManager.StartScene, s => { });
        }

        /// <summary>The main scene's objects, with the licence check, once the start scene is loaded.</summary>
        public static MainScene Started(string p_projectsRoot) => MainScene.Build(p_projectsRoot, Licence);

        /// <summary>The licence: XRTwin's validator (the refusing native LSLicenseXRTwin), checked at start by a LicenseChecker.</summary>
        private static void Licence(GameObject p_root, MainScene p_scene)
        {
            var tokens = ScriptableObject.CreateInstance<TokenLibrary>();
            Host.Set(tokens, "m_data", Enum.GetNames(typeof(FeatureRegistry.Feature)).Select(name => new TokenDisplay { Name = name }).ToList());
            typeof(TokenLibrary).GetMethod("OnEnable", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(tokens, null);
            var license = Host.Set(ScriptableObject.CreateInstance<XRTwinLicenseValidator>(), "m_tokens", tokens);
            Host.Set(p_scene.Application, "m_license", license);
            var checker = new GameObject("License");
            checker.transform.SetParent(p_root.transform);
            Host.Set(checker.AddComponent<LicenseChecker>(), "m_licenses", new LicenseValidator[] { license });
        }
    }

    /// <summary>
    /// XRTwin's main scene as the scene asset holds it: the application, its controllers and
    /// ApplicationController, built inactive, wired, then activated (Awake, OnEnable, Start).
    /// </summary>
    public sealed class MainScene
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
            var l_progress = new GameObject("Progress");
            l_progress.SetActive(false);
            FillWidgets(l_progress.AddComponent<ProgressDialog>());
            l_mainWindow.RegisterWindow(new WindowDescriptor { TypeName = "progress", ContentPrefab = l_progress });
            var l_exportSettings = new GameObject("ExportSettings");
            l_exportSettings.SetActive(false);
            FillWidgets(l_exportSettings.AddComponent<XRTwin.UI.CadExporterEvteTixDialog>());
            l_mainWindow.RegisterWindow(new WindowDescriptor { TypeName = "exportcad", ContentPrefab = l_exportSettings });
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
            l_rules.rules.Add(ScriptableObject.CreateInstance<RalmeTor.Core.Collision.XdeCollisionRule>());

            XRTwinProjectManager l_projects = l_scene.Projects = Child("Projects").AddComponent<XRTwinProjectManager>();
            // The user's settings, which the settings controller gives the project manager: projects under p_projectsRoot.
            PlayerPrefs.SetString(Settings.ApplicationSettings.ROOT_PROJECT_KEY, p_projectsRoot);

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
            var l_library = Child("Library").AddComponent<LibrarySerializationController>();
            Host.Set(l_library, "m_application", l_application);
            LibraryLoader l_libraryLoader = Child("LibraryLoader").AddComponent<LibraryLoader>();
            l_libraryLoader.pluginSerializers = l_serializers;
            Host.Set(l_library, "m_libraryLoader", l_libraryLoader);
            Host.Set(Child("EntityExport").AddComponent<XRTwin.Cad.EntityExportController>(), "m_application", l_application);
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
}

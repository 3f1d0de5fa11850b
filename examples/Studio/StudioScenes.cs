// The Unity host's part for RalmeTor.Studio: the scenes are engine assets and are not in the repo, so
// this says what each one holds (only the objects the start needs: the suite's own start classes and
// the UI objects they look up by name, with the buttons wired as the scenes wire them).
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using RalmeTor.Studio;
using RalmeTor.Studio.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Video;
using UnityStandIn;
using Mode = RalmeTor.Studio.ApplicationManager.ApplicationMode;

public static class StudioScenes
{
    public const string Splash = "Splash";

    static IEnumerable<string> GroupNames => Enum.GetNames(typeof(KinematicsManager.PartType)).Concat(new[] { "ENVIRONMENT", "PLAYER" });

    // dataPath is Application.dataPath (Settings.xml goes to dataPath/xde_studio/Settings);
    // resources is the folder holding the Resources assets (XdeStudioProjectSettings.xml).
    public static void Register(string dataPath, string resources)
    {
        Host.SetPaths(dataPath);
        Directory.CreateDirectory(Path.Combine(dataPath, ApplicationSettings.ApplicationBuildSubfolder));
        Host.RegisterResource("XdeStudioProjectSettings", () => new TextAsset(File.ReadAllText(Path.Combine(resources, "XdeStudioProjectSettings.xml"))));
        Host.RegisterResource("ViveTracker", () => Host.Prefab("ViveTracker")); // the tracker model TrackerManager adds (missing art: a blank placeholder)
        Host.RegisterResource("VelocityArrow", () => Host.Prefab("VelocityArrow", go => go.AddComponent<MeshFilter>().sharedMesh = new Mesh())); // the arrow TrajectoryDisplayer draws (missing art: a blank mesh)
        // the other art the Studio's code loads by name (missing art: blank placeholders with the children and components it reads)
        Host.RegisterResource("VelocityArrowShader", () => Shader.Find("VelocityArrowShader")); // TrajectoryDisplayer's arrows' shader
        Host.RegisterResource("VelocityIndicator", () => Host.Prefab("VelocityIndicator", go => // VelocityDisplayer's arrow and angular bars
        {
            Child(go, "LinearVelocityIndicator").AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            var angular = Child(go, "AngularVelocityIndicator");
            foreach (string axis in new[] { "x", "y", "z" })
            {
                var canvas = Child(Child(angular, axis + "Velocity"), "Canvas");
                canvas.AddComponent<Canvas>();
                foreach (string sign in new[] { "positive", "negative" })
                    Child(canvas, axis + "_velocity_" + sign).AddComponent<Image>();
            }
        }));
        Host.RegisterResource("ContactPointArrow", () => Host.Prefab("ContactPointArrow")); // shown at a fail-and-retry's contact
        Host.RegisterResource("Ghost", () => new Material(Shader.Find("Standard")) { name = "Ghost" }); // a keypoint's ghost copy
        foreach (string group in GroupNames) // 01_Main's collision groups (names are guesses), which a loaded scene's bodies find again by name (ScriptableObjectSerializer.FindOrCreate)
            Host.RegisterResource(group, () => { var g = ScriptableObject.CreateInstance<RalmeTor.Core.Collision.XdeCollisionGroup>(); g.name = group; return g; });
        foreach (string sprite in new[] { "angularRange", "angularRange360", "Checkbox", "Checkmark" }) // AngularRangeManager's dial, LogPopup's toggles
            Host.RegisterResource(sprite, () => { var s = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero); s.name = sprite; return s; });
        Host.RegisterScene(Splash, s => BuildSplash());
        Host.RegisterScene(ApplicationManager.StartScene, s => BuildStartScreen());
        Host.RegisterScene(ApplicationManager.MainScene, s => BuildMain());
        foreach (Mode mode in new[] { Mode.PREPARATION, Mode.SIMULATION, Mode.COLLABORATION, Mode.REPORTING })
            Host.RegisterScene(ApplicationManager.ApplicationScenes[(int)mode], s => BuildMode(mode));
    }

    // Splash: the intro video (missing art: a blank placeholder clip, which ends at once).
    static void BuildSplash()
    {
        var go = new GameObject("SplashScreen");
        var video = go.AddComponent<VideoPlayer>();
        video.clip = new VideoClip();
        go.AddComponent<ApplicationSplashScreen>().videoPlayer = video;
    }

    // 00_StartScreen: the mode buttons and the network panel ApplicationStartScreen fills.
    static void BuildStartScreen()
    {
        var root = new GameObject("StartScreen");
        var screen = root.AddComponent<ApplicationStartScreen>();
        var modes = Child(root, "ModeButtons");
        Button(modes, "PreparationButton", () => screen.LoadScene((int)ApplicationManager.ApplicationMode.PREPARATION));
        Button(modes, "SimulationButton", () => screen.LoadScene((int)ApplicationManager.ApplicationMode.SIMULATION));
        Button(modes, "CollaborationButton", () => screen.LoadScene((int)ApplicationManager.ApplicationMode.COLLABORATION));
        Button(modes, "ReportingButton", () => screen.LoadScene((int)ApplicationManager.ApplicationMode.REPORTING));
        Button(root, "QuitButton", screen.CloseApplication);
        var panel = Child(root, "NetworkPanel");
        Input(panel, "ServerAddressValue", screen.OnSetServerAddress);
        Input(panel, "LocalAddressValue", screen.OnSetLocalAddress);
        Options(panel, "PlayerIdValue", screen.OnSetPlayerId, "1", "2", "3", "4");
        Child(panel, "RouterUseWan").AddComponent<Toggle>().onValueChanged.AddListener(v => screen.OnSetRouterUseWan());
        Input(panel, "RouterAddressValue", screen.OnSetRouterAddress);
        Input(panel, "RouterPortValue", screen.OnSetRouterPort);
        Input(panel, "RouterRealmValue", screen.OnSetRouterRealm);
        Options(panel, "RouterWssValue", screen.OnSetRouterWss, "ws", "wss");
    }

    // 01_Main: the scene's Zenject context (core, robots, control, haptics, client settings), the
    // managers (ApplicationManager requires ObjectManager and ApplicationSettings) with the root of
    // the scene objects, the network object (the engine connection, the collision rules with
    // their groups and contacts display), the loaders, synchronizer and recorder with their plugin
    // serializers and the managers ApplicationEvents joins, the UI's event system, and the scene camera.
    static void BuildMain()
    {
        var objects = new GameObject("SceneObjects");
        var context = new GameObject("SceneContext").AddComponent<Zenject.SceneContext>();
        context.Installers = new Zenject.MonoInstaller[] { context.gameObject.AddComponent<RalmeTor.Core.XdeCoreInstaller>(), context.gameObject.AddComponent<RalmeTor.Robots.RobotsInstaller>(), context.gameObject.AddComponent<RalmeTor.Control.RobotControlInstaller>(), context.gameObject.AddComponent<RalmeTor.Haptic.HapticInstaller>(), context.gameObject.AddComponent<ClientSettingsInstaller>() };
        // the collision groups (assets, resources: see Register): one per KinematicsManager.PartType,
        // which KinematicsManager.collisionGroups lists by type, then the environment's and the players'
        var groups = GroupNames.Select(n => Resources.Load<RalmeTor.Core.Collision.XdeCollisionGroup>(n)).ToList();
        var managers = new GameObject("Managers");
        managers.AddComponent<ObjectManager>().sceneObjects = objects;
        managers.AddComponent<ApplicationSettings>();
        managers.AddComponent<ApplicationManager>();
        managers.AddComponent<KinematicsManager>().collisionGroups = groups.Take(groups.Count - 2).ToArray();
        managers.AddComponent<ScenarioManager>().sceneObjects = objects;
        var players = new GameObject("Players");
        players.AddComponent<XdeNetwork.XdeIdentity>();
        players.AddComponent<XdeNetwork.XdeRPCApi>();
        // the UI's event system: the selected UI object, which MouseManager clears on a release over a popup
        new GameObject("EventSystem").AddComponent<EventSystem>();
        var camera = new GameObject("SceneCamera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        camera.AddComponent<RuntimeGizmos.TransformGizmo>(); // the runtime gizmo RuntimeGizmoManager drives
        var playerManager = players.AddComponent<PlayerManager>();
        playerManager.sceneCamera = camera;
        // the player slots PlayerPopup shows and the avatar template (missing art: a blank placeholder) with its
        // device nodes: head and palms (PlayerTrajectoryManager's recorded nodes), the VR rig with its calibration
        // tool, which moves the rig so that its tracker meets the scene's points (names are guesses)
        playerManager.players.AddRange(Enumerable.Range(0, 5).Select(i => new PlayerManager.PlayerDesc()));
        playerManager.playerTemplates.Add(Host.Prefab("HumanPlayer", human =>
        {
            var devices = Child(human, "Devices");
            Child(devices, "HeadPos");
            Child(Child(devices, "RightHand"), "palm");
            Child(Child(devices, "LeftHand"), "palm");
            var vive = Child(devices, "HTCVive");
            vive.AddComponent<RalmeTor.Core.Utils.XdeCalibrationTool>().trackedNode = Child(vive, "Tracker").transform;
        }));
        playerManager.playerTemplatesNames.Add("HUMAN");
        playerManager.collisionGroup = groups[groups.Count - 1];
        var network = new GameObject("Network");
        network.AddComponent<RalmeTor.Core.XdeScene>();
        network.AddComponent<XdeNetwork.XdeConnection>();
        // the scene's collision rule set, with its main rule (an asset) holding the groups, which the layers popup edits
        var rule = ScriptableObject.CreateInstance<RalmeTor.Core.Collision.XdeCollisionRule>();
        rule.groups.AddRange(groups);
        rule.UpdateMatrix();
        network.AddComponent<RalmeTor.Core.Collision.XdeCollisionRuleSet>().rules.Add(rule);
        network.AddComponent<XdeNetwork.XdeIdentity>();
        network.AddComponent<XdeNetwork.XdeRPCApi>();
        // the contacts of the whole scene and their arrows (PhysicsEngineSettings' show contacts and arrow size)
        network.AddComponent<RalmeTor.Core.Collision.Monitoring.XdeContactsDisplay>().monitor =
            network.AddComponent<RalmeTor.Core.Collision.Monitoring.XdeCollisionGroupsMonitor>();
        network.AddComponent<XdeNetwork.XdePeersMonitor>();
        var synchronizer = network.AddComponent<SceneSynchronizer>();
        network.AddComponent<SimulationManager>();
        network.AddComponent<XdeStudioProgressBridge>(); // the engine client's operations as steps of the simulation's progress display
        var loaders = new GameObject("Loaders");
        // the plugin serializers Reset() -> SceneSerializer.GetPlugins found in the editor: every
        // PluginSerializer of the Studio's assembly, on one object, by priority
        var pluginObject = Child(loaders, "Plugin Serializers");
        var plugins = typeof(PluginSerializer).Assembly.GetTypes().Where(t => typeof(PluginSerializer).IsAssignableFrom(t) && !t.IsAbstract)
            .Select(t => (PluginSerializer)pluginObject.AddComponent(t)).OrderBy(p => p.Priority).ToList();
        synchronizer.pluginSerializers = new List<PluginSerializer>(plugins);
        synchronizer.sceneObjects = objects;
        var sceneLoader = loaders.AddComponent<SceneLoader>();
        sceneLoader.pluginSerializers = new List<PluginSerializer>(plugins);
        sceneLoader.sceneObjects = objects;
        loaders.AddComponent<LibraryLoader>().pluginSerializers = new List<PluginSerializer>(plugins);
        loaders.AddComponent<SceneRecorder>().pluginRecorders = new List<PluginSerializer>(plugins);
        loaders.AddComponent<CADLoader>();
        loaders.AddComponent<WebLoader>();
        loaders.AddComponent<MouseManager>();
        loaders.AddComponent<HistoryManager>();
        var scenario = Child(loaders, "DynamicScenario").AddComponent<RalmeTor.Assembly.XdeAsbScenario>();
        loaders.AddComponent<ScenarioListener>().dynamicScenario = scenario;
        // the managers the popups find (the 01_Main scene's tools; guess: the popups name no scene)
        var tools = new GameObject("Tools");
        foreach (var type in new[] { typeof(MetadataManager), typeof(UrdfImporter), typeof(PclLoader), typeof(EnvironmentManager), typeof(DiotaExporter),
            typeof(RuntimeGizmoManager), typeof(RobotManager), typeof(ControlManager), typeof(PhysicsEngineSettings), typeof(TrajectoryManager), typeof(VelocityManager),
            typeof(DistanceManager), typeof(AngularRangeManager), typeof(CheckerManager), typeof(SafetyZoneManager), typeof(PlayerTrajectoryManager),
            typeof(ManipulatorManager), typeof(TrackerManager), typeof(WebserviceManager), typeof(FailAndRetryManager), typeof(ChronoManager),
            typeof(CameraOpenGLManager), typeof(RalmeTor.Core.Monitoring.XdePerformancesTimerMonitor), typeof(RalmeTor.Core.Utils.XdeConveyorCreator) })
        {
            var tool = StudioPopups.Serialized(tools.AddComponent(type));
            type.GetField("sceneObjects")?.SetValue(tool, objects); // the root of the scene objects, set in the scene
        }
        // the web service beside WebserviceManager (WebServicePopup and ApplicationSettings take the getter and poster on
        // its object), its address and resources set from the settings or the popup
        var webService = tools.AddComponent<RalmeTor.Core.XdeWebService>();
        tools.AddComponent<RalmeTor.Core.XdeWebServiceGet>().webservice = webService;
        tools.AddComponent<RalmeTor.Core.XdeWebServicePost>().webservice = webService;
        // the environments EnvironmentPopup switches between (missing art: blank placeholders; names are guesses)
        var environments = tools.GetComponent<EnvironmentManager>();
        environments.environmentTemplates.AddRange(Enumerable.Range(1, 5).Select(i => Host.Prefab("Environment" + i)));
        environments.collisionGroup = groups[groups.Count - 2];
        // the render windows of the additional cameras CameraPopup creates, which open in Simulation (prefabs; names are
        // guesses): one camera, or a camera per eye (the left one at negative x)
        var windows = tools.GetComponent<CameraOpenGLManager>();
        windows.prefabMono = Host.Prefab("CameraMono", go => { go.AddComponent<Camera>(); go.AddComponent<XdeStereo.XdeZMQOpenGlWindow>(); });
        windows.prefabStereo = Host.Prefab("CameraStereo", go =>
        {
            foreach (var (eye, x) in new[] { ("LeftEye", -0.032f), ("RightEye", 0.032f) })
            {
                var camera = Child(go, eye);
                camera.transform.localPosition = new Vector3(x, 0, 0);
                camera.AddComponent<Camera>();
                camera.AddComponent<XdeStereo.XdeZMQOpenGlWindow>();
            }
        });
        // the custom velocity provider manipulator ManipulationPopup creates (a prefab; name is a guess): the velocity
        // its panel types drives the body it manipulates, for the client its player picks; here and below the velocity
        // provider is the one the script's [RequireComponent] added (the script is added first)
        var manipulators = tools.GetComponent<ManipulatorManager>();
        manipulators.velocityProviderTemplate = Host.Prefab("VelocityProviderManipulator", go =>
            go.AddComponent<XdeCustomVelocityProvider>().velocityProvider = VelocityManipulator(go, go.GetComponent<RalmeTor.Core.XdeVelocityProvider>(), ManipulatorManager.MANIPULATOR_TYPE.CUSTOM_VELOCITY_PROVIDER_VBM));
        // the other manipulators it creates (prefabs; names are guesses): the keys, a space mouse or the VR controllers'
        // axes drive the velocity; the haptic arm holds the body
        manipulators.keyboardTemplate = Host.Prefab("KeyboardManipulator", go =>
            go.AddComponent<XdeCustomKeyboard>().velocityProvider = VelocityManipulator(go, go.GetComponent<RalmeTor.Core.XdeVelocityProvider>(), ManipulatorManager.MANIPULATOR_TYPE.KEYBOARD_VBM));
        manipulators.spacemouseTemplate = Host.Prefab("SpacemouseManipulator", go =>
            VelocityManipulator(go, go.AddComponent<RalmeTor.Core.XdeSpaceMouse>(), ManipulatorManager.MANIPULATOR_TYPE.SPACEMOUSE_VBM));
        manipulators.steamVRTemplate = Host.Prefab("SteamVrManipulator", go =>
            go.AddComponent<XdeSteamVrVelocityManipulator>().velocityProvider = VelocityManipulator(go, go.GetComponent<RalmeTor.Core.XdeVelocityProvider>(), ManipulatorManager.MANIPULATOR_TYPE.STEAM_VR_VBM));
        manipulators.virtuoseTemplate = Host.Prefab("VirtuoseManipulator", go =>
        {
            go.AddComponent<RalmeTor.Haptic.XdeHapticManipulator>().device = go.AddComponent<RalmeTor.Haptic.XdeVirtuose>();
            go.AddComponent<XdeManipulatorComplement>().type = ManipulatorManager.MANIPULATOR_TYPE.VIRTUOSE_HBM;
            go.AddComponent<XdeNetwork.XdeIdentity>();
        });
        loaders.AddComponent<ApplicationEvents>();
        new GameObject("MeasureTool").AddComponent<MeasureTool>(); // the measures ObjectManager draws in MEASURE mode (a line and its distance text each)
    }

    // 02_Preparation .. 05_Reporting: the GUI with the application menu (mode buttons, home
    // button) and the home popup it opens, the main menu with the popups of its list, and the
    // mode's menu with its popups (StudioPopups: those of no mode go to the main menu's list), each
    // menu with its own buttons and the menus it closes or freezes; the hierarchy window. A menu's
    // popup button is PopupButtons/<popup>Button, its popup GUI/Popups/<popup>.
    static void BuildMode(Mode mode)
    {
        var gui = new GameObject("GUI");
        var popups = Child(gui, "Popups");
        var home = (HomePopup)StudioPopups.Build(popups, typeof(HomePopup), "");
        Button(home.gameObject, "HomeButton", home.OnGoBackHome);
        Button(home.gameObject, "QuitButton", home.OnCloseApplication);
        var menuObject = Child(gui, "ApplicationMenu");
        var menu = menuObject.AddComponent<ApplicationMenu>();
        menu.popups.Add(home);
        Button(menuObject, "HomeButton", () => menu.OpenOrClosePopup(0));
        foreach (Mode m in new[] { Mode.PREPARATION, Mode.SIMULATION, Mode.COLLABORATION, Mode.REPORTING })
            Button(menuObject, ModeName(m) + "Button", () => menu.OnSwitchApplicationMode((int)m));

        var mainObject = Child(gui, "MainMenu");
        var main = mainObject.AddComponent<MainMenu>();
        var mainButtons = Child(mainObject, "PopupButtons");
        foreach (var (type, children) in StudioPopups.MainMenuList)
        {
            int id = main.popups.Count;
            main.popups.Add(StudioPopups.Build(popups, type, children));
            Button(mainButtons, type == typeof(SceneLoaderPopup) ? "SceneButton" : type.Name + "Button", () => main.OpenOrClosePopup(id));
        }
        var loader = (SceneLoaderPopup)main.popups[main.sceneLoaderPopupId];
        Button(loader.transform.Find("LoaderIdle").gameObject, "SaveButton", loader.OnFileSave);
        // the main menu's own buttons (names are guesses): delete all, scene and library files through their file dialogs
        Button(mainObject, "DeleteAllButton", main.OnDeleteAllObjects);
        Button(mainObject, "LoadSceneButton", main.OnLoadSceneFile);
        Button(mainObject, "SaveSceneButton", main.OnSaveSceneFile);
        Button(mainObject, "LoadLibraryButton", main.OnLoadLibraryFile);
        Button(mainObject, "SaveLibraryButton", main.OnSaveLibraryFile);
        // the hierarchy window (the RuntimeHierarchy asset as the Studio extends it): the scene objects' tree
        Child(gui, "Hierarchy").AddComponent<RectTransform>().gameObject.AddComponent<RuntimeInspectorNamespace.StudioRuntimeHierarchy>();

        if (mode == Mode.REPORTING) // the report manager the report menu and popups find (guess: it is nowhere else)
            new GameObject("ReportManager").AddComponent<ReportManager>();
        var modeMenu = Child(gui, StudioPopups.MenuName(mode));
        if (mode == Mode.REPORTING)
        {
            var panel = Child(modeMenu, "ScreenshotPanel");
            Child(panel, "ScreenshotImage").AddComponent<RawImage>();
            Child(panel, "ScreenshotPath").AddComponent<Text>();
            Button(modeMenu, "ScreenshotButton", () => modeMenu.GetComponent<ReportMenu>().OnTakeScreenshot());
        }
        if (mode == Mode.PREPARATION) // PreparationMenu's own buttons: those its Awake looks up by name, the others' names are guesses
        {
            PreparationMenu Menu() => modeMenu.GetComponent<PreparationMenu>();
            var manipulation = Child(modeMenu, "ManipulationButtons");
            Child(manipulation, "ManipulationModeSelector");
            foreach (var (name, m) in new[] { ("Translation", 0), ("Rotation", 1), ("Scale", 2), ("Measure", 3), ("Teleport", 4) }) // by ObjectManager.ManipulationMode
                Button(manipulation, name + "Button", () => Menu().OnSwitchManipulationMode(m));
            Button(manipulation, "HideButton", () => Menu().OnHideCurrentObject());
            Button(manipulation, "ShowButton", () => Menu().OnShowCurrentObject());
            Button(manipulation, "EnableButton", () => Menu().OnEnableCurrentObject());
            Button(manipulation, "DisableButton", () => Menu().OnDisableCurrentObject());
            Button(Child(modeMenu, "SelectionButtons"), "UnselectButton", () => Menu().OnUnselectCurrentObject());
            var edit = Child(modeMenu, "EditButtons");
            Button(edit, "DeleteButton", () => Menu().OnDeleteCurrentObject());
            Button(edit, "DeleteAllButton", () => Menu().OnDeleteAllObjects());
            Button(edit, "DuplicateButton", () => Menu().OnDuplicateCurrentObject());
            Button(edit, "MoveUpButton", () => Menu().OnMoveUpInHierarchy());
            Button(edit, "MoveDownButton", () => Menu().OnMoveDownInHierarchy());
            Button(edit, "MoveLeftButton", () => Menu().OnMoveLeftInHierarchy());
            Button(edit, "MoveRightButton", () => Menu().OnMoveRightInHierarchy());
            Button(edit, "UndoButton", () => Menu().OnRevertLastHistoryItem());
            Button(edit, "RecenterCameraButton", () => Menu().OnRecenterCamera());
            Button(edit, "RecenterTargetButton", () => Menu().OnRecenterTarget());
            var primitives = Child(modeMenu, "PrimitiveButtons"); // the solids (guess: HelpPopup's legend clears at most 100 menu buttons)
            foreach (PrimitiveType type in new[] { PrimitiveType.Sphere, PrimitiveType.Capsule, PrimitiveType.Cylinder, PrimitiveType.Cube })
                Button(primitives, type + "Button", () => Menu().OnCreatePrimitive((int)type));
        }
        var modeButtons = Child(modeMenu, "PopupButtons");
        if (mode == Mode.SIMULATION) // the play and stop buttons SimulationMenu shows by the simulation's state
        {
            Button(modeMenu, "StartButton", () => modeMenu.GetComponent<SimulationMenu>().OnStartSimulation());
            Button(modeMenu, "StopButton", () => modeMenu.GetComponent<SimulationMenu>().OnStopSimulation());
            // the simulation's loading progress: a filled bar with its label, the mode's name when idle (names are guesses)
            var progress = Child(gui, "ProgressDisplay");
            progress.AddComponent<Image>();
            Child(progress, "Label").AddComponent<Text>().text = "Simulation";
            progress.AddComponent<XdeStudioProgressDisplayer>();
        }
        if (mode == Mode.COLLABORATION) // the synchronisation with the primary (players, then the scene), which CollaborationMenu shows while the simulation is stopped
            Button(modeMenu, "SyncButton", () => modeMenu.GetComponent<CollaborationMenu>().OnSynchronizeClient());
        var modeMenuComponent = (Menu)modeMenu.AddComponent(typeof(Menu).Assembly.GetType("RalmeTor.Studio.UI." + StudioPopups.MenuName(mode)));
        // the menus each one closes (the application menu) or freezes (the main and preparation menus) with its own popups
        menu.otherMenus.AddRange(new Menu[] { main, modeMenuComponent });
        main.otherMenus.AddRange(new Menu[] { menu, modeMenuComponent });
        (modeMenuComponent as PreparationMenu)?.otherMenus.AddRange(new Menu[] { menu, main });
        foreach (var (type, popupMode, children) in StudioPopups.Table)
            if (popupMode == null || popupMode == mode)
            {
                var owner = popupMode == null ? main : modeMenuComponent;
                int id = owner.popups.Count;
                var popup = StudioPopups.Build(popups, type, children);
                owner.popups.Add(popup);
                if (popup is WebLoaderPopup web)
                    web.sceneLoaderPopup = loader; // the main menu's scene loader popup, which takes over while a scene loads
                if (popup is HelpPopup help)
                    help.menus = new[] { menuObject.transform, mainObject.transform, modeMenu.transform }; // the menus whose buttons it lists
                Button(popupMode == null ? mainButtons : modeButtons, type.Name + "Button", () => owner.OpenOrClosePopup(id));
            }
    }

    // A mode's name as its scene and buttons carry it ("02_Preparation": "Preparation"; the enum's
    // aliases make its ToString give any of a value's names).
    public static string ModeName(ApplicationManager.ApplicationMode mode) => ApplicationManager.ApplicationScenes[(int)mode].Substring(3);

    // A click on the button at path, sent during the next frame as the event system sends it.
    public static void Click(string path)
    {
        System.Threading.SynchronizationContext.Current.Post(_ => ClickNow(path), null);
        Host.Step();
    }

    static void ClickNow(string path)
    {
        var button = GameObject.Find(path)?.GetComponent<Button>();
        if (button == null)
            throw new System.InvalidOperationException("no button " + path);
        ExecuteEvents.Execute<IPointerClickHandler>(button.gameObject, new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, clickCount = 1 }, (h, e) => h.OnPointerClick((PointerEventData)e));
    }

    // A velocity-based manipulator template: device's velocity drives the body it manipulates, for the client its identity names.
    static RalmeTor.Core.XdeVelocityProvider VelocityManipulator(GameObject go, RalmeTor.Core.XdeVelocityProvider device, ManipulatorManager.MANIPULATOR_TYPE type)
    {
        go.AddComponent<RalmeTor.Core.XdeVelocityBasedManipulator>().device = device;
        go.AddComponent<XdeManipulatorComplement>().type = type;
        go.AddComponent<XdeNetwork.XdeIdentity>();
        return device;
    }

    public static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    static void Button(GameObject parent, string name, UnityEngine.Events.UnityAction onClick)
    {
        var go = Child(parent, name);
        go.AddComponent<Image>(); // a button's background, as the editor makes a button
        go.AddComponent<Button>().onClick.AddListener(onClick);
    }

    static void Input(GameObject parent, string name, UnityEngine.Events.UnityAction onEnd) =>
        Child(parent, name).AddComponent<InputField>().onEndEdit.AddListener(t => onEnd());

    static void Options(GameObject parent, string name, UnityEngine.Events.UnityAction onChanged, params string[] options)
    {
        var dropdown = Child(parent, name).AddComponent<Dropdown>();
        foreach (string o in options)
            dropdown.options.Add(new Dropdown.OptionData(o));
        dropdown.onValueChanged.AddListener(v => onChanged());
    }
}

// The popups each mode scene holds and the menus that open them, as the scenes (engine assets, not
// in the repo) would hold them: a table popup -> mode with the child objects the popup's
// Awake/OnEnable/OpenPopup look up (path:components, %20 for a space in a name), and one
// builder. The main menu's popups sit in its popups list at the ids its code names; every other
// popup follows in its menu's list (the main menu's for no mode), under GUI/Popups.
public static class StudioPopups
{
    // MainMenu.popups, by index: sceneLoaderPopupId 0, libraryLoaderPopupId 2, sceneReplayPopupId
    // 4, networkPopupId 5 (SceneRecorder replays, SceneSynchronizer); 1 and 3 are not named in
    // the code.
    public static readonly (Type popup, string children)[] MainMenuList =
    {
        (typeof(SceneLoaderPopup), "LoaderFinished/LoadingMessage:Text LoaderIdle/FileName:InputField LoaderOperating/LoadingMessage:Text LoaderOperating/LoadingProgressBar:RectTransform WarningMessage:Text"),
        (typeof(CADLoaderPopup), "LoaderFinished/LoadingMessage:Text LoaderIdle/FileName:InputField LoaderIdle/LeftHandedToggle:Toggle LoaderIdle/QualityDropdown:Dropdown LoaderIdle/ScaleFactorInput:InputField LoaderIdle/ZUpToggle:Toggle LoaderOperating/LoadingMessage:Text LoaderOperating/LoadingProgressBar:RectTransform WarningMessage:Text"), // guess
        (typeof(LibraryLoaderPopup), "LoaderFinished/LoadingMessage:Text LoaderIdle/FileName:InputField LoaderIdle/TargetName:Text LoaderOperating/LoadingMessage:Text LoaderOperating/LoadingProgressBar:RectTransform WarningMessage:Text"),
        (typeof(RecordPopup), "RecordBrowseInput:InputField RecordTime:Text RecorderIdle RecorderRecord WarningMessage:Text"), // guess
        (typeof(ReplayPopup), "ReplayBrowseInput:InputField ReplayMaxTime:Text ReplaySlider:Slider ReplayTime:Text ReplayerIdle ReplayerPause ReplayerReplay ReplayerWebFetching/ReplayWebFetchingMessage:Text WarningMessage:Text"),
        (typeof(NetworkPopup), "LoaderFinished/LoadingMessage:Text LoaderIdle/ClientMbpsValue:Text LoaderIdle/PeersValue:Text LoaderIdle/SyncAllButton LoaderIdle/SyncAllLabel LoaderOperating/LoadingMessage:Text LoaderOperating/LoadingProgressBar:RectTransform"),
    };

    // The other popups and the mode whose menu opens them (null: the main menu, in every mode).
    // Guesses from the popup's name and the modes it checks, where it checks several or none:
    // the file, log, help and environment popups under the main menu; editing, robot, web
    // service and device set-up popups under Preparation; monitors, speeds, chronos and the
    // ...Simulation popups under Simulation; the body trackers under Collaboration; report and
    // posture cotation under Reporting. The children are the objects the popup's Awake, OnEnable
    // and OpenPopup (and the methods they call) look up; PhysicsEnginePopup's button labels are
    // named "Label" (guess: read with GetComponentInChildren). Not in the table (opening throws):
    // KinectBodyScannerPopup, which needs ApplicationStartServers in 01_Main, with which
    // ApplicationSettings.Start kills and launches the server processes.
    // A popup whose code serves several modes is listed under each of their menus, with the same
    // children: CollisionMonitorPopup edits its monitors' targets in Preparation and browses them in
    // Simulation and Reporting; so does RobotMonitorPopup (adding a monitor and the torque limits in
    // Preparation, the export in Simulation), and RobotTrajectoryRecorderPopup (adding a recorder in
    // Preparation, its stop and export in Simulation). Set up in Preparation, run in Simulation: the
    // PD controller's sends, the part and player trajectories' recording, the player calibration's
    // points, the manipulator's attach/detach, the simulation's cameras; and DistancePopup's and
    // SafetyZonePopup's displays in Simulation and Reporting. ScenarioListenerPopup shows and exports
    // the steps the listener records in Simulation (entering Preparation clears them). PaintPopup's
    // Simulation panel has empty handlers: Preparation only.
    const string CollisionMonitorChildren = "MonitorId:Text None Title:Text Valid/Display/ShowToggle:Toggle Valid/MonitorCount:Text Valid/MonitorName:InputField Valid/Prepa/ModeDropdown:Dropdown Valid/Prepa/ShowAtStartToggle:Toggle Valid/Target/TargetName:Text Valid/Target/Valid Valid/Targets1Text:Text Valid/Targets2Text:Text";
    const string RobotMonitorChildren = "MonitorId:Text None Valid/EffectorName:Text Valid/EffortDisplay:Toggle Valid/EffortMax:InputField Valid/EffortScale:InputField Valid/EffortValue:Text Valid/FrameName:Text Valid/KineticEnergyDisplay:Toggle Valid/KineticEnergyMax:InputField Valid/KineticEnergyScale:InputField Valid/KineticEnergyValue:Text Valid/ManipDisplay:Toggle Valid/ManipScale:InputField Valid/MassDisplay:Toggle Valid/MassScale:InputField Valid/MonitorCount:Text Valid/MonitorName:InputField Valid/PainMap/EnergyImages/Image1:RawImage Valid/PainMap/ForceImages/Image1:RawImage Valid/Prepa Valid/Pressure/PressureArea:InputField Valid/Pressure/PressureMax:InputField Valid/Pressure/PressureValue:Text Valid/ProjectedMassDisplay:Toggle Valid/ProjectedMassScale:InputField Valid/ProjectedMassValue:Text Valid/RootName:Text Valid/SensorName:Text Valid/Simu/FileName:InputField Valid/Simu/IsExporting Valid/Simu/IsNotExporting Valid/ToolVelocityDisplay:Toggle Valid/ToolVelocityMax:InputField Valid/ToolVelocityScale:InputField Valid/ToolVelocityValue:Text Valid/Torques Valid/PainMap/EnergyImages/Image1:RawImage Valid/PainMap/EnergyImages/Image2:RawImage Valid/PainMap/EnergyImages/Image3:RawImage Valid/PainMap/EnergyImages/Image4:RawImage Valid/PainMap/EnergyImages/Image5:RawImage Valid/PainMap/EnergyImages/Image6:RawImage Valid/PainMap/EnergyImages/Image7:RawImage Valid/PainMap/EnergyImages/Image8:RawImage Valid/PainMap/EnergyImages/Image9:RawImage Valid/PainMap/EnergyImages/Image10:RawImage Valid/PainMap/EnergyImages/Image11:RawImage Valid/PainMap/EnergyImages/Image12:RawImage Valid/PainMap/ForceImages/Image1:RawImage Valid/PainMap/ForceImages/Image2:RawImage Valid/PainMap/ForceImages/Image3:RawImage Valid/PainMap/ForceImages/Image4:RawImage Valid/PainMap/ForceImages/Image5:RawImage Valid/PainMap/ForceImages/Image6:RawImage Valid/PainMap/ForceImages/Image7:RawImage Valid/PainMap/ForceImages/Image8:RawImage Valid/PainMap/ForceImages/Image9:RawImage Valid/PainMap/ForceImages/Image10:RawImage Valid/PainMap/ForceImages/Image11:RawImage Valid/PainMap/ForceImages/Image12:RawImage";
    const string RobotTrajectoryRecorderChildren = "None TargetPreparation/RobotName:Text TargetPreparation/TargetInfo:Text TargetPreparation/TargetName:Text TargetSimulation/RecorderName:Text Valid/Buttons/ExportButton:Button Valid/Buttons/Record/PauseRecordButton Valid/Buttons/Record/ResumeRecordButton Valid/Buttons/Record/StartRecordButton Valid/Buttons/Record/StopRecordButton Valid/Create Valid/Params/FileName:InputField Valid/Params/Period:InputField Valid/Params/RecordAtStartToggle:Toggle Valid/Params/SaveAtStopToggle:Toggle Valid/WarningMessage:Text";
    const string CameraChildren = "Cameras/Id:Text Cameras/None Cameras/Valid/Active:Toggle Cameras/Valid/Count:Text Cameras/Valid/DeleteButton Cameras/Valid/FieldOfView/Slider:Slider Cameras/Valid/FieldOfView/Value:InputField Cameras/Valid/Height/Value:InputField Cameras/Valid/Left/Value:InputField Cameras/Valid/Name/Value:InputField Cameras/Valid/Preview/CreatePreview Cameras/Valid/Preview/QuitPreview Cameras/Valid/Preview/SelectPreview Cameras/Valid/Recommanded/Name:Text Cameras/Valid/Target/TargetChoose Cameras/Valid/Target/TargetIdle/TargetTilt Cameras/Valid/Target/TargetName:Text Cameras/Valid/Top/Value:InputField Cameras/Valid/Type/Mono:Image,Text Cameras/Valid/Type/Stereo:Image,Text Cameras/Valid/Width/Value:InputField CloseButton";
    const string DistanceChildren = "MonitorId:Text None Title:Text Valid/Display/ColorA:InputField Valid/Display/ColorB:InputField Valid/Display/ColorG:InputField Valid/Display/ColorR:InputField Valid/Display/DistanceIndicator/Value:Text Valid/Display/DistanceToggle:Toggle Valid/Display/WarningDistance:InputField Valid/Display/Width:InputField Valid/MonitorCount:Text Valid/MonitorName:InputField Valid/Prepa Valid/Target/TargetName:Text Valid/Target/Valid Valid/Targets1Text:Text Valid/Targets2Text:Text";
    const string ManipulationChildren = "CloseButton Manipulator/Container:RectTransform Manipulator/Id:Text Manipulator/None/VirtuoseButton Manipulator/Valid/AttachAtStartup/Toggle:Toggle Manipulator/Valid/AttachDetach Manipulator/Valid/Camera/Count:Text Manipulator/Valid/Camera/Id:Text Manipulator/Valid/Camera/Name:InputField Manipulator/Valid/Camera/PlayerFrameButton/BaseFrameImage Manipulator/Valid/Camera/PlayerFrameButton/Eye2DFrameImage Manipulator/Valid/Camera/PlayerFrameButton/EyeFrameImage Manipulator/Valid/Count:Text Manipulator/Valid/DeleteButton Manipulator/Valid/Keyboard/Inputs/Back:InputField Manipulator/Valid/Keyboard/Inputs/Down:InputField Manipulator/Valid/Keyboard/Inputs/Front:InputField Manipulator/Valid/Keyboard/Inputs/Left:InputField Manipulator/Valid/Keyboard/Inputs/Right:InputField Manipulator/Valid/Keyboard/Inputs/Up:InputField Manipulator/Valid/PlayerId:Dropdown Manipulator/Valid/Recommended/Choose/Confirm Manipulator/Valid/Recommended/Name:Text Manipulator/Valid/Scenario/ScenarioCount:Text Manipulator/Valid/Scenario/ScenarioId:Text Manipulator/Valid/Scenario/ScenarioName:Text Manipulator/Valid/Spacemouse/AngularSpeed/Value:InputField Manipulator/Valid/Spacemouse/DominatingMode/Toggle:Toggle Manipulator/Valid/Spacemouse/LinearSpeed/Value:InputField Manipulator/Valid/Spacemouse/SpacemouseType:Text Manipulator/Valid/SteamVr/Inputs/AngularScale:InputField Manipulator/Valid/SteamVr/Inputs/DropdownControllerLeftAxisX:Dropdown Manipulator/Valid/SteamVr/Inputs/DropdownControllerLeftAxisY:Dropdown Manipulator/Valid/SteamVr/Inputs/DropdownControllerRightAxisX:Dropdown Manipulator/Valid/SteamVr/Inputs/DropdownControllerRightAxisY:Dropdown Manipulator/Valid/SteamVr/Inputs/LinearScale:InputField Manipulator/Valid/Target/Choose Manipulator/Valid/Target/Idle/TargetTilt Manipulator/Valid/Target/Name:Text Manipulator/Valid/TargetAccordingScenario:Toggle Manipulator/Valid/VelocityProvider/Inputs/Angular/ValueX:InputField Manipulator/Valid/VelocityProvider/Inputs/Angular/ValueY:InputField Manipulator/Valid/VelocityProvider/Inputs/Angular/ValueZ:InputField Manipulator/Valid/VelocityProvider/Inputs/Linear/ValueX:InputField Manipulator/Valid/VelocityProvider/Inputs/Linear/ValueY:InputField Manipulator/Valid/VelocityProvider/Inputs/Linear/ValueZ:InputField Manipulator/Valid/Virtuose/Address/Test:Image,Text Manipulator/Valid/Virtuose/Address/Value:InputField Manipulator/Valid/Virtuose/BaseFrame/AdvancedView:Toggle Manipulator/Valid/Virtuose/BaseFrame/BFx:InputField Manipulator/Valid/Virtuose/BaseFrame/BFy:InputField Manipulator/Valid/Virtuose/BaseFrame/BFz:InputField Manipulator/Valid/Virtuose/BaseFrame/Label:Text Manipulator/Valid/Virtuose/Buttons/Attach/Value:InputField Manipulator/Valid/Virtuose/Buttons/Claw+/Value:InputField Manipulator/Valid/Virtuose/Buttons/Claw-/Value:InputField Manipulator/Valid/Virtuose/Buttons/ClawLock/Value:InputField Manipulator/Valid/Virtuose/Buttons/Detach/Value:InputField Manipulator/Valid/Virtuose/ClawAngle/ClawMax:InputField Manipulator/Valid/Virtuose/ClawAngle/ClawMin:InputField Manipulator/Valid/Virtuose/ClawAngle/TriggerInput:InputField Manipulator/Valid/Virtuose/ClawAngle/TriggerSource:Dropdown Manipulator/Valid/Virtuose/Configuration/Current:Dropdown Manipulator/Valid/Virtuose/Configuration/NewName:InputField Manipulator/Valid/Virtuose/ForceControl/Value:InputField Manipulator/Valid/Virtuose/Gains/Br:InputField Manipulator/Valid/Virtuose/Gains/Bt:InputField Manipulator/Valid/Virtuose/Gains/Kr:InputField Manipulator/Valid/Virtuose/Gains/Kt:InputField Manipulator/Valid/Virtuose/SpeedControl/Rotation/Toogle:Toggle Manipulator/Valid/Virtuose/SpeedControl/Rotation/Value:InputField Manipulator/Valid/Virtuose/SpeedControl/SpeedFactor/Value:InputField Manipulator/Valid/Virtuose/SpeedControl/Translation/Toogle:Toggle Manipulator/Valid/Virtuose/SpeedControl/Translation/Value:InputField";
    const string PlayerCalibrationChildren = "None PlayerTitle/PlayerId:Text Valid/DisableButton Valid/EnableButton Valid/FileName:InputField Valid/Frame/Prepa/WorldNodeName:Text Valid/Frame/Simu Valid/ModePanel/Mode:Dropdown Valid/Model/Select/TargetName:Text Valid/Model/ShowHide Valid/Points/Prepa/WorldNodeName1:Text Valid/Points/Prepa/WorldNodeName2:Text Valid/Points/Prepa/WorldNodeName3:Text Valid/Points/Simu/CalibPointId:Text";
    const string PlayerTrajectoryChildren = "None PlayerTitle/PlayerId:Text Valid/Create/CreateButton1 Valid/Create/CreateButton2 Valid/Create/CreateButton3 Valid/Create/RecordAtStartToggle:Toggle Valid/Create/RemoveButton1 Valid/Create/RemoveButton2 Valid/Create/RemoveButton3 Valid/Trajectory/FileName:InputField Valid/Trajectory/Record/PauseRecordButton Valid/Trajectory/Record/ResumeRecordButton Valid/Trajectory/Record/StartRecordButton Valid/Trajectory/Record/StopRecordButton Valid/Trajectory/ShowTraj:Toggle Valid/Trajectory/ShowTrajFrames:Toggle Valid/WarningMessage:Text";
    const string RobotPDControllerChildren = "Container:RectTransform Container/RobotNone Container/RobotValid/RobotGains/ActivateAll Container/RobotValid/RobotGains/GainButton Container/RobotValid/RobotName:Text Container/RobotValid/RobotPositions/Button Container/RobotValid/RobotPositions/CopyPosition:Text Container/RobotValid/RobotPositions/Toggle:Toggle Separator:RectTransform";
    const string ScenarioListenerChildren = "File:InputField ScenarioText:Text TakePictures:Toggle WarningMessage:Text";
    const string SafetyZoneChildren = "CloseButton None Target/TargetName:Text TitlePanel/SensorCount:Text TitlePanel/SensorId:Text Valid/LevelArea1/LevelAreaChoose Valid/LevelArea1/LevelAreaIdle Valid/LevelArea1/LevelAreaName:Text Valid/LevelArea2/LevelAreaChoose Valid/LevelArea2/LevelAreaIdle Valid/LevelArea2/LevelAreaName:Text Valid/LevelArea3/LevelAreaChoose Valid/LevelArea3/LevelAreaIdle Valid/LevelArea3/LevelAreaName:Text Valid/Prepa/AddLevel1 Valid/Prepa/AddLevel2 Valid/Prepa/AddLevel3 Valid/Prepa/CollidersText:Text Valid/Prepa/RemoveLevel1 Valid/Prepa/RemoveLevel2 Valid/Prepa/RemoveLevel3 Valid/SafetyTarget/SafetyTargetChoose Valid/SafetyTarget/SafetyTargetIdle Valid/SafetyTarget/SafetyTargetName:Text Valid/Simu/LevelText1:Text Valid/Simu/LevelText2:Text Valid/Simu/LevelText3:Text";
    const string TrajectoryChildren = "None Target/TargetInfo:Text Target/TargetName:Text TitlePanel/TrajCount:Text TitlePanel/TrajId:Text Valid/Create/RecordAtStartToggle:Toggle Valid/Trajectory/ColorA:InputField Valid/Trajectory/ColorB:InputField Valid/Trajectory/ColorG:InputField Valid/Trajectory/ColorR:InputField Valid/Trajectory/FileName:InputField Valid/Trajectory/Record/PauseRecordButton Valid/Trajectory/Record/ResumeRecordButton Valid/Trajectory/Record/StartRecordButton Valid/Trajectory/Record/StopRecordButton Valid/Trajectory/ShowTraj:Toggle Valid/Trajectory/ShowTrajFrames:Toggle Valid/Trajectory/ShowTrajVel:Toggle Valid/Trajectory/Width:InputField Valid/WarningMessage:Text";

    public static readonly (Type popup, Mode? mode, string children)[] Table =
    {
        (typeof(DiotaExporterPopup), null, "ExporterFinished/ExportingMessage:Text ExporterIdle/CardJobsColorPanel/CardJobsColor:Image ExporterIdle/ExportButton ExporterIdle/FileNamePanel/FileName:Text ExporterIdle/TrackingModelPanel/TrackingModelName:Text ExporterOperating/ExportingMessage:Text ExporterOperating/ExportingProgressBar:RectTransform WarningMessage:Text"),
        (typeof(EnvironmentPopup), null, "Env0:Outline Env1:Outline Env2:Outline Env3:Outline Env4:Outline Env5:Outline"),
        (typeof(HelpPopup), null, "Container:RectTransform"),
        (typeof(HistoryPopup), null, "File:InputField HistoryText:Text WarningMessage:Text"),
        (typeof(LogPopup), null, "Valid/ComponentList/Scroll%20View/Viewport/Content Valid/FileName/Value:InputField"),
        (typeof(MetadataLoaderPopup), null, "FilePanel/FileName:InputField ImportPanel/ImportProcessToggle:Toggle ImportPanel/ImportProductToggle:Toggle MetadataPanel/ProcessValue:Text MetadataPanel/ProductValue:Text ScenePanel/ProcessValue:Text ScenePanel/ProductValue:Text TargetName:Text WarningMessage:Text"),
        (typeof(PclLoaderPopup), null, "LoaderFinished/LoadingMessage:Text LoaderIdle/FileName:InputField LoaderOperating/LoadingMessage:Text LoaderOperating/LoadingProgressBar:RectTransform WarningMessage:Text"),
        (typeof(URInstallationParserPopup), null, "File:InputField ParserText:Text TargetName:Text WarningMessage:Text"),
        (typeof(UrdfImporterPopup), null, "LoaderFinished/LoadingMessage:Text LoaderIdle/FileName:InputField LoaderIdle/TargetName:Text WarningMessage:Text"),
        (typeof(WebLoaderPopup), null, "Buttons InfoMessage RecordFiles:Dropdown SceneFiles:Dropdown WarningMessage:Text WebAddress:InputField"),
        (typeof(AngularRangePopup), Mode.PREPARATION, "None Target/TargetInfo:Text Target/TargetName:Text Valid"),
        (typeof(AssemblyPlacingPopup), Mode.PREPARATION, "InterestPoints/Point1/Id:Text InterestPoints/Point1/Name:Text InterestPoints/Point2/Id:Text InterestPoints/Point2/Name:Text InterestPoints/Point3/Id:Text InterestPoints/Point3/Name:Text InterestPoints/Point4/Id:Text InterestPoints/Point4/Name:Text Keypoints/Point1/Id:Text Keypoints/Point1/Name:Text Keypoints/Point2/Id:Text Keypoints/Point2/Name:Text Keypoints/Point3/Id:Text Keypoints/Point3/Name:Text Keypoints/Point4/Id:Text Keypoints/Point4/Name:Text Placing/PlacingId:Text Placing/PlacingNone Placing/PlacingValid/InterestPoints/Point1/Id:Text Placing/PlacingValid/InterestPoints/Point1/Name:Text Placing/PlacingValid/InterestPoints/Point2/Id:Text Placing/PlacingValid/InterestPoints/Point2/Name:Text Placing/PlacingValid/InterestPoints/Point3/Id:Text Placing/PlacingValid/InterestPoints/Point3/Name:Text Placing/PlacingValid/InterestPoints/Point4/Id:Text Placing/PlacingValid/InterestPoints/Point4/Name:Text Placing/PlacingValid/Keypoints/Point1/Id:Text Placing/PlacingValid/Keypoints/Point1/Name:Text Placing/PlacingValid/Keypoints/Point2/Id:Text Placing/PlacingValid/Keypoints/Point2/Name:Text Placing/PlacingValid/Keypoints/Point3/Id:Text Placing/PlacingValid/Keypoints/Point3/Name:Text Placing/PlacingValid/Keypoints/Point4/Id:Text Placing/PlacingValid/Keypoints/Point4/Name:Text Placing/PlacingValid/PlacingCount:Text Placing/PlacingValid/PlacingEndlessToggle:Toggle Placing/PlacingValid/PlacingName:InputField"),
        (typeof(AssemblyPreparationPopup), Mode.PREPARATION, "AvailableSteps/UnusedStep1/Id:Text AvailableSteps/UnusedStep1/Name:Text AvailableSteps/UnusedStep2/Id:Text AvailableSteps/UnusedStep2/Name:Text AvailableSteps/UnusedStep3/Id:Text AvailableSteps/UnusedStep3/Name:Text AvailableSteps/UnusedStep4/Id:Text AvailableSteps/UnusedStep4/Name:Text AvailableSteps/UnusedStep5/Id:Text AvailableSteps/UnusedStep5/Name:Text Scenario/ScenarioId:Text Scenario/ScenarioNone Scenario/ScenarioValid/ScenarioActivateAtStart:Toggle Scenario/ScenarioValid/ScenarioAssistance:Toggle Scenario/ScenarioValid/ScenarioCount:Text Scenario/ScenarioValid/ScenarioLoop:Toggle Scenario/ScenarioValid/ScenarioName:InputField Scenario/ScenarioValid/ScenarioStep1/Id:Text Scenario/ScenarioValid/ScenarioStep1/Name:Text Scenario/ScenarioValid/ScenarioStep2/Id:Text Scenario/ScenarioValid/ScenarioStep2/Name:Text Scenario/ScenarioValid/ScenarioStep3/Id:Text Scenario/ScenarioValid/ScenarioStep3/Name:Text Scenario/ScenarioValid/ScenarioStep4/Id:Text Scenario/ScenarioValid/ScenarioStep4/Name:Text Scenario/ScenarioValid/ScenarioStep5/Id:Text Scenario/ScenarioValid/ScenarioStep5/Name:Text Scenario/ScenarioValid/ScenarioTaskList:Toggle Scenario/ScenarioValid/SerieTitle/SerieId:Text Scenario/ScenarioValid/SerieTitle/SerieTitleNew Scenario/ScenarioValid/SerieTitle/SerieTitleValid/SerieCount:Text SpecialSteps/Scenario/InputField:InputField SpecialSteps/SpecialStepsDropdown:Dropdown SpecialSteps/Tempo/InputField:InputField"),
        (typeof(CameraPopup), Mode.PREPARATION, CameraChildren),
        (typeof(CheckerPopup), Mode.PREPARATION, "Valid/ComponentList/Scroll%20View/Viewport/Content:RectTransform Valid/ErrorToggle:Toggle Valid/InfoToggle:Toggle Valid/WarningToggle:Toggle"),
        (typeof(CollisionMonitorPopup), Mode.PREPARATION, CollisionMonitorChildren),
        (typeof(ControllerPopup), Mode.PREPARATION, "CloseButton Controller/ControllerNone Controller/ControllerValid/ControllerMode:Dropdown Controller/ControllerValid/ControllerPosition/Hinge/DesiredPositionValueHinge:InputField Controller/ControllerValid/ControllerPosition/Prismatic/DesiredPositionValuePrismatic:InputField Controller/ControllerValid/ControllerPosition/ProportionalGainValue:InputField Controller/ControllerValid/ControllerVelocity/DerivedGainValue:InputField Controller/ControllerValid/ControllerVelocity/Hinge/DesiredVelocityValueHinge:InputField Controller/ControllerValid/ControllerVelocity/Prismatic/DesiredVelocityValuePrismatic:InputField Target/TargetInfo:Text Target/TargetName:Text"),
        (typeof(ConveyorPopup), Mode.PREPARATION, "CloseButton Creation/CircularButton:Image,Text Creation/LinearButton:Image,Text Params/CircularPanel/AngleValue:InputField Params/CircularPanel/CircularPt1Name:Text Params/CircularPanel/ClockwiseValue:Toggle Params/CircularPanel/Pt1Choose Params/CircularPanel/Pt1Idle Params/CircularPanel/RadiusValue:InputField Params/DiameterValue:InputField Params/LinearPanel/LinearPt1Name:Text Params/LinearPanel/LinearPt2Name:Text Params/LinearPanel/Pt1Choose Params/LinearPanel/Pt1Idle Params/LinearPanel/Pt2Choose Params/LinearPanel/Pt2Idle Params/SpaceValue:InputField Params/VelocityValue:InputField Params/WidthValue:InputField Target/TargetName:Text WarningMessage:Text"),
        (typeof(DistancePopup), Mode.PREPARATION, DistanceChildren),
        (typeof(DoosanPopup), Mode.PREPARATION, "Container/Target:Text None Valid/Address:InputField Valid/Connection Valid/Settings/ConnectAtStart:Toggle"),
        (typeof(KeypointPopup), Mode.PREPARATION, "CloseButton Keypoint/KeypointChoose Keypoint/KeypointIdle Keypoint/KeypointName:Text KeypointTitle/KeypointId:Text KeypointTitle/KeypointTitleNew KeypointTitle/KeypointTitleValid/KeypointCount:Text KeypointTitle/KeypointTitleValid/PlacingName:InputField KeypointValid/KeypointIntpointIdle/KeypointIntpointName:Text KeypointValid/KeypointParentIdle/KeypointParentName:Text KeypointValid/KeypointValidChoose KeypointValid/KeypointValidChooseIntpoint KeypointValid/KeypointValidIdle/KeypointAngle1SymmetryToggle:Toggle KeypointValid/KeypointValidIdle/KeypointAngle1Value:InputField KeypointValid/KeypointValidIdle/KeypointAngle2SymmetryToggle:Toggle KeypointValid/KeypointValidIdle/KeypointAngle2Value:InputField KeypointValid/KeypointValidIdle/KeypointAxisValue:Dropdown KeypointValid/KeypointValidIdle/KeypointDistanceValue:InputField KeypointValid/KeypointValidIdle/KeypointPosAlignmentDropdown:Dropdown KeypointValid/KeypointValidIdle/KeypointRotAlignmentDropdown:Dropdown KeypointValid/KeypointValidIdle/KeypointWeldingDropdown:Dropdown KeypointValid/KeypointValidIdle/PlacingUnweldToggle:Toggle Target/TargetInfo:Text Target/TargetName:Text"),
        (typeof(KinematicsPopup), Mode.PREPARATION, "AxisRef/AxisRefChoose AxisRef/AxisRefIdle AxisRef/AxisRefName:Text BallJoint/BallRotationDampingValue:InputField CloseButton JointAxis/AxisXValue:InputField JointAxis/AxisYValue:InputField JointAxis/AxisZValue:InputField JointAxisCenter/AxisCenterXValue:InputField JointAxisCenter/AxisCenterYValue:InputField JointAxisCenter/AxisCenterZValue:InputField JointAxisParams/AxisDampingCheckbox:Toggle JointAxisParams/AxisDampingValue:InputField JointAxisParams/AxisFrictionCheckbox:Toggle JointAxisParams/AxisFrictionValue:InputField JointAxisParams/AxisMaxCheckbox:Toggle JointAxisParams/AxisMinCheckbox:Toggle JointAxisParams/Helical/HelicalLeadValue:InputField JointAxisParams/Hinge/AxisMaxValueHinge:InputField JointAxisParams/Hinge/AxisMinValueHinge:InputField JointAxisParams/Prismatic/AxisMaxValuePrismatic:InputField JointAxisParams/Prismatic/AxisMinValuePrismatic:InputField MappedJoint/MappedJointChoose MappedJoint/MappedJointIdle/MappingOffsetValue:InputField MappedJoint/MappedJointIdle/MappingScaleValue:InputField MappedJoint/MappedJointIdle/MappingType:Dropdown MappedJoint/MappingControllingJoint:Text Mass/MassCheckbox:Toggle Mass/MassValue:InputField Parent/ParentChoose Parent/ParentIdle Parent/ParentName:Text Persistence/PersistenceCheckbox:Toggle Physicalize/PhysicalizeBallButton Physicalize/PhysicalizeFixedButton Physicalize/PhysicalizeHelicalButton Physicalize/PhysicalizeHingeButton Physicalize/PhysicalizeMappedButton Physicalize/PhysicalizeMobileButton Physicalize/PhysicalizeNoneButton Physicalize/PhysicalizePrismaticButton Scale/ScaleMultiplyXValue:InputField Scale/ScaleMultiplyYValue:InputField Scale/ScaleMultiplyZValue:InputField Target/TargetName:Text WeldableJoint/WeldableDampingCheckbox:Toggle WeldableJoint/WeldableRotationDampingValue:InputField WeldableJoint/WeldableTranslationDampingValue:InputField WeldableJoint/WeldableWeldAtStartCheckbox:Toggle"),
        (typeof(KukaPopup), Mode.PREPARATION, "Container/Target:Text None Valid/Address:InputField Valid/Connection Valid/Port:InputField Valid/Settings/ConnectAtStart:Toggle"),
        (typeof(LayersPopup), Mode.PREPARATION, "ArrowSize/Value:InputField Interference:Text LayerName:Text ShowContactsToggle:Toggle layers Container Separator"),
        (typeof(ManipulationPopup), Mode.PREPARATION, ManipulationChildren),
        (typeof(MetadataPopup), Mode.PREPARATION, "Target/TargetName:Text Valid/AddKeywordValue:InputField Valid/MetadataItems/ItemsNumberLabel:Text Valid/MetadataItems/MetadataItem1/Id:Text Valid/MetadataItems/MetadataItem1/Keyword:Text Valid/MetadataItems/MetadataItem1/Value:InputField Valid/MetadataItems/MetadataItem2/Id:Text Valid/MetadataItems/MetadataItem2/Keyword:Text Valid/MetadataItems/MetadataItem2/Value:InputField Valid/MetadataItems/MetadataItem3/Id:Text Valid/MetadataItems/MetadataItem3/Keyword:Text Valid/MetadataItems/MetadataItem3/Value:InputField Valid/MetadataItems/MetadataItem4/Id:Text Valid/MetadataItems/MetadataItem4/Keyword:Text Valid/MetadataItems/MetadataItem4/Value:InputField Valid/MetadataItems/MetadataItem5/Id:Text Valid/MetadataItems/MetadataItem5/Keyword:Text Valid/MetadataItems/MetadataItem5/Value:InputField"),
        (typeof(PaintPopup), Mode.PREPARATION, "None Valid/Prepa/Nothing Valid/Prepa/Nozzle Valid/Prepa/Texture/MobileToggle:Toggle Valid/Simu/Idle Valid/Simu/NozzleCount:Text Valid/Simu/NozzleId:Text Valid/Simu/Painting Valid/TargetName:Text"),
        (typeof(PhysicsEnginePopup), Mode.PREPARATION, "Angle%20Tolerance/Value:InputField AutoSleep:Toggle Contact%20Penalty%20Stiffness/Value:InputField Engine/CDDIF Engine/LMD Gauss%20Seidel/MaxValue:InputField Gauss%20Seidel/MinValue:InputField LMD%20Max/Value:InputField LoaderIdle/FileName:InputField Persistence%20Folder/DeleteButton Persistence%20Folder/Value:InputField Timestep/Value:InputField Voxel%20Size/Value:InputField Engine/LMD:Image Engine/LMD/Label:Text Engine/CDDIF:Image Engine/CDDIF/Label:Text"),
        (typeof(PlayerCalibrationPopup), Mode.PREPARATION, PlayerCalibrationChildren),
        (typeof(PclPopup), Mode.PREPARATION, "Container/Title/Target:Text Container/None Container/Valid/Appearance:Dropdown Container/Valid/PostProcess:Dropdown Container/Valid/Size:InputField Container/Valid/PointBudget:InputField"),
        (typeof(PlayerPopup), Mode.PREPARATION, "Player1/PlayerNone Player1/PlayerValid/Human/Basic/PlayerHeight:InputField Player1/PlayerValid/Human/Basic/PlayerMass:InputField Player1/PlayerValid/Human/GeneratorMode:Dropdown Player1/PlayerValid/Human/Xml/FileName:InputField Player1/PlayerValid/PlayerType:Dropdown Player2/PlayerNone Player2/PlayerValid/Human/Basic/PlayerHeight:InputField Player2/PlayerValid/Human/Basic/PlayerMass:InputField Player2/PlayerValid/Human/GeneratorMode:Dropdown Player2/PlayerValid/Human/Xml/FileName:InputField Player2/PlayerValid/PlayerType:Dropdown Player3/PlayerNone Player3/PlayerValid/Human/Basic/PlayerHeight:InputField Player3/PlayerValid/Human/Basic/PlayerMass:InputField Player3/PlayerValid/Human/GeneratorMode:Dropdown Player3/PlayerValid/Human/Xml/FileName:InputField Player3/PlayerValid/PlayerType:Dropdown Player4/PlayerNone Player4/PlayerValid/Human/Basic/PlayerHeight:InputField Player4/PlayerValid/Human/Basic/PlayerMass:InputField Player4/PlayerValid/Human/GeneratorMode:Dropdown Player4/PlayerValid/Human/Xml/FileName:InputField Player4/PlayerValid/PlayerType:Dropdown Player5/PlayerNone Player5/PlayerValid/Human/Basic/PlayerHeight:InputField Player5/PlayerValid/Human/Basic/PlayerMass:InputField Player5/PlayerValid/Human/GeneratorMode:Dropdown Player5/PlayerValid/Human/Xml/FileName:InputField Player5/PlayerValid/PlayerType:Dropdown"),
        (typeof(PlayerTrajectoryPopup), Mode.PREPARATION, PlayerTrajectoryChildren),
        (typeof(PrimitivesPopup), Mode.PREPARATION, "PrimitiveDropdown:Dropdown TargetName:Text"),
        (typeof(RigidBodyPopup), Mode.PREPARATION, "None Target/TargetName:Text Valid/Cog/CogCheckbox:Toggle Valid/Cog/Custom/CogXValue:InputField Valid/Cog/Custom/CogYValue:InputField Valid/Cog/Custom/CogZValue:InputField Valid/Composite/CompositeOffsetValue:InputField Valid/ComputeParamsButton:Button,Text Valid/Inertia/Custom/FullInertiaCheckbox:Toggle Valid/Inertia/Custom/Matrix/MatrixXXValue:InputField Valid/Inertia/Custom/Matrix/MatrixXYValue:InputField Valid/Inertia/Custom/Matrix/MatrixXZValue:InputField Valid/Inertia/Custom/Matrix/MatrixYYValue:InputField Valid/Inertia/Custom/Matrix/MatrixYZValue:InputField Valid/Inertia/Custom/Matrix/MatrixZZValue:InputField Valid/Inertia/Custom/Moments/AxisXXValue:InputField Valid/Inertia/Custom/Moments/AxisXYValue:InputField Valid/Inertia/Custom/Moments/AxisXZValue:InputField Valid/Inertia/Custom/Moments/AxisYXValue:InputField Valid/Inertia/Custom/Moments/AxisYYValue:InputField Valid/Inertia/Custom/Moments/AxisYZValue:InputField Valid/Inertia/Custom/Moments/AxisZXValue:InputField Valid/Inertia/Custom/Moments/AxisZYValue:InputField Valid/Inertia/Custom/Moments/AxisZZValue:InputField Valid/Inertia/Custom/Moments/MomentXValue:InputField Valid/Inertia/Custom/Moments/MomentYValue:InputField Valid/Inertia/Custom/Moments/MomentZValue:InputField Valid/Inertia/InertiaCheckbox:Toggle Valid/Mass/MassValue:InputField Valid/Mass/WeightCheckbox:Toggle Valid/Persistence/DontExist/GeneratePersistenceButton:Button,Text Valid/Persistence/Exist Valid/Persistence/PersistenceCheckbox:Toggle"),
        (typeof(RobotBuilderPopup), Mode.PREPARATION, "Container:RectTransform Container/RobotName:Text Container/RobotNone/CreateRobot/Name:InputField Container/RobotNone/Robot/Name:Text Container/RobotNone/Root/Name:Text Container/RobotNone/Target/Name:Text Container/RobotValid/Additional/Controller:Dropdown Container/RobotValid/Additional/Controller/PDControllerCreation Container/RobotValid/Additional/Controller/PDControllerRemoval:Button Container/RobotValid/Additional/Controller/PDControllerSynchronization Container/RobotValid/Additional/Controller/RobotControllerCreation Container/RobotValid/Additional/Controller/RobotControllerRemoval Container/RobotValid/Additional/Monitor/PositionMonitorCreation Container/RobotValid/Additional/Monitor/PositionMonitorRemoval Container/RobotValid/Additional/Monitor/VelocityMonitorCreation Container/RobotValid/Additional/Monitor/VelocityMonitorRemoval Container/RobotValid/InitialPosition Container/RobotValid/Summary/RobotRemoval Container/RobotValid/Summary/RobotRepair"),
        (typeof(RobotMonitorPopup), Mode.PREPARATION, RobotMonitorChildren),
        (typeof(RobotPDControllerPopup), Mode.PREPARATION, RobotPDControllerChildren),
        (typeof(RobotPopup), Mode.PREPARATION, "CloseButton Controller/ControllerNone Controller/ControllerValid/EnableOnStart:Toggle Keypoint/KeypointChoose Keypoint/KeypointIdle Keypoint/KeypointName:Text KeypointTitle/KeypointId:Text KeypointTitle/KeypointTitleNew KeypointTitle/KeypointTitleValid/KeypointCount:Text KeypointTitle/KeypointTitleValid/MoveName:InputField KeypointValid/KeypointAngle1SymmetryToggle:Toggle KeypointValid/KeypointAngle1Value:InputField KeypointValid/KeypointAngle2SymmetryToggle:Toggle KeypointValid/KeypointAngle2Value:InputField KeypointValid/KeypointAngularSpeedValue:InputField KeypointValid/KeypointAxisValue:Dropdown KeypointValid/KeypointDistanceValue:InputField KeypointValid/KeypointLinearSpeedValue:InputField Target/TargetInfo:Text Target/TargetName:Text"),
        (typeof(RobotTrajectoryReaderPopup), Mode.PREPARATION, "None/AddStep:Toggle Target/TargetInfo:Text Target/TargetName:Text TrajectoryReaderTitle/TrajectoryReaderId:Text TrajectoryReaderTitle/TrajectoryReaderTitleNew TrajectoryReaderTitle/TrajectoryReaderTitleValid/TrajectoryReaderCount:Text TrajectoryReaderTitle/TrajectoryReaderTitleValid/TrajetoryReaderName:InputField Valid/Loader/FileName:InputField Valid/Preview/ColorA:InputField Valid/Preview/ColorB:InputField Valid/Preview/ColorG:InputField Valid/Preview/ColorR:InputField Valid/Preview/ShowTraj:Toggle Valid/Preview/Width:InputField Valid/Run/Duration:InputField Valid/Run/Info:Text Valid/Run/NotAStepPanel/Loop:Toggle Valid/Run/NotAStepPanel/PlayAtStartup:Toggle Valid/Run/NumSteps:InputField Valid/Run/Smoothing:Toggle Valid/Summary/AssignButton Valid/Summary/AssignInitialPositionButton Valid/Summary/DisplayButton:Button,RectTransform,Text Valid/Summary/Duration:InputField Valid/Summary/InputIsYup:Toggle Valid/Summary/NumDofs:InputField Valid/Summary/NumSteps:InputField"),
        (typeof(RobotTrajectoryRecorderPopup), Mode.PREPARATION, RobotTrajectoryRecorderChildren),
        (typeof(SafetyZonePopup), Mode.PREPARATION, SafetyZoneChildren),
        (typeof(ScenarioListenerPopup), Mode.PREPARATION, ScenarioListenerChildren),
        (typeof(SingleKeypointPopup), Mode.PREPARATION, "CloseButton KeypointNone KeypointValid/KeypointParentName:Text KeypointValid/KeypointValidChoose KeypointValid/KeypointValidIdle/KeypointAngle1SymmetryToggle:Toggle KeypointValid/KeypointValidIdle/KeypointAngle1Value:InputField KeypointValid/KeypointValidIdle/KeypointAngle2SymmetryToggle:Toggle KeypointValid/KeypointValidIdle/KeypointAngle2Value:InputField KeypointValid/KeypointValidIdle/KeypointAxisValue:Dropdown KeypointValid/KeypointValidIdle/KeypointDistanceValue:InputField KeypointValid/KeypointValidIdle/KeypointPosAlignmentDropdown:Dropdown KeypointValid/KeypointValidIdle/KeypointRotAlignmentDropdown:Dropdown KeypointValid/KeypointValidIdle/KeypointWeldingDropdown:Dropdown Target/TargetInfo:Text Target/TargetName:InputField"),
        (typeof(SweptVolumePopup), Mode.PREPARATION, "Target/TargetInfo:Text Target/TargetName:Text Valid/ComputeButton:Button,Text Valid/CreateBuilderButton Valid/DeleteBuilderButton Valid/OnlyTarget:Toggle Valid/Resolution:InputField Valid/TrajectoryInfo:Text"),
        (typeof(TaoPopup), Mode.PREPARATION, "Container/None Container/Target:Text Container/Valid/Address:InputField Container/Valid/Connection Container/Valid/Port:InputField Container/Valid/Settings/ConnectAtStart:Toggle"),
        (typeof(TrajectoryPopup), Mode.PREPARATION, TrajectoryChildren),
        (typeof(TransformPopup), Mode.PREPARATION, "Container/Position/ValueX:InputField Container/Position/ValueY:InputField Container/Position/ValueZ:InputField Container/Rotation/ValueX:InputField Container/Rotation/ValueY:InputField Container/Rotation/ValueZ:InputField Container/Scale/ValueX:InputField Container/Scale/ValueY:InputField Container/Scale/ValueZ:InputField Container/Type/Global:Image,Text Container/Type/Local:Image,Text"),
        (typeof(URPopup), Mode.PREPARATION, "Container/Count:Text Container/Id:Text Container/None Container/Valid/Address:InputField Container/Valid/Bridge/ConnectionButton:Button,Text Container/Valid/Bridge/ConnectionError:Text Container/Valid/Connection Container/Valid/EndPoint:InputField Container/Valid/Port:InputField Container/Valid/Settings/ConnectAtStart:Toggle"),
        (typeof(VideoPlayerPopup), Mode.PREPARATION, "VideoCommon/VideoBrowseInput:InputField VideoCommon/VideoFrame:Text VideoCommon/VideoMaxFrame:Text VideoCommon/VideoMaxTime:Text VideoCommon/VideoSlider:Slider VideoCommon/VideoTime:Text VideoDisplay/Pos/Value%20X:InputField VideoDisplay/Pos/Value%20Y:InputField VideoDisplay/ShowVideoToggle:Toggle VideoDisplay/Size/Value%20H:InputField VideoDisplay/Size/Value%20W:InputField VideoIdle VideoPause VideoReplay VideoSync/SwitchSyncToggle:Toggle VideoSync/TimeOffset:InputField WarningMessage:Text"),
        (typeof(WebServiceAssemblyPopup), Mode.PREPARATION, "CloseButton Controller/ControllerNone Controller/ControllerValid/Filter/Id/Value:InputField Controller/ControllerValid/Filter/Pointer/Registered:Dropdown Controller/ControllerValid/Filter/Pointer/Value:InputField Controller/ControllerValid/GripperControl/Offset/Value:InputField Controller/ControllerValid/GripperControl/Pointer/Registered:Dropdown Controller/ControllerValid/GripperControl/Pointer/Value:InputField Controller/ControllerValid/GripperControl/Scale/Value:InputField Controller/ControllerValid/GripperControl/Tolerance/Value:InputField Controller/ControllerValid/Part/PartChoose Controller/ControllerValid/Part/PartIdle Controller/ControllerValid/Part/PartName:Text Controller/ControllerValid/Part/PartsText:Text Target/TargetInfo:Text Target/TargetName:Text"),
        (typeof(WebServiceColliderPublisherPopup), Mode.PREPARATION, "None Valid/MonitorCount:Text Valid/MonitorId:Text Valid/MonitorName:InputField Valid/Publisher/None Valid/Publisher/Valid/DataPrefix:Toggle Valid/Publisher/Valid/Topic/Registered:Dropdown Valid/Publisher/Valid/Topic/Value:InputField"),
        (typeof(WebServiceCommandsPopup), Mode.PREPARATION, "Commands/Command1/Url:InputField Commands/Command2/Url:InputField Commands/Command3/Url:InputField Commands/Command4/Url:InputField Commands/Command5/Url:InputField WarningMessage:Text"),
        (typeof(WebServiceDuplicatePopup), Mode.PREPARATION, "CloseButton Duplicate/DuplicateNone Duplicate/DuplicateValid/NumCopies/Value:InputField Target/TargetInfo:Text Target/TargetName:Text"),
        (typeof(WebServiceGripperPopup), Mode.PREPARATION, "CloseButton Controller/ControllerNone Controller/ControllerValid/GripperControl/Offset/Value:InputField Controller/ControllerValid/GripperControl/Pointer/Registered:Dropdown Controller/ControllerValid/GripperControl/Pointer/Value:InputField Controller/ControllerValid/GripperControl/Scale/Value:InputField Controller/ControllerValid/GripperControl/Tolerance/Value:InputField Controller/ControllerValid/Part/PartChoose Controller/ControllerValid/Part/PartIdle Controller/ControllerValid/Part/PartName:Text Controller/ControllerValid/Part/PartsText:Text Target/TargetInfo:Text Target/TargetName:Text"),
        (typeof(WebServiceJointPublisherPopup), Mode.PREPARATION, "CloseButton Publisher/None Publisher/Valid/DataPrefix:Toggle Publisher/Valid/Max/Value:InputField Publisher/Valid/Min/Value:InputField Publisher/Valid/Topic/Registered:Dropdown Publisher/Valid/Topic/Value:InputField Publisher/Valid/Trigger/Value:InputField Target/TargetInfo:Text Target/TargetName:Text"),
        (typeof(WebServicePopup), Mode.PREPARATION, "WebService/Get:InputField WebService/Post:InputField WebService/Topics:InputField WebService/Topics/LoadButton:Text WebService/URL:InputField"),
        (typeof(WebServiceRaycastPublisherPopup), Mode.PREPARATION, "CloseButton Publisher/None Publisher/Valid/ColorA/Value:InputField Publisher/Valid/ColorB/Value:InputField Publisher/Valid/ColorG/Value:InputField Publisher/Valid/ColorHitA/Value:InputField Publisher/Valid/ColorHitB/Value:InputField Publisher/Valid/ColorHitG/Value:InputField Publisher/Valid/ColorHitR/Value:InputField Publisher/Valid/ColorR/Value:InputField Publisher/Valid/DataPrefix:Toggle Publisher/Valid/DirX/Value:InputField Publisher/Valid/DirY/Value:InputField Publisher/Valid/DirZ/Value:InputField Publisher/Valid/Length/Value:InputField Publisher/Valid/Topic/Registered:Dropdown Publisher/Valid/Topic/Value:InputField Target/TargetInfo:Text Target/TargetName:Text"),
        (typeof(WebServiceSetColorPopup), Mode.PREPARATION, "CloseButton Controller/ControllerNone Controller/ControllerValid/Color Controller/ControllerValid/ColorControl/Offset/Value:InputField Controller/ControllerValid/ColorControl/Pointer/Registered:Dropdown Controller/ControllerValid/ColorControl/Pointer/Value:InputField Controller/ControllerValid/ColorControl/Scale/Value:InputField Controller/ControllerValid/Filter/Id/Value:InputField Controller/ControllerValid/Filter/Pointer/Registered:Dropdown Controller/ControllerValid/Filter/Pointer/Value:InputField Target/TargetInfo:Text Target/TargetName:Text Controller/ControllerValid/Color/Color0/ColorR/Value:InputField Controller/ControllerValid/Color/Color0/ColorG/Value:InputField Controller/ControllerValid/Color/Color0/ColorB/Value:InputField Controller/ControllerValid/Color/Color0/ColorA/Value:InputField Controller/ControllerValid/Color/Color1/ColorR/Value:InputField Controller/ControllerValid/Color/Color1/ColorG/Value:InputField Controller/ControllerValid/Color/Color1/ColorB/Value:InputField Controller/ControllerValid/Color/Color1/ColorA/Value:InputField"),
        (typeof(WebServiceSetPositionPopup), Mode.PREPARATION, "CloseButton Controller/ControllerNone Controller/ControllerValid/Filter/Id/Value:InputField Controller/ControllerValid/Filter/Pointer/Registered:Dropdown Controller/ControllerValid/Filter/Pointer/Value:InputField Controller/ControllerValid/Pos/PosChoose Controller/ControllerValid/Pos/PosIdle Controller/ControllerValid/Pos/PosName:Text Controller/ControllerValid/Pos/PosText:Text Controller/ControllerValid/PosControl/Offset/Value:InputField Controller/ControllerValid/PosControl/Pointer/Registered:Dropdown Controller/ControllerValid/PosControl/Pointer/Value:InputField Controller/ControllerValid/PosControl/Scale/Value:InputField Target/TargetInfo:Text Target/TargetName:Text"),
        (typeof(WebServiceSlidingControllerPopup), Mode.PREPARATION, "Controller/ControllerNone Controller/ControllerValid/VelocityControl/Offset/Value:InputField Controller/ControllerValid/VelocityControl/Pointer/Registered:Dropdown Controller/ControllerValid/VelocityControl/Pointer/Value:InputField Controller/ControllerValid/VelocityControl/Scale/Value:InputField Target/TargetInfo:Text Target/TargetName:Text"),
        (typeof(WebServiceControllerPopup), Mode.PREPARATION, "CloseButton Controller/ControllerNone Controller/ControllerValid/NearestPosition/Amplitude/Value:InputField Controller/ControllerValid/NearestPosition/Use:Toggle Controller/ControllerValid/PositionControl/Offset/Value:InputField Controller/ControllerValid/PositionControl/Pointer/Registered:Dropdown Controller/ControllerValid/PositionControl/Pointer/Value:InputField Controller/ControllerValid/PositionControl/Scale/Value:InputField Controller/ControllerValid/VelocityControl/Offset/Value:InputField Controller/ControllerValid/VelocityControl/Pointer/Registered:Dropdown Controller/ControllerValid/VelocityControl/Pointer/Value:InputField Controller/ControllerValid/VelocityControl/Scale/Value:InputField Target/TargetInfo:Text Target/TargetName:Text"),
        (typeof(AdvancedOptionsPopup), Mode.SIMULATION, "LODSlider:Slider LODValue:Text RotationThresholdValue:InputField ScaleThresholdValue:InputField ShowAllButton ShowAllLabel ShowTargets TranslationThresholdValue:InputField UseThresholds:Toggle"),
        (typeof(AssemblyFailAndRetryPopup), Mode.SIMULATION, "Scenario/ScenarioNone Scenario/ScenarioValid/FailAndRetryNone Scenario/ScenarioValid/FailAndRetryValid/AvailableSteps/Step1/Id:Text Scenario/ScenarioValid/FailAndRetryValid/AvailableSteps/Step1/Name:Text Scenario/ScenarioValid/FailAndRetryValid/AvailableSteps/Step2/Id:Text Scenario/ScenarioValid/FailAndRetryValid/AvailableSteps/Step2/Name:Text Scenario/ScenarioValid/FailAndRetryValid/AvailableSteps/Step3/Id:Text Scenario/ScenarioValid/FailAndRetryValid/AvailableSteps/Step3/Name:Text Scenario/ScenarioValid/FailAndRetryValid/AvailableSteps/Step4/Id:Text Scenario/ScenarioValid/FailAndRetryValid/AvailableSteps/Step4/Name:Text Scenario/ScenarioValid/FailAndRetryValid/AvailableSteps/Step5/Id:Text Scenario/ScenarioValid/FailAndRetryValid/AvailableSteps/Step5/Name:Text Scenario/ScenarioValid/FailAndRetryValid/DoNotTouch/Name:Text Scenario/ScenarioValid/FailAndRetryValid/DoNotTouch/PartChoose Scenario/ScenarioValid/FailAndRetryValid/FailAndRetryCount:Text Scenario/ScenarioValid/FailAndRetryValid/FailAndRetryId:Text Scenario/ScenarioValid/FailAndRetryValid/FailAndRetryName:InputField Scenario/ScenarioValid/FailAndRetryValid/ManipulatedPart/Name:Text Scenario/ScenarioValid/FailAndRetryValid/ManipulatedPart/PartChoose Scenario/ScenarioValid/FailAndRetryValid/NbMaxRetry:InputField Scenario/ScenarioValid/FailAndRetryValid/RetryStep/Name:Text Scenario/ScenarioValid/FailAndRetryValid/SuccessStep/Name:Text Scenario/ScenarioValid/ScenarioCount:Text Scenario/ScenarioValid/ScenarioId:Text Scenario/ScenarioValid/ScenarioName:Text"),
        (typeof(AssemblySimulationPopup), Mode.SIMULATION, "ScenarioTitle/ScenarioCount:Text ScenarioTitle/ScenarioId:Text ScenarioValid/AssistanceToggle:Toggle ScenarioValid/PreviousStep/NbStepBack:InputField ScenarioValid/ScenarioLoop:Toggle"),
        (typeof(CameraPopup), Mode.SIMULATION, CameraChildren),
        (typeof(ChronoPopup), Mode.SIMULATION, "Chrono1/LoopNumber:Text Chrono1/PlayButton Chrono1/StopButton Chrono1/Time:Text Chrono1/Title:InputField Chrono10/LoopNumber:Text Chrono10/PlayButton Chrono10/StopButton Chrono10/Time:Text Chrono10/Title:InputField Chrono2/LoopNumber:Text Chrono2/PlayButton Chrono2/StopButton Chrono2/Time:Text Chrono2/Title:InputField Chrono3/LoopNumber:Text Chrono3/PlayButton Chrono3/StopButton Chrono3/Time:Text Chrono3/Title:InputField Chrono4/LoopNumber:Text Chrono4/PlayButton Chrono4/StopButton Chrono4/Time:Text Chrono4/Title:InputField Chrono5/LoopNumber:Text Chrono5/PlayButton Chrono5/StopButton Chrono5/Time:Text Chrono5/Title:InputField Chrono6/LoopNumber:Text Chrono6/PlayButton Chrono6/StopButton Chrono6/Time:Text Chrono6/Title:InputField Chrono7/LoopNumber:Text Chrono7/PlayButton Chrono7/StopButton Chrono7/Time:Text Chrono7/Title:InputField Chrono8/LoopNumber:Text Chrono8/PlayButton Chrono8/StopButton Chrono8/Time:Text Chrono8/Title:InputField Chrono9/LoopNumber:Text Chrono9/PlayButton Chrono9/StopButton Chrono9/Time:Text Chrono9/Title:InputField File:InputField WarningMessage:Text"),
        (typeof(CollisionMonitorPopup), Mode.SIMULATION, CollisionMonitorChildren),
        (typeof(DistancePopup), Mode.SIMULATION, DistanceChildren),
        (typeof(ManipulationPopup), Mode.SIMULATION, ManipulationChildren),
        (typeof(PlayerCalibrationPopup), Mode.SIMULATION, PlayerCalibrationChildren),
        (typeof(PlayerPopupSimulation), Mode.SIMULATION, "Player1/Human/AttachButton Player1/Human/DetachButton Player1/Human/PlayerSkin:Toggle Player2/Human/AttachButton Player2/Human/DetachButton Player2/Human/PlayerSkin:Toggle Player3/Human/AttachButton Player3/Human/DetachButton Player3/Human/PlayerSkin:Toggle Player4/Human/AttachButton Player4/Human/DetachButton Player4/Human/PlayerSkin:Toggle Player5/Human/AttachButton Player5/Human/DetachButton Player5/Human/PlayerSkin:Toggle"),
        (typeof(PlayerTrajectoryPopup), Mode.SIMULATION, PlayerTrajectoryChildren),
        (typeof(RobotArticularMonitorPopup), Mode.SIMULATION, "CloseButton Container/None Container/RobotName:Text Container/Valid/Position/Value:Text Container/Valid/Torque/Value:Text Container/Valid/Velocity/Value:Text"),
        (typeof(RobotMonitorPopup), Mode.SIMULATION, RobotMonitorChildren),
        (typeof(RobotPDControllerPopup), Mode.SIMULATION, RobotPDControllerChildren),
        (typeof(RobotTrajectoryPlayerPopup), Mode.SIMULATION, "None TitlePanel/TrajCount:Text TitlePanel/TrajId:Text Valid/Duration/Total:Text Valid/Duration/Value:Text Valid/NoPreview Valid/Preview/ColorA:InputField Valid/Preview/ColorB:InputField Valid/Preview/ColorG:InputField Valid/Preview/ColorR:InputField Valid/Preview/ShowTraj:Toggle Valid/Preview/Width:InputField Valid/Run/Loop:Toggle Valid/Run/Smoothing:Toggle Valid/Target/TargetName:Text"),
        (typeof(RobotTrajectoryRecorderPopup), Mode.SIMULATION, RobotTrajectoryRecorderChildren),
        (typeof(SafetyZonePopup), Mode.SIMULATION, SafetyZoneChildren),
        (typeof(ScenarioListenerPopup), Mode.SIMULATION, ScenarioListenerChildren),
        (typeof(SlidingVelocityPopup), Mode.SIMULATION, "None Target/TargetInfo:Text Target/TargetName:Text Valid/Direction/DirXValue:InputField Valid/Direction/DirYValue:InputField Valid/Direction/DirZValue:InputField Valid/Velocity/VelocityValue:InputField"),
        (typeof(SpeedDisplayerPopup), Mode.SIMULATION, "Container/Count:Text Container/Id:Text Container/Valid/AngularVelocityIndicator/aroundX/Value:Text Container/Valid/AngularVelocityIndicator/aroundY/Value:Text Container/Valid/AngularVelocityIndicator/aroundZ/Value:Text Container/Valid/DisplayToggle:Toggle Container/Valid/LinearVelocityIndicator/aroundX/Value:Text Container/Valid/LinearVelocityIndicator/aroundY/Value:Text Container/Valid/LinearVelocityIndicator/aroundZ/Value:Text Container/Valid/SpeedIndicator/Value:Text Container/Valid/Target/TargetName:Text"),
        (typeof(SpeedPopup), Mode.SIMULATION, "CloseButton None Target/TargetInfo:Text Target/TargetName:Text Valid"),
        (typeof(SweptVolumePopupSimulation), Mode.SIMULATION, "Container/Count:Text Container/Id:Text Container/Valid/Target/TargetName:Text Container/Valid/TrajectoryCompleteButton:Button Container/Valid/TrajectoryComputeButton:Button Container/Valid/TrajectoryRecordButton:Button Container/Valid/TrajectoryStopRecordButton:Button"),
        (typeof(TrajectoryPopup), Mode.SIMULATION, TrajectoryChildren),
        (typeof(URMonitorPopup), Mode.SIMULATION, "CloseButton Container/None Container/Target:Text Container/Valid/TCP/AngularVelocity/aroundX/Value:Text Container/Valid/TCP/AngularVelocity/aroundY/Value:Text Container/Valid/TCP/AngularVelocity/aroundZ/Value:Text Container/Valid/TCP/ForceIndicator/aroundX/Value:Text Container/Valid/TCP/ForceIndicator/aroundY/Value:Text Container/Valid/TCP/ForceIndicator/aroundZ/Value:Text Container/Valid/TCP/ForceNorm/Value:Text Container/Valid/TCP/LinearVelocity/aroundX/Value:Text Container/Valid/TCP/LinearVelocity/aroundY/Value:Text Container/Valid/TCP/LinearVelocity/aroundZ/Value:Text Container/Valid/TCP/TwistIndicator/aroundX/Value:Text Container/Valid/TCP/TwistIndicator/aroundY/Value:Text Container/Valid/TCP/TwistIndicator/aroundZ/Value:Text"),
        (typeof(MoticonPopup), Mode.COLLABORATION, "None Valid"),
        (typeof(TrackerPopup), Mode.COLLABORATION, "CloseButton Manip/ManipNone Manip/ManipValid/BodyName:Text Manip/ManipValid/ManipChoose Manip/ManipValid/ManipIdle/OffsetRX:InputField Manip/ManipValid/ManipIdle/OffsetRY:InputField Manip/ManipValid/ManipIdle/OffsetRZ:InputField Manip/ManipValid/ManipIdle/OffsetX:InputField Manip/ManipValid/ManipIdle/OffsetY:InputField Manip/ManipValid/ManipIdle/OffsetZ:InputField ManipTitle/ManipId:Text ManipTitle/ManipTitleNew ManipTitle/ManipTitleValid/ManipCount:Text Target/TargetInfo:Text Target/TargetName:Text Tracker/TrackerNone Tracker/TrackerValid/PlayerId:InputField Tracker/TrackerValid/SensorId:InputField Tracker/TrackerValid/SensorRole:Dropdown Tracker/TrackerValid/SensorType:Dropdown"),
        (typeof(CollisionMonitorPopup), Mode.REPORTING, CollisionMonitorChildren),
        (typeof(DistancePopup), Mode.REPORTING, DistanceChildren),
        (typeof(PostureCotationPopup), Mode.REPORTING, "None PlayerTitle/PlayerId:Text Valid/Cotation/Images/Image1:RawImage Valid/Cotation/Scores/Score/Image1 Valid/Cotation/Scores/Score/Text1 Valid/Cotation/StartButton Valid/Cotation/StopButton Valid/Export/BeginExportButton Valid/Export/BeginReplayButton Valid/Export/BrowseButton Valid/Export/EndExportButton Valid/Export/EndReplayButton Valid/Export/FileName:InputField Valid/Export/PauseReplayButton Valid/Export/ResumeReplayButton Valid/Export/Time:Text Valid/Force/ForceToggle:Toggle Valid/Muscle/MuscleToggle:Toggle Valid/WarningMessage:Text Valid/Weight/LeftWeightValue:Text Valid/Weight/RightWeightValue:Text"),
        (typeof(ReportPopup), Mode.REPORTING, "File:InputField ReportItem1/Image:RawImage ReportItem1/Note:InputField ReportItem1/Note/Scrollbar%20Vertical:Scrollbar ReportItem1/Note/Viewport/Content/Text:Text ReportItem1/Time:Text ReportItem1/Title:Text ReportItem2/Image:RawImage ReportItem2/Note:InputField ReportItem2/Note/Scrollbar%20Vertical:Scrollbar ReportItem2/Note/Viewport/Content/Text:Text ReportItem2/Time:Text ReportItem2/Title:Text ReportItem3/Image:RawImage ReportItem3/Note:InputField ReportItem3/Note/Scrollbar%20Vertical:Scrollbar ReportItem3/Note/Viewport/Content/Text:Text ReportItem3/Time:Text ReportItem3/Title:Text ReportItem4/Image:RawImage ReportItem4/Note:InputField ReportItem4/Note/Scrollbar%20Vertical:Scrollbar ReportItem4/Note/Viewport/Content/Text:Text ReportItem4/Time:Text ReportItem4/Title:Text ReportItem5/Image:RawImage ReportItem5/Note:InputField ReportItem5/Note/Scrollbar%20Vertical:Scrollbar ReportItem5/Note/Viewport/Content/Text:Text ReportItem5/Time:Text ReportItem5/Title:Text WarningMessage:Text"),
        (typeof(RobotMonitorPopup), Mode.REPORTING, RobotMonitorChildren),
        (typeof(SafetyZonePopup), Mode.REPORTING, SafetyZoneChildren),
    };

    public static string MenuName(Mode mode) => new[] { "PreparationMenu", "SimulationMenu", "CollaborationMenu", "ReportMenu" }[(int)mode];

    // A popup object under parent: the children its spec names, then the popup component (its
    // Awake runs when the object is first active).
    public static Popup Build(GameObject parent, Type popup, string children)
    {
        var go = new GameObject(popup.Name); // UI objects: each carries a RectTransform
        go.AddComponent<RectTransform>();
        go.SetActive(false);
        go.transform.SetParent(parent.transform, false);
        Children(go, children);
        var opened = (Popup)Serialized(go.AddComponent(popup));
        if (References.TryGetValue(popup, out var assign)) assign(opened);
        return opened;
    }

    // The children a spec names under go (path:components), each a UI object with a RectTransform.
    static void Children(GameObject go, string children)
    {
        foreach (string item in children.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = item.Split(':');
            Transform t = go.transform;
            foreach (string name in parts[0].Replace("%20", " ").Split('/'))
            {
                Transform next = t.Find(name);
                if (next == null) { next = new GameObject(name).AddComponent<RectTransform>(); next.SetParent(t, false); }
                t = next;
            }
            if (parts.Length > 1)
                foreach (string component in parts[1].Split(','))
                    if (t.GetComponent(ComponentType(component)) == null) t.gameObject.AddComponent(ComponentType(component));
        }
    }

    // A row prefab (an asset) a popup instantiates: a UI object with its children and, on its
    // root, the forwarder component that reads them.
    static GameObject Prefab(string name, Type component, string children) =>
        Host.Prefab(name, go => { go.AddComponent<RectTransform>(); Children(go, children); go.AddComponent(component); });

    // A robot popup's joint row, its position slider ranging 0..100 as the row reads it (a
    // percentage of the joint's range).
    static GameObject JointRow(GameObject row)
    {
        row.transform.Find("Position/Slider").GetComponent<Slider>().maxValue = 100;
        return row;
    }

    // The references the scene assigns in a popup's fields, to objects of the popup's own (their
    // names are guesses; the code reads them only through the fields).
    static readonly Dictionary<Type, Action<Popup>> References = new Dictionary<Type, Action<Popup>>
    {
        [typeof(CheckerPopup)] = p =>
        {
            ((CheckerPopup)p).logPrefab = Prefab("LogRow", typeof(CheckerPopupForwarder), "Message:Text Button Level/Error Level/Warning Level/Info");
            // the level filters, on as the editor's UI > Toggle menu makes a toggle (the component's own default is off)
            foreach (string toggle in new[] { "ErrorToggle", "WarningToggle", "InfoToggle" })
                p.transform.Find("Valid/" + toggle).GetComponent<Toggle>().isOn = true;
        },
        [typeof(LayersPopup)] = p =>
        {
            var layers = (LayersPopup)p;
            layers.layerCheckboxPrefab = Prefab("LayerCheckbox", typeof(LayerPairForwarder), "TypeToggle:Toggle MonitoringToggle:Toggle");
            layers.layerNamePrefab = Prefab("LayerName", typeof(LayerPairForwarder), "TiltButton:Button");
            layers.layerNamePrefab.AddComponent<Text>();
            layers.playerLayerId = Enum.GetNames(typeof(KinematicsManager.PartType)).Length + 1; // the players' group in 01_Main's rule
        },
        [typeof(HelpPopup)] = p =>
        {
            var help = (HelpPopup)p;
            help.container = help.transform.Find("Container");
            help.font = new Font(); // missing art: a blank placeholder
            help.generateWhenOpening = true; // the legend follows the menus' buttons
            help.gameObject.AddComponent<BoxCollider2D>(); // the popup's background, sized to the legend
        },
        [typeof(ManipulationPopup)] = p => p.gameObject.AddComponent<BoxCollider2D>().size = p.GetComponent<RectTransform>().sizeDelta, // the popup's background, grown for the haptic arm's and VR panels
        [typeof(PlayerCalibrationPopup)] = p => p.transform.Find("Valid/ModePanel/Mode").GetComponent<Dropdown>().AddOptions(Enum.GetNames(typeof(RalmeTor.Core.Utils.XdeCalibrationTool.CalibrationMode)).ToList()), // by CalibrationMode
        [typeof(PrimitivesPopup)] = p => p.transform.Find("PrimitiveDropdown").GetComponent<Dropdown>().AddOptions(Enum.GetNames(typeof(PrimitiveType)).ToList()), // by PrimitiveType
        [typeof(RobotBuilderPopup)] = p => ((RobotBuilderPopup)p).jointPrefab = JointRow(Prefab("JointRow", typeof(RobotBuilderJointForwarder), "Name:Text Position/Slider:Slider Position/Value:InputField")),
        [typeof(RobotMonitorPopup)] = p => ((RobotMonitorPopup)p).torqueLabelPrefab = Prefab("TorqueRow", typeof(RobotMonitorTorqueLabel), "Name:Text Value:InputField"),
        [typeof(RobotPDControllerPopup)] = p => ((RobotPDControllerPopup)p).jointPrefab = JointRow(Prefab("JointRow", typeof(RobotPDJointForwarder), "Name:Text Position/Slider:Slider Position/Value:InputField Gains/Toggle:Toggle Gains/KpValue:InputField Gains/KvValue:InputField")),
        [typeof(RobotTrajectoryReaderPopup)] = p => p.gameObject.AddComponent<TrajectoryParser>(), // the parser the popup takes with GetComponent
        [typeof(TrackerPopup)] = p => p.transform.Find("Tracker/TrackerValid/SensorType").GetComponent<Dropdown>().AddOptions(Enum.GetNames(typeof(xde_types.openvr_device)).ToList()), // by openvr_device
        [typeof(VideoPlayerPopup)] = p => { var v = (VideoPlayerPopup)p; v.videoPlayer = v.gameObject.AddComponent<UnityEngine.Video.VideoPlayer>(); v.videoImage = StudioScenes.Child(v.gameObject, "VideoImage").AddComponent<RawImage>(); },
        [typeof(MoticonPopup)] = p => ((MoticonPopup)p).soleCops = new[] { "LeftSoleCop", "RightSoleCop" }.Select(n => { var cop = StudioScenes.Child(p.gameObject, n); cop.AddComponent<RawImage>(); return cop.AddComponent<RectTransform>(); }).ToArray(),
    };

    // A component as the scene's serialized data gives it: Unity never leaves a serialized list or
    // array field null (the stand-in's AddComponent does).
    public static Component Serialized(Component component)
    {
        foreach (var field in component.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            if (field.GetValue(component) == null && (field.FieldType.IsArray || field.FieldType.IsGenericType && field.FieldType.GetGenericTypeDefinition() == typeof(List<>)))
                field.SetValue(component, field.FieldType.IsArray ? Array.CreateInstance(field.FieldType.GetElementType(), 0) : Activator.CreateInstance(field.FieldType));
        return component;
    }

    static Type ComponentType(string name) =>
        new[] { typeof(UnityEngine.UI.Text).Assembly, typeof(GameObject).Assembly, typeof(Popup).Assembly }
            .SelectMany(a => a.GetTypes()).Where(t => t.Name == name && typeof(Component).IsAssignableFrom(t))
            .OrderBy(t => t.Namespace == "UnityEngine.UI" ? 0 : t.Namespace == "UnityEngine" ? 1 : 2).First(); // the popups use UnityEngine.UI
}

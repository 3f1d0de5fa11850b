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
using UnityEditor.Events;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.Video;
using UnityStandIn;
using Mode = RalmeTor.Studio.ApplicationManager.ApplicationMode;

/// <summary>
/// Builds each scene in code when the host loads it, and drives its UI as a user would. Register
/// maps scene and resource names to builders. BuildSplash, BuildStartScreen, BuildMain and
/// BuildMode create the objects each scene holds. Click, Type, Pick and Slide queue pointer and key
/// events through Next, each in its own host step, and find controls by the object paths the
/// builders give. StudioPopups supplies the popup objects and wiring that BuildMode places under
/// its menus.
/// </summary>
public static class StudioScenes
{
    /// <summary>
    /// Register maps this name to BuildSplash, and Program hands it to Host.Start, so the splash is
    /// the first scene built.
    /// </summary>
    public const string Splash = "Splash";

    /// <summary>
    /// The order matters. The KinematicsManager.PartType names come first, in the order
    /// Enum.GetNames returns them, then ENVIRONMENT, then PLAYER. BuildMain relies on it:
    /// KinematicsManager gets all but the last two groups, the environments the second last and the
    /// players the last. With three part types the list is five long, with ENVIRONMENT at index 3
    /// and PLAYER at index 4. Index 4 is also the playerLayerId LayersPopup gets (3 + 1).
    /// </summary>
    static IEnumerable<string> GroupNames => Enum.GetNames(typeof(KinematicsManager.PartType)).Concat(new[] { "ENVIRONMENT", "PLAYER" });

    // dataPath is Application.dataPath (Settings.xml goes to dataPath/xde_studio/Settings);
    // resources is the folder holding the Resources assets (XdeStudioProjectSettings.xml).
    public static void Register(string dataPath, string resources)
    {
        // The data path is set before anything else, because the subfolder created next and the
        // settings file both live under it.
        Host.SetPaths(dataPath);
        // The folder is created up front, so writing the settings file under it never finds the
        // folder absent. CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(Path.Combine(dataPath, ApplicationSettings.ApplicationBuildSubfolder));
        // The XML is read inside the factory, each time the factory is invoked, and wrapped in a
        // TextAsset. The project settings therefore come from the resources folder passed in, and
        // a missing file fails only when the resource is requested.
        Host.RegisterResource("XdeStudioProjectSettings", () => new TextAsset(File.ReadAllText(Path.Combine(resources, "XdeStudioProjectSettings.xml"))));
        Host.RegisterResource("ViveTracker", () => Host.Prefab("ViveTracker")); // the tracker model TrackerManager adds (missing art: a blank placeholder)
        // The mesh is assigned to the template's MeshFilter, so code reading the arrow's
        // sharedMesh gets an object rather than null.
        Host.RegisterResource("VelocityArrow", () => Host.Prefab("VelocityArrow", go => go.AddComponent<MeshFilter>().sharedMesh = new Mesh())); // the arrow TrajectoryDisplayer draws (missing art: a blank mesh)
        // the other art the Studio's code loads by name (missing art: blank placeholders with the children and components it reads)
        Host.RegisterResource("VelocityArrowShader", () => Shader.Find("VelocityArrowShader")); // TrajectoryDisplayer's arrows' shader
        // The children built here are the ones the speed display reads. LinearVelocityIndicator
        // gets a renderer with a Standard material. Under AngularVelocityIndicator come xVelocity,
        // yVelocity and zVelocity, each with a Canvas child holding two Images. For x these are
        // x_velocity_positive and x_velocity_negative.
        Host.RegisterResource("VelocityIndicator", () => Host.Prefab("VelocityIndicator", go => // VelocityDisplayer's arrow and angular bars
        {
            Child(go, "LinearVelocityIndicator").AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            var angular = Child(go, "AngularVelocityIndicator");
            // Three axes times two signs give six Images, spread over three Canvas objects.
            foreach (string axis in new[] { "x", "y", "z" })
            {
                // Child only creates and never looks up, so each axis gets a fresh <axis>Velocity
                // object with a single Canvas under it.
                var canvas = Child(Child(angular, axis + "Velocity"), "Canvas");
                canvas.AddComponent<Canvas>();
                foreach (string sign in new[] { "positive", "negative" })
                    Child(canvas, axis + "_velocity_" + sign).AddComponent<Image>();
            }
        }));
        Host.RegisterResource("ContactPointArrow", () => Host.Prefab("ContactPointArrow")); // shown at a fail-and-retry's contact
        Host.RegisterResource("Ghost", () => new Material(Shader.Find("Standard")) { name = "Ghost" }); // a keypoint's ghost copy
        // Each factory creates a new XdeCollisionGroup instance on every call and names it after
        // its group, which is how a loaded scene's lookup by name finds it. The foreach variable
        // is fresh on each iteration, so every lambda keeps its own group name rather than the
        // last one.
        foreach (string group in GroupNames) // 01_Main's collision groups (names are guesses), which a loaded scene's bodies find again by name (ScriptableObjectSerializer.FindOrCreate)
            Host.RegisterResource(group, () => { var g = ScriptableObject.CreateInstance<RalmeTor.Core.Collision.XdeCollisionGroup>(); g.name = group; return g; });
        // Each sprite is a 1 by 1 texture whose rect covers the whole texture, pivot at the
        // corner, named after its resource so a lookup by name finds it. As above, each lambda
        // captures its own loop variable.
        foreach (string sprite in new[] { "angularRange", "angularRange360", "Checkbox", "Checkmark" }) // AngularRangeManager's dial, LogPopup's toggles
            Host.RegisterResource(sprite, () => { var s = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero); s.name = sprite; return s; });
        // Every builder ignores the Scene argument it receives. It creates its root objects with
        // new GameObject, in the order the builder lists them.
        Host.RegisterScene(Splash, s => BuildSplash());
        Host.RegisterScene(ApplicationManager.StartScene, s => BuildStartScreen());
        Host.RegisterScene(ApplicationManager.MainScene, s => BuildMain());
        // The four mode scenes' names come from ApplicationManager.ApplicationScenes at the mode's
        // integer value, so that array's order must follow the enum. The mode captured for each
        // iteration tells BuildMode which menu and popups to add.
        foreach (Mode mode in new[] { Mode.PREPARATION, Mode.SIMULATION, Mode.COLLABORATION, Mode.REPORTING })
            Host.RegisterScene(ApplicationManager.ApplicationScenes[(int)mode], s => BuildMode(mode));
    }

    // Splash: the intro video (missing art: a blank placeholder clip, which ends at once).
    static void BuildSplash()
    {
        // The splash scene holds a single object: a VideoPlayer with an empty clip, and the
        // ApplicationSplashScreen given that player.
        var go = new GameObject("SplashScreen");
        var video = go.AddComponent<VideoPlayer>();
        video.clip = new VideoClip();
        // The VideoPlayer is added before the splash component, so the field can be assigned in
        // the same statement that adds the component.
        go.AddComponent<ApplicationSplashScreen>().videoPlayer = video;
    }

    // 00_StartScreen: the mode buttons and the network panel ApplicationStartScreen fills.
    static void BuildStartScreen()
    {
        var root = new GameObject("StartScreen");
        // Every control below calls this one ApplicationStartScreen. Its component is added before
        // the controls, so their lambdas and method groups can refer to it.
        var screen = root.AddComponent<ApplicationStartScreen>();
        new GameObject("EventSystem").AddComponent<EventSystem>(); // the UI's event system: the selected UI object (a field's edit, a dropdown's list)
        var modes = Child(root, "ModeButtons");
        // The four mode buttons pass the mode's integer value to LoadScene. Program reaches them
        // as StartScreen/ModeButtons/<Mode>Button and checks that the one it needs exists before
        // clicking it.
        Button(modes, "PreparationButton", () => screen.LoadScene((int)ApplicationManager.ApplicationMode.PREPARATION));
        Button(modes, "SimulationButton", () => screen.LoadScene((int)ApplicationManager.ApplicationMode.SIMULATION));
        Button(modes, "CollaborationButton", () => screen.LoadScene((int)ApplicationManager.ApplicationMode.COLLABORATION));
        Button(modes, "ReportingButton", () => screen.LoadScene((int)ApplicationManager.ApplicationMode.REPORTING));
        // The quit button is bound straight to CloseApplication as a method group. Program checks
        // the effect of that call through Host.QuitRequested.
        Button(root, "QuitButton", screen.CloseApplication);
        var panel = Child(root, "NetworkPanel");
        // Input wires a field's end of edit to a handler that takes no text. Each handler here is
        // therefore called without the typed value.
        Input(panel, "ServerAddressValue", screen.OnSetServerAddress);
        Input(panel, "LocalAddressValue", screen.OnSetLocalAddress);
        // Four options in order "1" to "4". Pick(path, n) selects option index n, which shows
        // player n + 1. The handler is not given the index either.
        Options(panel, "PlayerIdValue", screen.OnSetPlayerId, "1", "2", "3", "4");
        // The toggle's new value is discarded, because OnSetRouterUseWan takes no argument.
        Child(panel, "RouterUseWan").AddComponent<Toggle>().onValueChanged.AddListener(v => screen.OnSetRouterUseWan());
        Input(panel, "RouterAddressValue", screen.OnSetRouterAddress);
        Input(panel, "RouterPortValue", screen.OnSetRouterPort);
        Input(panel, "RouterRealmValue", screen.OnSetRouterRealm);
        // Two options: ws at index 0 and wss at index 1.
        Options(panel, "RouterWssValue", screen.OnSetRouterWss, "ws", "wss");
    }

    // 01_Main: the scene's Zenject context (core, robots, control, haptics, client settings), the
    // managers (ApplicationManager requires ObjectManager and ApplicationSettings) with the root of
    // the scene objects, the network object (the engine connection, the collision rules with
    // their groups and contacts display), the loaders, synchronizer and recorder with their plugin
    // serializers and the managers ApplicationEvents joins, the UI's event system, and the scene camera.
    static void BuildMain()
    {
        // This one root object is shared. ObjectManager, ScenarioManager, the synchronizer, the
        // scene loader and every tool with a public sceneObjects field all get the same reference.
        var objects = new GameObject("SceneObjects");
        var context = new GameObject("SceneContext").AddComponent<Zenject.SceneContext>();
        // All five installers are components on the SceneContext's own object, listed in its
        // Installers array in this order.
        context.Installers = new Zenject.MonoInstaller[] { context.gameObject.AddComponent<RalmeTor.Core.XdeCoreInstaller>(), context.gameObject.AddComponent<RalmeTor.Robots.RobotsInstaller>(), context.gameObject.AddComponent<RalmeTor.Control.RobotControlInstaller>(), context.gameObject.AddComponent<RalmeTor.Haptic.HapticInstaller>(), context.gameObject.AddComponent<ClientSettingsInstaller>() };
        // the collision groups (assets, resources: see Register): one per KinematicsManager.PartType,
        // which KinematicsManager.collisionGroups lists by type, then the environment's and the players'
        var groups = GroupNames.Select(n => Resources.Load<RalmeTor.Core.Collision.XdeCollisionGroup>(n)).ToList();
        // The collision groups above come from Resources.Load by each name in GroupNames. They are
        // therefore the instances the factories in Register create, in GroupNames order, which is
        // why positions in that list decide which group goes where below.
        var managers = new GameObject("Managers");
        // ObjectManager and ApplicationSettings go on the Managers object before
        // ApplicationManager, so both are already present when it is added beside them.
        managers.AddComponent<ObjectManager>().sceneObjects = objects;
        managers.AddComponent<ApplicationSettings>();
        managers.AddComponent<ApplicationManager>();
        // Take(Count - 2) drops ENVIRONMENT and PLAYER, leaving one group per PartType in enum
        // order. With three part types that is indices 0 to 2 of a five-element list.
        managers.AddComponent<KinematicsManager>().collisionGroups = groups.Take(groups.Count - 2).ToArray();
        managers.AddComponent<ScenarioManager>().sceneObjects = objects;
        // The Players object carries its own XdeIdentity and XdeRPCApi, as the Network object does
        // below. The PlayerManager is added to it only after the scene camera exists.
        var players = new GameObject("Players");
        players.AddComponent<XdeNetwork.XdeIdentity>();
        players.AddComponent<XdeNetwork.XdeRPCApi>();
        // the UI's event system: the selected UI object, which MouseManager clears on a release over a popup
        new GameObject("EventSystem").AddComponent<EventSystem>();
        // The MainCamera tag is set in the object initializer; that tag is what Camera.main
        // searches for.
        var camera = new GameObject("SceneCamera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        camera.AddComponent<RuntimeGizmos.TransformGizmo>(); // the runtime gizmo RuntimeGizmoManager drives
        var playerManager = players.AddComponent<PlayerManager>();
        // The camera is created before PlayerManager, so it can be assigned right after the
        // component is added.
        playerManager.sceneCamera = camera;
        // the player slots PlayerPopup shows and the avatar template (missing art: a blank placeholder) with its
        // device nodes: head and palms (PlayerTrajectoryManager's recorded nodes), the VR rig with its calibration
        // tool, which moves the rig so that its tracker meets the scene's points (names are guesses)
        playerManager.players.AddRange(Enumerable.Range(0, 5).Select(i => new PlayerManager.PlayerDesc()));
        // Above, five empty slots are created for player indices 0 to 4, matching PlayerPopup's
        // Player1 to Player5 rows and ManipulationPopup's five player options. The human
        // template's device nodes are children of Devices: HeadPos, a palm under RightHand and one
        // under LeftHand, and the calibration rig.
        playerManager.playerTemplates.Add(Host.Prefab("HumanPlayer", human =>
        {
            var devices = Child(human, "Devices");
            Child(devices, "HeadPos");
            Child(Child(devices, "RightHand"), "palm");
            Child(Child(devices, "LeftHand"), "palm");
            var vive = Child(devices, "HTCVive");
            // The tracked node is the Tracker child created under the same rig object, so the tool
            // and the node it moves by stay together in the template.
            vive.AddComponent<RalmeTor.Core.Utils.XdeCalibrationTool>().trackedNode = Child(vive, "Tracker").transform;
        }));
        // playerTemplatesNames runs parallel to playerTemplates: HUMAN at index 0 names the
        // template added at index 0.
        playerManager.playerTemplatesNames.Add("HUMAN");
        // The last loaded group is PLAYER, the players' collision group.
        playerManager.collisionGroup = groups[groups.Count - 1];
        var network = new GameObject("Network");
        network.AddComponent<RalmeTor.Core.XdeScene>();
        network.AddComponent<XdeNetwork.XdeConnection>();
        // the scene's collision rule set, with its main rule (an asset) holding the groups, which the layers popup edits
        var rule = ScriptableObject.CreateInstance<RalmeTor.Core.Collision.XdeCollisionRule>();
        // The rule is a new ScriptableObject instance, not a loaded resource. It holds every
        // group, including ENVIRONMENT and PLAYER, in GroupNames order.
        rule.groups.AddRange(groups);
        // UpdateMatrix is called only once all the groups are in, so it works on the complete list
        // rather than on an empty or partial one.
        rule.UpdateMatrix();
        // The rule set is added to the Network object with this rule already prepared.
        network.AddComponent<RalmeTor.Core.Collision.XdeCollisionRuleSet>().rules.Add(rule);
        network.AddComponent<XdeNetwork.XdeIdentity>();
        network.AddComponent<XdeNetwork.XdeRPCApi>();
        // the contacts of the whole scene and their arrows (PhysicsEngineSettings' show contacts and arrow size)
        network.AddComponent<RalmeTor.Core.Collision.Monitoring.XdeContactsDisplay>().monitor =
            network.AddComponent<RalmeTor.Core.Collision.Monitoring.XdeCollisionGroupsMonitor>();
        // This and the components around it sit on the same Network object, beside the XdeScene
        // and connection added above.
        network.AddComponent<XdeNetwork.XdePeersMonitor>();
        // The synchronizer is kept in a variable because its plugin serializers and scene root are
        // set below, once the plugins exist.
        var synchronizer = network.AddComponent<SceneSynchronizer>();
        network.AddComponent<SimulationManager>();
        network.AddComponent<XdeStudioProgressBridge>(); // the engine client's operations as steps of the simulation's progress display
        var loaders = new GameObject("Loaders");
        // the plugin serializers Reset() -> SceneSerializer.GetPlugins found in the editor: every
        // PluginSerializer of the Studio's assembly, on one object, by priority
        var pluginObject = Child(loaders, "Plugin Serializers");
        // Every concrete class deriving from PluginSerializer in that type's assembly is added
        // once to the Plugin Serializers object. OrderBy then sorts them by Priority. Because
        // OrderBy is a stable sort, classes with equal priority keep the order GetTypes returned
        // them in.
        var plugins = typeof(PluginSerializer).Assembly.GetTypes().Where(t => typeof(PluginSerializer).IsAssignableFrom(t) && !t.IsAbstract)
            .Select(t => (PluginSerializer)pluginObject.AddComponent(t)).OrderBy(p => p.Priority).ToList();
        // The synchronizer, scene loader, library loader and recorder each get a separate list
        // holding the same components. Changing the membership of one list leaves the others as
        // they are, while the serializer components themselves are shared.
        synchronizer.pluginSerializers = new List<PluginSerializer>(plugins);
        synchronizer.sceneObjects = objects;
        // The scene loader shares the same scene root. Program sets its scenePath and listens to
        // its SavingEnded event.
        var sceneLoader = loaders.AddComponent<SceneLoader>();
        sceneLoader.pluginSerializers = new List<PluginSerializer>(plugins);
        sceneLoader.sceneObjects = objects;
        loaders.AddComponent<LibraryLoader>().pluginSerializers = new List<PluginSerializer>(plugins);
        loaders.AddComponent<SceneRecorder>().pluginRecorders = new List<PluginSerializer>(plugins);
        loaders.AddComponent<CADLoader>();
        loaders.AddComponent<WebLoader>();
        loaders.AddComponent<MouseManager>();
        loaders.AddComponent<HistoryManager>();
        // The scenario lives on a child of Loaders and is handed to the ScenarioListener on
        // Loaders itself.
        var scenario = Child(loaders, "DynamicScenario").AddComponent<RalmeTor.Assembly.XdeAsbScenario>();
        loaders.AddComponent<ScenarioListener>().dynamicScenario = scenario;
        // the managers the popups find (the 01_Main scene's tools; guess: the popups name no scene)
        var tools = new GameObject("Tools");
        // Each manager type in the list gets its own component on the Tools object, in list order.
        foreach (var type in new[] { typeof(MetadataManager), typeof(UrdfImporter), typeof(PclLoader), typeof(EnvironmentManager), typeof(DiotaExporter),
            typeof(RuntimeGizmoManager), typeof(RobotManager), typeof(ControlManager), typeof(PhysicsEngineSettings), typeof(TrajectoryManager), typeof(VelocityManager),
            typeof(DistanceManager), typeof(AngularRangeManager), typeof(CheckerManager), typeof(SafetyZoneManager), typeof(PlayerTrajectoryManager),
            typeof(ManipulatorManager), typeof(TrackerManager), typeof(WebserviceManager), typeof(FailAndRetryManager), typeof(ChronoManager),
            typeof(CameraOpenGLManager), typeof(RalmeTor.Core.Monitoring.XdePerformancesTimerMonitor), typeof(RalmeTor.Core.Utils.XdeConveyorCreator) })
        {
            // Serialized replaces null public list and array fields with empty ones, as loaded
            // scene data would have them, before anything else touches the tool.
            var tool = StudioPopups.Serialized(tools.AddComponent(type));
            // GetField with only a name finds public fields. A type without sceneObjects yields
            // null and the null-conditional skips it, so only the managers that declare the field
            // get the scene root.
            type.GetField("sceneObjects")?.SetValue(tool, objects); // the root of the scene objects, set in the scene
        }
        // the web service beside WebserviceManager (WebServicePopup and ApplicationSettings take the getter and poster on
        // its object), its address and resources set from the settings or the popup
        var webService = tools.AddComponent<RalmeTor.Core.XdeWebService>();
        // The web service sits on the Tools object beside WebserviceManager. Its getter and its
        // poster are added to the same object, and both point at that one service.
        tools.AddComponent<RalmeTor.Core.XdeWebServiceGet>().webservice = webService;
        tools.AddComponent<RalmeTor.Core.XdeWebServicePost>().webservice = webService;
        // the environments EnvironmentPopup switches between (missing art: blank placeholders; names are guesses)
        var environments = tools.GetComponent<EnvironmentManager>();
        // Range(1, 5) yields 1 to 5, so the templates are Environment1 to Environment5 at indices
        // 0 to 4. Those are the indices EnvironmentPopup's Env1 to Env5 pass to
        // OnSwitchEnvironment; Env0 passes -1.
        environments.environmentTemplates.AddRange(Enumerable.Range(1, 5).Select(i => Host.Prefab("Environment" + i)));
        // Count - 2 is the position of ENVIRONMENT in GroupNames order.
        environments.collisionGroup = groups[groups.Count - 2];
        // the render windows of the additional cameras CameraPopup creates, which open in Simulation (prefabs; names are
        // guesses): one camera, or a camera per eye (the left one at negative x)
        var windows = tools.GetComponent<CameraOpenGLManager>();
        // The mono template is a single object carrying both the Camera and the window component.
        windows.prefabMono = Host.Prefab("CameraMono", go => { go.AddComponent<Camera>(); go.AddComponent<XdeStereo.XdeZMQOpenGlWindow>(); });
        windows.prefabStereo = Host.Prefab("CameraStereo", go =>
        {
            // The two eyes sit 0.064 apart, 0.032 on each side of the template's origin. The tuple
            // pairs each child's name with its x offset, and each child gets its own Camera and
            // window component.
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
        // The manipulator templates are fields of the ManipulatorManager the tool loop added to
        // Tools. VelocityManipulator returns the device it was given, so one expression both wires
        // the manipulator and assigns that same device to the script's velocityProvider field. The
        // type constant tags the template's XdeManipulatorComplement.
        manipulators.velocityProviderTemplate = Host.Prefab("VelocityProviderManipulator", go =>
            go.AddComponent<XdeCustomVelocityProvider>().velocityProvider = VelocityManipulator(go, go.GetComponent<RalmeTor.Core.XdeVelocityProvider>(), ManipulatorManager.MANIPULATOR_TYPE.CUSTOM_VELOCITY_PROVIDER_VBM));
        // the other manipulators it creates (prefabs; names are guesses): the keys, a space mouse or the VR controllers'
        // axes drive the velocity; the haptic arm holds the body
        manipulators.keyboardTemplate = Host.Prefab("KeyboardManipulator", go =>
            go.AddComponent<XdeCustomKeyboard>().velocityProvider = VelocityManipulator(go, go.GetComponent<RalmeTor.Core.XdeVelocityProvider>(), ManipulatorManager.MANIPULATOR_TYPE.KEYBOARD_VBM));
        // The keyboard template above follows the velocity-provider pattern, with
        // XdeCustomKeyboard as the script and KEYBOARD_VBM as its type. Here the device is the
        // XdeSpaceMouse component itself, so there is no separate script field to set, and the
        // returned device is discarded.
        manipulators.spacemouseTemplate = Host.Prefab("SpacemouseManipulator", go =>
            VelocityManipulator(go, go.AddComponent<RalmeTor.Core.XdeSpaceMouse>(), ManipulatorManager.MANIPULATOR_TYPE.SPACEMOUSE_VBM));
        // The same pattern as the velocity-provider and keyboard templates, with
        // XdeSteamVrVelocityManipulator as the script and STEAM_VR_VBM as its type.
        manipulators.steamVRTemplate = Host.Prefab("SteamVrManipulator", go =>
            go.AddComponent<XdeSteamVrVelocityManipulator>().velocityProvider = VelocityManipulator(go, go.GetComponent<RalmeTor.Core.XdeVelocityProvider>(), ManipulatorManager.MANIPULATOR_TYPE.STEAM_VR_VBM));
        // This template is not velocity based. The haptic manipulator takes an XdeVirtuose added
        // on the same object as its device, and the complement and identity are added directly
        // rather than through VelocityManipulator.
        manipulators.virtuoseTemplate = Host.Prefab("VirtuoseManipulator", go =>
        {
            go.AddComponent<RalmeTor.Haptic.XdeHapticManipulator>().device = go.AddComponent<RalmeTor.Haptic.XdeVirtuose>();
            go.AddComponent<XdeManipulatorComplement>().type = ManipulatorManager.MANIPULATOR_TYPE.VIRTUOSE_HBM;
            go.AddComponent<XdeNetwork.XdeIdentity>();
        });
        // ApplicationEvents is added last among the Loaders' components, after every manager it
        // joins already exists in the scene.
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
        // Everything in a mode scene except the report manager hangs under this GUI object. That
        // is why every path Program clicks in a mode scene begins with GUI/.
        var gui = new GameObject("GUI");
        // Every popup, whatever menu owns it, is a child of GUI/Popups named after its type. This
        // gives the GUI/Popups/<Type>/... paths that clicks use.
        var popups = Child(gui, "Popups");
        // The spec creates HomeButton and QuitButton children wired to OnGoBackHome and
        // OnCloseApplication, and Build adds the close button. The result is cast because Build
        // returns Popup.
        var home = (HomePopup)StudioPopups.Build(popups, typeof(HomePopup), "~HomeButton=OnGoBackHome ~QuitButton=OnCloseApplication");
        var menuObject = Child(gui, "ApplicationMenu");
        var menu = menuObject.AddComponent<ApplicationMenu>();
        // The home popup is the application menu's only popup, at index 0. That is why the
        // HomeButton below toggles index 0.
        menu.popups.Add(home);
        Button(menuObject, "HomeButton", () => menu.OpenOrClosePopup(0));
        // Each mode's button passes the mode's integer value to OnSwitchApplicationMode. The loop
        // variable is fresh on each iteration, so every button keeps its own mode.
        foreach (Mode m in new[] { Mode.PREPARATION, Mode.SIMULATION, Mode.COLLABORATION, Mode.REPORTING })
            Button(menuObject, ModeName(m) + "Button", () => menu.OnSwitchApplicationMode((int)m));

        var mainObject = Child(gui, "MainMenu");
        var main = mainObject.AddComponent<MainMenu>();
        var mainButtons = Child(mainObject, "PopupButtons");
        // MainMenuList has six entries, so this loop fills the main menu's popups 0 to 5 before
        // any popup from Table is added.
        foreach (var (type, children) in StudioPopups.MainMenuList)
        {
            // The id is read before the add, so the popup at position i of MainMenuList gets id i,
            // matching the ids the main menu's fields name. The lambda captures this iteration's
            // id.
            int id = main.popups.Count;
            main.popups.Add(StudioPopups.Build(popups, type, children));
            // Only the scene loader's button breaks the <Type>Button pattern: it is named
            // SceneButton, the name Program clicks. The CAD loader's button, for example, is
            // CADLoaderPopupButton.
            Button(mainButtons, type == typeof(SceneLoaderPopup) ? "SceneButton" : type.Name + "Button", () => main.OpenOrClosePopup(id));
        }
        // sceneLoaderPopupId indexes the list just filled. The cast holds because MainMenuList
        // puts SceneLoaderPopup at the index that field names.
        var loader = (SceneLoaderPopup)main.popups[main.sceneLoaderPopupId];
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
        // The menu object is named after the mode's menu class, from PreparationMenu to
        // ReportMenu. Its component is added only after the children built below.
        var modeMenu = Child(gui, StudioPopups.MenuName(mode));
        // Only the Reporting scene gets the screenshot panel and button, and only it gets the
        // ReportManager above.
        if (mode == Mode.REPORTING)
        {
            // The panel holds the image and path text shown for a screenshot. The screenshot
            // button built next sits under GUI rather than under the menu. It finds ReportMenu
            // when clicked, because that component is added further down and can't be captured
            // yet.
            var panel = Child(modeMenu, "ScreenshotPanel");
            Child(panel, "ScreenshotImage").AddComponent<RawImage>();
            Child(panel, "ScreenshotPath").AddComponent<Text>();
            // beside the menu, not under it: the menu's buttons freeze while a replay runs, and a screenshot then takes the replay's time
            Button(gui, "ScreenshotButton", () => modeMenu.GetComponent<ReportMenu>().OnTakeScreenshot());
        }
        // Each handler goes through Menu(), which fetches PreparationMenu when the button is
        // clicked. The component is added further down, after these children exist.
        if (mode == Mode.PREPARATION) // PreparationMenu's own buttons: those its Awake looks up by name, the others' names are guesses
        {
            // A local function rather than a captured value, so every call looks the component up
            // again on the menu object.
            PreparationMenu Menu() => modeMenu.GetComponent<PreparationMenu>();
            var manipulation = Child(modeMenu, "ManipulationButtons");
            Child(manipulation, "ManipulationModeSelector");
            // The tuple's m is captured per iteration, so TranslationButton passes 0 and
            // TeleportButton passes 4.
            foreach (var (name, m) in new[] { ("Translation", 0), ("Rotation", 1), ("Scale", 2), ("Measure", 3), ("Teleport", 4) }) // by ObjectManager.ManipulationMode
                Button(manipulation, name + "Button", () => Menu().OnSwitchManipulationMode(m));
            Button(manipulation, "HideButton", () => Menu().OnHideCurrentObject());
            Button(manipulation, "ShowButton", () => Menu().OnShowCurrentObject());
            Button(manipulation, "EnableButton", () => Menu().OnEnableCurrentObject());
            Button(manipulation, "DisableButton", () => Menu().OnDisableCurrentObject());
            // SelectionButtons holds a single button; the Child call creates the group inline.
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
            // (int)type is the PrimitiveType's own enum value, not its position in this array. The
            // button is named from the value's ToString, giving for example SphereButton.
            foreach (PrimitiveType type in new[] { PrimitiveType.Sphere, PrimitiveType.Capsule, PrimitiveType.Cylinder, PrimitiveType.Cube })
                Button(primitives, type + "Button", () => Menu().OnCreatePrimitive((int)type));
        }
        // Created before the Simulation and Collaboration buttons, which go directly on the menu
        // object rather than under PopupButtons. The mode's popups get their buttons here further
        // below.
        var modeButtons = Child(modeMenu, "PopupButtons");
        // Only the Simulation scene gets the start and stop buttons and the progress display.
        if (mode == Mode.SIMULATION) // the play and stop buttons SimulationMenu shows by the simulation's state
        {
            // Both buttons find SimulationMenu when clicked; the component is added below, after
            // them.
            Button(modeMenu, "StartButton", () => modeMenu.GetComponent<SimulationMenu>().OnStartSimulation());
            Button(modeMenu, "StopButton", () => modeMenu.GetComponent<SimulationMenu>().OnStopSimulation());
            // the simulation's loading progress: a filled bar with its label, the mode's name when idle (names are guesses)
            var progress = Child(gui, "ProgressDisplay");
            // The progress display is a child of GUI, not of the menu. It gets an Image, then a
            // Label child whose Text reads "Simulation", then the displayer component, added after
            // both.
            progress.AddComponent<Image>();
            Child(progress, "Label").AddComponent<Text>().text = "Simulation";
            progress.AddComponent<XdeStudioProgressDisplayer>();
        }
        if (mode == Mode.COLLABORATION) // the synchronisation with the primary (players, then the scene), which CollaborationMenu shows while the simulation is stopped
            Button(modeMenu, "SyncButton", () => modeMenu.GetComponent<CollaborationMenu>().OnSynchronizeClient());
        // The menu class is found by name, under RalmeTor.Studio.UI, in the assembly that declares
        // Menu. Adding it after its buttons and panels lets its Awake find them by name.
        var modeMenuComponent = (Menu)modeMenu.AddComponent(typeof(Menu).Assembly.GetType("RalmeTor.Studio.UI." + StudioPopups.MenuName(mode)));
        // the menus each one closes (the application menu) or freezes (the main and preparation menus) with its own popups
        menu.otherMenus.AddRange(new Menu[] { main, modeMenuComponent });
        // The application menu lists the main and mode menus, and the main menu lists the
        // application and mode menus. Only a PreparationMenu gets the other two in its list; the
        // as-cast skips the other modes' menus.
        main.otherMenus.AddRange(new Menu[] { menu, modeMenuComponent });
        (modeMenuComponent as PreparationMenu)?.otherMenus.AddRange(new Menu[] { menu, main });
        // Popups of no mode go to the main menu after its six MainMenuList entries, so the first
        // one, DiotaExporterPopup, gets id 6. A mode's popups start at id 0 of its own menu, in
        // table order. Each scene builds only the entries with no mode and those of its own mode.
        foreach (var (type, popupMode, children) in StudioPopups.Table)
            if (popupMode == null || popupMode == mode)
            {
                // owner is chosen once per entry and captured together with its id, so the button
                // toggles that menu's popup.
                var owner = popupMode == null ? main : modeMenuComponent;
                // The id is read before the add, so it is the index the popup takes in its owner's
                // list.
                int id = owner.popups.Count;
                var popup = StudioPopups.Build(popups, type, children);
                owner.popups.Add(popup);
                if (popup is WebLoaderPopup web)
                    web.sceneLoaderPopup = loader; // the main menu's scene loader popup, which takes over while a scene loads
                if (popup is HelpPopup help)
                    help.menus = new[] { menuObject.transform, mainObject.transform, modeMenu.transform, gui.transform.Find("ScreenshotButton") }; // the menus whose buttons it lists, and the report menu's screenshot button
                // Buttons follow the <Type>Button pattern, under GUI/MainMenu/PopupButtons for the
                // main menu's popups or under the mode menu's PopupButtons for its own.
                Button(popupMode == null ? mainButtons : modeButtons, type.Name + "Button", () => owner.OpenOrClosePopup(id));
            }
    }

    // A mode's name as its scene and buttons carry it ("02_Preparation": "Preparation"; the enum's
    // aliases make its ToString give any of a value's names).
    public static string ModeName(ApplicationManager.ApplicationMode mode) => ApplicationManager.ApplicationScenes[(int)mode].Substring(3);

    // A click on the control at path (a button, toggle, field or dropdown), or on the control given, sent
    // during the next frame as the event system sends it.
    public static void Click(string path) => Click(Find(path));
    /// <summary>
    /// The path overload resolves the control at once, before anything is queued. The click itself
    /// runs through Next, so it happens during the following host step rather than inside this
    /// call.
    /// </summary>
    public static void Click(GameObject control) => Next(() => ClickNow(control));

    /// <summary>
    /// Only the control's own object receives the click. ExecuteEvents.Execute calls the
    /// IPointerClickHandler components on that GameObject without climbing to its parents.
    /// </summary>
    static void ClickNow(GameObject control) =>
        ExecuteEvents.Execute<IPointerClickHandler>(control, Pointer(), (h, e) => h.OnPointerClick((PointerEventData)e));

    /// <summary>
    /// The result is the found object itself; the Selectable lookup only proves it has one. A path
    /// with no object, or an object without a Selectable, throws InvalidOperationException naming
    /// the path.
    /// </summary>
    static GameObject Find(string path) => GameObject.Find(path)?.GetComponent<Selectable>()?.gameObject ?? throw new System.InvalidOperationException("no control " + path);

    // Text typed in the field as a user types it: the field pressed (the event system selects it: its
    // edit begins, its text all selected), the host's key of each character pressed in a frame of its
    // own (Shift held for a capital, and as on a US keyboard for the characters over digits and
    // punctuation: _ is Shift+Minus), then a click elsewhere (MouseManager's release clears the selected
    // UI object: the edit ends).
    public static void Type(string path, string text) => Type(Find(path), text);
    /// <summary>
    /// One step for the press, one per character through Keys, one for the Mouse0 release and a
    /// final Step. Typing n characters therefore takes n + 3 steps; for example, "ab" takes 5.
    /// </summary>
    public static void Type(GameObject field, string text)
    {
        // The press is posted like a click, so the field is selected, and its edit begun, during
        // that first step.
        Next(() => PressNow(field));
        foreach (char c in text)
        {
            // The index in the shifted set picks the key at the same position in the unshifted
            // set. _ is at index 11, and index 11 of the second string is -, so _ becomes
            // Shift+Minus; @ at index 2 becomes Shift+2.
            int shifted = "~!@#$%^&*()_+{}|:\"<>?".IndexOf(c); // on a US keyboard, Shift on the key of "`1234567890-=[]\\;',./"
            // A character outside the shifted set is lowercased and cast to KeyCode, whose letter,
            // digit and punctuation values equal their lowercase ASCII codes. Shift is held for
            // the shifted set and for upper-case letters, so A is sent as KeyCode.A with Shift.
            Keys((KeyCode)(shifted < 0 ? char.ToLowerInvariant(c) : "`1234567890-=[]\\;',./"[shifted]), shifted >= 0 || char.IsUpper(c));
        }
        // A Mouse0 press and release with no pointer event sent to any control acts as the click
        // elsewhere that ends the edit.
        Keys(KeyCode.Mouse0, false);
        // The final step is where the Mouse0 release, made at the end of Keys, is seen.
        Host.Step();
    }

    /// <summary>
    /// The key goes down, the host steps once, then the key and Shift are released. The release is
    /// only seen in the next step, which the next key or Type's final Step supplies.
    /// </summary>
    static void Keys(KeyCode key, bool shift)
    {
        if (shift) Host.KeyDown(KeyCode.LeftShift);
        Host.KeyDown(key);
        Host.Step();
        Host.KeyUp(key);
        if (shift) Host.KeyUp(KeyCode.LeftShift);
    }

    // The option picked in the dropdown: the dropdown pressed (its list shown), then its option's item.
    public static void Pick(string path, int option) => Pick(Find(path), option);
    /// <summary>
    /// Two separate steps: the first press opens the list, the second presses the item. The item is
    /// expected to be child number option of the Dropdown List object, so option is a zero-based
    /// index.
    /// </summary>
    public static void Pick(GameObject dropdown, int option)
    {
        Next(() => PressNow(dropdown));
        // The Dropdown List lookup runs inside the lambda during the second step, after the first
        // press has shown the list, not when Pick is called.
        Next(() => PressNow(dropdown.transform.Find("Dropdown List").GetChild(option).gameObject));
    }

    // The slider dragged to value: the pointer put on the slider where its value lies, the slider pressed,
    // the pointer moved to where value lies, dragging, then released.
    public static void Slide(string path, float value) => Slide(Find(path), value);
    /// <summary>
    /// The mouse is placed on the slider's current value before the press and on the target value
    /// before the drag, so a reader of the pointer sees a move from one to the other. Down, drag
    /// and up each run in their own step.
    /// </summary>
    public static void Slide(GameObject slider, float value)
    {
        var s = slider.GetComponent<Slider>();
        // Along is computed now, from the value the slider holds at call time, not when the queued
        // press runs.
        Host.MousePosition(Along(s, s.value));
        Next(() => ExecuteEvents.Execute<IPointerDownHandler>(slider, Pointer(), (h, e) => h.OnPointerDown((PointerEventData)e)));
        Host.MousePosition(Along(s, value));
        Next(() => ExecuteEvents.Execute<IDragHandler>(slider, Pointer(), (h, e) => h.OnDrag((PointerEventData)e)));
        Next(() => ExecuteEvents.Execute<IPointerUpHandler>(slider, Pointer(), (h, e) => h.OnPointerUp((PointerEventData)e)));
    }

    // The screen point at value along the slider's rect (a screen-space canvas's world plane).
    static Vector3 Along(Slider slider, float value)
    {
        Rect r = ((RectTransform)slider.transform).rect;
        // The x coordinate is the value's fraction of the slider's range laid along the rect's
        // width, at the rect's vertical centre, then transformed to world space. A 0 to 100 slider
        // whose rect spans x from -50 to 50 puts value 30 at local x = -50 + 100 × 30 / 100 = -20.
        return slider.transform.TransformPoint(new Vector3(r.xMin + r.width * (value - slider.minValue) / (slider.maxValue - slider.minValue), r.center.y, 0));
    }

    // A press of the control: pointer down (the event system selects it), up, then click.
    static void PressNow(GameObject control)
    {
        // Each event gets a fresh PointerEventData. Down, up and click all run in one call, so
        // they land in the same step.
        ExecuteEvents.Execute<IPointerDownHandler>(control, Pointer(), (h, e) => h.OnPointerDown((PointerEventData)e));
        ExecuteEvents.Execute<IPointerUpHandler>(control, Pointer(), (h, e) => h.OnPointerUp((PointerEventData)e));
        ClickNow(control);
    }

    static void Next(Action input)
    {
        // The input is posted to the current SynchronizationContext, then the host steps once;
        // this is the path by which the event runs during the next frame. A thread without a
        // current context fails when Current is dereferenced.
        System.Threading.SynchronizationContext.Current.Post(_ => input(), null);
        Host.Step();
    }

    /// <summary>
    /// The event data is built against EventSystem.current, so a scene must hold an EventSystem
    /// before input is sent; BuildStartScreen and BuildMain each add one. Every event describes a
    /// single left-button click.
    /// </summary>
    static PointerEventData Pointer() => new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, clickCount = 1 };

    // A velocity-based manipulator template: device's velocity drives the body it manipulates, for the client its identity names.
    static RalmeTor.Core.XdeVelocityProvider VelocityManipulator(GameObject go, RalmeTor.Core.XdeVelocityProvider device, ManipulatorManager.MANIPULATOR_TYPE type)
    {
        // All three components go on the template's own object. The device is returned unchanged,
        // so callers can assign it in the same expression.
        go.AddComponent<RalmeTor.Core.XdeVelocityBasedManipulator>().device = device;
        go.AddComponent<XdeManipulatorComplement>().type = type;
        go.AddComponent<XdeNetwork.XdeIdentity>();
        return device;
    }

    public static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        // Parenting with worldPositionStays false keeps the new object's default local position,
        // rotation and scale under its parent.
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    static void Button(GameObject parent, string name, UnityEngine.Events.UnityAction onClick)
    {
        // The button is a fresh child, so two calls with the same name under one parent give two
        // objects.
        var go = Child(parent, name);
        go.AddComponent<Image>(); // a button's background, as the editor makes a button
        // AddListener adds a runtime listener, unlike the persistent listeners Wire adds to the
        // popups' controls.
        go.AddComponent<Button>().onClick.AddListener(onClick);
    }

    /// <summary>
    /// The typed text is dropped: the field's end of edit calls a handler that takes nothing.
    /// </summary>
    static void Input(GameObject parent, string name, UnityEngine.Events.UnityAction onEnd) =>
        Child(parent, name).AddComponent<InputField>().onEndEdit.AddListener(t => onEnd());

    static void Options(GameObject parent, string name, UnityEngine.Events.UnityAction onChanged, params string[] options)
    {
        // Options are appended in order, so an option's index is its position in the argument
        // list. The index chosen is not passed to the handler.
        var dropdown = Child(parent, name).AddComponent<Dropdown>();
        foreach (string o in options)
            dropdown.options.Add(new Dropdown.OptionData(o));
        dropdown.onValueChanged.AddListener(v => onChanged());
    }
}

// The popups each mode scene holds and the menus that open them, as the scenes (engine assets, not
// in the repo) would hold them: a table popup -> mode with the child objects the popup's
// Awake/OnEnable/OpenPopup look up (path:components, %20 for a space in a name) and its controls,
// and one builder. A child naming a handler (path:components=Handler, or =Handler(argument) where
// one control per value calls it) is a control wired to that public handler of the popup as the
// inspector wires a prefab's control: a click, a value change, a field's end of edit (Wire). Each
// public handler of a popup (and of its rows' forwarders) that no code calls and whose body is not
// empty has a control (so do those code calls that a user also runs: the web loader's refresh, the video's
// play/pause/resume/stop, the PD popup's positions tab, the manipulator's scenario toggle, the loaders'
// browse for loading and for saving): a child the code looks up where it reads one (a name's label: the button
// that shows the named object), else a guessed one, written ~path, in the panel its job shows in;
// Popup's own OpenOrClosePopup is every popup's CloseButton (Build). The main menu's popups sit in
// its popups list at the ids its code names; every other popup follows in its menu's list (the
// main menu's for no mode), under GUI/Popups.
public static class StudioPopups
{
    // MainMenu.popups, by index: sceneLoaderPopupId 0, libraryLoaderPopupId 2, sceneReplayPopupId
    // 4, networkPopupId 5 (SceneRecorder replays, SceneSynchronizer); 1 and 3 are not named in
    // the code.
    public static readonly (Type popup, string children)[] MainMenuList =
    {
        (typeof(SceneLoaderPopup), "LoaderFinished/LoadingMessage:Text LoaderIdle/FileName:InputField LoaderOperating/LoadingMessage:Text LoaderOperating/LoadingProgressBar:RectTransform WarningMessage:Text ~LoaderIdle/BrowseButton=OnFileBrowse(false) ~LoaderIdle/SaveBrowseButton=OnFileBrowse(true) ~LoaderIdle/LoadButton=OnFileLoad ~LoaderIdle/SaveButton=OnFileSave ~LoaderOperating/AbortButton=OnAbortCurrentOperation"),
        (typeof(CADLoaderPopup), "LoaderFinished/LoadingMessage:Text LoaderIdle/FileName:InputField LoaderIdle/LeftHandedToggle:Toggle LoaderIdle/QualityDropdown:Dropdown LoaderIdle/ScaleFactorInput:InputField LoaderIdle/ZUpToggle:Toggle LoaderOperating/LoadingMessage:Text LoaderOperating/LoadingProgressBar:RectTransform WarningMessage:Text"), // guess
        (typeof(LibraryLoaderPopup), "LoaderFinished/LoadingMessage:Text LoaderIdle/FileName:InputField LoaderIdle/TargetName:Text LoaderOperating/LoadingMessage:Text LoaderOperating/LoadingProgressBar:RectTransform WarningMessage:Text ~LoaderIdle/BrowseButton=OnFileBrowse(false) ~LoaderIdle/SaveBrowseButton=OnFileBrowse(true) ~LoaderIdle/LoadButton=OnFileLoad ~LoaderIdle/SaveButton=OnFileSave ~LoaderOperating/AbortButton=OnAbortCurrentOperation"),
        (typeof(RecordPopup), "RecordBrowseInput:InputField RecordTime:Text RecorderIdle RecorderRecord WarningMessage:Text ~RecorderIdle/BrowseButton=OnRecordFileBrowse ~RecorderIdle/RecordButton=OnStartRecording ~RecorderRecord/StopButton=OnStopRecording"), // guess
        (typeof(ReplayPopup), "ReplayBrowseInput:InputField ReplayMaxTime:Text ReplaySlider:Slider=OnGoToFrame ReplayTime:Text ReplayerIdle ReplayerPause ReplayerReplay ReplayerWebFetching/ReplayWebFetchingMessage:Text WarningMessage:Text ~ReplayerIdle/BrowseButton=OnReplayFileBrowse ~ReplayerIdle/PlayButton=OnStartReplay ~ReplayerReplay/PauseButton=OnPauseReplay ~ReplayerReplay/StopButton=OnStopReplay ~ReplayerPause/ResumeButton=OnResumeReplay ~ReplayerPause/StopButton=OnStopReplay"),
        (typeof(NetworkPopup), "LoaderFinished/LoadingMessage:Text LoaderIdle/ClientMbpsValue:Text LoaderIdle/PeersValue:Text LoaderIdle/SyncAllButton=OnSynchronizeAllClients LoaderIdle/SyncAllLabel LoaderOperating/LoadingMessage:Text LoaderOperating/LoadingProgressBar:RectTransform ~LoaderOperating/AbortButton=OnAbortCurrentOperation"),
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
    // Simulation panel has empty handlers: Preparation only. No control for DoosanPopup's
    // OnConnect/OnDisconnect and URPopup's OnStartController/OnStopController, whose bodies only await
    // a finished task, nor for RobotPDControllerPopup's RobotPositions/Button, whose handler
    // (OnSetJointValues) the popup's own code calls (its automatic send toggle sends the positions).
    const string CollisionMonitorChildren = "MonitorId:Text None Title:Text Valid/Display/ShowToggle:Toggle=OnShowDisplay Valid/MonitorCount:Text Valid/MonitorName:InputField=OnSetMonitorName Valid/Prepa/ModeDropdown:Dropdown=OnSetMonitorMode Valid/Prepa/ShowAtStartToggle:Toggle=OnShowDisplayAtStart Valid/Target/TargetName:Text Valid/Target/Valid Valid/Targets1Text:Text=OnTiltBodiesInFirstGroup Valid/Targets2Text:Text=OnTiltBodiesInSecondGroup ~None/CreateButton=OnCreateMonitor ~Valid/DeleteButton=OnDeleteMonitor ~Valid/Target/Valid/AddTargets1Button=OnAddBodyInFirstGroup ~Valid/Target/Valid/AddTargets2Button=OnAddBodyInSecondGroup ~Valid/Target/Valid/RemoveTargets1Button=OnRemoveBodyInFirstGroup ~Valid/Target/Valid/RemoveTargets2Button=OnRemoveBodyInSecondGroup ~Valid/ClearTargets1Button=OnClearBodiesInFirstGroup ~Valid/ClearTargets2Button=OnClearBodiesInSecondGroup ~NextButton=OnNextMonitor ~PreviousButton=OnPreviousMonitor";
    /// <summary>
    /// Shared by the robot monitor popups of three modes.
    /// Valid/EffortDisplay:Toggle=OnDisplayEffort builds Valid, then EffortDisplay under it with a
    /// Toggle wired to OnDisplayEffort. The pain map gets twelve RawImages each for energy and for
    /// force. The torque rows come from the prefab the popup's References entry assigns.
    /// </summary>
    const string RobotMonitorChildren = "MonitorId:Text None Valid/EffectorName:Text=OnTiltEffector Valid/EffortDisplay:Toggle=OnDisplayEffort Valid/EffortMax:InputField=OnSetEffortMax Valid/EffortScale:InputField=OnSetDisplayEffortScale Valid/EffortValue:Text Valid/FrameName:Text=OnTiltFrame Valid/KineticEnergyDisplay:Toggle=OnDisplayKineticEnergy Valid/KineticEnergyMax:InputField=OnSetEnergyMax Valid/KineticEnergyScale:InputField=OnSetDisplayKineticEnergyScale Valid/KineticEnergyValue:Text Valid/ManipDisplay:Toggle=OnDisplayManip Valid/ManipScale:InputField=OnSetDisplayManipScale Valid/MassDisplay:Toggle=OnDisplayMass Valid/MassScale:InputField=OnSetDisplayMassScale Valid/MonitorCount:Text Valid/MonitorName:InputField=OnSetMonitorName Valid/PainMap/EnergyImages/Image1:RawImage Valid/PainMap/ForceImages/Image1:RawImage Valid/Prepa Valid/Pressure/PressureArea:InputField=OnSetPressureArea Valid/Pressure/PressureMax:InputField=OnSetPressureMax Valid/Pressure/PressureValue:Text Valid/ProjectedMassDisplay:Toggle=OnDisplayProjectedMass Valid/ProjectedMassScale:InputField=OnSetDisplayProjectedMassScale Valid/ProjectedMassValue:Text Valid/RootName:Text=OnTiltRoot Valid/SensorName:Text=OnTiltSensor Valid/Simu/FileName:InputField Valid/Simu/IsExporting Valid/Simu/IsNotExporting Valid/ToolVelocityDisplay:Toggle=OnDisplayToolVelocity Valid/ToolVelocityMax:InputField=OnSetVelocityMax Valid/ToolVelocityScale:InputField=OnSetDisplayToolVelocityScale Valid/ToolVelocityValue:Text Valid/Torques Valid/PainMap/EnergyImages/Image2:RawImage Valid/PainMap/EnergyImages/Image3:RawImage Valid/PainMap/EnergyImages/Image4:RawImage Valid/PainMap/EnergyImages/Image5:RawImage Valid/PainMap/EnergyImages/Image6:RawImage Valid/PainMap/EnergyImages/Image7:RawImage Valid/PainMap/EnergyImages/Image8:RawImage Valid/PainMap/EnergyImages/Image9:RawImage Valid/PainMap/EnergyImages/Image10:RawImage Valid/PainMap/EnergyImages/Image11:RawImage Valid/PainMap/EnergyImages/Image12:RawImage Valid/PainMap/ForceImages/Image2:RawImage Valid/PainMap/ForceImages/Image3:RawImage Valid/PainMap/ForceImages/Image4:RawImage Valid/PainMap/ForceImages/Image5:RawImage Valid/PainMap/ForceImages/Image6:RawImage Valid/PainMap/ForceImages/Image7:RawImage Valid/PainMap/ForceImages/Image8:RawImage Valid/PainMap/ForceImages/Image9:RawImage Valid/PainMap/ForceImages/Image10:RawImage Valid/PainMap/ForceImages/Image11:RawImage Valid/PainMap/ForceImages/Image12:RawImage ~NextButton=OnNextMonitor ~PreviousButton=OnPreviousMonitor ~Valid/Prepa/SetRootButton=OnSetRoot ~Valid/Prepa/SetEffectorButton=OnSetEffector ~Valid/Prepa/SetFrameButton=OnSetFrame ~Valid/Prepa/SetSensorButton=OnSetSensor ~None/AddButton=OnAddMonitor ~Valid/Prepa/RemoveButton=OnRemoveMonitor ~Valid/Simu/IsNotExporting/StartExportButton=OnStartExport ~Valid/Simu/IsExporting/StopExportButton=OnStopExport ~Valid/Simu/WriteLineButton=OnWriteLine ~Valid/Simu/BrowseButton=OnBrowseExportFile ~Valid/ShowTorquesButton=OnShowTorques";
    /// <summary>
    /// Valid/Buttons/ExportButton:Button names its Button explicitly. The Record buttons carry a
    /// handler but no Selectable, so Wire gives each an Image and a Button.
    /// </summary>
    const string RobotTrajectoryRecorderChildren = "None TargetPreparation/RobotName:Text TargetPreparation/TargetInfo:Text TargetPreparation/TargetName:Text TargetSimulation/RecorderName:Text Valid/Buttons/ExportButton:Button=OnExportTrajectory Valid/Buttons/Record/PauseRecordButton=OnPauseRecording Valid/Buttons/Record/ResumeRecordButton=OnResumeRecording Valid/Buttons/Record/StartRecordButton=OnStartRecording Valid/Buttons/Record/StopRecordButton=OnStopRecording Valid/Create Valid/Params/FileName:InputField Valid/Params/Period:InputField=OnSetPeriod Valid/Params/RecordAtStartToggle:Toggle=OnSetTrajRecordAtStart Valid/Params/SaveAtStopToggle:Toggle=OnSetTrajSaveAtStop Valid/WarningMessage:Text ~TargetSimulation/ScrollDownButton=OnScrollDownTraj ~TargetSimulation/ScrollUpButton=OnScrollUpTraj ~None/AddButton=OnAddRecorder ~Valid/Create/RemoveButton=OnRemoveRecorder ~Valid/Buttons/ClearButton=OnClearRecording ~Valid/Params/BrowseButton=OnBrowseExportFile";
    /// <summary>
    /// A constant in parentheses becomes the stored argument: Mono passes true and Stereo false to
    /// OnChangeCameraType, while the choose buttons pass 1 or 0 to OnSwitchSelectionModeAndConfirm.
    /// CloseButton appears here without a handler, and the item Build appends reuses that same
    /// child.
    /// </summary>
    const string CameraChildren = "Cameras/Id:Text Cameras/None Cameras/Valid/Active:Toggle=OnChangeActivation Cameras/Valid/Count:Text Cameras/Valid/DeleteButton=OnDeleteCamera Cameras/Valid/FieldOfView/Slider:Slider=OnChangeFieldOfViewSlider Cameras/Valid/FieldOfView/Value:InputField=OnChangeFieldOfView Cameras/Valid/Height/Value:InputField=OnChangeHeight Cameras/Valid/Left/Value:InputField=OnChangeLeft Cameras/Valid/Name/Value:InputField=OnChangeName Cameras/Valid/Preview/CreatePreview=OnCreatePreview Cameras/Valid/Preview/QuitPreview=OnQuitPreview Cameras/Valid/Preview/SelectPreview=OnSelectPreview Cameras/Valid/Recommanded/Name:Text=OnTiltTarget(true) Cameras/Valid/Target/TargetChoose Cameras/Valid/Target/TargetIdle/TargetTilt=OnTiltTarget(false) Cameras/Valid/Target/TargetName:Text Cameras/Valid/Top/Value:InputField=OnChangeTop Cameras/Valid/Type/Mono:Image,Text=OnChangeCameraType(true) Cameras/Valid/Type/Stereo:Image,Text=OnChangeCameraType(false) Cameras/Valid/Width/Value:InputField=OnChangeWidth CloseButton ~Cameras/Valid/Target/TargetIdle/ChooseButton=OnSwitchSelectionModeAndConfirm(1) ~Cameras/Valid/Target/TargetChoose/ConfirmButton=OnSwitchSelectionModeAndConfirm(0) ~Cameras/Valid/Target/TargetChoose/CancelButton=OnSwitchSelectionModeAndCancel(0) ~Cameras/Valid/Recommanded/ConfirmButton=OnSwitchSelectionModeAndConfirmPrefered(0) ~Cameras/None/CreateButton=OnCreateCamera ~Cameras/IncrButton=OnChangeCurrentIncr ~Cameras/DecrButton=OnChangeCurrentDecr";
    /// <summary>
    /// Several controls may share one handler: the four colour fields all call OnSetDistColor when
    /// their edit ends.
    /// </summary>
    const string DistanceChildren = "MonitorId:Text None Title:Text Valid/Display/ColorA:InputField=OnSetDistColor Valid/Display/ColorB:InputField=OnSetDistColor Valid/Display/ColorG:InputField=OnSetDistColor Valid/Display/ColorR:InputField=OnSetDistColor Valid/Display/DistanceIndicator/Value:Text Valid/Display/DistanceToggle:Toggle=OnShowDistance Valid/Display/WarningDistance:InputField=OnSetWarningDistance Valid/Display/Width:InputField=OnSetDistWidth Valid/MonitorCount:Text Valid/MonitorName:InputField=OnSetMonitorName Valid/Prepa Valid/Target/TargetName:Text Valid/Target/Valid Valid/Targets1Text:Text=OnTiltBodiesInFirstGroup Valid/Targets2Text:Text=OnTiltBodiesInSecondGroup ~None/CreateButton=OnCreateMonitor ~Valid/DeleteButton=OnDeleteMonitor ~Valid/Target/Valid/AddTargets1Button=OnAddBodyInFirstGroup ~Valid/Target/Valid/AddTargets2Button=OnAddBodyInSecondGroup ~Valid/Target/Valid/RemoveTargets1Button=OnRemoveBodyInFirstGroup ~Valid/Target/Valid/RemoveTargets2Button=OnRemoveBodyInSecondGroup ~Valid/ClearTargets1Button=OnClearBodiesInFirstGroup ~Valid/ClearTargets2Button=OnClearBodiesInSecondGroup ~NextButton=OnNextMonitor ~PreviousButton=OnPreviousMonitor";
    /// <summary>
    /// Creation buttons pass their constant to OnCreateManipulator.
    /// Manipulator/Valid/Camera/PlayerFrameButton appears both as the parent of three images and
    /// with its own handler. Children reuses the first object for both, so the images and the
    /// button are one hierarchy.
    /// </summary>
    const string ManipulationChildren = "CloseButton Manipulator/Container:RectTransform Manipulator/Id:Text Manipulator/None/VirtuoseButton=OnCreateManipulator(4) Manipulator/Valid/AttachAtStartup/Toggle:Toggle=OnChangeAttachAtStartup Manipulator/Valid/AttachDetach Manipulator/Valid/Camera/Count:Text Manipulator/Valid/Camera/Id:Text Manipulator/Valid/Camera/Name:InputField Manipulator/Valid/Camera/PlayerFrameButton/BaseFrameImage Manipulator/Valid/Camera/PlayerFrameButton/Eye2DFrameImage Manipulator/Valid/Camera/PlayerFrameButton/EyeFrameImage Manipulator/Valid/Count:Text Manipulator/Valid/DeleteButton=OnDeleteManipulator Manipulator/Valid/Keyboard/Inputs/Back:InputField Manipulator/Valid/Keyboard/Inputs/Down:InputField Manipulator/Valid/Keyboard/Inputs/Front:InputField Manipulator/Valid/Keyboard/Inputs/Left:InputField Manipulator/Valid/Keyboard/Inputs/Right:InputField Manipulator/Valid/Keyboard/Inputs/Up:InputField Manipulator/Valid/PlayerId:Dropdown=OnChangePlayerIndex Manipulator/Valid/Recommended/Choose/Confirm=OnSwitchSelectionModeAndConfirmRobot(0) Manipulator/Valid/Recommended/Name:Text=OnTiltRobot Manipulator/Valid/Scenario/ScenarioCount:Text Manipulator/Valid/Scenario/ScenarioId:Text Manipulator/Valid/Scenario/ScenarioName:Text Manipulator/Valid/Spacemouse/AngularSpeed/Value:InputField=OnChangeAngularSpeedGain Manipulator/Valid/Spacemouse/DominatingMode/Toggle:Toggle=OnChangeDominatingMode Manipulator/Valid/Spacemouse/LinearSpeed/Value:InputField=OnChangeLinearSpeedGain Manipulator/Valid/Spacemouse/SpacemouseType:Text Manipulator/Valid/SteamVr/Inputs/AngularScale:InputField=OnChangeSteamVrAngularScale Manipulator/Valid/SteamVr/Inputs/DropdownControllerLeftAxisX:Dropdown=OnChangeSteamVrControllerLeftAxisX Manipulator/Valid/SteamVr/Inputs/DropdownControllerLeftAxisY:Dropdown=OnChangeSteamVrControllerLeftAxisY Manipulator/Valid/SteamVr/Inputs/DropdownControllerRightAxisX:Dropdown=OnChangeSteamVrControllerRightAxisX Manipulator/Valid/SteamVr/Inputs/DropdownControllerRightAxisY:Dropdown=OnChangeSteamVrControllerRightAxisY Manipulator/Valid/SteamVr/Inputs/LinearScale:InputField=OnChangeSteamVrLinearScale Manipulator/Valid/Target/Choose Manipulator/Valid/Target/Idle/TargetTilt=OnTiltTarget Manipulator/Valid/Target/Name:Text Manipulator/Valid/TargetAccordingScenario:Toggle=OnChangeTargetAccordingScenario Manipulator/Valid/VelocityProvider/Inputs/Angular/ValueX:InputField=OnChangeCVPVelocity Manipulator/Valid/VelocityProvider/Inputs/Angular/ValueY:InputField=OnChangeCVPVelocity Manipulator/Valid/VelocityProvider/Inputs/Angular/ValueZ:InputField=OnChangeCVPVelocity Manipulator/Valid/VelocityProvider/Inputs/Linear/ValueX:InputField=OnChangeCVPVelocity Manipulator/Valid/VelocityProvider/Inputs/Linear/ValueY:InputField=OnChangeCVPVelocity Manipulator/Valid/VelocityProvider/Inputs/Linear/ValueZ:InputField=OnChangeCVPVelocity Manipulator/Valid/Virtuose/Address/Test:Image,Text=OnTestVirtuoseConnection Manipulator/Valid/Virtuose/Address/Value:InputField=OnChangeVirtuoseAddress Manipulator/Valid/Virtuose/BaseFrame/AdvancedView:Toggle=OnChangeVirtuoseBaseFrame Manipulator/Valid/Virtuose/BaseFrame/BFx:InputField=OnChangeVirtuoseBaseFrame Manipulator/Valid/Virtuose/BaseFrame/BFy:InputField=OnChangeVirtuoseBaseFrame Manipulator/Valid/Virtuose/BaseFrame/BFz:InputField=OnChangeVirtuoseBaseFrame Manipulator/Valid/Virtuose/BaseFrame/Label:Text Manipulator/Valid/Virtuose/Buttons/Attach/Value:InputField=OnChangeVirtuoseButtons Manipulator/Valid/Virtuose/Buttons/Claw+/Value:InputField=OnChangeVirtuoseClawConfiguration Manipulator/Valid/Virtuose/Buttons/Claw-/Value:InputField=OnChangeVirtuoseClawConfiguration Manipulator/Valid/Virtuose/Buttons/ClawLock/Value:InputField=OnChangeVirtuoseButtons Manipulator/Valid/Virtuose/Buttons/Detach/Value:InputField=OnChangeVirtuoseButtons Manipulator/Valid/Virtuose/ClawAngle/ClawMax:InputField=OnChangeVirtuoseClawConfiguration Manipulator/Valid/Virtuose/ClawAngle/ClawMin:InputField=OnChangeVirtuoseClawConfiguration Manipulator/Valid/Virtuose/ClawAngle/TriggerInput:InputField=OnChangeVirtuoseClawConfiguration Manipulator/Valid/Virtuose/ClawAngle/TriggerSource:Dropdown=OnChangeVirtuoseClawConfiguration Manipulator/Valid/Virtuose/Configuration/Current:Dropdown=OnLoadConfiguration Manipulator/Valid/Virtuose/Configuration/NewName:InputField Manipulator/Valid/Virtuose/ForceControl/Value:InputField=OnChangeVirtuoseForceFactor Manipulator/Valid/Virtuose/Gains/Br:InputField=OnChangeVirtuoseGains Manipulator/Valid/Virtuose/Gains/Bt:InputField=OnChangeVirtuoseGains Manipulator/Valid/Virtuose/Gains/Kr:InputField=OnChangeVirtuoseGains Manipulator/Valid/Virtuose/Gains/Kt:InputField=OnChangeVirtuoseGains Manipulator/Valid/Virtuose/SpeedControl/Rotation/Toogle:Toggle=OnChangeVirtuoseSpeed Manipulator/Valid/Virtuose/SpeedControl/Rotation/Value:InputField=OnChangeVirtuoseSpeed Manipulator/Valid/Virtuose/SpeedControl/SpeedFactor/Value:InputField=OnChangeVirtuoseSpeed Manipulator/Valid/Virtuose/SpeedControl/Translation/Toogle:Toggle=OnChangeVirtuoseSpeed Manipulator/Valid/Virtuose/SpeedControl/Translation/Value:InputField=OnChangeVirtuoseSpeed ~Manipulator/None/CustomVelocityProviderButton=OnCreateManipulator(1) ~Manipulator/None/KeyboardButton=OnCreateManipulator(2) ~Manipulator/None/SpacemouseButton=OnCreateManipulator(3) ~Manipulator/None/SteamVrButton=OnCreateManipulator(5) ~Manipulator/ScrollDownButton=OnScrollDownManipulator ~Manipulator/ScrollUpButton=OnScrollUpManipulator ~Manipulator/Valid/Target/Idle/ChooseButton=OnSwitchSelectionModeAndConfirm(7) ~Manipulator/Valid/Target/Choose/ConfirmButton=OnSwitchSelectionModeAndConfirm(0) ~Manipulator/Valid/Target/Choose/CancelButton=OnSwitchSelectionModeAndCancel(0) ~Manipulator/Valid/AttachDetach/AttachButton=OnAttachManipulator ~Manipulator/Valid/AttachDetach/DetachButton=OnDetachManipulator ~Manipulator/Valid/Camera/ScrollDownButton=OnScrollDownCamera ~Manipulator/Valid/Camera/ScrollUpButton=OnScrollUpCamera Manipulator/Valid/Camera/PlayerFrameButton=OnChangeUseEyeFrame ~Manipulator/Valid/Camera/RefreshButton=OnRefreshCamera ~Manipulator/Valid/Scenario/IdUpButton=OnScrollScenarioIdUp ~Manipulator/Valid/Scenario/IdDownButton=OnScrollScenarioIdDown ~Manipulator/Valid/Virtuose/Configuration/CreateButton=OnCreateVirtuoseConfiguration ~Manipulator/Valid/Virtuose/Configuration/OverwriteButton=OnOverwriteVirtuoseConfiguration ~Manipulator/Valid/Virtuose/Configuration/RemoveButton=OnRemoveVirtuoseConfiguration ~Manipulator/Valid/Virtuose/Configuration/ExportButton=OnExportVirtuoseConfigurations";
    /// <summary>
    /// OnTiltWorldNode appears both bare and with 0 to 2. Wire picks the overload by parameter
    /// count: the parameterless one for the bare name, the one-parameter one when a constant is
    /// given.
    /// </summary>
    const string PlayerCalibrationChildren = "None PlayerTitle/PlayerId:Text Valid/DisableButton=OnDisableCalibrationTool Valid/EnableButton=OnEnableCalibrationTool Valid/FileName:InputField Valid/Frame/Prepa/WorldNodeName:Text=OnTiltWorldNode Valid/Frame/Simu Valid/ModePanel/Mode:Dropdown=OnSetCalibToolMode Valid/Model/Select/TargetName:Text Valid/Model/ShowHide Valid/Points/Prepa/WorldNodeName1:Text=OnTiltWorldNode(0) Valid/Points/Prepa/WorldNodeName2:Text=OnTiltWorldNode(1) Valid/Points/Prepa/WorldNodeName3:Text=OnTiltWorldNode(2) Valid/Points/Simu/CalibPointId:Text ~PlayerTitle/IdUpButton=OnScrollPlayerIdUp ~PlayerTitle/IdDownButton=OnScrollPlayerIdDown ~Valid/Frame/Prepa/SetButton=OnSetWorldNodeToCurrentTarget ~Valid/Points/Prepa/SetButton1=OnSetWorldNodeToCurrentTarget(0) ~Valid/Points/Prepa/SetButton2=OnSetWorldNodeToCurrentTarget(1) ~Valid/Points/Prepa/SetButton3=OnSetWorldNodeToCurrentTarget(2) ~Valid/Points/Simu/ResetButton=OnResetCalibrationTool ~Valid/Points/Simu/NewPointButton=OnNewCalibrationPoint ~Valid/CalibrateButton=OnCalibrate ~Valid/BrowseButton=OnFileBrowse ~Valid/SaveButton=OnSaveCalibration ~Valid/LoadButton=OnLoadCalibration ~Valid/Model/Select/SelectButton=OnSelectModel ~Valid/Model/ShowHide/ShowButton=OnShowModel ~Valid/Model/ShowHide/HideButton=OnHideModel";
    /// <summary>
    /// Three create and three remove buttons pass 0 to 2 to one handler each.
    /// </summary>
    const string PlayerTrajectoryChildren = "None PlayerTitle/PlayerId:Text Valid/Create/CreateButton1=OnCreateRecorder(0) Valid/Create/CreateButton2=OnCreateRecorder(1) Valid/Create/CreateButton3=OnCreateRecorder(2) Valid/Create/RecordAtStartToggle:Toggle=OnSetRecordAtStart Valid/Create/RemoveButton1=OnRemoveRecorder(0) Valid/Create/RemoveButton2=OnRemoveRecorder(1) Valid/Create/RemoveButton3=OnRemoveRecorder(2) Valid/Trajectory/FileName:InputField Valid/Trajectory/Record/PauseRecordButton=OnPauseRecording Valid/Trajectory/Record/ResumeRecordButton=OnResumeRecording Valid/Trajectory/Record/StartRecordButton=OnStartRecording Valid/Trajectory/Record/StopRecordButton=OnStopRecording Valid/Trajectory/ShowTraj:Toggle=OnShowTrajectory Valid/Trajectory/ShowTrajFrames:Toggle=OnShowFrames Valid/WarningMessage:Text ~PlayerTitle/IdUpButton=OnScrollPlayerIdUp ~PlayerTitle/IdDownButton=OnScrollPlayerIdDown ~Valid/Trajectory/Record/ClearRecordButton=OnClearRecording ~Valid/Trajectory/BrowseButton=OnExportFileBrowse ~Valid/Trajectory/ExportButton=OnExportTrajectory";
    /// <summary>
    /// The :RectTransform suffixes add nothing, because every object Children creates already has
    /// one. RobotPositions/Button is built without a handler.
    /// </summary>
    const string RobotPDControllerChildren = "Container:RectTransform Container/RobotNone Container/RobotValid/RobotGains/ActivateAll=OnSetAllActivations Container/RobotValid/RobotGains/GainButton=OnSendGain Container/RobotValid/RobotName:Text Container/RobotValid/RobotPositions/Button Container/RobotValid/RobotPositions/CopyPosition:Text=OnCopyPositions Container/RobotValid/RobotPositions/Toggle:Toggle=OnTooglePositionAutoUpdate Separator:RectTransform ~Container/ScrollDownButton=OnScrollDown ~Container/ScrollUpButton=OnScrollUp ~Container/RobotValid/PositionsTab=OnShowPositionPanels ~Container/RobotValid/GainsTab=OnShowGainPanels ~Container/RobotValid/RobotGains/ActivationButton=OnSendActivation";
    /// <summary>
    /// A file field, the scenario text, a pictures toggle, and browse and save buttons whose names
    /// the popup's code doesn't give.
    /// </summary>
    const string ScenarioListenerChildren = "File:InputField ScenarioText:Text TakePictures:Toggle=OnEnablePictures WarningMessage:Text ~BrowseButton=OnFileBrowse ~SaveButton=OnFileSave";
    /// <summary>
    /// Each of the three level areas has Idle and Choose panels whose buttons pass the area index 0
    /// to 2.
    /// </summary>
    const string SafetyZoneChildren = "CloseButton None Target/TargetName:Text TitlePanel/SensorCount:Text TitlePanel/SensorId:Text Valid/LevelArea1/LevelAreaChoose Valid/LevelArea1/LevelAreaIdle Valid/LevelArea1/LevelAreaName:Text=OnTiltArea(0) Valid/LevelArea2/LevelAreaChoose Valid/LevelArea2/LevelAreaIdle Valid/LevelArea2/LevelAreaName:Text=OnTiltArea(1) Valid/LevelArea3/LevelAreaChoose Valid/LevelArea3/LevelAreaIdle Valid/LevelArea3/LevelAreaName:Text=OnTiltArea(2) Valid/Prepa/AddLevel1=OnAddSensorLevel(0) Valid/Prepa/AddLevel2=OnAddSensorLevel(1) Valid/Prepa/AddLevel3=OnAddSensorLevel(2) Valid/Prepa/CollidersText:Text Valid/Prepa/RemoveLevel1=OnRemoveSensorLevel(0) Valid/Prepa/RemoveLevel2=OnRemoveSensorLevel(1) Valid/Prepa/RemoveLevel3=OnRemoveSensorLevel(2) Valid/SafetyTarget/SafetyTargetChoose Valid/SafetyTarget/SafetyTargetIdle Valid/SafetyTarget/SafetyTargetName:Text Valid/Simu/LevelText1:Text Valid/Simu/LevelText2:Text Valid/Simu/LevelText3:Text ~Valid/SafetyTarget/SafetyTargetIdle/ChooseButton=OnBeginChooseTarget ~Valid/SafetyTarget/SafetyTargetChoose/AddButton=OnAddTarget ~Valid/SafetyTarget/SafetyTargetChoose/RemoveButton=OnRemoveTarget ~Valid/SafetyTarget/SafetyTargetChoose/CancelButton=OnCancelChooseTarget ~None/CreateButton=OnCreateSensor ~Valid/Prepa/DeleteButton=OnDeleteSensor ~Valid/SafetyTarget/SafetyTargetIdle/ClearButton=OnClearSensorTargets ~TitlePanel/NextButton=OnNextSensor ~TitlePanel/PreviousButton=OnPreviousSensor ~Valid/LevelArea1/LevelAreaIdle/ChooseButton=OnBeginChooseArea(0) ~Valid/LevelArea2/LevelAreaIdle/ChooseButton=OnBeginChooseArea(1) ~Valid/LevelArea3/LevelAreaIdle/ChooseButton=OnBeginChooseArea(2) ~Valid/LevelArea1/LevelAreaChoose/ConfirmButton=OnSetArea(0) ~Valid/LevelArea2/LevelAreaChoose/ConfirmButton=OnSetArea(1) ~Valid/LevelArea3/LevelAreaChoose/ConfirmButton=OnSetArea(2) ~Valid/LevelArea1/LevelAreaChoose/CancelButton=OnCancelChooseArea ~Valid/LevelArea2/LevelAreaChoose/CancelButton=OnCancelChooseArea ~Valid/LevelArea3/LevelAreaChoose/CancelButton=OnCancelChooseArea";
    /// <summary>
    /// Shared by the Preparation and Simulation trajectory popups. Width and the four colour fields
    /// call their setters when their edit ends.
    /// </summary>
    const string TrajectoryChildren = "None Target/TargetInfo:Text Target/TargetName:Text TitlePanel/TrajCount:Text TitlePanel/TrajId:Text Valid/Create/RecordAtStartToggle:Toggle=OnSetTrajRecordAtStart Valid/Trajectory/ColorA:InputField=OnSetTrajColor Valid/Trajectory/ColorB:InputField=OnSetTrajColor Valid/Trajectory/ColorG:InputField=OnSetTrajColor Valid/Trajectory/ColorR:InputField=OnSetTrajColor Valid/Trajectory/FileName:InputField Valid/Trajectory/Record/PauseRecordButton=OnPauseRecording Valid/Trajectory/Record/ResumeRecordButton=OnResumeRecording Valid/Trajectory/Record/StartRecordButton=OnStartRecording Valid/Trajectory/Record/StopRecordButton=OnStopRecording Valid/Trajectory/ShowTraj:Toggle=OnSwitchShowTraj Valid/Trajectory/ShowTrajFrames:Toggle=OnSwitchShowTrajFrames Valid/Trajectory/ShowTrajVel:Toggle=OnSwitchShowTrajVel Valid/Trajectory/Width:InputField=OnSetTrajWidth Valid/WarningMessage:Text ~TitlePanel/ScrollDownButton=OnScrollDownTraj ~TitlePanel/ScrollUpButton=OnScrollUpTraj ~None/AddButton=OnAddTrajectoryRecorder ~Valid/Create/RemoveButton=OnRemoveTrajectoryRecorder ~Valid/Trajectory/Record/ClearRecordButton=OnClearRecording ~Valid/Trajectory/BrowseButton=OnExportFileBrowse ~Valid/Trajectory/ExportButton=OnExportTrajectory";

    /// <summary>
    /// Entry order decides ids. Within each owning menu, popups are numbered in the order they
    /// appear here, after MainMenuList's six for the main menu. A type may appear under several
    /// modes, and each mode scene builds its own instance from its entry.
    /// </summary>
    public static readonly (Type popup, Mode? mode, string children)[] Table =
    {
        (typeof(DiotaExporterPopup), null, "ExporterFinished/ExportingMessage:Text ExporterIdle/CardJobsColorPanel/CardJobsColor:Image ExporterIdle/ExportButton=OnFileExport ExporterIdle/FileNamePanel/FileName:Text ExporterIdle/TrackingModelPanel/TrackingModelName:Text ExporterOperating/ExportingMessage:Text ExporterOperating/ExportingProgressBar:RectTransform WarningMessage:Text ~ExporterIdle/FileNamePanel/BrowseButton=OnFileBrowse ~ExporterOperating/AbortButton=OnAbortCurrentOperation ~ExporterIdle/TrackingModelPanel/ChooseButton=OnChooseDiotaTrackingModel ~ExporterIdle/CardJobsColorPanel/ChooseButton=OnChooseJobCardsColor"),
        (typeof(EnvironmentPopup), null, "Env0:Outline=OnSwitchEnvironment(-1) Env1:Outline=OnSwitchEnvironment(0) Env2:Outline=OnSwitchEnvironment(1) Env3:Outline=OnSwitchEnvironment(2) Env4:Outline=OnSwitchEnvironment(3) Env5:Outline=OnSwitchEnvironment(4)"),
        (typeof(HelpPopup), null, "Container:RectTransform"),
        (typeof(HistoryPopup), null, "File:InputField HistoryText:Text WarningMessage:Text ~BrowseButton=OnFileBrowse ~SaveButton=OnFileSave ~ClearAllButton=OnClearAll"),
        (typeof(LogPopup), null, "Valid/ComponentList/Scroll%20View/Viewport/Content Valid/FileName/Value:InputField ~Valid/StartRecordingButton=OnStartRecordingLog ~Valid/StopRecordingButton=OnStopRecordingLog"),
        (typeof(MetadataLoaderPopup), null, "FilePanel/FileName:InputField ImportPanel/ImportProcessToggle:Toggle ImportPanel/ImportProductToggle:Toggle MetadataPanel/ProcessValue:Text MetadataPanel/ProductValue:Text ScenePanel/ProcessValue:Text ScenePanel/ProductValue:Text TargetName:Text WarningMessage:Text ~FilePanel/BrowseButton=OnFileBrowse ~ImportPanel/ImportButton=OnFileImport ~FilePanel/ExportButton=OnFileExport ~MetadataPanel/ClearButton=OnClearMetadata ~MetadataPanel/ApplyButton=OnApplyMetadata ~ScenePanel/ExtractButton=OnExtractMetadata ~ScenePanel/ClearProductsButton=OnClearProducts ~ScenePanel/ClearProcessesButton=OnClearProcesses"),
        (typeof(PclLoaderPopup), null, "LoaderFinished/LoadingMessage:Text LoaderIdle/FileName:InputField LoaderOperating/LoadingMessage:Text LoaderOperating/LoadingProgressBar:RectTransform WarningMessage:Text ~LoaderIdle/BrowseButton=OnFileBrowse ~LoaderIdle/ImportButton=OnFileImport ~LoaderOperating/CancelButton=OnCancelImport"),
        (typeof(URInstallationParserPopup), null, "File:InputField ParserText:Text TargetName:Text WarningMessage:Text ~BrowseButton=OnFileBrowse"),
        (typeof(UrdfImporterPopup), null, "LoaderFinished/LoadingMessage:Text LoaderIdle/FileName:InputField LoaderIdle/TargetName:Text WarningMessage:Text ~LoaderIdle/BrowseButton=OnFileBrowse ~LoaderIdle/ImportButton=OnFileImport ~LoaderIdle/ExportButton=OnFileExport"),
        (typeof(WebLoaderPopup), null, "Buttons InfoMessage RecordFiles:Dropdown SceneFiles:Dropdown WarningMessage:Text WebAddress:InputField=OnSetWebAddress ~Buttons/RefreshButton=OnRefreshWebFiles ~Buttons/LoadSceneButton=OnLoadSceneFile ~Buttons/LoadRecordButton=OnLoadRecordFile"),
        (typeof(AngularRangePopup), Mode.PREPARATION, "None Target/TargetInfo:Text Target/TargetName:Text Valid ~None/AddButton=OnAddAngularRange ~Valid/RemoveButton=OnRemoveAngularRange"),
        (typeof(AssemblyPlacingPopup), Mode.PREPARATION, "InterestPoints/Point1/Id:Text InterestPoints/Point1/Name:Text=OnTiltInterestPoint(0) InterestPoints/Point2/Id:Text InterestPoints/Point2/Name:Text=OnTiltInterestPoint(1) InterestPoints/Point3/Id:Text InterestPoints/Point3/Name:Text=OnTiltInterestPoint(2) InterestPoints/Point4/Id:Text InterestPoints/Point4/Name:Text=OnTiltInterestPoint(3) Keypoints/Point1/Id:Text Keypoints/Point1/Name:Text=OnTiltKeypoint(0) Keypoints/Point2/Id:Text Keypoints/Point2/Name:Text=OnTiltKeypoint(1) Keypoints/Point3/Id:Text Keypoints/Point3/Name:Text=OnTiltKeypoint(2) Keypoints/Point4/Id:Text Keypoints/Point4/Name:Text=OnTiltKeypoint(3) Placing/PlacingId:Text Placing/PlacingNone Placing/PlacingValid/InterestPoints/Point1/Id:Text Placing/PlacingValid/InterestPoints/Point1/Name:Text=OnTiltPlacingInterestPoint(0) Placing/PlacingValid/InterestPoints/Point2/Id:Text Placing/PlacingValid/InterestPoints/Point2/Name:Text=OnTiltPlacingInterestPoint(1) Placing/PlacingValid/InterestPoints/Point3/Id:Text Placing/PlacingValid/InterestPoints/Point3/Name:Text=OnTiltPlacingInterestPoint(2) Placing/PlacingValid/InterestPoints/Point4/Id:Text Placing/PlacingValid/InterestPoints/Point4/Name:Text=OnTiltPlacingInterestPoint(3) Placing/PlacingValid/Keypoints/Point1/Id:Text Placing/PlacingValid/Keypoints/Point1/Name:Text=OnTiltPlacingKeypoint(0) Placing/PlacingValid/Keypoints/Point2/Id:Text Placing/PlacingValid/Keypoints/Point2/Name:Text=OnTiltPlacingKeypoint(1) Placing/PlacingValid/Keypoints/Point3/Id:Text Placing/PlacingValid/Keypoints/Point3/Name:Text=OnTiltPlacingKeypoint(2) Placing/PlacingValid/Keypoints/Point4/Id:Text Placing/PlacingValid/Keypoints/Point4/Name:Text=OnTiltPlacingKeypoint(3) Placing/PlacingValid/PlacingCount:Text Placing/PlacingValid/PlacingEndlessToggle:Toggle=OnSetPlacingEndless Placing/PlacingValid/PlacingName:InputField=OnSetPlacingName ~InterestPoints/CreateButton=OnCreateInterestPoint ~Keypoints/CreateButton=OnCreateKeypoint ~InterestPoints/Point1/DeleteButton=OnDeleteInterestPoint(0) ~InterestPoints/Point2/DeleteButton=OnDeleteInterestPoint(1) ~InterestPoints/Point3/DeleteButton=OnDeleteInterestPoint(2) ~InterestPoints/Point4/DeleteButton=OnDeleteInterestPoint(3) ~Keypoints/Point1/DeleteButton=OnDeleteKeypoint(0) ~Keypoints/Point2/DeleteButton=OnDeleteKeypoint(1) ~Keypoints/Point3/DeleteButton=OnDeleteKeypoint(2) ~Keypoints/Point4/DeleteButton=OnDeleteKeypoint(3) ~InterestPoints/Point1/AddButton=OnAddInterestPoint(0) ~InterestPoints/Point2/AddButton=OnAddInterestPoint(1) ~InterestPoints/Point3/AddButton=OnAddInterestPoint(2) ~InterestPoints/Point4/AddButton=OnAddInterestPoint(3) ~Keypoints/Point1/AddButton=OnAddKeypoint(0) ~Keypoints/Point2/AddButton=OnAddKeypoint(1) ~Keypoints/Point3/AddButton=OnAddKeypoint(2) ~Keypoints/Point4/AddButton=OnAddKeypoint(3) ~InterestPoints/AddAllButton=OnAddAllInteractionPoints ~Keypoints/AddAllButton=OnAddAllKeypoints ~Placing/PlacingValid/InterestPoints/Point1/RemoveButton=OnRemovePlacingInterestPoint(0) ~Placing/PlacingValid/InterestPoints/Point2/RemoveButton=OnRemovePlacingInterestPoint(1) ~Placing/PlacingValid/InterestPoints/Point3/RemoveButton=OnRemovePlacingInterestPoint(2) ~Placing/PlacingValid/InterestPoints/Point4/RemoveButton=OnRemovePlacingInterestPoint(3) ~Placing/PlacingValid/Keypoints/Point1/RemoveButton=OnRemovePlacingKeypoint(0) ~Placing/PlacingValid/Keypoints/Point2/RemoveButton=OnRemovePlacingKeypoint(1) ~Placing/PlacingValid/Keypoints/Point3/RemoveButton=OnRemovePlacingKeypoint(2) ~Placing/PlacingValid/Keypoints/Point4/RemoveButton=OnRemovePlacingKeypoint(3) ~Placing/PlacingValid/InterestPoints/RemoveAllButton=OnRemovePlacingInterestPoints ~Placing/PlacingValid/Keypoints/RemoveAllButton=OnRemovePlacingKeypoints ~Placing/PlacingValid/InterestPoints/TiltAllButton=OnTiltPlacingInterestPoints ~Placing/PlacingValid/Keypoints/TiltAllButton=OnTiltPlacingKeypoints ~Placing/PlacingValid/InterestPoints/ScrollDownButton=OnScrollDownPlacingIntPoints ~Placing/PlacingValid/InterestPoints/ScrollUpButton=OnScrollUpPlacingIntPoints ~Placing/PlacingValid/Keypoints/ScrollDownButton=OnScrollDownPlacingKeypoints ~Placing/PlacingValid/Keypoints/ScrollUpButton=OnScrollUpPlacingKeypoints ~InterestPoints/ScrollDownButton=OnScrollDownAllIntPoints ~InterestPoints/ScrollUpButton=OnScrollUpAllIntPoints ~Keypoints/ScrollDownButton=OnScrollDownAllKeypoints ~Keypoints/ScrollUpButton=OnScrollUpAllKeypoints ~Placing/PlacingNone/CreateButton=OnCreatePlacing ~Placing/PlacingValid/DeleteButton=OnDeletePlacing ~Placing/PlacingValid/TiltButton=OnTiltPlacing ~Placing/IdUpButton=OnScrollPlacingIdUp ~Placing/IdDownButton=OnScrollPlacingIdDown"),
        (typeof(AssemblyPreparationPopup), Mode.PREPARATION, "AvailableSteps/UnusedStep1/Id:Text AvailableSteps/UnusedStep1/Name:Text=OnTiltAssemblyUnusedStep(0) AvailableSteps/UnusedStep2/Id:Text AvailableSteps/UnusedStep2/Name:Text=OnTiltAssemblyUnusedStep(1) AvailableSteps/UnusedStep3/Id:Text AvailableSteps/UnusedStep3/Name:Text=OnTiltAssemblyUnusedStep(2) AvailableSteps/UnusedStep4/Id:Text AvailableSteps/UnusedStep4/Name:Text=OnTiltAssemblyUnusedStep(3) AvailableSteps/UnusedStep5/Id:Text AvailableSteps/UnusedStep5/Name:Text=OnTiltAssemblyUnusedStep(4) Scenario/ScenarioId:Text Scenario/ScenarioNone Scenario/ScenarioValid/ScenarioActivateAtStart:Toggle=OnAssemblyScenarioActivateAtStart Scenario/ScenarioValid/ScenarioAssistance:Toggle=OnAssemblyShowAssistance Scenario/ScenarioValid/ScenarioCount:Text Scenario/ScenarioValid/ScenarioLoop:Toggle=OnLoopAssemblyScenarioLoop Scenario/ScenarioValid/ScenarioName:InputField=OnRenameScenario Scenario/ScenarioValid/ScenarioStep1/Id:Text Scenario/ScenarioValid/ScenarioStep1/Name:Text=OnTiltAssemblyStep(0) Scenario/ScenarioValid/ScenarioStep2/Id:Text Scenario/ScenarioValid/ScenarioStep2/Name:Text=OnTiltAssemblyStep(1) Scenario/ScenarioValid/ScenarioStep3/Id:Text Scenario/ScenarioValid/ScenarioStep3/Name:Text=OnTiltAssemblyStep(2) Scenario/ScenarioValid/ScenarioStep4/Id:Text Scenario/ScenarioValid/ScenarioStep4/Name:Text=OnTiltAssemblyStep(3) Scenario/ScenarioValid/ScenarioStep5/Id:Text Scenario/ScenarioValid/ScenarioStep5/Name:Text=OnTiltAssemblyStep(4) Scenario/ScenarioValid/ScenarioTaskList:Toggle=OnAssemblyShowTaskList Scenario/ScenarioValid/SerieTitle/SerieId:Text Scenario/ScenarioValid/SerieTitle/SerieTitleNew Scenario/ScenarioValid/SerieTitle/SerieTitleValid/SerieCount:Text SpecialSteps/Scenario/InputField:InputField SpecialSteps/SpecialStepsDropdown:Dropdown=OnRefreshSpecialStepsParameters SpecialSteps/Tempo/InputField:InputField ~AvailableSteps/UnusedStep1/AddButton=OnAddAssemblyStep(0) ~AvailableSteps/UnusedStep2/AddButton=OnAddAssemblyStep(1) ~AvailableSteps/UnusedStep3/AddButton=OnAddAssemblyStep(2) ~AvailableSteps/UnusedStep4/AddButton=OnAddAssemblyStep(3) ~AvailableSteps/UnusedStep5/AddButton=OnAddAssemblyStep(4) ~AvailableSteps/UnusedStep1/InsertButton=OnInsertAssemblyStep(0) ~AvailableSteps/UnusedStep2/InsertButton=OnInsertAssemblyStep(1) ~AvailableSteps/UnusedStep3/InsertButton=OnInsertAssemblyStep(2) ~AvailableSteps/UnusedStep4/InsertButton=OnInsertAssemblyStep(3) ~AvailableSteps/UnusedStep5/InsertButton=OnInsertAssemblyStep(4) ~AvailableSteps/UnusedStep1/DeleteButton=OnDeleteAssemblyStep(0) ~AvailableSteps/UnusedStep2/DeleteButton=OnDeleteAssemblyStep(1) ~AvailableSteps/UnusedStep3/DeleteButton=OnDeleteAssemblyStep(2) ~AvailableSteps/UnusedStep4/DeleteButton=OnDeleteAssemblyStep(3) ~AvailableSteps/UnusedStep5/DeleteButton=OnDeleteAssemblyStep(4) ~Scenario/ScenarioValid/ScenarioStep1/RemoveButton=OnRemoveAssemblyStep(0) ~Scenario/ScenarioValid/ScenarioStep2/RemoveButton=OnRemoveAssemblyStep(1) ~Scenario/ScenarioValid/ScenarioStep3/RemoveButton=OnRemoveAssemblyStep(2) ~Scenario/ScenarioValid/ScenarioStep4/RemoveButton=OnRemoveAssemblyStep(3) ~Scenario/ScenarioValid/ScenarioStep5/RemoveButton=OnRemoveAssemblyStep(4) ~Scenario/ScenarioValid/ScrollDownButton=OnScrollDownAssemblySteps ~Scenario/ScenarioValid/ScrollUpButton=OnScrollUpAssemblySteps ~AvailableSteps/ScrollDownButton=OnScrollDownUnusedSteps ~AvailableSteps/ScrollUpButton=OnScrollUpUnusedSteps ~Scenario/ScenarioValid/SerieTitle/IdUpButton=OnScrollSerieIdUp ~Scenario/ScenarioValid/SerieTitle/IdDownButton=OnScrollSerieIdDown ~Scenario/ScenarioValid/SerieTitle/SerieTitleValid/RemoveButton=OnRemoveSerie ~Scenario/ScenarioNone/AddButton=OnAddScenario ~Scenario/ScenarioValid/RemoveButton=OnRemoveScenario ~Scenario/ScenarioValid/TiltButton=OnTiltScenario ~Scenario/TiltButton=OnTiltAssemblyScenario ~Scenario/IdUpButton=OnScrollScenarioIdUp ~Scenario/IdDownButton=OnScrollScenarioIdDown ~SpecialSteps/CreateButton=OnCreateSpecialStep"),
        (typeof(CameraPopup), Mode.PREPARATION, CameraChildren),
        (typeof(CheckerPopup), Mode.PREPARATION, "Valid/ComponentList/Scroll%20View/Viewport/Content:RectTransform Valid/ErrorToggle:Toggle=OnChangeToggle Valid/InfoToggle:Toggle=OnChangeToggle Valid/WarningToggle:Toggle=OnChangeToggle ~Valid/CheckButton=OnCheckScene ~Valid/ClearButton=OnClearMessages"),
        (typeof(CollisionMonitorPopup), Mode.PREPARATION, CollisionMonitorChildren),
        (typeof(ControllerPopup), Mode.PREPARATION, "CloseButton Controller/ControllerNone Controller/ControllerValid/ControllerMode:Dropdown=OnSetControllerMode Controller/ControllerValid/ControllerPosition/Hinge/DesiredPositionValueHinge:InputField=OnSetControllerDesiredPositionHinge Controller/ControllerValid/ControllerPosition/Prismatic/DesiredPositionValuePrismatic:InputField=OnSetControllerDesiredPositionPrismatic Controller/ControllerValid/ControllerPosition/ProportionalGainValue:InputField=OnSetControllerProportionalGain Controller/ControllerValid/ControllerVelocity/DerivedGainValue:InputField=OnSetControllerDerivedGain Controller/ControllerValid/ControllerVelocity/Hinge/DesiredVelocityValueHinge:InputField=OnSetControllerDesiredVelocityHinge Controller/ControllerValid/ControllerVelocity/Prismatic/DesiredVelocityValuePrismatic:InputField=OnSetControllerDesiredVelocityPrismatic Target/TargetInfo:Text Target/TargetName:Text ~Controller/ControllerNone/AddButton=OnAddController ~Controller/ControllerValid/RemoveButton=OnRemoveController"),
        (typeof(ConveyorPopup), Mode.PREPARATION, "CloseButton Creation/CircularButton:Image,Text=OnSetConveyorMode(1) Creation/LinearButton:Image,Text=OnSetConveyorMode(0) Params/CircularPanel/AngleValue:InputField=OnSetCircularAngle Params/CircularPanel/CircularPt1Name:Text=OnTiltCircularPt1 Params/CircularPanel/ClockwiseValue:Toggle=OnSetCircularClockwise Params/CircularPanel/Pt1Choose Params/CircularPanel/Pt1Idle Params/CircularPanel/RadiusValue:InputField=OnSetCircularRadius Params/DiameterValue:InputField=OnSetConveyorCylinderDiameter Params/LinearPanel/LinearPt1Name:Text=OnTiltLinearPt1 Params/LinearPanel/LinearPt2Name:Text=OnTiltLinearPt2 Params/LinearPanel/Pt1Choose Params/LinearPanel/Pt1Idle Params/LinearPanel/Pt2Choose Params/LinearPanel/Pt2Idle Params/SpaceValue:InputField=OnSetConveyorCylinderSpace Params/VelocityValue:InputField=OnSetConveyorVelocity Params/WidthValue:InputField=OnSetConveyorCylinderWidth Target/TargetName:Text WarningMessage:Text ~Creation/CreateButton=OnCreateConveyor ~Creation/DestroyButton=OnDestroyConveyor ~Params/LinearPanel/Pt1Idle/ChooseButton=OnBeginChoose(1) ~Params/LinearPanel/Pt2Idle/ChooseButton=OnBeginChoose(2) ~Params/CircularPanel/Pt1Idle/ChooseButton=OnBeginChoose(3) ~Params/LinearPanel/Pt1Choose/ApplyButton=OnApplyChoose ~Params/LinearPanel/Pt2Choose/ApplyButton=OnApplyChoose ~Params/CircularPanel/Pt1Choose/ApplyButton=OnApplyChoose ~Params/LinearPanel/Pt1Choose/CancelButton=OnCancelChoose ~Params/LinearPanel/Pt2Choose/CancelButton=OnCancelChoose ~Params/CircularPanel/Pt1Choose/CancelButton=OnCancelChoose"),
        (typeof(DistancePopup), Mode.PREPARATION, DistanceChildren),
        (typeof(DoosanPopup), Mode.PREPARATION, "Container/Target:Text None Valid/Address:InputField Valid/Connection Valid/Settings/ConnectAtStart:Toggle ~Container/ScrollDownButton=OnScrollDown ~Container/ScrollUpButton=OnScrollUp"),
        (typeof(KeypointPopup), Mode.PREPARATION, "CloseButton Keypoint/KeypointChoose Keypoint/KeypointIdle Keypoint/KeypointName:Text=OnTiltKeypoint KeypointTitle/KeypointId:Text KeypointTitle/KeypointTitleNew KeypointTitle/KeypointTitleValid/KeypointCount:Text KeypointTitle/KeypointTitleValid/PlacingName:InputField=OnSetPlacingName KeypointValid/KeypointIntpointIdle/KeypointIntpointName:Text=OnTiltInterestPoint KeypointValid/KeypointParentIdle/KeypointParentName:Text=OnTiltKeypointParent KeypointValid/KeypointValidChoose KeypointValid/KeypointValidChooseIntpoint KeypointValid/KeypointValidIdle/KeypointAngle1SymmetryToggle:Toggle=OnSetKeypointAngle1Symmetry KeypointValid/KeypointValidIdle/KeypointAngle1Value:InputField=OnSetKeypointAngle1Tolerance KeypointValid/KeypointValidIdle/KeypointAngle2SymmetryToggle:Toggle=OnSetKeypointAngle2Symmetry KeypointValid/KeypointValidIdle/KeypointAngle2Value:InputField=OnSetKeypointAngle2Tolerance KeypointValid/KeypointValidIdle/KeypointAxisValue:Dropdown=OnSetKeypointAxis KeypointValid/KeypointValidIdle/KeypointDistanceValue:InputField=OnSetKeypointDistanceTolerance KeypointValid/KeypointValidIdle/KeypointPosAlignmentDropdown:Dropdown=OnSetKeypointPosAlignment KeypointValid/KeypointValidIdle/KeypointRotAlignmentDropdown:Dropdown=OnSetKeypointRotAlignment KeypointValid/KeypointValidIdle/KeypointWeldingDropdown:Dropdown=OnSetKeypointWelding KeypointValid/KeypointValidIdle/PlacingUnweldToggle:Toggle=OnSetPlacingUnweld Target/TargetInfo:Text Target/TargetName:Text ~Keypoint/KeypointIdle/ChooseButton=OnSwitchSelectionModeAndConfirm(3) ~Keypoint/KeypointChoose/ConfirmButton=OnSwitchSelectionModeAndConfirm(0) ~Keypoint/KeypointChoose/CancelButton=OnSwitchSelectionModeAndCancel(0) ~KeypointValid/KeypointParentIdle/ChooseButton=OnSwitchSelectionModeAndConfirm(4) ~KeypointValid/KeypointValidChoose/ConfirmButton=OnSwitchSelectionModeAndConfirm(0) ~KeypointValid/KeypointValidChoose/CancelButton=OnSwitchSelectionModeAndCancel(0) ~KeypointValid/KeypointIntpointIdle/ChooseButton=OnSwitchSelectionModeAndConfirm(8) ~KeypointValid/KeypointValidChooseIntpoint/ConfirmButton=OnSwitchSelectionModeAndConfirm(0) ~KeypointValid/KeypointValidChooseIntpoint/CancelButton=OnSwitchSelectionModeAndCancel(0) ~KeypointTitle/IdUpButton=OnScrollKeypointIdUp ~KeypointTitle/IdDownButton=OnScrollKeypointIdDown ~KeypointTitle/KeypointTitleValid/RemoveButton=OnRemoveKeypoint ~KeypointTitle/KeypointTitleNew/CreateButton=OnDuplicateCurrentTargetAsNewKeypoint"),
        (typeof(KinematicsPopup), Mode.PREPARATION, "AxisRef/AxisRefChoose AxisRef/AxisRefIdle AxisRef/AxisRefName:Text=OnTiltAxisReferential BallJoint/BallRotationDampingValue:InputField=OnSetBallRotDampingValue CloseButton JointAxis/AxisXValue:InputField=OnSetAxis JointAxis/AxisYValue:InputField=OnSetAxis JointAxis/AxisZValue:InputField=OnSetAxis JointAxisCenter/AxisCenterXValue:InputField=OnSetAxisCenter JointAxisCenter/AxisCenterYValue:InputField=OnSetAxisCenter JointAxisCenter/AxisCenterZValue:InputField=OnSetAxisCenter JointAxisParams/AxisDampingCheckbox:Toggle=OnSetAxisDampingUse JointAxisParams/AxisDampingValue:InputField=OnSetAxisDampingValue JointAxisParams/AxisFrictionCheckbox:Toggle=OnSetAxisFrictionUse JointAxisParams/AxisFrictionValue:InputField=OnSetAxisFrictionValue JointAxisParams/AxisMaxCheckbox:Toggle=OnSetAxisMaxUse JointAxisParams/AxisMinCheckbox:Toggle=OnSetAxisMinUse JointAxisParams/Helical/HelicalLeadValue:InputField=OnSetHelicalLeadValue JointAxisParams/Hinge/AxisMaxValueHinge:InputField=OnSetAxisMaxValueHinge JointAxisParams/Hinge/AxisMinValueHinge:InputField=OnSetAxisMinValueHinge JointAxisParams/Prismatic/AxisMaxValuePrismatic:InputField=OnSetAxisMaxValuePrismatic JointAxisParams/Prismatic/AxisMinValuePrismatic:InputField=OnSetAxisMinValuePrismatic MappedJoint/MappedJointChoose MappedJoint/MappedJointIdle/MappingOffsetValue:InputField=OnSetMappingOffset MappedJoint/MappedJointIdle/MappingScaleValue:InputField=OnSetMappingScale MappedJoint/MappedJointIdle/MappingType:Dropdown=OnSetMappingType MappedJoint/MappingControllingJoint:Text=OnTiltMappingJoint Mass/MassCheckbox:Toggle=OnSetMassUse Mass/MassValue:InputField=OnSetMassValue Parent/ParentChoose Parent/ParentIdle Parent/ParentName:Text=OnTiltParent Persistence/PersistenceCheckbox:Toggle=OnSetPersistenceUse Physicalize/PhysicalizeBallButton=OnPhysicalizeCurrentObject(6) Physicalize/PhysicalizeFixedButton=OnPhysicalizeCurrentObject(2) Physicalize/PhysicalizeHelicalButton=OnPhysicalizeCurrentObject(7) Physicalize/PhysicalizeHingeButton=OnPhysicalizeCurrentObject(3) Physicalize/PhysicalizeMappedButton=OnPhysicalizeCurrentObject(5) Physicalize/PhysicalizeMobileButton=OnPhysicalizeCurrentObject(1) Physicalize/PhysicalizeNoneButton=OnPhysicalizeCurrentObject(0) Physicalize/PhysicalizePrismaticButton=OnPhysicalizeCurrentObject(4) Scale/ScaleMultiplyXValue:InputField Scale/ScaleMultiplyYValue:InputField Scale/ScaleMultiplyZValue:InputField Target/TargetName:Text WeldableJoint/WeldableDampingCheckbox:Toggle=OnSetDampingUse WeldableJoint/WeldableRotationDampingValue:InputField=OnSetRotDampingValue WeldableJoint/WeldableTranslationDampingValue:InputField=OnSetTransDampingValue WeldableJoint/WeldableWeldAtStartCheckbox:Toggle=OnSetWeldAtStart ~Scale/MultiplyButton=OnMultiplyScale ~Parent/ParentIdle/ChooseButton=OnSwitchSelectionModeAndConfirm(1) ~Parent/ParentChoose/ConfirmButton=OnSwitchSelectionModeAndConfirm(0) ~Parent/ParentChoose/CancelButton=OnSwitchSelectionModeAndCancel(0) ~MappedJoint/MappedJointIdle/ChooseButton=OnSwitchSelectionModeAndConfirm(2) ~MappedJoint/MappedJointChoose/ConfirmButton=OnSwitchSelectionModeAndConfirm(0) ~MappedJoint/MappedJointChoose/CancelButton=OnSwitchSelectionModeAndCancel(0) ~AxisRef/AxisRefIdle/ChooseButton=OnSwitchSelectionModeAndConfirm(11) ~AxisRef/AxisRefChoose/ConfirmButton=OnSwitchSelectionModeAndConfirm(0) ~AxisRef/AxisRefChoose/CancelButton=OnSwitchSelectionModeAndCancel(0)"),
        (typeof(KukaPopup), Mode.PREPARATION, "Container/Target:Text None Valid/Address:InputField Valid/Connection Valid/Port:InputField Valid/Settings/ConnectAtStart:Toggle ~Container/ScrollDownButton=OnScrollDown ~Container/ScrollUpButton=OnScrollUp"),
        (typeof(LayersPopup), Mode.PREPARATION, "ArrowSize/Value:InputField=OnSetArrowScale Interference:Text LayerName:Text ShowContactsToggle:Toggle=OnShowContacts layers Container Separator ~ScrollDownButton=OnScrollDown ~ScrollUpButton=OnScrollUp"),
        (typeof(ManipulationPopup), Mode.PREPARATION, ManipulationChildren),
        (typeof(MetadataPopup), Mode.PREPARATION, "Target/TargetName:Text Valid/AddKeywordValue:InputField Valid/MetadataItems/ItemsNumberLabel:Text Valid/MetadataItems/MetadataItem1/Id:Text Valid/MetadataItems/MetadataItem1/Keyword:Text Valid/MetadataItems/MetadataItem1/Value:InputField=OnSetMetadataValue(0) Valid/MetadataItems/MetadataItem2/Id:Text Valid/MetadataItems/MetadataItem2/Keyword:Text Valid/MetadataItems/MetadataItem2/Value:InputField=OnSetMetadataValue(1) Valid/MetadataItems/MetadataItem3/Id:Text Valid/MetadataItems/MetadataItem3/Keyword:Text Valid/MetadataItems/MetadataItem3/Value:InputField=OnSetMetadataValue(2) Valid/MetadataItems/MetadataItem4/Id:Text Valid/MetadataItems/MetadataItem4/Keyword:Text Valid/MetadataItems/MetadataItem4/Value:InputField=OnSetMetadataValue(3) Valid/MetadataItems/MetadataItem5/Id:Text Valid/MetadataItems/MetadataItem5/Keyword:Text Valid/MetadataItems/MetadataItem5/Value:InputField=OnSetMetadataValue(4) ~Valid/MetadataItems/MetadataItem1/RemoveButton=OnRemoveMetadata(0) ~Valid/MetadataItems/MetadataItem2/RemoveButton=OnRemoveMetadata(1) ~Valid/MetadataItems/MetadataItem3/RemoveButton=OnRemoveMetadata(2) ~Valid/MetadataItems/MetadataItem4/RemoveButton=OnRemoveMetadata(3) ~Valid/MetadataItems/MetadataItem5/RemoveButton=OnRemoveMetadata(4) ~Valid/AddKeywordButton=OnAddMetadata ~Valid/ClearButton=OnClearMetadata ~Valid/MetadataItems/ScrollUpButton=OnScrollItemsUp ~Valid/MetadataItems/ScrollDownButton=OnScrollItemsDown"),
        (typeof(PaintPopup), Mode.PREPARATION, "None Valid/Prepa/Nothing Valid/Prepa/Nozzle Valid/Prepa/Texture/MobileToggle:Toggle Valid/Simu/Idle Valid/Simu/NozzleCount:Text Valid/Simu/NozzleId:Text Valid/Simu/Painting Valid/TargetName:Text"),
        (typeof(PhysicsEnginePopup), Mode.PREPARATION, "Angle%20Tolerance/Value:InputField=OnChangeAngleTolerance AutoSleep:Toggle=OnChangeAutoSleep Contact%20Penalty%20Stiffness/Value:InputField=OnChangeContactPenaltyStiffness Engine/CDDIF:Image=OnSwitchEngineType(1) Engine/LMD:Image=OnSwitchEngineType(0) Gauss%20Seidel/MaxValue:InputField=OnChangeGaussSeidelMaxIter Gauss%20Seidel/MinValue:InputField=OnChangeGaussSeidelMinIter LMD%20Max/Value:InputField=OnChangeLMDMax LoaderIdle/FileName:InputField Persistence%20Folder/DeleteButton=OnRemoveCompositePersistenceFolder Persistence%20Folder/Value:InputField=OnChangePersistenceSubFolder Timestep/Value:InputField=OnChangeTimestep Voxel%20Size/Value:InputField=OnChangeVoxelSize Engine/LMD/Label:Text Engine/CDDIF/Label:Text ~Presets/DefaultButton=OnSetPresetValues(0) ~Presets/AssemblyButton=OnSetPresetValues(1) ~Presets/InsertionButton=OnSetPresetValues(2) ~Presets/AccessibilityButton=OnSetPresetValues(3) ~Presets/HugeSceneButton=OnSetPresetValues(4) ~LoaderIdle/BrowseButton=OnFileBrowse ~LoaderIdle/LoadButton=OnFileLoad ~LoaderIdle/SaveButton=OnFileSave"),
        (typeof(PlayerCalibrationPopup), Mode.PREPARATION, PlayerCalibrationChildren),
        (typeof(PclPopup), Mode.PREPARATION, "Container/Title/Target:Text Container/None Container/Valid/Appearance:Dropdown=OnSetAppearanceMode Container/Valid/PostProcess:Dropdown=OnSetPostProcessMode Container/Valid/Size:InputField=OnSetSize Container/Valid/PointBudget:InputField=OnSetPointBudget ~Container/Title/ScrollDownButton=OnScrollDownMonitor ~Container/Title/ScrollUpButton=OnScrollUpMonitor ~Container/Valid/SelectButton=OnSelect ~Container/Valid/CenterButton=OnCenter ~Container/Valid/CenterOnGroundButton=OnCenterOnGround"),
        (typeof(PlayerPopup), Mode.PREPARATION, "Player1/PlayerNone Player1/PlayerValid/Human/Basic/PlayerHeight:InputField=OnUpdateUserParams(0) Player1/PlayerValid/Human/Basic/PlayerMass:InputField=OnUpdateUserParams(0) Player1/PlayerValid/Human/GeneratorMode:Dropdown=OnSetUserGeneratorMode(0) Player1/PlayerValid/Human/Xml/FileName:InputField=OnUpdateUserParamsXml(0) Player1/PlayerValid/PlayerType:Dropdown=OnSwitchPlayerType(0) Player2/PlayerNone Player2/PlayerValid/Human/Basic/PlayerHeight:InputField=OnUpdateUserParams(1) Player2/PlayerValid/Human/Basic/PlayerMass:InputField=OnUpdateUserParams(1) Player2/PlayerValid/Human/GeneratorMode:Dropdown=OnSetUserGeneratorMode(1) Player2/PlayerValid/Human/Xml/FileName:InputField=OnUpdateUserParamsXml(1) Player2/PlayerValid/PlayerType:Dropdown=OnSwitchPlayerType(1) Player3/PlayerNone Player3/PlayerValid/Human/Basic/PlayerHeight:InputField=OnUpdateUserParams(2) Player3/PlayerValid/Human/Basic/PlayerMass:InputField=OnUpdateUserParams(2) Player3/PlayerValid/Human/GeneratorMode:Dropdown=OnSetUserGeneratorMode(2) Player3/PlayerValid/Human/Xml/FileName:InputField=OnUpdateUserParamsXml(2) Player3/PlayerValid/PlayerType:Dropdown=OnSwitchPlayerType(2) Player4/PlayerNone Player4/PlayerValid/Human/Basic/PlayerHeight:InputField=OnUpdateUserParams(3) Player4/PlayerValid/Human/Basic/PlayerMass:InputField=OnUpdateUserParams(3) Player4/PlayerValid/Human/GeneratorMode:Dropdown=OnSetUserGeneratorMode(3) Player4/PlayerValid/Human/Xml/FileName:InputField=OnUpdateUserParamsXml(3) Player4/PlayerValid/PlayerType:Dropdown=OnSwitchPlayerType(3) Player5/PlayerNone Player5/PlayerValid/Human/Basic/PlayerHeight:InputField=OnUpdateUserParams(4) Player5/PlayerValid/Human/Basic/PlayerMass:InputField=OnUpdateUserParams(4) Player5/PlayerValid/Human/GeneratorMode:Dropdown=OnSetUserGeneratorMode(4) Player5/PlayerValid/Human/Xml/FileName:InputField=OnUpdateUserParamsXml(4) Player5/PlayerValid/PlayerType:Dropdown=OnSwitchPlayerType(4) ~Player1/PlayerNone/CreateButton=OnCreatePlayer(0) ~Player2/PlayerNone/CreateButton=OnCreatePlayer(1) ~Player3/PlayerNone/CreateButton=OnCreatePlayer(2) ~Player4/PlayerNone/CreateButton=OnCreatePlayer(3) ~Player5/PlayerNone/CreateButton=OnCreatePlayer(4) ~Player1/PlayerValid/DeleteButton=OnDeletePlayer(0) ~Player2/PlayerValid/DeleteButton=OnDeletePlayer(1) ~Player3/PlayerValid/DeleteButton=OnDeletePlayer(2) ~Player4/PlayerValid/DeleteButton=OnDeletePlayer(3) ~Player5/PlayerValid/DeleteButton=OnDeletePlayer(4) ~Player1/PlayerValid/Human/Xml/BrowseButton=OnBrowseXmlFile(0) ~Player2/PlayerValid/Human/Xml/BrowseButton=OnBrowseXmlFile(1) ~Player3/PlayerValid/Human/Xml/BrowseButton=OnBrowseXmlFile(2) ~Player4/PlayerValid/Human/Xml/BrowseButton=OnBrowseXmlFile(3) ~Player5/PlayerValid/Human/Xml/BrowseButton=OnBrowseXmlFile(4)"),
        (typeof(PlayerTrajectoryPopup), Mode.PREPARATION, PlayerTrajectoryChildren),
        (typeof(PrimitivesPopup), Mode.PREPARATION, "PrimitiveDropdown:Dropdown TargetName:Text ~CreateButton=OnCreatePrimitive"),
        (typeof(RigidBodyPopup), Mode.PREPARATION, "None Target/TargetName:Text Valid/Cog/CogCheckbox:Toggle=OnSetCustomCog Valid/Cog/Custom/CogXValue:InputField=OnSetCog Valid/Cog/Custom/CogYValue:InputField=OnSetCog Valid/Cog/Custom/CogZValue:InputField=OnSetCog Valid/Composite/CompositeOffsetValue:InputField=OnSetCompositeOffset Valid/ComputeParamsButton:Button,Text=OnComputeDynamicParameters Valid/Inertia/Custom/FullInertiaCheckbox:Toggle=OnSetDefineFullInertia Valid/Inertia/Custom/Matrix/MatrixXXValue:InputField=OnSetInertiaMatrix Valid/Inertia/Custom/Matrix/MatrixXYValue:InputField=OnSetInertiaMatrix Valid/Inertia/Custom/Matrix/MatrixXZValue:InputField=OnSetInertiaMatrix Valid/Inertia/Custom/Matrix/MatrixYYValue:InputField=OnSetInertiaMatrix Valid/Inertia/Custom/Matrix/MatrixYZValue:InputField=OnSetInertiaMatrix Valid/Inertia/Custom/Matrix/MatrixZZValue:InputField=OnSetInertiaMatrix Valid/Inertia/Custom/Moments/AxisXXValue:InputField=OnSetInertiaAxes Valid/Inertia/Custom/Moments/AxisXYValue:InputField=OnSetInertiaAxes Valid/Inertia/Custom/Moments/AxisXZValue:InputField=OnSetInertiaAxes Valid/Inertia/Custom/Moments/AxisYXValue:InputField=OnSetInertiaAxes Valid/Inertia/Custom/Moments/AxisYYValue:InputField=OnSetInertiaAxes Valid/Inertia/Custom/Moments/AxisYZValue:InputField=OnSetInertiaAxes Valid/Inertia/Custom/Moments/AxisZXValue:InputField=OnSetInertiaAxes Valid/Inertia/Custom/Moments/AxisZYValue:InputField=OnSetInertiaAxes Valid/Inertia/Custom/Moments/AxisZZValue:InputField=OnSetInertiaAxes Valid/Inertia/Custom/Moments/MomentXValue:InputField=OnSetInertiaMoments Valid/Inertia/Custom/Moments/MomentYValue:InputField=OnSetInertiaMoments Valid/Inertia/Custom/Moments/MomentZValue:InputField=OnSetInertiaMoments Valid/Inertia/InertiaCheckbox:Toggle=OnSetCustomInertia Valid/Mass/MassValue:InputField=OnSetMassValue Valid/Mass/WeightCheckbox:Toggle=OnSetWeightEnabled Valid/Persistence/DontExist/GeneratePersistenceButton:Button,Text=OnGenerateMeshPersistenceFile Valid/Persistence/Exist Valid/Persistence/PersistenceCheckbox:Toggle=OnSetPersistenceUse ~Valid/Persistence/Exist/RemoveButton=OnRemoveMeshPersistenceFile"),
        (typeof(RobotBuilderPopup), Mode.PREPARATION, "Container:RectTransform Container/RobotName:Text Container/RobotNone/CreateRobot/Name:InputField Container/RobotNone/Robot/Name:Text Container/RobotNone/Root/Name:Text Container/RobotNone/Target/Name:Text Container/RobotValid/Additional/Controller:Dropdown Container/RobotValid/Additional/Controller/PDControllerCreation=OnCreatePDController Container/RobotValid/Additional/Controller/PDControllerRemoval:Button=OnRemovePDController Container/RobotValid/Additional/Controller/PDControllerSynchronization=OnSynchronizePDControllerPosition Container/RobotValid/Additional/Controller/RobotControllerCreation=OnCreateRobotController Container/RobotValid/Additional/Controller/RobotControllerRemoval=OnRemoveRobotController Container/RobotValid/Additional/Monitor/PositionMonitorCreation=OnCreatePositionMonitor Container/RobotValid/Additional/Monitor/PositionMonitorRemoval=OnRemovePositionMonitor Container/RobotValid/Additional/Monitor/VelocityMonitorCreation=OnCreateVelocityMonitor Container/RobotValid/Additional/Monitor/VelocityMonitorRemoval=OnRemoveVelocityMonitor Container/RobotValid/InitialPosition Container/RobotValid/Summary/RobotRemoval=OnRemoveRobot Container/RobotValid/Summary/RobotRepair=OnRepairRobot ~Container/ScrollDownButton=OnScrollDown ~Container/ScrollUpButton=OnScrollUp ~Container/RobotValid/SummaryTab=OnChangePanel(0) ~Container/RobotValid/InitialPositionTab=OnChangePanel(1) ~Container/RobotValid/AdditionalTab=OnChangePanel(2) ~Container/SelectButton=OnSelect ~Container/RobotNone/CreateRobot/CreateButton=OnCreateRobot"),
        (typeof(RobotMonitorPopup), Mode.PREPARATION, RobotMonitorChildren),
        (typeof(RobotPDControllerPopup), Mode.PREPARATION, RobotPDControllerChildren),
        (typeof(RobotPopup), Mode.PREPARATION, "CloseButton Controller/ControllerNone Controller/ControllerValid/EnableOnStart:Toggle=OnRobotEnableOnStart Keypoint/KeypointChoose Keypoint/KeypointIdle Keypoint/KeypointName:Text=OnTiltKeypoint KeypointTitle/KeypointId:Text KeypointTitle/KeypointTitleNew KeypointTitle/KeypointTitleValid/KeypointCount:Text KeypointTitle/KeypointTitleValid/MoveName:InputField=OnSetMoveName KeypointValid/KeypointAngle1SymmetryToggle:Toggle=OnSetKeypointAngle1Symmetry KeypointValid/KeypointAngle1Value:InputField=OnSetKeypointAngle1Tolerance KeypointValid/KeypointAngle2SymmetryToggle:Toggle=OnSetKeypointAngle2Symmetry KeypointValid/KeypointAngle2Value:InputField=OnSetKeypointAngle2Tolerance KeypointValid/KeypointAngularSpeedValue:InputField=OnSetKeypointAngularSpeed KeypointValid/KeypointAxisValue:Dropdown=OnSetKeypointAxis KeypointValid/KeypointDistanceValue:InputField=OnSetKeypointDistanceTolerance KeypointValid/KeypointLinearSpeedValue:InputField=OnSetKeypointLinearSpeed Target/TargetInfo:Text Target/TargetName:Text ~Keypoint/KeypointIdle/ChooseButton=OnSwitchSelectionModeAndConfirm(1) ~Keypoint/KeypointChoose/ConfirmButton=OnSwitchSelectionModeAndConfirm(0) ~Keypoint/KeypointChoose/CancelButton=OnSwitchSelectionModeAndCancel(0) ~Controller/ControllerNone/AddButton=OnAddController ~Controller/ControllerValid/RemoveButton=OnRemoveController ~KeypointTitle/IdUpButton=OnScrollKeypointIdUp ~KeypointTitle/IdDownButton=OnScrollKeypointIdDown ~KeypointTitle/KeypointTitleValid/RemoveButton=OnRemoveKeypoint ~KeypointTitle/KeypointTitleNew/CreateButton=OnDuplicateCurrentTargetAsNewKeypoint"),
        (typeof(RobotTrajectoryReaderPopup), Mode.PREPARATION, "None/AddStep:Toggle=OnChangeAddStep Target/TargetInfo:Text Target/TargetName:Text TrajectoryReaderTitle/TrajectoryReaderId:Text TrajectoryReaderTitle/TrajectoryReaderTitleNew TrajectoryReaderTitle/TrajectoryReaderTitleValid/TrajectoryReaderCount:Text TrajectoryReaderTitle/TrajectoryReaderTitleValid/TrajetoryReaderName:InputField=OnSetTrajectoryReaderStepName Valid/Loader/FileName:InputField Valid/Preview/ColorA:InputField=OnSetTrajColor Valid/Preview/ColorB:InputField=OnSetTrajColor Valid/Preview/ColorG:InputField=OnSetTrajColor Valid/Preview/ColorR:InputField=OnSetTrajColor Valid/Preview/ShowTraj:Toggle=OnSwitchShowTraj Valid/Preview/Width:InputField=OnSetTrajWidth Valid/Run/Duration:InputField Valid/Run/Info:Text Valid/Run/NotAStepPanel/Loop:Toggle=OnChangeLoopTrajectory Valid/Run/NotAStepPanel/PlayAtStartup:Toggle=OnChangePlayAtStartup Valid/Run/NumSteps:InputField Valid/Run/Smoothing:Toggle=OnChangeTrajectorySmoothing Valid/Summary/AssignButton=OnLoadTrajectory Valid/Summary/AssignInitialPositionButton=OnResetInitialRobotPosition Valid/Summary/DisplayButton:Button,RectTransform,Text=OnAddTrajectoryDisplayer Valid/Summary/Duration:InputField Valid/Summary/InputIsYup:Toggle=OnChangeYUp Valid/Summary/NumDofs:InputField Valid/Summary/NumSteps:InputField ~None/AddButton=OnAddTrajectoryTracker ~Valid/RemoveButton=OnRemoveTrajectoryTracker ~Valid/Loader/BrowseButton=OnFileBrowse ~Valid/Loader/ReadButton=OnLoadTrajectorySummary ~Valid/Preview/RemoveButton=OnRemoveTrajectoryDisplayer ~TrajectoryReaderTitle/IdUpButton=OnScrollTrajectoryReaderStepIdUp ~TrajectoryReaderTitle/IdDownButton=OnScrollTrajectoryReaderStepIdDown"),
        (typeof(RobotTrajectoryRecorderPopup), Mode.PREPARATION, RobotTrajectoryRecorderChildren),
        (typeof(SafetyZonePopup), Mode.PREPARATION, SafetyZoneChildren),
        (typeof(ScenarioListenerPopup), Mode.PREPARATION, ScenarioListenerChildren),
        (typeof(SingleKeypointPopup), Mode.PREPARATION, "CloseButton KeypointNone KeypointValid/KeypointParentName:Text=OnTiltKeypointParent KeypointValid/KeypointValidChoose KeypointValid/KeypointValidIdle/KeypointAngle1SymmetryToggle:Toggle=OnSetKeypointAngle1Symmetry KeypointValid/KeypointValidIdle/KeypointAngle1Value:InputField=OnSetKeypointAngle1Tolerance KeypointValid/KeypointValidIdle/KeypointAngle2SymmetryToggle:Toggle=OnSetKeypointAngle2Symmetry KeypointValid/KeypointValidIdle/KeypointAngle2Value:InputField=OnSetKeypointAngle2Tolerance KeypointValid/KeypointValidIdle/KeypointAxisValue:Dropdown=OnSetKeypointAxis KeypointValid/KeypointValidIdle/KeypointDistanceValue:InputField=OnSetKeypointDistanceTolerance KeypointValid/KeypointValidIdle/KeypointPosAlignmentDropdown:Dropdown=OnSetKeypointPosAlignment KeypointValid/KeypointValidIdle/KeypointRotAlignmentDropdown:Dropdown=OnSetKeypointRotAlignment KeypointValid/KeypointValidIdle/KeypointWeldingDropdown:Dropdown=OnSetKeypointWelding Target/TargetInfo:Text Target/TargetName:InputField=OnSetKeypointName ~KeypointValid/KeypointValidIdle/ChooseButton=OnSwitchSelectionModeAndConfirm(4) ~KeypointValid/KeypointValidChoose/ConfirmButton=OnSwitchSelectionModeAndConfirm(0) ~KeypointValid/KeypointValidChoose/CancelButton=OnSwitchSelectionModeAndCancel(0) ~KeypointNone/CreateButton=OnCreateKeypoint ~KeypointValid/RemoveButton=OnRemoveKeypoint"),
        (typeof(SweptVolumePopup), Mode.PREPARATION, "Target/TargetInfo:Text Target/TargetName:Text Valid/ComputeButton:Button,Text=OnComputeSweptVolume Valid/CreateBuilderButton=OnCreateBuilder Valid/DeleteBuilderButton=OnDeleteBuilder Valid/OnlyTarget:Toggle=OnSetTargetOnly Valid/Resolution:InputField=OnSetResolution Valid/TrajectoryInfo:Text"),
        (typeof(TaoPopup), Mode.PREPARATION, "Container/None Container/Target:Text Container/Valid/Address:InputField Container/Valid/Connection Container/Valid/Port:InputField Container/Valid/Settings/ConnectAtStart:Toggle ~Container/ScrollDownButton=OnScrollDown ~Container/ScrollUpButton=OnScrollUp"),
        (typeof(TrajectoryPopup), Mode.PREPARATION, TrajectoryChildren),
        (typeof(TransformPopup), Mode.PREPARATION, "Container/Position/ValueX:InputField=OnChangePosition Container/Position/ValueY:InputField=OnChangePosition Container/Position/ValueZ:InputField=OnChangePosition Container/Rotation/ValueX:InputField=OnChangeRotation Container/Rotation/ValueY:InputField=OnChangeRotation Container/Rotation/ValueZ:InputField=OnChangeRotation Container/Scale/ValueX:InputField=OnChangeScale Container/Scale/ValueY:InputField=OnChangeScale Container/Scale/ValueZ:InputField=OnChangeScale Container/Type/Global:Image,Text=OnChangeTransformSpace(true) Container/Type/Local:Image,Text=OnChangeTransformSpace(false) ~Container/Position/IncrX=OnIncrXPosition ~Container/Position/IncrY=OnIncrYPosition ~Container/Position/IncrZ=OnIncrZPosition ~Container/Position/DecrX=OnDecrXPosition ~Container/Position/DecrY=OnDecrYPosition ~Container/Position/DecrZ=OnDecrZPosition ~Container/Rotation/IncrX=OnIncrXRotation ~Container/Rotation/IncrY=OnIncrYRotation ~Container/Rotation/IncrZ=OnIncrZRotation ~Container/Rotation/DecrX=OnDecrXRotation ~Container/Rotation/DecrY=OnDecrYRotation ~Container/Rotation/DecrZ=OnDecrZRotation ~Container/Scale/IncrX=OnIncrXScale ~Container/Scale/IncrY=OnIncrYScale ~Container/Scale/IncrZ=OnIncrZScale ~Container/Scale/DecrX=OnDecrXScale ~Container/Scale/DecrY=OnDecrYScale ~Container/Scale/DecrZ=OnDecrZScale"),
        (typeof(URPopup), Mode.PREPARATION, "Container/Count:Text Container/Id:Text Container/None Container/Valid/Address:InputField Container/Valid/Bridge/ConnectionButton:Button,Text Container/Valid/Bridge/ConnectionError:Text Container/Valid/Connection Container/Valid/EndPoint:InputField Container/Valid/Port:InputField Container/Valid/Settings/ConnectAtStart:Toggle"),
        (typeof(VideoPlayerPopup), Mode.PREPARATION, "VideoCommon/VideoBrowseInput:InputField VideoCommon/VideoFrame:Text VideoCommon/VideoMaxFrame:Text VideoCommon/VideoMaxTime:Text VideoCommon/VideoSlider:Slider=OnGoToFrame VideoCommon/VideoTime:Text VideoDisplay/Pos/Value%20X:InputField=OnSetPos VideoDisplay/Pos/Value%20Y:InputField=OnSetPos VideoDisplay/ShowVideoToggle:Toggle=OnShowVideo VideoDisplay/Size/Value%20H:InputField=OnSetSize VideoDisplay/Size/Value%20W:InputField=OnSetSize VideoIdle VideoPause VideoReplay VideoSync/SwitchSyncToggle:Toggle=OnSwitchSync VideoSync/TimeOffset:InputField=OnSetTimeOffset WarningMessage:Text ~VideoCommon/BrowseButton=OnFileBrowse ~VideoSync/ComputeButton=OnComputeTimeOffset ~VideoCommon/StepForwardButton=OnStepForward ~VideoCommon/StepBackwardButton=OnStepBackward ~VideoIdle/PlayButton=OnPlay ~VideoReplay/PauseButton=OnPause ~VideoReplay/StopButton=OnStop ~VideoPause/ResumeButton=OnResume ~VideoPause/StopButton=OnStop"),
        (typeof(WebServiceAssemblyPopup), Mode.PREPARATION, "CloseButton Controller/ControllerNone Controller/ControllerValid/Filter/Id/Value:InputField=OnSetWSFilterId Controller/ControllerValid/Filter/Pointer/Registered:Dropdown=OnSetWSFilterPointerFromList Controller/ControllerValid/Filter/Pointer/Value:InputField=OnSetWSFilterPointer Controller/ControllerValid/GripperControl/Offset/Value:InputField=OnSetWSAssemblyOffset Controller/ControllerValid/GripperControl/Pointer/Registered:Dropdown=OnSetWSAssemblyPointerFromList Controller/ControllerValid/GripperControl/Pointer/Value:InputField=OnSetWSAssemblyPointer Controller/ControllerValid/GripperControl/Scale/Value:InputField=OnSetWSAssemblyScale Controller/ControllerValid/GripperControl/Tolerance/Value:InputField=OnSetWSAssemblyTolerance Controller/ControllerValid/Part/PartChoose Controller/ControllerValid/Part/PartIdle Controller/ControllerValid/Part/PartName:Text Controller/ControllerValid/Part/PartsText:Text=OnTiltTargets Target/TargetInfo:Text Target/TargetName:Text ~Controller/ControllerNone/AddButton=OnAddWSAssembly ~Controller/ControllerValid/RemoveButton=OnRemoveWSAssembly ~Controller/ControllerValid/GetterButton=OnSetWSAssemblyWebserviceGetter ~Controller/ControllerValid/Part/PartIdle/ChooseButton=OnBeginChooseTarget ~Controller/ControllerValid/Part/PartChoose/AddButton=OnAddTarget ~Controller/ControllerValid/Part/PartChoose/RemoveButton=OnRemoveTarget ~Controller/ControllerValid/Part/PartChoose/CancelButton=OnCancelChooseTarget ~Controller/ControllerValid/Part/PartIdle/ClearButton=OnClearTargets"),
        (typeof(WebServiceColliderPublisherPopup), Mode.PREPARATION, "None Valid/MonitorCount:Text Valid/MonitorId:Text Valid/MonitorName:InputField=OnSetMonitorName Valid/Publisher/None Valid/Publisher/Valid/DataPrefix:Toggle=OnSetUseDataPrefix Valid/Publisher/Valid/Topic/Registered:Dropdown=OnSetWSColliderPublisherTopicNameFromList Valid/Publisher/Valid/Topic/Value:InputField=OnSetWSColliderPublisherTopicName ~Valid/Publisher/None/AddButton=OnAddWSColliderPublisher ~Valid/Publisher/Valid/RemoveButton=OnRemoveWSColliderPublisher ~Valid/NextButton=OnNextMonitor ~Valid/PreviousButton=OnPreviousMonitor"),
        (typeof(WebServiceCommandsPopup), Mode.PREPARATION, "Commands/Command1/Url:InputField=OnSetWSURL(0) Commands/Command2/Url:InputField=OnSetWSURL(1) Commands/Command3/Url:InputField=OnSetWSURL(2) Commands/Command4/Url:InputField=OnSetWSURL(3) Commands/Command5/Url:InputField=OnSetWSURL(4) WarningMessage:Text ~Commands/Command1/SendButton=OnSendCommand(0) ~Commands/Command2/SendButton=OnSendCommand(1) ~Commands/Command3/SendButton=OnSendCommand(2) ~Commands/Command4/SendButton=OnSendCommand(3) ~Commands/Command5/SendButton=OnSendCommand(4)"),
        (typeof(WebServiceDuplicatePopup), Mode.PREPARATION, "CloseButton Duplicate/DuplicateNone Duplicate/DuplicateValid/NumCopies/Value:InputField=OnSetWSDuplicateNumCopies Target/TargetInfo:Text Target/TargetName:Text ~Duplicate/DuplicateNone/AddButton=OnAddWSDuplicate ~Duplicate/DuplicateValid/RemoveButton=OnRemoveWSDuplicate"),
        (typeof(WebServiceGripperPopup), Mode.PREPARATION, "CloseButton Controller/ControllerNone Controller/ControllerValid/GripperControl/Offset/Value:InputField=OnSetWSGripperOffset Controller/ControllerValid/GripperControl/Pointer/Registered:Dropdown=OnSetWSGripperPointerFromList Controller/ControllerValid/GripperControl/Pointer/Value:InputField=OnSetWSGripperPointer Controller/ControllerValid/GripperControl/Scale/Value:InputField=OnSetWSGripperScale Controller/ControllerValid/GripperControl/Tolerance/Value:InputField=OnSetWSGripperTolerance Controller/ControllerValid/Part/PartChoose Controller/ControllerValid/Part/PartIdle Controller/ControllerValid/Part/PartName:Text Controller/ControllerValid/Part/PartsText:Text=OnTiltTargets Target/TargetInfo:Text Target/TargetName:Text ~Controller/ControllerNone/AddButton=OnAddWSGripper ~Controller/ControllerValid/RemoveButton=OnRemoveWSGripper ~Controller/ControllerValid/GetterButton=OnSetWSGripperWebserviceGetter ~Controller/ControllerValid/Part/PartIdle/ChooseButton=OnBeginChooseTarget ~Controller/ControllerValid/Part/PartChoose/AddButton=OnAddTarget ~Controller/ControllerValid/Part/PartChoose/RemoveButton=OnRemoveTarget ~Controller/ControllerValid/Part/PartChoose/CancelButton=OnCancelChooseTarget ~Controller/ControllerValid/Part/PartIdle/ClearButton=OnClearTargets"),
        (typeof(WebServiceJointPublisherPopup), Mode.PREPARATION, "CloseButton Publisher/None Publisher/Valid/DataPrefix:Toggle=OnSetUseDataPrefix Publisher/Valid/Max/Value:InputField Publisher/Valid/Min/Value:InputField Publisher/Valid/Topic/Registered:Dropdown=OnSetWSJointPublisherTopicNameFromList Publisher/Valid/Topic/Value:InputField=OnSetWSJointPublisherTopicName Publisher/Valid/Trigger/Value:InputField=OnSetWSJointPublisherTriggerValue Target/TargetInfo:Text Target/TargetName:Text ~Publisher/None/AddButton=OnAddWSJointPublisher ~Publisher/Valid/RemoveButton=OnRemoveWSJointPublisher"),
        (typeof(WebServicePopup), Mode.PREPARATION, "WebService/Get:InputField=OnSetWSGetterResource WebService/Post:InputField=OnSetWSPosterResource WebService/Topics:InputField WebService/Topics/LoadButton:Text=OnWSFileLoad WebService/URL:InputField=OnSetWSURL ~WebService/Topics/BrowseButton=OnWSFileBrowse"),
        (typeof(WebServiceRaycastPublisherPopup), Mode.PREPARATION, "CloseButton Publisher/None Publisher/Valid/ColorA/Value:InputField=OnSetWSPublisherColorValue Publisher/Valid/ColorB/Value:InputField=OnSetWSPublisherColorValue Publisher/Valid/ColorG/Value:InputField=OnSetWSPublisherColorValue Publisher/Valid/ColorHitA/Value:InputField=OnSetWSPublisherColorHitValue Publisher/Valid/ColorHitB/Value:InputField=OnSetWSPublisherColorHitValue Publisher/Valid/ColorHitG/Value:InputField=OnSetWSPublisherColorHitValue Publisher/Valid/ColorHitR/Value:InputField=OnSetWSPublisherColorHitValue Publisher/Valid/ColorR/Value:InputField=OnSetWSPublisherColorValue Publisher/Valid/DataPrefix:Toggle=OnSetUseDataPrefix Publisher/Valid/DirX/Value:InputField=OnSetWSPublisherDirectionValue Publisher/Valid/DirY/Value:InputField=OnSetWSPublisherDirectionValue Publisher/Valid/DirZ/Value:InputField=OnSetWSPublisherDirectionValue Publisher/Valid/Length/Value:InputField=OnSetWSPublisherLengthValue Publisher/Valid/Topic/Registered:Dropdown=OnSetWSPublisherTopicNameFromList Publisher/Valid/Topic/Value:InputField=OnSetWSPublisherTopicName Target/TargetInfo:Text Target/TargetName:Text ~Publisher/None/AddButton=OnAddWSPublisher ~Publisher/Valid/RemoveButton=OnRemoveWSPublisher"),
        (typeof(WebServiceSetColorPopup), Mode.PREPARATION, "CloseButton Controller/ControllerNone Controller/ControllerValid/Color Controller/ControllerValid/ColorControl/Offset/Value:InputField=OnSetWSSetColorOffset Controller/ControllerValid/ColorControl/Pointer/Registered:Dropdown=OnSetWSSetColorPointerFromList Controller/ControllerValid/ColorControl/Pointer/Value:InputField=OnSetWSSetColorPointer Controller/ControllerValid/ColorControl/Scale/Value:InputField=OnSetWSSetColorScale Controller/ControllerValid/Filter/Id/Value:InputField=OnSetWSFilterId Controller/ControllerValid/Filter/Pointer/Registered:Dropdown=OnSetWSFilterPointerFromList Controller/ControllerValid/Filter/Pointer/Value:InputField=OnSetWSFilterPointer Target/TargetInfo:Text Target/TargetName:Text Controller/ControllerValid/Color/Color0/ColorR/Value:InputField=OnSetWSSetColorColorValue(0) Controller/ControllerValid/Color/Color0/ColorG/Value:InputField=OnSetWSSetColorColorValue(0) Controller/ControllerValid/Color/Color0/ColorB/Value:InputField=OnSetWSSetColorColorValue(0) Controller/ControllerValid/Color/Color0/ColorA/Value:InputField=OnSetWSSetColorColorValue(0) Controller/ControllerValid/Color/Color1/ColorR/Value:InputField=OnSetWSSetColorColorValue(1) Controller/ControllerValid/Color/Color1/ColorG/Value:InputField=OnSetWSSetColorColorValue(1) Controller/ControllerValid/Color/Color1/ColorB/Value:InputField=OnSetWSSetColorColorValue(1) Controller/ControllerValid/Color/Color1/ColorA/Value:InputField=OnSetWSSetColorColorValue(1) ~Controller/ControllerNone/AddButton=OnAddWSSetColor ~Controller/ControllerValid/RemoveButton=OnRemoveWSSetColor ~Controller/ControllerValid/GetterButton=OnSetWSSetColorWebserviceGetter"),
        (typeof(WebServiceSetPositionPopup), Mode.PREPARATION, "CloseButton Controller/ControllerNone Controller/ControllerValid/Filter/Id/Value:InputField=OnSetWSFilterId Controller/ControllerValid/Filter/Pointer/Registered:Dropdown=OnSetWSFilterPointerFromList Controller/ControllerValid/Filter/Pointer/Value:InputField=OnSetWSFilterPointer Controller/ControllerValid/Pos/PosChoose Controller/ControllerValid/Pos/PosIdle Controller/ControllerValid/Pos/PosName:Text Controller/ControllerValid/Pos/PosText:Text=OnTiltTargets Controller/ControllerValid/PosControl/Offset/Value:InputField=OnSetWSSPOffset Controller/ControllerValid/PosControl/Pointer/Registered:Dropdown=OnSetWSSPPointerFromList Controller/ControllerValid/PosControl/Pointer/Value:InputField=OnSetWSSPPointer Controller/ControllerValid/PosControl/Scale/Value:InputField=OnSetWSSPScale Target/TargetInfo:Text Target/TargetName:Text ~Controller/ControllerNone/AddButton=OnAddWSSP ~Controller/ControllerValid/RemoveButton=OnRemoveWSSP ~Controller/ControllerValid/GetterButton=OnSetWSSPWebserviceGetter ~Controller/ControllerValid/Pos/PosIdle/ChooseButton=OnBeginChooseTarget ~Controller/ControllerValid/Pos/PosChoose/AddButton=OnAddTarget ~Controller/ControllerValid/Pos/PosChoose/RemoveButton=OnRemoveTarget ~Controller/ControllerValid/Pos/PosChoose/CancelButton=OnCancelChooseTarget ~Controller/ControllerValid/Pos/PosIdle/ClearButton=OnClearTargets"),
        (typeof(WebServiceSlidingControllerPopup), Mode.PREPARATION, "Controller/ControllerNone Controller/ControllerValid/VelocityControl/Offset/Value:InputField=OnSetWSSlidingControllerVelocityOffset Controller/ControllerValid/VelocityControl/Pointer/Registered:Dropdown=OnSetWSSlidingControllerVelocityPointerFromList Controller/ControllerValid/VelocityControl/Pointer/Value:InputField=OnSetWSControllerVelocityPointer Controller/ControllerValid/VelocityControl/Scale/Value:InputField=OnSetWSSlidingControllerVelocityScale Target/TargetInfo:Text Target/TargetName:Text ~Controller/ControllerNone/AddButton=OnAddWSController ~Controller/ControllerValid/RemoveButton=OnRemoveWSController ~Controller/ControllerValid/GetterButton=OnSetWSControllerWebserviceGetter"),
        (typeof(WebServiceControllerPopup), Mode.PREPARATION, "CloseButton Controller/ControllerNone Controller/ControllerValid/NearestPosition/Amplitude/Value:InputField=OnSetWSControllerPositionAmplitude Controller/ControllerValid/NearestPosition/Use:Toggle=OnSetWSControllerUseNearestPosition Controller/ControllerValid/PositionControl/Offset/Value:InputField=OnSetWSControllerPositionOffset Controller/ControllerValid/PositionControl/Pointer/Registered:Dropdown=OnSetWSControllerPositionPointerFromList Controller/ControllerValid/PositionControl/Pointer/Value:InputField=OnSetWSControllerPositionPointer Controller/ControllerValid/PositionControl/Scale/Value:InputField=OnSetWSControllerPositionScale Controller/ControllerValid/VelocityControl/Offset/Value:InputField=OnSetWSControllerVelocityOffset Controller/ControllerValid/VelocityControl/Pointer/Registered:Dropdown=OnSetWSControllerVelocityPointerFromList Controller/ControllerValid/VelocityControl/Pointer/Value:InputField=OnSetWSControllerVelocityPointer Controller/ControllerValid/VelocityControl/Scale/Value:InputField=OnSetWSControllerVelocityScale Target/TargetInfo:Text Target/TargetName:Text ~Controller/ControllerNone/AddButton=OnAddWSController ~Controller/ControllerValid/RemoveButton=OnRemoveWSController ~Controller/ControllerValid/GetterButton=OnSetWSControllerWebserviceGetter"),
        (typeof(AdvancedOptionsPopup), Mode.SIMULATION, "LODSlider:Slider=OnChangeLODCullingThreshold LODValue:Text RotationThresholdValue:InputField=OnChangeRotationThreshold ScaleThresholdValue:InputField=OnChangeScaleThreshold ShowAllButton=OnShowAllObjects ShowAllLabel ShowTargets TranslationThresholdValue:InputField=OnChangeTranslationThreshold UseThresholds:Toggle=OnChangeUseThresholds ~DeleteAllMeasuresButton=OnDeleteAllMeasures ~ShowKeypointsButton=OnShowKeypoints ~HideKeypointsButton=OnHideKeypoints ~ShowTargets/ShowButton=OnShowTargets ~ShowTargets/HideButton=OnHideTargets"),
        (typeof(AssemblyFailAndRetryPopup), Mode.SIMULATION, "Scenario/ScenarioNone Scenario/ScenarioValid/FailAndRetryNone Scenario/ScenarioValid/FailAndRetryValid/AvailableSteps/Step1/Id:Text Scenario/ScenarioValid/FailAndRetryValid/AvailableSteps/Step1/Name:Text=OnTiltAssemblyStep(0) Scenario/ScenarioValid/FailAndRetryValid/AvailableSteps/Step2/Id:Text Scenario/ScenarioValid/FailAndRetryValid/AvailableSteps/Step2/Name:Text=OnTiltAssemblyStep(1) Scenario/ScenarioValid/FailAndRetryValid/AvailableSteps/Step3/Id:Text Scenario/ScenarioValid/FailAndRetryValid/AvailableSteps/Step3/Name:Text=OnTiltAssemblyStep(2) Scenario/ScenarioValid/FailAndRetryValid/AvailableSteps/Step4/Id:Text Scenario/ScenarioValid/FailAndRetryValid/AvailableSteps/Step4/Name:Text=OnTiltAssemblyStep(3) Scenario/ScenarioValid/FailAndRetryValid/AvailableSteps/Step5/Id:Text Scenario/ScenarioValid/FailAndRetryValid/AvailableSteps/Step5/Name:Text=OnTiltAssemblyStep(4) Scenario/ScenarioValid/FailAndRetryValid/DoNotTouch/Name:Text=OnTiltDoNotTouchBody Scenario/ScenarioValid/FailAndRetryValid/DoNotTouch/PartChoose Scenario/ScenarioValid/FailAndRetryValid/FailAndRetryCount:Text Scenario/ScenarioValid/FailAndRetryValid/FailAndRetryId:Text Scenario/ScenarioValid/FailAndRetryValid/FailAndRetryName:InputField=OnRenameFailAndRetry Scenario/ScenarioValid/FailAndRetryValid/ManipulatedPart/Name:Text=OnTiltManipulatedPart Scenario/ScenarioValid/FailAndRetryValid/ManipulatedPart/PartChoose Scenario/ScenarioValid/FailAndRetryValid/NbMaxRetry:InputField=OnNbMaxRetryChange Scenario/ScenarioValid/FailAndRetryValid/RetryStep/Name:Text=OnTiltRetryStep Scenario/ScenarioValid/FailAndRetryValid/SuccessStep/Name:Text=OnTiltSuccessStep Scenario/ScenarioValid/ScenarioCount:Text Scenario/ScenarioValid/ScenarioId:Text Scenario/ScenarioValid/ScenarioName:Text=OnTiltAssemblyScenario ~Scenario/ScenarioValid/FailAndRetryNone/CreateButton=OnCreateFailAndRetry ~Scenario/ScenarioValid/FailAndRetryValid/RetryStep/ChooseButton=OnShowAvailableRetryStep ~Scenario/ScenarioValid/FailAndRetryValid/SuccessStep/ChooseButton=OnShowAvailableSuccessStep ~Scenario/ScenarioValid/FailAndRetryValid/AvailableSteps/Step1/ChooseButton=OnChooseAssemblyStep(0) ~Scenario/ScenarioValid/FailAndRetryValid/AvailableSteps/Step2/ChooseButton=OnChooseAssemblyStep(1) ~Scenario/ScenarioValid/FailAndRetryValid/AvailableSteps/Step3/ChooseButton=OnChooseAssemblyStep(2) ~Scenario/ScenarioValid/FailAndRetryValid/AvailableSteps/Step4/ChooseButton=OnChooseAssemblyStep(3) ~Scenario/ScenarioValid/FailAndRetryValid/AvailableSteps/Step5/ChooseButton=OnChooseAssemblyStep(4) ~Scenario/ScenarioValid/FailAndRetryValid/AvailableSteps/CancelButton=OnCancelAssemblyStep ~Scenario/ScenarioValid/FailAndRetryValid/AvailableSteps/ScrollDownButton=OnScrollAssemblyStepsDown ~Scenario/ScenarioValid/FailAndRetryValid/AvailableSteps/ScrollUpButton=OnScrollAssemblyStepsUp ~Scenario/ScenarioValid/IdUpButton=OnScrollScenarioIdUp ~Scenario/ScenarioValid/IdDownButton=OnScrollScenarioIdDown ~Scenario/ScenarioValid/FailAndRetryIdDownButton=OnScrollFailAndRetryIdDown ~Scenario/ScenarioValid/FailAndRetryIdUpButton=OnScrollFailAndRetryIdUp ~Scenario/ScenarioValid/FailAndRetryValid/ManipulatedPart/ChooseButton=OnSwitchSelectionModeAndConfirm(1) ~Scenario/ScenarioValid/FailAndRetryValid/ManipulatedPart/PartChoose/ConfirmButton=OnSwitchSelectionModeAndConfirm(0) ~Scenario/ScenarioValid/FailAndRetryValid/ManipulatedPart/PartChoose/CancelButton=OnSwitchSelectionModeAndCancel ~Scenario/ScenarioValid/FailAndRetryValid/DoNotTouch/ChooseButton=OnSwitchSelectionModeAndConfirm(2) ~Scenario/ScenarioValid/FailAndRetryValid/DoNotTouch/PartChoose/ConfirmButton=OnSwitchSelectionModeAndConfirm(0) ~Scenario/ScenarioValid/FailAndRetryValid/DoNotTouch/PartChoose/CancelButton=OnSwitchSelectionModeAndCancel ~Scenario/ScenarioValid/FailAndRetryValid/DeleteButton=OnDeleteFailAndRetry"),
        (typeof(AssemblySimulationPopup), Mode.SIMULATION, "ScenarioTitle/ScenarioCount:Text ScenarioTitle/ScenarioId:Text ScenarioValid/AssistanceToggle:Toggle=OnAssemblyShowAssistance ScenarioValid/PreviousStep/NbStepBack:InputField ScenarioValid/ScenarioLoop:Toggle=OnLoopAssemblyScenarioLoop ~ResetAllButton=OnAssemblyResetAllScenarios ~ScenarioValid/ResetButton=OnAssemblyResetScenario ~ScenarioValid/NextStepButton=OnAssemblyNextStep ~ScenarioValid/PreviousStep/PreviousStepButton=OnAssemblyPreviousStep ~ScenarioTitle/IdUpButton=OnScrollScenarioIdUp ~ScenarioTitle/IdDownButton=OnScrollScenarioIdDown"),
        (typeof(CameraPopup), Mode.SIMULATION, CameraChildren),
        (typeof(ChronoPopup), Mode.SIMULATION, "Chrono1/LoopNumber:Text Chrono1/PlayButton=OnStartChrono(0) Chrono1/StopButton=OnStopChrono(0) Chrono1/Time:Text Chrono1/Title:InputField=OnSetChronoTitle(0) Chrono10/LoopNumber:Text Chrono10/PlayButton=OnStartChrono(9) Chrono10/StopButton=OnStopChrono(9) Chrono10/Time:Text Chrono10/Title:InputField=OnSetChronoTitle(9) Chrono2/LoopNumber:Text Chrono2/PlayButton=OnStartChrono(1) Chrono2/StopButton=OnStopChrono(1) Chrono2/Time:Text Chrono2/Title:InputField=OnSetChronoTitle(1) Chrono3/LoopNumber:Text Chrono3/PlayButton=OnStartChrono(2) Chrono3/StopButton=OnStopChrono(2) Chrono3/Time:Text Chrono3/Title:InputField=OnSetChronoTitle(2) Chrono4/LoopNumber:Text Chrono4/PlayButton=OnStartChrono(3) Chrono4/StopButton=OnStopChrono(3) Chrono4/Time:Text Chrono4/Title:InputField=OnSetChronoTitle(3) Chrono5/LoopNumber:Text Chrono5/PlayButton=OnStartChrono(4) Chrono5/StopButton=OnStopChrono(4) Chrono5/Time:Text Chrono5/Title:InputField=OnSetChronoTitle(4) Chrono6/LoopNumber:Text Chrono6/PlayButton=OnStartChrono(5) Chrono6/StopButton=OnStopChrono(5) Chrono6/Time:Text Chrono6/Title:InputField=OnSetChronoTitle(5) Chrono7/LoopNumber:Text Chrono7/PlayButton=OnStartChrono(6) Chrono7/StopButton=OnStopChrono(6) Chrono7/Time:Text Chrono7/Title:InputField=OnSetChronoTitle(6) Chrono8/LoopNumber:Text Chrono8/PlayButton=OnStartChrono(7) Chrono8/StopButton=OnStopChrono(7) Chrono8/Time:Text Chrono8/Title:InputField=OnSetChronoTitle(7) Chrono9/LoopNumber:Text Chrono9/PlayButton=OnStartChrono(8) Chrono9/StopButton=OnStopChrono(8) Chrono9/Time:Text Chrono9/Title:InputField=OnSetChronoTitle(8) File:InputField WarningMessage:Text ~ClearAllButton=OnClearAllChronos ~Chrono1/SaveButton=OnSaveChrono(0) ~Chrono2/SaveButton=OnSaveChrono(1) ~Chrono3/SaveButton=OnSaveChrono(2) ~Chrono4/SaveButton=OnSaveChrono(3) ~Chrono5/SaveButton=OnSaveChrono(4) ~Chrono6/SaveButton=OnSaveChrono(5) ~Chrono7/SaveButton=OnSaveChrono(6) ~Chrono8/SaveButton=OnSaveChrono(7) ~Chrono9/SaveButton=OnSaveChrono(8) ~Chrono10/SaveButton=OnSaveChrono(9) ~Chrono1/ClearButton=OnClearChrono(0) ~Chrono2/ClearButton=OnClearChrono(1) ~Chrono3/ClearButton=OnClearChrono(2) ~Chrono4/ClearButton=OnClearChrono(3) ~Chrono5/ClearButton=OnClearChrono(4) ~Chrono6/ClearButton=OnClearChrono(5) ~Chrono7/ClearButton=OnClearChrono(6) ~Chrono8/ClearButton=OnClearChrono(7) ~Chrono9/ClearButton=OnClearChrono(8) ~Chrono10/ClearButton=OnClearChrono(9) ~BrowseButton=OnFileBrowse ~SaveButton=OnFileSave"),
        (typeof(CollisionMonitorPopup), Mode.SIMULATION, CollisionMonitorChildren),
        (typeof(DistancePopup), Mode.SIMULATION, DistanceChildren),
        (typeof(ManipulationPopup), Mode.SIMULATION, ManipulationChildren),
        (typeof(PlayerCalibrationPopup), Mode.SIMULATION, PlayerCalibrationChildren),
        (typeof(PlayerPopupSimulation), Mode.SIMULATION, "Player1/Human/AttachButton=OnAttachPlayer(0) Player1/Human/DetachButton=OnDetachPlayer(0) Player1/Human/PlayerSkin:Toggle=OnShowPlayerSkin(0) Player2/Human/AttachButton=OnAttachPlayer(1) Player2/Human/DetachButton=OnDetachPlayer(1) Player2/Human/PlayerSkin:Toggle=OnShowPlayerSkin(1) Player3/Human/AttachButton=OnAttachPlayer(2) Player3/Human/DetachButton=OnDetachPlayer(2) Player3/Human/PlayerSkin:Toggle=OnShowPlayerSkin(2) Player4/Human/AttachButton=OnAttachPlayer(3) Player4/Human/DetachButton=OnDetachPlayer(3) Player4/Human/PlayerSkin:Toggle=OnShowPlayerSkin(3) Player5/Human/AttachButton=OnAttachPlayer(4) Player5/Human/DetachButton=OnDetachPlayer(4) Player5/Human/PlayerSkin:Toggle=OnShowPlayerSkin(4)"),
        (typeof(PlayerTrajectoryPopup), Mode.SIMULATION, PlayerTrajectoryChildren),
        (typeof(RobotArticularMonitorPopup), Mode.SIMULATION, "CloseButton Container/None Container/RobotName:Text Container/Valid/Position/Value:Text Container/Valid/Torque/Value:Text Container/Valid/Velocity/Value:Text ~Container/ScrollDownButton=OnScrollDown ~Container/ScrollUpButton=OnScrollUp"),
        (typeof(RobotMonitorPopup), Mode.SIMULATION, RobotMonitorChildren),
        (typeof(RobotPDControllerPopup), Mode.SIMULATION, RobotPDControllerChildren),
        (typeof(RobotTrajectoryPlayerPopup), Mode.SIMULATION, "None TitlePanel/TrajCount:Text TitlePanel/TrajId:Text Valid/Duration/Total:Text Valid/Duration/Value:Text Valid/NoPreview Valid/Preview/ColorA:InputField=OnSetTrajColor Valid/Preview/ColorB:InputField=OnSetTrajColor Valid/Preview/ColorG:InputField=OnSetTrajColor Valid/Preview/ColorR:InputField=OnSetTrajColor Valid/Preview/ShowTraj:Toggle=OnSwitchShowTraj Valid/Preview/Width:InputField=OnSetTrajWidth Valid/Run/Loop:Toggle=OnChangeLoopTrajectory Valid/Run/Smoothing:Toggle=OnChangeTrajectorySmoothing Valid/Target/TargetName:Text ~TitlePanel/ScrollDownButton=OnScrollDownTraj ~TitlePanel/ScrollUpButton=OnScrollUpTraj ~Valid/Run/PlayButton=OnPlayTrajectory ~Valid/Run/PauseButton=OnPauseTrajectory ~Valid/Run/StopButton=OnStopTrajectory"),
        (typeof(RobotTrajectoryRecorderPopup), Mode.SIMULATION, RobotTrajectoryRecorderChildren),
        (typeof(SafetyZonePopup), Mode.SIMULATION, SafetyZoneChildren),
        (typeof(ScenarioListenerPopup), Mode.SIMULATION, ScenarioListenerChildren),
        (typeof(SlidingVelocityPopup), Mode.SIMULATION, "None Target/TargetInfo:Text Target/TargetName:Text Valid/Direction/DirXValue:InputField=OnSetDirectionValue Valid/Direction/DirYValue:InputField=OnSetDirectionValue Valid/Direction/DirZValue:InputField=OnSetDirectionValue Valid/Velocity/VelocityValue:InputField=OnSetVelocityValue ~None/AddButton=OnAddSlidingVelocity ~Valid/RemoveButton=OnRemoveSlidingVelocity"),
        (typeof(SpeedDisplayerPopup), Mode.SIMULATION, "Container/Count:Text Container/Id:Text Container/Valid/AngularVelocityIndicator/aroundX/Value:Text Container/Valid/AngularVelocityIndicator/aroundY/Value:Text Container/Valid/AngularVelocityIndicator/aroundZ/Value:Text Container/Valid/DisplayToggle:Toggle=OnCheckDisplay Container/Valid/LinearVelocityIndicator/aroundX/Value:Text Container/Valid/LinearVelocityIndicator/aroundY/Value:Text Container/Valid/LinearVelocityIndicator/aroundZ/Value:Text Container/Valid/SpeedIndicator/Value:Text Container/Valid/Target/TargetName:Text ~Container/ScrollDownButton=OnScrollDownMonitor ~Container/ScrollUpButton=OnScrollUpMonitor"),
        (typeof(SpeedPopup), Mode.SIMULATION, "CloseButton None Target/TargetInfo:Text Target/TargetName:Text Valid ~None/AddButton=OnAddRigidBodyVelocityMonitor ~Valid/RemoveButton=OnRemoveRigidBodyVelocityMonitor"),
        (typeof(SweptVolumePopupSimulation), Mode.SIMULATION, "Container/Count:Text Container/Id:Text Container/Valid/Target/TargetName:Text Container/Valid/TrajectoryCompleteButton:Button=OnCompleteRecord Container/Valid/TrajectoryComputeButton:Button=OnGenerateVolume Container/Valid/TrajectoryRecordButton:Button=OnStartRecord Container/Valid/TrajectoryStopRecordButton:Button=OnStopRecord ~Container/ScrollDownButton=OnScrollDownTrajectorySweptVolume ~Container/ScrollUpButton=OnScrollUpTrajectorySweptVolume"),
        (typeof(TrajectoryPopup), Mode.SIMULATION, TrajectoryChildren),
        (typeof(URMonitorPopup), Mode.SIMULATION, "CloseButton Container/None Container/Target:Text Container/Valid/TCP/AngularVelocity/aroundX/Value:Text Container/Valid/TCP/AngularVelocity/aroundY/Value:Text Container/Valid/TCP/AngularVelocity/aroundZ/Value:Text Container/Valid/TCP/ForceIndicator/aroundX/Value:Text Container/Valid/TCP/ForceIndicator/aroundY/Value:Text Container/Valid/TCP/ForceIndicator/aroundZ/Value:Text Container/Valid/TCP/ForceNorm/Value:Text Container/Valid/TCP/LinearVelocity/aroundX/Value:Text Container/Valid/TCP/LinearVelocity/aroundY/Value:Text Container/Valid/TCP/LinearVelocity/aroundZ/Value:Text Container/Valid/TCP/TwistIndicator/aroundX/Value:Text Container/Valid/TCP/TwistIndicator/aroundY/Value:Text Container/Valid/TCP/TwistIndicator/aroundZ/Value:Text ~Container/ScrollDownButton=OnScrollDown ~Container/ScrollUpButton=OnScrollUp"),
        (typeof(MoticonPopup), Mode.COLLABORATION, "None Valid ~Valid/ApplyEffortsToggle:Toggle=OnApplyEfforts ~Valid/SoleSizeDropdown:Dropdown=OnSwitchSoleSize"),
        (typeof(TrackerPopup), Mode.COLLABORATION, "CloseButton Manip/ManipNone Manip/ManipValid/BodyName:Text=OnTiltManipBody Manip/ManipValid/ManipChoose Manip/ManipValid/ManipIdle/OffsetRX:InputField=OnSetTrackerManipOffset Manip/ManipValid/ManipIdle/OffsetRY:InputField=OnSetTrackerManipOffset Manip/ManipValid/ManipIdle/OffsetRZ:InputField=OnSetTrackerManipOffset Manip/ManipValid/ManipIdle/OffsetX:InputField=OnSetTrackerManipOffset Manip/ManipValid/ManipIdle/OffsetY:InputField=OnSetTrackerManipOffset Manip/ManipValid/ManipIdle/OffsetZ:InputField=OnSetTrackerManipOffset ManipTitle/ManipId:Text ManipTitle/ManipTitleNew ManipTitle/ManipTitleValid/ManipCount:Text Target/TargetInfo:Text Target/TargetName:Text Tracker/TrackerNone Tracker/TrackerValid/PlayerId:InputField=OnSetTrackerPlayerId Tracker/TrackerValid/SensorId:InputField=OnSetTrackerSensorId Tracker/TrackerValid/SensorRole:Dropdown=OnSetTrackerSensorRole Tracker/TrackerValid/SensorType:Dropdown=OnSetTrackerType ~Manip/ManipValid/ManipIdle/ChooseButton=OnSwitchSelectionModeAndConfirm(1) ~Manip/ManipValid/ManipChoose/ConfirmButton=OnSwitchSelectionModeAndConfirm(0) ~Manip/ManipValid/ManipChoose/CancelButton=OnSwitchSelectionModeAndCancel(0) ~CreateTrackerButton=OnCreateTracker ~Tracker/TrackerNone/AddButton=OnAddTracker ~Tracker/TrackerValid/RemoveButton=OnRemoveTracker ~Manip/ManipValid/ManipIdle/ComputeOffsetButton=OnComputeTrackerManipOffset ~ManipTitle/IdUpButton=OnScrollManipIdUp ~ManipTitle/IdDownButton=OnScrollManipIdDown ~ManipTitle/ManipTitleNew/AddButton=OnAddManip ~ManipTitle/ManipTitleValid/RemoveButton=OnRemoveManip"),
        (typeof(CollisionMonitorPopup), Mode.REPORTING, CollisionMonitorChildren),
        (typeof(DistancePopup), Mode.REPORTING, DistanceChildren),
        (typeof(PostureCotationPopup), Mode.REPORTING, "None PlayerTitle/PlayerId:Text Valid/Cotation/Images/Image1:RawImage Valid/Cotation/Scores/Score/Image1 Valid/Cotation/Scores/Score/Text1 Valid/Cotation/StartButton Valid/Cotation/StopButton Valid/Export/BeginExportButton Valid/Export/BeginReplayButton Valid/Export/BrowseButton=OnRecordFileBrowse Valid/Export/EndExportButton Valid/Export/EndReplayButton Valid/Export/FileName:InputField Valid/Export/PauseReplayButton Valid/Export/ResumeReplayButton Valid/Export/Time:Text Valid/Force/ForceToggle:Toggle Valid/Muscle/MuscleToggle:Toggle Valid/WarningMessage:Text Valid/Weight/LeftWeightValue:Text Valid/Weight/RightWeightValue:Text"),
        (typeof(ReportPopup), Mode.REPORTING, "File:InputField ReportItem1/Image:RawImage ReportItem1/Note:InputField=OnSetReportItemNote(0) ReportItem1/Note/Scrollbar%20Vertical:Scrollbar ReportItem1/Note/Viewport/Content/Text:Text ReportItem1/Time:Text ReportItem1/Title:Text ReportItem2/Image:RawImage ReportItem2/Note:InputField=OnSetReportItemNote(1) ReportItem2/Note/Scrollbar%20Vertical:Scrollbar ReportItem2/Note/Viewport/Content/Text:Text ReportItem2/Time:Text ReportItem2/Title:Text ReportItem3/Image:RawImage ReportItem3/Note:InputField=OnSetReportItemNote(2) ReportItem3/Note/Scrollbar%20Vertical:Scrollbar ReportItem3/Note/Viewport/Content/Text:Text ReportItem3/Time:Text ReportItem3/Title:Text ReportItem4/Image:RawImage ReportItem4/Note:InputField=OnSetReportItemNote(3) ReportItem4/Note/Scrollbar%20Vertical:Scrollbar ReportItem4/Note/Viewport/Content/Text:Text ReportItem4/Time:Text ReportItem4/Title:Text ReportItem5/Image:RawImage ReportItem5/Note:InputField=OnSetReportItemNote(4) ReportItem5/Note/Scrollbar%20Vertical:Scrollbar ReportItem5/Note/Viewport/Content/Text:Text ReportItem5/Time:Text ReportItem5/Title:Text WarningMessage:Text ~ReportItem1/RemoveButton=OnRemoveReportItem(0) ~ReportItem2/RemoveButton=OnRemoveReportItem(1) ~ReportItem3/RemoveButton=OnRemoveReportItem(2) ~ReportItem4/RemoveButton=OnRemoveReportItem(3) ~ReportItem5/RemoveButton=OnRemoveReportItem(4) ~ReportItem1/LeftButton=OnSwitchLeftReportItem(0) ~ReportItem2/LeftButton=OnSwitchLeftReportItem(1) ~ReportItem3/LeftButton=OnSwitchLeftReportItem(2) ~ReportItem4/LeftButton=OnSwitchLeftReportItem(3) ~ReportItem5/LeftButton=OnSwitchLeftReportItem(4) ~ReportItem1/RightButton=OnSwitchRightReportItem(0) ~ReportItem2/RightButton=OnSwitchRightReportItem(1) ~ReportItem3/RightButton=OnSwitchRightReportItem(2) ~ReportItem4/RightButton=OnSwitchRightReportItem(3) ~ReportItem5/RightButton=OnSwitchRightReportItem(4) ~ScrollLeftButton=OnScrollLeftReportItems ~ScrollRightButton=OnScrollRightReportItems ~BrowseButton=OnReportFileBrowse ~ExportButton=OnReportExport"),
        (typeof(RobotMonitorPopup), Mode.REPORTING, RobotMonitorChildren),
        (typeof(SafetyZonePopup), Mode.REPORTING, SafetyZoneChildren),
    };

    /// <summary>
    /// Indexes by the mode's integer value, so it assumes PREPARATION to REPORTING are 0 to 3 in
    /// this order. These names are also the class names BuildMode adds by reflection.
    /// </summary>
    public static string MenuName(Mode mode) => new[] { "PreparationMenu", "SimulationMenu", "CollaborationMenu", "ReportMenu" }[(int)mode];

    // A popup object under parent: the children its spec names, then the popup component (its
    // Awake runs when the object is first active) with its controls wired, and its close button.
    public static Popup Build(GameObject parent, Type popup, string children)
    {
        // The order in Build matters: children exist before the popup component is added, the
        // References setup runs after Serialized has filled its lists, and the controls are wired
        // last.
        var go = new GameObject(popup.Name); // UI objects: each carries a RectTransform
        go.AddComponent<RectTransform>();
        // Deactivated before the component is added, so no popup code runs until a menu opens it.
        // Parenting with false keeps its default local transform.
        go.SetActive(false);
        go.transform.SetParent(parent.transform, false);
        // every popup's close button runs Popup's own handler (the name the popups that look their close button up give)
        var controls = Children(go, children + " CloseButton=OpenOrClosePopup");
        // Serialized runs before the References setup, so a setup that adds to a list field finds
        // an empty list rather than null.
        var opened = (Popup)Serialized(go.AddComponent(popup));
        // Keyed by exact popup type, so only the types listed in References get extra setup. The
        // others keep just their children and wiring.
        if (References.TryGetValue(popup, out var assign)) assign(opened);
        Wire(controls, opened); // after the values the scene holds, which no listener hears
        return opened;
    }

    // The children a spec names under go (path:components=handler), each a UI object with a
    // RectTransform; those naming a handler are returned for Wire. A ~ before a path: a control's
    // name the code does not give (a guess).
    static List<(Transform control, string handler)> Children(GameObject go, string children)
    {
        // Walks each item's path from the popup root, creating only what is absent. A shared
        // prefix such as Valid/ yields one object, and a path listed twice reuses its first
        // object.
        var controls = new List<(Transform, string)>();
        // Items are split on spaces and empty pieces are dropped, which is why a name with a space
        // is written %20.
        foreach (string item in children.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // The tilde only marks a guessed name and is stripped. Splitting on = gives the path
            // in [0] and one handler per further piece, so an item with no = wires nothing.
            string[] handlers = item.TrimStart('~').Split('=');
            // Components follow a colon, separated by commas: Type/Mono:Image,Text adds both an
            // Image and a Text.
            string[] parts = handlers[0].Split(':');
            Transform t = go.transform;
            // %20 becomes a space before the path is split on /, so Scroll%20View is the child
            // named Scroll View.
            foreach (string name in parts[0].Replace("%20", " ").Split('/'))
            {
                // Find with a single name looks only at direct children of the current object.
                Transform next = t.Find(name);
                // A new segment gets a RectTransform and is parented with false, keeping its
                // default local values.
                if (next == null) { next = new GameObject(name).AddComponent<RectTransform>(); next.SetParent(t, false); }
                t = next;
            }
            if (parts.Length > 1)
                foreach (string component in parts[1].Split(','))
                    if (t.GetComponent(ComponentType(component)) == null) t.gameObject.AddComponent(ComponentType(component));
            // Select runs inside AddRange at once, pairing this item's final Transform with each
            // of its handler names.
            controls.AddRange(handlers.Skip(1).Select(h => (t, h)));
        }
        return controls;
    }

    // Each control wired to its handler on target as the inspector wires a scene's or prefab's control
    // (a persistent listener): a button's click, a toggle's, slider's or dropdown's value change, a
    // field's end of edit. The control is the child's Button, Toggle, Slider, Dropdown or InputField (a
    // Button, on an Image where it shows no graphic, if it has none); the handler takes no argument,
    // the constant one the spec gives (Handler(3), Handler(true)) or the toggle's or field's value.
    static void Wire(List<(Transform control, string handler)> controls, Component target)
    {
        // Each pair is wired independently, so one control may get several handlers and one
        // handler may serve several controls.
        foreach (var (t, handler) in controls)
        {
            // The handler name is what precedes "(", the argument what lies between the
            // parentheses: OnSetPresetValues(3) gives OnSetPresetValues and "3", and a bare name
            // gives no argument.
            string name = handler.Split('(')[0], argument = handler.Contains("(") ? handler.Split('(', ')')[1] : null;
            // Button, Toggle, Slider, Dropdown and InputField all derive from Selectable, so a
            // control the spec named by type is found here.
            var control = t.GetComponent<Selectable>();
            // A child with no Selectable becomes a Button. An Image is added first only when the
            // child has no Graphic, so a Text child keeps its Text as the button's graphic.
            if (control == null)
            {
                if (t.GetComponent<Graphic>() == null) t.gameObject.AddComponent<Image>(); // a button's background, as the editor makes a button
                control = t.gameObject.AddComponent<Button>();
            }
            // The event is chosen by control type. Any other Selectable is cast to Button, which
            // is what the step above created when the child had no control.
            UnityEventBase changed = control is Toggle toggle ? toggle.onValueChanged : control is Slider slider ? slider.onValueChanged
                : control is Dropdown dropdown ? dropdown.onValueChanged : control is InputField field ? (UnityEventBase)field.onEndEdit : ((Button)control).onClick;
            // GetMethods returns public methods, inherited ones included, so Popup's
            // OpenOrClosePopup is found on every popup. All overloads sharing the name are kept
            // for the choice below.
            var methods = target.GetType().GetMethods().Where(m => m.Name == name).ToList();
            // A true or false constant, parsed without regard to case, selects the one-parameter
            // overload and is stored in the listener. Any other constant must parse as an int,
            // negatives included; Env0's -1 is an example. Without a constant, a parameterless
            // overload wins even on a toggle or field, whose value is then not passed. Only
            // otherwise is the control's own value passed: a toggle's bool, or a field's string at
            // end of edit. That last branch requires an InputField.
            if (argument != null && bool.TryParse(argument, out bool flag))
                UnityEventTools.AddBoolPersistentListener(changed, Call<UnityAction<bool>>(methods.Single(m => m.GetParameters().Length == 1), target), flag);
            else if (argument != null)
                UnityEventTools.AddIntPersistentListener(changed, Call<UnityAction<int>>(methods.Single(m => m.GetParameters().Length == 1), target), int.Parse(argument));
            else if (methods.Any(m => m.GetParameters().Length == 0))
                UnityEventTools.AddVoidPersistentListener(changed, Call<UnityAction>(methods.Single(m => m.GetParameters().Length == 0), target));
            else if (control is Toggle toggled)
                UnityEventTools.AddPersistentListener(toggled.onValueChanged, Call<UnityAction<bool>>(methods.Single(), target));
            else
                UnityEventTools.AddPersistentListener(((InputField)control).onEndEdit, Call<UnityAction<string>>(methods.Single(), target));
        }
    }

    /// <summary>
    /// Binds the method to target. CreateDelegate throws when the method's parameters don't match
    /// the delegate type.
    /// </summary>
    static T Call<T>(System.Reflection.MethodInfo method, Component target) where T : Delegate => (T)method.CreateDelegate(typeof(T), target);

    // A row prefab (an asset) a popup instantiates: a UI object with its children and, on its
    // root, the forwarder component that reads them, their controls wired to it.
    static GameObject Prefab(string name, Type component, string children) =>
        Host.Prefab(name, go => { go.AddComponent<RectTransform>(); var controls = Children(go, children); Wire(controls, go.AddComponent(component)); });

    // A robot popup's joint row, its position slider ranging 0..100 as the row reads it (a
    // percentage of the joint's range).
    static GameObject JointRow(GameObject row)
    {
        // The slider exists because each caller's row spec names Position/Slider. Its minValue
        // stays as the component leaves it.
        row.transform.Find("Position/Slider").GetComponent<Slider>().maxValue = 100;
        return row;
    }

    // The references the scene assigns in a popup's fields, to objects of the popup's own (their
    // names are guesses; the code reads them only through the fields).
    static readonly Dictionary<Type, Action<Popup>> References = new Dictionary<Type, Action<Popup>>
    {
        [typeof(CheckerPopup)] = p =>
        {
            ((CheckerPopup)p).logPrefab = Prefab("LogRow", typeof(CheckerPopupForwarder), "Message:Text Button=OnSelectTarget Level/Error Level/Warning Level/Info");
            // the level filters, on as the editor's UI > Toggle menu makes a toggle (the component's own default is off)
            foreach (string toggle in new[] { "ErrorToggle", "WarningToggle", "InfoToggle" })
                p.transform.Find("Valid/" + toggle).GetComponent<Toggle>().isOn = true;
        },
        [typeof(LayersPopup)] = p =>
        {
            // The LayersPopup setup gives the popup its two row prefabs and the index of the
            // players' group.
            var layers = (LayersPopup)p;
            // Both prefabs use LayerPairForwarder. The checkbox prefab's two toggles and the name
            // prefab's TiltButton call the forwarder on the row, not the popup.
            layers.layerCheckboxPrefab = Prefab("LayerCheckbox", typeof(LayerPairForwarder), "TypeToggle:Toggle=OnCheckLayerInteraction MonitoringToggle:Toggle=OnCheckMonitoring");
            layers.layerNamePrefab = Prefab("LayerName", typeof(LayerPairForwarder), "TiltButton:Button=OnTiltTargetsFromLayer");
            // The name prefab's root also gets a Text, added to the template after Prefab has
            // built it.
            layers.layerNamePrefab.AddComponent<Text>();
            // GroupNames puts ENVIRONMENT at the PartType count and PLAYER one after it, and the
            // rule holds the groups in that same order. PartType count + 1 is therefore PLAYER's
            // index there.
            layers.playerLayerId = Enum.GetNames(typeof(KinematicsManager.PartType)).Length + 1; // the players' group in 01_Main's rule
        },
        [typeof(HelpPopup)] = p =>
        {
            var help = (HelpPopup)p;
            // Container exists because HelpPopup's spec names Container:RectTransform.
            help.container = help.transform.Find("Container");
            help.font = new Font(); // missing art: a blank placeholder
            help.generateWhenOpening = true; // the legend follows the menus' buttons
            help.gameObject.AddComponent<BoxCollider2D>(); // the popup's background, sized to the legend
        },
        [typeof(ManipulationPopup)] = p =>
        {
            p.gameObject.AddComponent<BoxCollider2D>().size = p.GetComponent<RectTransform>().sizeDelta; // the popup's background, grown for the haptic arm's and VR panels
            // Five options, one per player slot BuildMain creates. Options appends them, so the
            // dropdown holds just these five.
            Options(p, "Manipulator/Valid/PlayerId", "1", "2", "3", "4", "5"); // the players (the popup adds one to the index)
        },
        [typeof(PlayerCalibrationPopup)] = p => p.transform.Find("Valid/ModePanel/Mode").GetComponent<Dropdown>().AddOptions(Enum.GetNames(typeof(RalmeTor.Core.Utils.XdeCalibrationTool.CalibrationMode)).ToList()), // by CalibrationMode
        [typeof(PrimitivesPopup)] = p => p.transform.Find("PrimitiveDropdown").GetComponent<Dropdown>().AddOptions(Enum.GetNames(typeof(PrimitiveType)).ToList()), // by PrimitiveType
        [typeof(RobotBuilderPopup)] = p => ((RobotBuilderPopup)p).jointPrefab = JointRow(Prefab("JointRow", typeof(RobotBuilderJointForwarder), "Name:Text=OnTiltRigidBody Position/Slider:Slider=OnSetJointProgress Position/Value:InputField=OnSetJointValue")),
        [typeof(RobotMonitorPopup)] = p => ((RobotMonitorPopup)p).torqueLabelPrefab = Prefab("TorqueRow", typeof(RobotMonitorTorqueLabel), "Name:Text=OnTiltBody Value:InputField=OnSetTorqueValue"),
        [typeof(RobotPDControllerPopup)] = p => ((RobotPDControllerPopup)p).jointPrefab = JointRow(Prefab("JointRow", typeof(RobotPDJointForwarder), "Name:Text Position/Slider:Slider=OnSetJointProgress Position/Value:InputField=OnSetJointValue Gains/Toggle:Toggle=OnSetActivation Gains/KpValue:InputField=OnSetProportionalGain Gains/KvValue:InputField=OnSetDerivedGain")),
        [typeof(RobotTrajectoryReaderPopup)] = p => p.gameObject.AddComponent<TrajectoryParser>(), // the parser the popup takes with GetComponent
        [typeof(TrackerPopup)] = p =>
        {
            // The sensor type and role dropdowns list each enum's distinct values by name. An
            // option's index is therefore the rank of its value.
            Options(p, "Tracker/TrackerValid/SensorType", Names(typeof(xde_types.openvr_device)));
            Options(p, "Tracker/TrackerValid/SensorRole", Names(typeof(xde_types.openvr_role)));
        },
        [typeof(ReplayPopup)] = p => p.transform.Find("ReplaySlider").GetComponent<Slider>().wholeNumbers = true, // frames
        [typeof(VideoPlayerPopup)] = p => { var v = (VideoPlayerPopup)p; v.videoPlayer = v.gameObject.AddComponent<UnityEngine.Video.VideoPlayer>(); v.videoImage = StudioScenes.Child(v.gameObject, "VideoImage").AddComponent<RawImage>(); },
        [typeof(MoticonPopup)] = p =>
        {
            var moticon = (MoticonPopup)p;
            // Two children, LeftSoleCop then RightSoleCop, each with a RawImage. Their
            // RectTransforms are collected in that order.
            moticon.soleCops = new[] { "LeftSoleCop", "RightSoleCop" }.Select(n => { var cop = StudioScenes.Child(p.gameObject, n); cop.AddComponent<RawImage>(); return cop.AddComponent<RectTransform>(); }).ToArray();
            // The toggle is the one the spec builds at Valid/ApplyEffortsToggle. The popup keeps a
            // direct reference to it as well as the wiring Build adds.
            moticon.applyEffortsToggle = p.transform.Find("Valid/ApplyEffortsToggle").GetComponent<Toggle>();
            // Options returns the dropdown it filled, so the sole sizes are listed and the field
            // assigned in one call.
            moticon.soleSizeDropdown = Options(p, "Valid/SoleSizeDropdown", Names(typeof(MoticonExternalWrench.MoticonSoleSize)));
        },
        // the dropdowns' options the popups read by value: enums' values in order, the special steps OnCreateSpecialStep
        // makes (names are guesses), the human generator's modes (0 basic, 2 from a file; names are guesses); the sliders'
        // ranges: the LOD threshold in percent, as the popup reads it, and a field of view in degrees (guess)
        [typeof(AdvancedOptionsPopup)] = p => p.transform.Find("LODSlider").GetComponent<Slider>().maxValue = 100,
        [typeof(AssemblyPreparationPopup)] = p => Options(p, "SpecialSteps/SpecialStepsDropdown", "TEMPO", "QUESTION", "ERROR", "MOVIE", "RESET_ASSEMBLY"),
        [typeof(CameraPopup)] = p => { var fov = p.transform.Find("Cameras/Valid/FieldOfView/Slider").GetComponent<Slider>(); fov.minValue = 1; fov.maxValue = 179; },
        [typeof(CollisionMonitorPopup)] = p => Options(p, "Valid/Prepa/ModeDropdown", Names(typeof(xde_types.core.collision_mode))),
        [typeof(ControllerPopup)] = p => Options(p, "Controller/ControllerValid/ControllerMode", Names(typeof(xde_types.core.coupling_mode))),
        [typeof(KinematicsPopup)] = p => Options(p, "MappedJoint/MappedJointIdle/MappingType", Names(typeof(xde_types.core.mapped_joint_type))),
        [typeof(KeypointPopup)] = p => KeypointOptions(p, "KeypointValid/KeypointValidIdle/"),
        [typeof(SingleKeypointPopup)] = p => KeypointOptions(p, "KeypointValid/KeypointValidIdle/"),
        [typeof(RobotPopup)] = p => Options(p, "KeypointValid/KeypointAxisValue", Names(typeof(RalmeTor.Assembly.XdeAsbKeypoint.MainAxis))),
        [typeof(PclPopup)] = p => Options(p, "Container/Valid/PostProcess", Names(typeof(cysario.unity.PostProcess))),
        [typeof(PlayerPopup)] = p =>
        {
            // i runs from 1 to 5 to match the Player1 to Player5 rows of PlayerPopup's spec.
            for (int i = 1; i <= 5; i++)
            {
                // Three options in order, so SCAN sits at index 1, between BASIC and FILE.
                Options(p, "Player" + i + "/PlayerValid/Human/GeneratorMode", "BASIC", "SCAN", "FILE");
                var type = p.transform.Find("Player" + i + "/PlayerValid/PlayerType").GetComponent<Dropdown>();
                // Label is created under the dropdown and given a Text, which becomes the
                // dropdown's captionText.
                type.captionText = StudioScenes.Child(type.gameObject, "Label").AddComponent<Text>(); // the chosen type's caption, which the popup reads
            }
        },
    };

    static Dropdown Options(Popup popup, string path, params string[] options)
    {
        // The path must be one the popup's spec built with a Dropdown. Otherwise Find or
        // GetComponent gives null, and the next line throws.
        var dropdown = popup.transform.Find(path).GetComponent<Dropdown>();
        // AddOptions appends, keeping any options already there.
        dropdown.AddOptions(options.ToList());
        return dropdown;
    }

    /// <summary>
    /// Enum.GetValues lists values in ascending unsigned order, Distinct drops the repeats aliases
    /// produce, and ToString names each value once. For A = 0, B = 1, C = 1 the result has two
    /// entries: A and one of B or C.
    /// </summary>
    static string[] Names(Type values) => Enum.GetValues(values).Cast<object>().Distinct().Select(v => v.ToString()).ToArray(); // an alias's value once

    static void KeypointOptions(Popup popup, string panel)
    {
        // Both keypoint popups get the same four dropdowns under the panel path given, each
        // listing its XdeAsbKeypoint enum.
        Options(popup, panel + "KeypointAxisValue", Names(typeof(RalmeTor.Assembly.XdeAsbKeypoint.MainAxis)));
        Options(popup, panel + "KeypointPosAlignmentDropdown", Names(typeof(RalmeTor.Assembly.XdeAsbKeypoint.PositionAlignment)));
        Options(popup, panel + "KeypointRotAlignmentDropdown", Names(typeof(RalmeTor.Assembly.XdeAsbKeypoint.OrientationAlignment)));
        Options(popup, panel + "KeypointWeldingDropdown", Names(typeof(RalmeTor.Assembly.XdeAsbKeypoint.Welding)));
    }

    // A component as the scene's serialized data gives it: Unity never leaves a serialized list or
    // array field null (the stand-in's AddComponent does).
    public static Component Serialized(Component component)
    {
        // Only public instance fields are visited. A null array becomes a zero-length array of its
        // element type, and a null List<T> becomes a new empty List<T>. Fields already set, and
        // other collection types, are left as they are.
        foreach (var field in component.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            if (field.GetValue(component) == null && (field.FieldType.IsArray || field.FieldType.IsGenericType && field.FieldType.GetGenericTypeDefinition() == typeof(List<>)))
                field.SetValue(component, field.FieldType.IsArray ? Array.CreateInstance(field.FieldType.GetElementType(), 0) : Activator.CreateInstance(field.FieldType));
        // The same component is returned, so callers can wrap AddComponent in this call.
        return component;
    }

    /// <summary>
    /// The three assemblies are searched for a Component type with that simple name. UnityEngine.UI
    /// wins over UnityEngine, and both win over the Studio's own types, so Text resolves to
    /// UnityEngine.UI.Text. First throws when no type matches.
    /// </summary>
    static Type ComponentType(string name) =>
        new[] { typeof(UnityEngine.UI.Text).Assembly, typeof(GameObject).Assembly, typeof(Popup).Assembly }
            .SelectMany(a => a.GetTypes()).Where(t => t.Name == name && typeof(Component).IsAssignableFrom(t))
            .OrderBy(t => t.Namespace == "UnityEngine.UI" ? 0 : t.Namespace == "UnityEngine" ? 1 : 2).First(); // the popups use UnityEngine.UI
}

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
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityStandIn;
using XdeNetwork;
using XRTwin;
using XRTwin.AppLogic;
using XRTwin.AppLogic.Scene;
using XRTwin.Data;
using XRTwin.License;
using XRTwin.Network;
using XRTwin.Physics.UI;
using XRTwin.UI.Scene;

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
            // The start scene plays the logo over its background (blank placeholder clips) while
            // it loads the main scene additively, then fades out and unloads itself.
            Host.RegisterScene(ApplicationManager.StartScene, s =>
            {
                var l_loader = new GameObject("SceneLoader").AddComponent<SplashScreen_SceneLoader>();
                foreach (string l_video in new[] { "m_videoPlayerLogo", "m_videoPlayerBG" })
                {
                    var l_player = new GameObject(l_video).AddComponent<VideoPlayer>();
                    l_player.clip = new VideoClip();
                    l_player.targetTexture = new RenderTexture(2, 2, 0);
                    Host.Set(l_loader, l_video, l_player);
                }
                var l_curve = Host.Set(new AnimationCurve(), "m_Keys", new[] { new Keyframe { time = 0, value = 0 }, new Keyframe { time = 1, value = 1 } });
                foreach (string l_fader in new[] { "m_imageFaderStart", "m_imageFaderEnd" })
                {
                    var l_image = new GameObject(l_fader);
                    l_image.transform.SetParent(l_loader.transform);
                    l_image.AddComponent<RawImage>();
                    Host.Set(l_loader, l_fader, Host.Set(Host.Set(Host.Set(l_image.AddComponent<RawImageFader>(), "m_speed", 4f), "m_colors", new[] { Color.black, Color.clear }), "m_curves", new[] { l_curve }));
                }
            });
            // The main scene: its objects, with the licence check, under the projects folder Started was given.
            Host.RegisterScene(MainSceneName, s => s_main = MainScene.Create(s_projectsRoot, Licence));
        }

        /// <summary>The scene the start scene loads (SplashScreen_SceneLoader).</summary>
        public const string MainSceneName = "MainScene";

        private static string s_projectsRoot;
        private static MainScene s_main;

        /// <summary>Runs the start scene until the main scene is loaded and started, its projects under p_projectsRoot.</summary>
        public static MainScene Started(string p_projectsRoot)
        {
            s_projectsRoot = p_projectsRoot;
            s_main = null;
            if (!Host.RunUntil(() => s_main != null, 1000))
                return null;
            Host.Step();
            return s_main;
        }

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
            Host.Set(p_root.GetComponentInChildren<WizardFactory>(true), "m_validators", new LicenseValidator[] { license });
        }
    }

    /// <summary>
    /// XRTwin's main scene as the scene asset holds it: its Zenject context, the editor and its
    /// window manager (the launcher and default layouts, the Scene window with its viewport, the
    /// dialogs the application opens by name), the application, every controller and handler, the
    /// physics engine's scene parts with the loaders and their plugin serializers, and the group
    /// session's network parts; built inactive, wired, then activated (Awake, OnEnable, Start).
    /// Missing art (avatars, media readers, environments) is a blank placeholder.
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
        public SceneRecorder Recorder;
        public NetworkManager Network;

        /// <summary>The dialogs the window manager opens by name, each with its content and widgets.</summary>
        private static readonly (string Name, Type[] Contents)[] s_dialogs =
        {
            ("warning", new[] { typeof(WarningDialog) }),
            ("confirmation-destructive", new[] { typeof(WarningDialog) }),
            ("destructive-big", new[] { typeof(WarningDialog) }),
            ("progress", new[] { typeof(ProgressDialog) }),
            ("exportcad", new[] { typeof(XRTwin.UI.CadExporterEvteTixDialog) }),
            ("cadimport", new[] { typeof(XRTwin.UI.CadImporterCadexDialog) }),
            ("about", new[] { typeof(AboutDialog) }),
            ("settings", new[] { typeof(Settings.ProjectSettingsDialog) }),
            ("player", new[] { typeof(XRTwin.UI.PlayerDialog) }),
            ("scenario", new[] { typeof(XRTwin.UI.ScenarioDialog) }),
            ("placing", new[] { typeof(XRTwin.UI.PlacingDialog) }),
            ("robotmove", new[] { typeof(XRTwin.UI.RobotMoveDialog) }),
            ("media", new[] { typeof(XRTwin.UI.MediaDialog) }),
            ("optimize", new[] { typeof(OptimizeDialog) }),
            ("replay", new[] { typeof(ReplayDialog) }),
            ("settingconrtoller", new[] { typeof(DeviceSettings) }),
            ("gradientcolor", new[] { typeof(GradientPicker) }),
            ("selectcolor", new[] { typeof(ColorDialog) }),
            ("createsession", new[] { typeof(XRTwin.Network.UI.CreateSessionDialog) }),
            ("joinsession", new[] { typeof(XRTwin.Network.UI.JoinSessionDialog) }),
            ("lobby", new[] { typeof(XRTwin.Network.UI.LobbySessionDialogContent), typeof(XRTwin.Network.UI.LobbyPlayersDialogContent), typeof(XRTwin.Network.UI.LobbyChatDialogContent) }),
            ("device", new[] { typeof(XRTwin.UI.AddDeviceDialog) }),
            ("primitivescreation", new[] { typeof(XRTwin.UI.PrimitivesDialog) }),
            ("physics", new[] { typeof(XRTwin.UI.PartTypeDialog) }),
            ("cameraobserver", new[] { typeof(XRTwin.UI.ObserverFrameTypeDialog) }),
            ("environment", new[] { typeof(XRTwin.UI.EnvironmentDialog) }),
        };

        /// <summary>The scene built and started (Start runs in the first frame). p_wire, when given, completes or replaces the wiring before the scene starts.</summary>
        public static MainScene Build(string p_projectsRoot, Action<GameObject, MainScene> p_wire = null)
        {
            MainScene l_scene = Create(p_projectsRoot, p_wire);
            Host.Step();
            return l_scene;
        }

        /// <summary>The scene's objects built, wired and activated (Awake, OnEnable).</summary>
        public static MainScene Create(string p_projectsRoot, Action<GameObject, MainScene> p_wire = null)
        {
            var l_scene = new MainScene();
            var l_root = new GameObject("MainScene");
            l_root.SetActive(false);
            GameObject Child(string p_name, GameObject p_parent = null)
            {
                var l_object = new GameObject(p_name);
                l_object.transform.SetParent((p_parent ?? l_root).transform);
                return l_object;
            }
            T Add<T>(string p_name) where T : Component => Child(p_name).AddComponent<T>();

            // The scene's Zenject context, which injects the scene first: the engine's core, robots,
            // control and haptics bindings and XDE networking's client settings, which the players'
            // controller, the additional cameras, the web service reader and the engine scene (its
            // injection of the parts physicalised at run time) take.
            var l_context = Add<Zenject.SceneContext>("SceneContext");
            l_context.Installers = new Zenject.MonoInstaller[] { l_context.gameObject.AddComponent<XdeCoreInstaller>(), l_context.gameObject.AddComponent<RalmeTor.Robots.RobotsInstaller>(),
                l_context.gameObject.AddComponent<RalmeTor.Control.RobotControlInstaller>(), l_context.gameObject.AddComponent<RalmeTor.Haptic.HapticInstaller>(), l_context.gameObject.AddComponent<ClientSettingsInstaller>() };

            // The editor, its window manager and layouts: the launcher's, and the default one with
            // the Scene window and the side panels (the hierarchy, the inspector).
            MainEditor l_editor = Add<MainEditor>("RTE");
            MainWindow l_mainWindow = Add<MainWindow>("MainWindow");
            l_mainWindow.gameObject.AddComponent<WindowReference>().manager = l_mainWindow;
            GameObject l_defaultLayout = Child("DefaultLayout", l_mainWindow.gameObject);
            Host.Set(l_mainWindow, "m_defaultLayout", l_defaultLayout);
            GameObject l_launcherLayout = Child("LauncherLayout", l_mainWindow.gameObject);
            Host.Set(l_mainWindow, "m_launcherLayout", l_launcherLayout);
            Host.Set(l_mainWindow, "m_popupRoot", Child("Popups", l_mainWindow.gameObject).transform);
            Host.Set(l_mainWindow, "m_dialogPrefab", Template("DialogFrame", l_root, typeof(Dialog)).GetComponent<Dialog>());
            GameObject l_prefabs = Child("Prefabs");
            l_prefabs.SetActive(false);
            // The editor's context menu (a hierarchy row's, an inspector panel's options): its entries' panel,
            // hidden until opened, and an entry's template (a button with its text).
            var l_contextMenu = Child("ContextMenu", l_mainWindow.gameObject).AddComponent<ContextMenuPanel>();
            GameObject l_menuEntries = Child("Entries", l_contextMenu.gameObject);
            l_menuEntries.SetActive(false);
            Host.Set(l_contextMenu, "m_panel", l_menuEntries.AddComponent<RectTransform>());
            GameObject l_menuEntry = Template("MenuEntry", l_prefabs, typeof(Button));
            Child("Text", l_menuEntry).AddComponent<TMPro.TextMeshProUGUI>();
            Host.Set(l_contextMenu, "m_itemPrefab", l_menuEntry.GetComponent<Button>());
            SceneView(Child("Scene", l_defaultLayout));
            GameObject l_hierarchy = Child("Hierarchy", l_defaultLayout);
            l_hierarchy.AddComponent<XRTwin.RTE.TreeView.XRHierarchyWindow>().WindowType = Battlehub.RTCommon.RuntimeWindowType.Hierarchy;
            // The hierarchy panel: its tree of entity rows (Ctrl and Shift read by its input provider, its controls in a
            // canvas group), bound to the data model by its view controller, and its filters.
            var l_tree = Child("Tree", l_hierarchy).AddComponent<GARTATRO.RuntimeEditor.TreeView>();
            Host.Set(l_tree, "m_itemPrefab", Template("EntityItem", l_prefabs, typeof(XRTwin.UI.EntityItem), typeof(XRTwin.UI.EntityItemDelegate)).GetComponent<XRTwin.UI.EntityItem>());
            l_tree.gameObject.AddComponent<XRTwin.RTE.TreeView.XRVirtualizingItemsControlInput>();
            Host.Set(l_hierarchy.AddComponent<XRTwin.UI.HierarchyViewController>(), "m_canvasGroup", l_tree.gameObject.AddComponent<CanvasGroup>());
            var l_workingTree = l_hierarchy.AddComponent<XRTwin.UI.Hierarchy.WorkingTree>();
            FillWidgets(l_workingTree);
            // Its search field (the filter's search text); its filter toggle opening and closing the filter panel (hidden until
            // opened), which holds the entity kinds' options (a toggle each, from a labelled template) and the Reset button; the
            // cloud of the chosen kinds' tags (their template a prefab with its close button).
            Child("Search", l_hierarchy).AddComponent<TMPro.TMP_InputField>().onValueChanged.AddListener(l_workingTree.OnSearchChanged);
            ((Toggle)Field(l_workingTree, "m_filterToggle")).onValueChanged.AddListener(l_workingTree.ToggleFilterPanel);
            var l_filterPanel = (Component)Field(l_workingTree, "m_filterPanel");
            var l_options = (Component)Field(l_workingTree, "m_optionPanel");
            l_options.transform.SetParent(l_filterPanel.transform);
            GameObject l_option = ((Component)Field(l_options, "m_optionTemplate")).gameObject;
            Child("Label", l_option).AddComponent<TMPro.TextMeshProUGUI>();
            l_option.SetActive(false);
            Child("Reset", l_filterPanel.gameObject).AddComponent<Button>().onClick.AddListener(l_workingTree.ResetEntityFilters);
            l_filterPanel.gameObject.SetActive(false);
            var l_tag = (Component)Field(Field(l_workingTree, "m_cloudPanel"), "m_tagPrefab");
            l_tag.transform.SetParent(l_prefabs.transform);
            Child("Close", l_tag.gameObject).AddComponent<Button>();
            Inspector(Child("Inspector", l_defaultLayout));
            // The launcher: its project list (one item per project, the project's name), its create button
            // (a new project), its join button (the join dialog: a session joined needs no project picked) and
            // the project panel (name, author, description, tags, size, replays, Open and Create session),
            // hidden until a project is picked; its buttons that need a licence (the panel's
            // Create session), its licence tab (a closed page), whose wizard factory shows each licence's wizard
            // (licence panel and activator), and beside it the application settings tab (a closed page).
            var l_launcher = Child("Launcher", l_launcherLayout).AddComponent<GARTATRO.XRSuite.UI.LauncherController>();
            var l_projectList = Child("Projects", l_launcher.gameObject).AddComponent<XRLauncherController>();
            Host.Set(l_projectList, "m_itemPrefab", Template("ProjectItem", l_prefabs, typeof(XRLauncherItem)).GetComponent<XRLauncherItem>());
            Host.Set(l_projectList, "m_createProjectButton", Child("CreateProject", l_launcher.gameObject).AddComponent<LS.XRSuite.UI.XRButton>());
            Host.Set(l_projectList, "m_joinSessionButton", Child("JoinSession", l_launcher.gameObject).AddComponent<LS.XRSuite.UI.XRButton>());
            var l_projectInfo = Child("ProjectInfo", l_launcher.gameObject).AddComponent<XRTwin.UI.XRTwinLauncherItemInfo>();
            FillWidgets(l_projectInfo);
            l_projectInfo.gameObject.SetActive(false);
            Host.Set(l_projectList, "m_openButton", Field(l_projectInfo, "m_openProjectButton"));
            Host.Set(l_projectList, "m_createSessionButton", Field(l_projectInfo, "m_createSessionButton"));
            Host.Set(l_projectList, "m_editToggle", Field(l_projectInfo, "m_editToggle"));
            // The panel's replay elements, shown when the project has replays: their count and the button opening the replay dialog.
            var l_replays = Child("Replays", l_projectInfo.gameObject).AddComponent<LS.XRSuite.UI.XRButton>();
            l_replays.onClick.AddListener(l_projectInfo.OpenReplayDialog);
            Host.Set(l_projectInfo, "m_replayElements", new List<GameObject> { ((Component)Field(l_projectInfo, "m_nbReplayText")).gameObject, l_replays.gameObject });
            Host.Set(l_launcher, "m_buttonLicenses", new List<GARTATRO.XRSuite.UI.LauncherController.LicenseButton> { new GARTATRO.XRSuite.UI.LauncherController.LicenseButton { button = (Button)Field(l_projectInfo, "m_createSessionButton") } });
            GameObject l_licensePage = Child("LicensePage", l_launcher.gameObject);
            l_licensePage.SetActive(false);
            var l_tab = Child("LicenceTab", l_launcher.gameObject).AddComponent<LS.XRSuite.DesignSystem.Runtime.TabButton>();
            FillWidgets(l_tab);
            Host.Set(l_licensePage.AddComponent<LicensePage>(), "m_tabButton", l_tab);
            var l_wizards = Child("Wizards", l_licensePage).AddComponent<WizardFactory>();
            Host.Set(l_wizards, "m_content", l_wizards.transform);
            // The wizard prefab (active, as a prefab asset is): its licence panel and its activator (key and server
            // fields, activate and connect buttons), each its own object, which each shows or hides whole.
            var l_wizard = Child("LicenseWizard", l_prefabs).AddComponent<WizardBase>();
            var l_licencePanel = Child("Licence", l_wizard.gameObject).AddComponent<XRTWINLicenseController>();
            var l_activator = Child("Activator", l_wizard.gameObject).AddComponent<XRTWINLicenseActivator>();
            Host.Set(Host.Set(l_wizard, "m_licenceController", l_licencePanel), "m_licenseActivator", l_activator);
            Host.Set(l_activator, "m_activatorView", l_activator.gameObject);
            FillWidgets(l_licencePanel);
            FillWidgets(l_activator);
            Host.Set(l_wizards, "m_wizardPrefab", l_wizard.gameObject);
            // The application settings page: the projects folder, the import and console options (each in its row, shown in
            // debug mode), the navigation style, the company logo and the avatar outfit colour. Each tab's button shows its
            // page and closes the other.
            GameObject l_settingsPage = Child("ApplicationSettingsPage", l_launcher.gameObject);
            l_settingsPage.SetActive(false);
            var l_settingsTab = Child("SettingsTab", l_launcher.gameObject).AddComponent<LS.XRSuite.DesignSystem.Runtime.TabButton>();
            FillWidgets(l_settingsTab);
            var l_settings = Host.Set(l_settingsPage.AddComponent<Settings.ApplicationSettingsPage>(), "m_tabButton", l_settingsTab);
            FillWidgets(l_settings);
            foreach (string l_row in new[] { "m_computeShapeToggle", "m_showConsoleToggle" })
                ((Component)Field(l_settings, l_row)).transform.SetParent(Child(l_row + "Row", l_settingsPage).transform);
            foreach ((LS.XRSuite.DesignSystem.Runtime.TabButton Tab, GameObject Page, GameObject Other) l_page in new[] { (l_tab, l_licensePage, l_settingsPage), (l_settingsTab, l_settingsPage, l_licensePage) })
                l_page.Tab.gameObject.AddComponent<Button>().onClick.AddListener(() => { l_page.Other.SetActive(false); l_page.Page.SetActive(true); });

            // The libraries the library dialogs list (the dialog's name -> its library), and the
            // assets the scene's components refer to (libraries, settings, layouts).
            var l_libraries = new Dictionary<string, ScriptableObject>
            {
                ["environment"] = Environments(),
                ["device"] = Library<DeviceLibrary>("m_controllerType", Enum.GetValues(typeof(DeviceController.ManipulatorType)).Cast<DeviceController.ManipulatorType>().Skip(1), "m_controllers", p_type => p_type.ToString()),
                ["cameraobserver"] = Library<XRTwin.UI.ObserverModeLibrary>("m_cameraFrames", Enum.GetValues(typeof(ManipulatorComplement.CameraFrame)), "m_cameraFrame", p_frame => p_frame.ToString()),
                ["physics"] = Library<XRTwin.UI.Inspector.LibraryPartTypeDescriptor>("m_partType", Enum.GetValues(typeof(KinematicsManager.PartType)), "m_partType", p_type => p_type.ToString()),
                ["primitivescreation"] = Library<LS.XRSuite.UI.Library>(null, Enum.GetValues(typeof(XRTwin.Data.ModelManager.PrimitiveType)), null, p_type => p_type.ToString()),
            };
            var l_assets = new List<ScriptableObject>(l_libraries.Values.Where(p_library => !(p_library is DeviceLibrary) && p_library.GetType() != typeof(LS.XRSuite.UI.Library)))
            {
                ScriptableObject.CreateInstance<LayerLayout>(),
                Settings.ProjectSettings.CreateDefault(), // the default settings, which the settings tabs' Reset gives
                ScriptableObject.CreateInstance<Interact.InteractSettings>(),
                ModelConfiguration(),
                ScriptableObject.CreateInstance<UIAppearance>(),
                ScriptableObject.CreateInstance<UITheme>(),
                Host.Set(ScriptableObject.CreateInstance<WindowLibrary>(), "m_windows", new[] { ("Hierarchy", "DESIGN"), ("Inspector", "DESIGN SIMULATION") }
                    .Select(p_panel => new SubWindow { Name = p_panel.Item1, Panel = l_defaultLayout.transform.Find(p_panel.Item1).gameObject, Contexts = p_panel.Item2.Split(' ') }).ToArray()),
                ScriptableObject.CreateInstance<RalmeTor.Core.Collision.XdeCollisionGroup>(),
                ScriptableObject.CreateInstance<RalmeTor.Core.Collision.XdeContactMaterial>(),
                Host.Set(ScriptableObject.CreateInstance<ShortcutSettings>(), "m_shortcuts", new List<Shortcut> { SaveShortcut() }),
                Icons(),
                ScriptableObject.CreateInstance<ColorTheme>(),
                StepIcons(),
                Library<PlayerLibrary>("m_playerTemplates", PlayerTemplates(), null, p_template => ((PlayerLibrary.PlayerTemplate)p_template).Player.name),
                Library<XRTwin.UI.LibraryPrimitivesDescriptor>("m_primitives", Enum.GetValues(typeof(XRTwin.Data.ModelManager.PrimitiveType)), "m_primitiveType", null),
            };

            var l_thumbnails = Add<CameraCaptureThumbnailController>("Thumbnails");
            Host.Set(l_thumbnails, "m_camera", l_defaultLayout.GetComponentInChildren<Camera>(true));
            GameObject l_dialogs = Child("Dialogs");
            l_dialogs.SetActive(false);
            foreach ((string Name, Type[] Contents) l_dialog in s_dialogs)
                l_mainWindow.RegisterWindow(new WindowDescriptor { TypeName = l_dialog.Name, ContentPrefab = Template(l_dialog.Name, l_dialogs, l_dialog.Contents) });
            // The settings dialog's and the application settings page's navigation style: one entry per navigation software, each with its controls' panel.
            foreach (Settings.NavigationSettings l_navigation in new[] { l_dialogs, l_settingsPage }.Select(p_page => p_page.GetComponentInChildren<Settings.NavigationSettings>(true)))
                Host.Set(l_navigation, "m_navigationDatas", Enum.GetValues(typeof(Settings.NavigationSoftware)).Cast<Settings.NavigationSoftware>().Select(p_software => new Settings.NavigationDatas
                    { Name = p_software.ToString(), NavigationSoftware = p_software, ControlsDetails = Child(p_software + "Controls", l_navigation.gameObject) }).ToList());
            // The replay dialog's grid: one card per replay (its date, duration, description and watch buttons).
            // Its delete button asks to delete the card's replay.
            var l_replayItem = Template("ReplayItem", l_prefabs, typeof(ReplayItem)).GetComponent<ReplayItem>();
            Host.Set(l_dialogs.transform.Find("replay").gameObject.AddComponent<ReplayGridController>(), "m_itemPrefab", l_replayItem);
            UnityEditor.Events.UnityEventTools.AddVoidPersistentListener(((Button)Field(l_replayItem, "m_delete")).onClick, l_replayItem.DeleteReplay);
            // The physics page's presets, in their enum's order (the page casts the index).
            ((TMPro.TMP_Dropdown)Field(l_dialogs.GetComponentInChildren<Settings.PhysicsSettingsTab>(true), "m_preset")).AddOptions(Enum.GetNames(typeof(XRTwin.PhysicsEngineSettings.PhysicsEnginePreset)).ToList());
            // The graphics and VR pages' ranges: the level of detail in percent, the teleportation range (m), the move speed (m/s),
            // the acceleration factor and the turn step (degrees).
            var l_vrTab = l_dialogs.GetComponentInChildren<Settings.VRSettingsTab>(true);
            foreach ((MonoBehaviour Tab, string Field, float Min, float Max) l_range in new (MonoBehaviour, string, float, float)[] { (l_dialogs.GetComponentInChildren<Settings.GraphicsSettingsTab>(true), "m_lod", 0, 100),
                (l_vrTab, "m_teleportationRange", 1, 30), (l_vrTab, "m_moveSpeed", 0.1f, 5), (l_vrTab, "m_accelerationFactor", 1, 10), (l_vrTab, "m_turnStep", 5, 90) })
            {
                var l_rangeEditor = (RangeEditor)Field(l_range.Tab, l_range.Field);
                (l_rangeEditor.m_min, l_rangeEditor.m_max) = (l_range.Min, l_range.Max);
            }
            // The CAD import dialog's up axes, one or the other; the settings' and the device settings' tabs, one at a time; the device settings' lists
            // in the order the dialog reads them: the speed control's modes (0 both, 1 translation, 2 rotation) and the gripper's
            // trigger sources (0 hand, 1 UI, 2 Python, as ManipulatorManager numbers them).
            var l_cadImport = l_dialogs.GetComponentInChildren<XRTwin.UI.CadImporterCadexDialog>(true);
            var l_deviceSettings = l_dialogs.GetComponentInChildren<DeviceSettings>(true);
            foreach ((MonoBehaviour Dialog, string[] Toggles) l_group in new (MonoBehaviour, string[])[] { (l_cadImport, new[] { "m_zUpToggle", "m_yUpToggle" }),
                (l_dialogs.GetComponentInChildren<Settings.ProjectSettingsDialog>(true), new[] { "m_physicsToggle", "m_graphicsToggle", "m_navigationToggle", "m_vrToggle" }),
                (l_deviceSettings, new[] { "m_hardwareToggle", "m_simulationToggle", "m_buttonsToggle" }) })
            {
                var l_toggles = Child("ToggleGroup", l_group.Dialog.gameObject).AddComponent<ToggleGroup>();
                foreach (string l_toggle in l_group.Toggles)
                    Host.Set(Field(l_group.Dialog, l_toggle), "m_Group", l_toggles);
            }
            ((TMPro.TMP_Dropdown)Field(l_deviceSettings, "m_controlMode")).AddOptions(new List<string> { "Translation and rotation", "Translation", "Rotation" });
            ((TMPro.TMP_Dropdown)Field(l_deviceSettings, "m_triggerSource")).AddOptions(new List<string> { "Hand", "UI", "Python" });
            // The device settings' speed panel is hidden, as its speed-control toggle (off) shows; the session dialogs' desktop
            // toggle is on, as their device (DESKTOP) is.
            ((Component)Field(l_deviceSettings, "m_speedPanel")).gameObject.SetActive(false);
            foreach (MonoBehaviour l_session in new MonoBehaviour[] { l_dialogs.GetComponentInChildren<XRTwin.Network.UI.CreateSessionDialog>(true), l_dialogs.GetComponentInChildren<XRTwin.Network.UI.JoinSessionDialog>(true) })
                ((Toggle)Field(l_session, "m_desktopToggle")).isOn = true;
            // The session dialogs' and the lobby's connection layouts: relay shows the session id's row, an IP address the address and
            // port rows (their errors in them); the online toggle (the lobby, its session's method) switches them.
            foreach ((MonoBehaviour Dialog, string Relay, string Ip) l_layout in new (MonoBehaviour, string, string)[] {
                (l_dialogs.GetComponentInChildren<XRTwin.Network.UI.JoinSessionDialog>(true), "m_sessionIdEditor", "m_ipEditor m_portEditor"),
                (l_dialogs.GetComponentInChildren<XRTwin.Network.UI.CreateSessionDialog>(true), "m_sessionID", "m_ipEditor m_portEditor"),
                (l_dialogs.GetComponentInChildren<XRTwin.Network.UI.LobbySessionDialogContent>(true), "m_sessionIdText", "m_addressText m_portText") })
            {
                var l_states = new[] { (ConnectionMethod.RELAY, l_layout.Relay.Split(' ')), (ConnectionMethod.IP_ADDRESS, l_layout.Ip.Split(' ')) };
                object l_configurator = Field(Field(l_layout.Dialog, "m_connectionMethodConfigurator"), "m_configurator");
                Host.Set(l_configurator, "m_parts", l_states.SelectMany(p_state => p_state.Item2).Select(p_row => new GARTATRO.Tools.Data.KeyGameObjectPair { key = p_row, value = ((Component)Field(l_layout.Dialog, p_row)).gameObject }).ToList());
                Host.Set(l_configurator, "m_states", l_states.Select(p_state => Host.Set(Host.Set(new XRTwin.Network.UI.ConnectionMethodConfigurator.NetworkState(), "m_state", p_state.Item1), "m_visible", p_state.Item2.ToList())).ToList());
            }
            // Their error markers and the join dialog's connecting feedback (its spinner in it) are hidden until a check or the connection shows them.
            foreach ((MonoBehaviour Dialog, string Markers) l_markers in new (MonoBehaviour, string)[] { (l_dialogs.GetComponentInChildren<XRTwin.Network.UI.CreateSessionDialog>(true), "m_error m_ipError m_portError m_usernameError"),
                (l_dialogs.GetComponentInChildren<XRTwin.Network.UI.JoinSessionDialog>(true), "m_error m_ipError m_portError m_usernameError m_sessionIdError m_loggingFeedback") })
                foreach (string l_marker in l_markers.Markers.Split(' '))
                    ((GameObject)Field(l_markers.Dialog, l_marker)).SetActive(false);
            // The create dialog's network modes, on parts its layouts leave alone: the spinner while connecting, the session's result (a row
            // with the session id, "Generating session id" meanwhile) then and once hosting, with Join lobby; none in SOLO, which the prefab
            // is saved in (the opening) and an error goes back to.
            var l_create = l_dialogs.GetComponentInChildren<XRTwin.Network.UI.CreateSessionDialog>(true);
            ((Component)Field(l_create, "m_sessionID")).transform.SetParent(Child("Result", l_create.gameObject).transform);
            var l_modes = new[] { (NetworkMode.CONNECTING, new List<string> { "m_spinner", "Result" }), (NetworkMode.HOST, new List<string> { "Result", "m_joinLobbyButton" }) };
            object l_modeConfigurator = Field(Field(l_create, "m_configurator"), "m_configurator");
            Host.Set(l_modeConfigurator, "m_parts", new[] { "m_spinner", "Result", "m_joinLobbyButton" }.Select(p_part => new GARTATRO.Tools.Data.KeyGameObjectPair { key = p_part, value = l_create.transform.Find(p_part).gameObject }).ToList());
            Host.Set(l_modeConfigurator, "m_states", l_modes.Select(p_mode => Host.Set(Host.Set(new XRTwin.Network.UI.CreateSessionDialogConfigurator.NetworkState(), "m_state", p_mode.Item1), "m_visible", p_mode.Item2)).ToList());
            ((XRTwin.Network.UI.CreateSessionDialogConfigurator)Field(l_create, "m_configurator")).ApplyState(NetworkMode.SOLO);
            // The scenario dialog's actions, in the order its AddActionFromList takes them; none is picked until the user picks one
            // (its placeholder shown), and after each pick it goes back to none.
            var l_actions = (TMPro.TMP_Dropdown)Field(l_dialogs.GetComponentInChildren<XRTwin.UI.ScenarioDialog>(true), "m_actionOption");
            l_actions.AddOptions(new List<string> { "Placing", "Robot move", "Image / Video", "Audio", "Wait" });
            var l_placeholder = Child("Placeholder", l_actions.gameObject).AddComponent<TMPro.TextMeshProUGUI>();
            l_placeholder.text = "Add action";
            Host.Set(l_actions, "m_Placeholder", l_placeholder);
            Host.Set(l_actions, "m_Value", -1);
            // Its step row is a prefab.
            ((Component)Field(l_dialogs.GetComponentInChildren<XRTwin.UI.ScenarioDialog>(true), "m_scenarioItem")).transform.SetParent(l_prefabs.transform);
            // The placing and robot-move dialogs' pickers: the part to place (the robot) a physical part, the target a keypoint;
            // the media dialog's: an image, a video or a sound (the media steps ScenarioController makes).
            foreach (ObjectEditor l_field in new[] { "placing", "robotmove", "media" }.SelectMany(p_dialog => l_dialogs.transform.Find(p_dialog).GetComponentsInChildren<ObjectEditor>(true)))
                Picker(l_field, l_field.name == "m_partToPlace" ? EntityType.RIGIDBODY : l_field.name == "m_media" ? EntityType.IMAGE | EntityType.VIDEO | EntityType.SOUND : EntityType.KEYPOINT, false);
            // The cursors and the active tool's hint beside the pointer (hidden while no tool gives one).
            var l_cursors = Add<CursorSkinController>("Cursors");
            var l_toolTip = Child("ToolTip", l_cursors.gameObject).AddComponent<TMPro.TextMeshProUGUI>();
            l_toolTip.gameObject.SetActive(false);
            Host.Set(l_cursors, "m_toolTip", l_toolTip);
            // The screenshot's notification (blank art): the flash over the view, then its panel with the saved file's name and the
            // button that opens its folder, sliding in and out after a while.
            var l_notification = Child("ScreenShotNotification", l_mainWindow.gameObject).AddComponent<ScreenShotNotification>();
            FillWidgets(l_notification);
            l_notification.m_flashTime = 0.5f;
            Host.Set(l_notification.GetComponentInChildren<ScreenShotAnimation>(true), "m_closeDuration", 3f);
            // The main menu, in the default layout (not on the launcher): an entry (its path, its command) for each command the user
            // chooses from it, enabled while the command's handler validates it (MainWindowController builds the menu, and builds it
            // again when the licensed features change); a button per top-level path (the context menu's entry template) opens
            // the context menu with that path's entries.
            var l_menu = Child("Menu", l_defaultLayout).AddComponent<MenuCreator>();
            Host.Set(l_menu, "m_menuButtonPrefab", l_menuEntry.GetComponent<Button>());
            l_menu.Entries.AddRange(new[]
            {
                ("File/Import", "import"), ("File/Save", "savescene"), ("File/Load library", "loadlibrary"), ("File/Save library", "savelibrary"),
                ("File/Settings", "settings"), ("File/Home", "gotolauncher"), ("Edit/Move", "translate"), ("Edit/Rotate", "rotate"), ("Edit/Scale", "scale"),
                ("Edit/Focus", "focus"), ("Create/Node", "createnode"), ("Create/Primitive", "primitivescreation"), ("Create/Environment", "environment"),
                ("Create/Player", "player"), ("Create/Scenario", "scenario"), ("Create/Device", "device"), ("Physics/Physicalize", "physics"),
                ("Physics/Dephysicalize", "dephysicalize"), ("Physics/Actuator", "actuator"), ("Physics/Puppet", "toggle_puppet_instantiation"),
                ("Tools/Measure", "measure"), ("Tools/Cutting plane", "cuttingplane"), ("Tools/Object snapping", "objectsnapping"),
                ("Tools/Desktop manipulator", "desktopmanipulator"), ("Tools/Optimize", "optimize"), ("Tools/Merge", "combineselection"),
                ("Simulation/Start", "gotosimulation"), ("Simulation/Stop", "stopsimulation"), ("Simulation/Start recording", "startrecording"),
                ("Simulation/Stop recording", "stoprecording"), ("Simulation/Screenshot", "screenshot"),
                ("Webservice/Controller", "ws_controller"), ("Webservice/Gripper", "ws_gripper"), ("Webservice/Sensor", "ws_sensor"), ("Webservice/Set color", "ws_setcolor"),
                ("Webservice/Trigger", "ws_trigger"), ("Webservice/Conveyor", "ws_conveyor"), ("Webservice/Assembly", "ws_assembly"),
                ("Webservice/Set position", "ws_setposition"), ("Webservice/Collider", "ws_collider"), ("Help/About", "about"), ("Help/Documentation", "gotodocumentation"),
                ("Help/Release notes", "gotoreleasenote"), ("Help/Log folder", "openlogfolder"),
            }.Select(p_entry => new MenuItemInfo { m_path = p_entry.Item1, m_command = p_entry.Item2 }));

            XRApplication l_application = l_scene.Application = Add<XRApplication>("XRApplication");
            Host.Set(l_application, "m_pallet", new[] { "red", "blue", "green", "yellow" }.Select(p_name => Host.Set(Host.Set(new ColorInfo(), "m_ref", p_name), "m_value", (Color)typeof(Color).GetProperty(p_name).GetValue(null))).ToList());
            Host.Set(l_application, "m_imageReaderPrefab", MediaReader("ImageReader"));
            Host.Set(l_application, "m_videoReaderPrefab", MediaReader("VideoReader"));
            Host.Set(l_application, "m_virtualCameraPrefab", Host.Prefab("VirtualCamera", p_camera => p_camera.AddComponent<Camera>()));
            // The UI's event system with its input module, and the VR input actions (their maps), which the VR controller switches on with a VR camera.
            var l_eventSystem = Add<UnityEngine.EventSystems.EventSystem>("EventSystem");
            Host.Set(l_application, "m_inputModule", l_eventSystem.gameObject.AddComponent<UnityEngine.InputSystem.UI.InputSystemUIInputModule>());
            var l_vr = new XRTwin.AppLogic.Scene.VRController();
            foreach ((string Field, string Map) l_inputs in new[] { ("m_menuInputs", "Menu"), ("m_navigationVR", "Navigation"), ("m_playerInputs", "Player") })
            {
                var l_asset = ScriptableObject.CreateInstance<UnityEngine.InputSystem.InputActionAsset>();
                l_asset.AddActionMap(l_inputs.Map);
                Host.Set(l_vr, l_inputs.Field, l_asset);
            }
            Host.Set(l_application, "m_vrController", l_vr);

            // The physics engine's scene, the scene objects and their loaders with every plugin serializer (as Reset -> GetPlugins finds them).
            Add<XdeScene>("XdeScene");
            l_scene.XdeServer = Add<XdeServer>("XdeServer");
            Add<InteractPhysicsManager>("InteractPhysics");
            Add<RalmeTor.Core.Monitoring.XdePerformancesTimerMonitor>("PerformancesMonitor");
            GameObject l_sceneObjects = l_scene.SceneObjects = Child("SceneObjects");
            Add<ScenarioManager>("ScenarioManager").sceneObjects = l_sceneObjects;
            GameObject l_pluginObject = Child("Plugin Serializers");
            List<PluginSerializer> l_plugins = typeof(PluginSerializer).Assembly.GetTypes().Concat(typeof(CustomSerializer).Assembly.GetTypes())
                .Where(p_type => typeof(PluginSerializer).IsAssignableFrom(p_type) && !p_type.IsAbstract)
                .Select(p_type => (PluginSerializer)l_pluginObject.AddComponent(p_type)).OrderBy(p_plugin => p_plugin.Priority).ToList();
            // A client's scene takes its physics from the host: its list leaves out the rigid bodies and joints (XdeCoreSerializer).
            List<PluginSerializer> l_noPhysicsPlugins = l_plugins.Where(p_plugin => !(p_plugin is RalmeTor.Studio.XdeCoreSerializer)).ToList();
            SceneLoader l_loader = Add<SceneLoader>("SceneLoader");
            l_loader.sceneObjects = l_sceneObjects;
            l_loader.pluginSerializers = l_plugins;
            Add<LibraryLoader>("LibraryLoader").pluginSerializers = l_plugins;
            GameObject l_users = Child("Users");
            SceneRecorder l_recorder = l_scene.Recorder = Add<SceneRecorder>("Recorder");
            l_recorder.pluginRecorders = l_plugins;
            l_recorder.sceneTargets = new List<GameObject> { l_sceneObjects, l_users };
            // The collision groups (assets, as the Studio's 01_Main has them): one per part type, which KinematicsManager lists by type, in the scene's rule.
            RalmeTor.Core.Collision.XdeCollisionGroup[] l_groups = Enum.GetNames(typeof(KinematicsManager.PartType)).Select(p_type =>
            {
                var l_group = ScriptableObject.CreateInstance<RalmeTor.Core.Collision.XdeCollisionGroup>();
                l_group.name = p_type;
                return l_group;
            }).ToArray();
            var l_rule = ScriptableObject.CreateInstance<RalmeTor.Core.Collision.XdeCollisionRule>();
            l_rule.groups.AddRange(l_groups);
            l_rule.UpdateMatrix();
            Add<RalmeTor.Core.Collision.XdeCollisionRuleSet>("Collisions").rules.Add(l_rule);
            Add<RalmeTor.Core.Collision.Monitoring.XdeCollisionGroupsMonitor>("ContactsMonitor");
            Add<RalmeTor.Core.Collision.Monitoring.XdeContactsDisplay>("ContactsDisplay");
            Add<KinematicsManager>("Kinematics").collisionGroups = l_groups;
            // The web service the ws_* features read from and post to (its url: the user's server).
            GameObject l_webservices = Child("WebserviceManager");
            l_webservices.AddComponent<WebserviceManager>();
            var l_webservice = l_webservices.AddComponent<XdeWebService>();
            l_webservices.AddComponent<XdeWebServiceGet>().webservice = l_webservice;
            l_webservices.AddComponent<XdeWebServicePost>().webservice = l_webservice;
            Add<cysario.unity.OctopclRaycastScene>("OctopclRaycastScene");
            XRTwinProjectManager l_projects = l_scene.Projects = Add<XRTwinProjectManager>("Projects");
            // The user's settings, which the settings controller gives the project manager: projects under p_projectsRoot
            // unless the user's preferences keep a folder already.
            if (PlayerPrefs.GetString(Settings.ApplicationSettings.ROOT_PROJECT_KEY, null) == null)
                PlayerPrefs.SetString(Settings.ApplicationSettings.ROOT_PROJECT_KEY, p_projectsRoot);
            // The top bar, in the default layout (not on the launcher).
            XRTopBar l_topBar = l_scene.TopBar = Child("TopBar", l_defaultLayout).AddComponent<XRTopBar>();
            FillWidgets(l_topBar);
            l_topBar.RecordButton.gameObject.AddComponent<UIControl>();
            l_topBar.RecordButton.gameObject.AddComponent<Tooltip>();

            // The controllers and command handlers, each mode's handlers running in this order: the viewers' before the main
            // window's, so the viewer cameras are there when REPORTING's point-of-view widget picks the view.
            foreach (Type l_type in new[]
            {
                typeof(SimulationController), typeof(ScenarioController), typeof(ResourceController), typeof(ReplayController),
                typeof(SceneSerializationController), typeof(LibrarySerializationController), typeof(XRTwin.Cad.EntityExportController),
                typeof(Settings.SettingsController), typeof(global::Network.CommsController), typeof(DesktopNavigation),
                typeof(XRTwin.AppLogic.Scene.Cameras.ViewportController), typeof(ToolsController), typeof(SceneObjectController),
                typeof(XRTwin.AppLogic.Users.ViewerController), typeof(MainWindowController), typeof(PhysicsController), typeof(WebserviceController), typeof(XRNativeWindowController),
                typeof(CombinedMeshController), typeof(DeviceController), typeof(XRTwin.UI.PrimitivesController), typeof(PuppetController),
                typeof(RecordController), typeof(ScreenshotController), typeof(XRTwin.Pcl.UI.PointCloudController), typeof(ShortcutController),
                typeof(XRTwin.AppLogic.Scene.SelectCameraController), typeof(CuttingPlaneController),
                typeof(ObjectSnappingController), typeof(MeasureController), typeof(MoveOriginController), typeof(XRTwin.Tools.ColorPickerController),
                typeof(XRTwin.Tools.ObjectPickerController), typeof(DesktopCameraManipulatorTool), typeof(EnvironmentController),
                typeof(DialogManager), typeof(XRTwin.License.FloatingLicenseWatchdog), typeof(NetworkEntitiesSynchronizer),
            })
                Child(l_type.Name).AddComponent(l_type);
            l_scene.Serialization = l_root.GetComponentInChildren<SceneSerializationController>(true);
            Host.Set(l_scene.Serialization, "m_sceneObjectsRoot", l_sceneObjects);
            Host.Set(l_scene.Serialization, "m_pluginSerializers", l_plugins);
            Host.Set(l_scene.Serialization, "m_noPhysicsPluginSerializers", l_noPhysicsPlugins);
            // The players' controller, whose avatars the session's host spawns: a network object.
            GameObject l_playersObject = Child("PlayerController");
            l_playersObject.AddComponent<NetworkObject>();
            Host.Set(l_playersObject.AddComponent<PlayerController>(), "m_userRoot", l_users);
            foreach (MonoBehaviour l_behaviour in l_root.GetComponentsInChildren<MonoBehaviour>(true))
                if (l_behaviour.GetType().GetField("m_sceneObjects", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic) != null)
                    Host.Set(l_behaviour, "m_sceneObjects", l_sceneObjects);
            // The controllers' prefabs (blank placeholders): the desktop manipulator, the puppet, the plane and pyramid primitives, the devices.
            // The manipulator's prefab is active (as a prefab asset is); the inactive Prefabs holder keeps it out of the scene.
            GameObject l_manipulator = Template("CameraManipulator", l_prefabs, typeof(Interact.Immersion.Interaction.DesktopCameraManipulator));
            l_manipulator.SetActive(true);
            Host.Set(l_root.GetComponentInChildren<DesktopCameraManipulatorTool>(true), "m_cameraManipulatorPrefab", l_manipulator);
            Host.Set(l_root.GetComponentInChildren<PuppetController>(true), "m_puppetPrefab", Template("Puppet", l_prefabs, typeof(Interact.Ergonomics.ManikinManager)));
            XRTwin.UI.PrimitivesController l_primitives = l_root.GetComponentInChildren<XRTwin.UI.PrimitivesController>(true);
            Host.Set(l_primitives, "m_planeGameObject", MeshObject("Plane", l_prefabs, new[] { new Vector3(-5, 0, -5), new Vector3(-5, 0, 5), new Vector3(5, 0, 5), new Vector3(5, 0, -5) }, new[] { 0, 1, 2, 0, 2, 3 }));
            Host.Set(l_primitives, "m_pyramidGameObject", MeshObject("Pyramid", l_prefabs, new[] { new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(0.5f, -0.5f, -0.5f), new Vector3(0.5f, -0.5f, 0.5f), new Vector3(-0.5f, -0.5f, 0.5f), new Vector3(0, 0.5f, 0) },
                new[] { 0, 1, 2, 0, 2, 3, 0, 4, 1, 1, 4, 2, 2, 4, 3, 3, 4, 0 }));
            var l_selectCamera = l_root.GetComponentInChildren<XRTwin.AppLogic.Scene.SelectCameraController>(true);
            Host.Set(l_selectCamera, "m_selectCameraPrefab", Template("SelectCamera", l_prefabs, typeof(Camera)).GetComponent<Camera>());
            Host.Set(l_selectCamera, "m_outlineShader", Shader.Find("XRTwin/Outline"));
            Host.Set(l_root.GetComponentInChildren<XRTwin.Tools.ColorPickerController>(true), "m_unlitReplacementShader", Shader.Find("Unlit/Color"));
            // The importers' shaders, the primitives' and the snapping ghost's materials.
            ResourceController l_resources = l_root.GetComponentInChildren<ResourceController>(true);
            Host.Set(l_resources, "m_standardShader", Shader.Find("Standard"));
            Host.Set(l_resources, "m_transparentShader", Shader.Find("Transparent/Diffuse"));
            Host.Set(l_primitives, "m_standardTriplanar", new Material(Shader.Find("Standard")));
            Host.Set(l_primitives, "m_transparentTriplanar", new Material(Shader.Find("Transparent/Diffuse")));
            Host.Set(l_root.GetComponentInChildren<ObjectSnappingController>(true), "m_ghostMat", new Material(Shader.Find("Transparent/Diffuse")));
            // What merged parts may do: be seen, selected and inspected, not moved, dragged or deleted apart from their merged mesh.
            CombinedMeshController l_combined = l_root.GetComponentInChildren<CombinedMeshController>(true);
            HierarchyConfiguration l_mergedHierarchy = HierarchyConfiguration.Default();
            l_mergedHierarchy.canDrag = l_mergedHierarchy.canDuplicate = l_mergedHierarchy.canDelete = false;
            Host.Set(l_combined, "m_combinedHierarchyConfig", l_mergedHierarchy);
            InspectorConfiguration l_mergedInspector = InspectorConfiguration.Default();
            l_mergedInspector.canMove = l_mergedInspector.canRotate = l_mergedInspector.canScale = false;
            Host.Set(l_combined, "m_combinedInspectorConfig", l_mergedInspector);
            var l_viewers = l_root.GetComponentInChildren<XRTwin.AppLogic.Users.ViewerController>(true);
            Host.Set(l_viewers, "m_parent", l_users.transform);
            Host.Set(l_viewers, "m_desktopViewerPrefab", Template("DesktopViewer", l_prefabs, typeof(Camera)));
            Host.Set(l_viewers, "m_vrViewerPrefab", Template("VRViewer", l_prefabs, typeof(Camera)));
            Host.Set(l_root.GetComponentInChildren<global::Network.CommsController>(true), "m_audioSettingsPrefab", Template("AudioSettings", l_prefabs, typeof(XRTwin.Network.UI.AudioSettings)).GetComponent<XRTwin.Network.UI.AudioSettings>());
            // The devices (blank art): each device's component (the Vive tracker an OpenVR tracker) and the manipulator that moves the manipulated part with it.
            foreach ((string Field, Type[] Components) l_device in new[]
            {
                ("m_velocityProviderTemplate", new[] { typeof(XdeVelocityProvider), typeof(XdeCustomVelocityProvider), typeof(XdeVelocityBasedManipulator) }),
                ("m_keyboardTemplate", new[] { typeof(XdeVelocityProvider), typeof(XdeCustomKeyboard), typeof(XdeVelocityBasedManipulator) }),
                ("m_spacemouseTemplate", new[] { typeof(XdeSpaceMouse), typeof(XdeVelocityBasedManipulator) }),
                ("m_virtuoseTemplate", new[] { typeof(RalmeTor.Haptic.XdeVirtuose), typeof(RalmeTor.Haptic.XdeHapticManipulator), typeof(RalmeTor.Haptic.XdeVirtuoseButtonListener) }),
                ("m_steamVRTemplate", new[] { typeof(RalmeTor.Core.Device.OpenVRTransform), typeof(XdePositionBasedManipulator) }),
            })
                Host.Set(l_root.GetComponentInChildren<DeviceController>(true), l_device.Field, Host.Prefab(l_device.Field, p_device => Array.ForEach(l_device.Components, p_type => p_device.AddComponent(p_type))));
            Host.Set(l_root.GetComponentInChildren<MeasureController>(true), "m_measureLinePrefab", MeasureLinePrefab());
            ToolsController l_tools = l_root.GetComponentInChildren<ToolsController>(true);
            FillWidgets(l_tools);
            // The tools' toggles; the optimize toggle is the top bar's.
            Host.Set(l_combined, "m_toolCombinesMesh", l_topBar.Optimize);
            foreach (MonoBehaviour l_panel in l_root.GetComponentsInChildren<MonoBehaviour>(true).Where(p_behaviour => p_behaviour is IInteractiveTool))
                FillWidgets(l_panel, 0);
            // The interactive tools the tools controller switches with the modes. A tool bar toggle runs its command (a tool's command
            // switches its tool on, or off back to the selection; the optimize toggle opens the optimize dialog, whose end turns it
            // off) and is its entry's selectable, shown in the modes the entry names; the statistics toggle is an entry of its own.
            // The tool bar is in the default layout (not on the launcher).
            Transform l_toolBarPanel = Child("ToolBar", l_defaultLayout).transform;
            var l_toolBar = new Dictionary<Type, (string Toggle, string Command, XRApplicationMode Modes)>
            {
                [typeof(CuttingPlaneController)] = ("m_cuttingPlaneToogle", "cuttingplane", XRApplicationMode.DESIGN | XRApplicationMode.SIMULATION | XRApplicationMode.REPORTING),
                [typeof(MeasureController)] = ("m_measureToggle", "measure", XRApplicationMode.DESIGN | XRApplicationMode.SIMULATION | XRApplicationMode.REPORTING),
                [typeof(ObjectSnappingController)] = ("m_objectSnappingToogle", "objectsnapping", XRApplicationMode.DESIGN),
                [typeof(DesktopCameraManipulatorTool)] = ("m_toggle", "desktopmanipulator", XRApplicationMode.SIMULATION),
            };
            List<ExternalTool> l_externalTools = l_root.GetComponentsInChildren<MonoBehaviour>(true).OfType<IInteractiveTool>().Select(p_tool =>
            {
                if (!l_toolBar.TryGetValue(p_tool.GetType(), out var l_entry))
                    return new ExternalTool { script = (MonoBehaviour)p_tool, modes = XRApplicationMode.DESIGN | XRApplicationMode.SIMULATION | XRApplicationMode.REPORTING };
                var l_toggle = (Toggle)Field(p_tool, l_entry.Toggle);
                l_toggle.transform.SetParent(l_toolBarPanel);
                l_toggle.onValueChanged.AddListener(_ => l_application.OnExecuteCommand(l_entry.Command));
                return new ExternalTool { script = (MonoBehaviour)p_tool, selectable = l_toggle, modes = l_entry.Modes };
            }).ToList();
            l_topBar.Optimize.onValueChanged.AddListener(p_isOn => { if (p_isOn) l_application.OnExecuteCommand("optimize"); });
            l_externalTools.Add(new ExternalTool { selectable = l_topBar.Optimize, modes = XRApplicationMode.DESIGN });
            var l_statistics = (Selectable)Field(l_tools, "m_statisticsToggle");
            l_statistics.transform.SetParent(l_toolBarPanel);
            l_externalTools.Add(new ExternalTool { selectable = l_statistics, modes = XRApplicationMode.DESIGN | XRApplicationMode.SIMULATION });
            Host.Set(l_tools, "m_externalTools", l_externalTools);
            // The cutting plane's mask camera, with its shader: off until the tool shows its plane (and gives it the viewport's camera).
            var l_mask = (MaskCamera)Field(l_root.GetComponentInChildren<CuttingPlaneController>(true), "m_maskCamera");
            Host.Set(l_mask, "m_maskShader", Shader.Find("XRTwin/Mask"));
            l_mask.enabled = false;

            // The group session's network: Netcode's manager with its transport, the lobby a network object.
            GameObject l_network = Child("Network");
            l_scene.Network = l_network.AddComponent<NetworkManager>();
            l_scene.Network.NetworkConfig.NetworkTransport = l_network.AddComponent<UnityTransport>();
            // Its prefab list: the avatars the host spawns for its users.
            foreach (PlayerLibrary.PlayerTemplate l_template in l_assets.OfType<PlayerLibrary>().Single().PlayerTemplates)
                l_scene.Network.NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = l_template.Player });
            l_network.AddComponent<NetworkConnectionController>();
            GameObject l_lobby = Child("Lobby");
            l_lobby.AddComponent<NetworkObject>();
            l_lobby.AddComponent<NetworkLobbyController>();

            var l_controller = l_scene.Controller = Add<ApplicationController>("ApplicationController");
            // The physics server's start: the engine's embedded server on -xdePort (5555 by default).
            Add<XRTwin.ApplicationStartServers>("ApplicationStartServers");
            // The rows the panels and dialogs show or hide together, under their group.
            foreach (MonoBehaviour l_panel in l_root.GetComponentsInChildren<MonoBehaviour>(true))
                if (s_rows.TryGetValue(l_panel.GetType(), out string l_rows))
                    Rows(l_panel, l_rows);
            Wire(l_root, l_assets);
            foreach (KeyValuePair<string, ScriptableObject> l_library in l_libraries)
            foreach (LibraryDialog l_list in l_dialogs.transform.Find(l_library.Key).GetComponentsInChildren<LibraryDialog>(true))
            {
                Host.Set(l_list, "m_library", l_library.Value);
                ((Component)Field(l_list, "m_itemPrefab")).gameObject.SetActive(false);
                // An item's selection marker is off until the item is selected.
                ((GameObject)Field(Field(l_list, "m_itemPrefab"), "m_selection")).SetActive(false);
            }
            // The lobby's player menu is a closable panel.
            ((Component)Field(l_dialogs.GetComponentInChildren<XRTwin.Network.UI.LobbyPlayersDialogContent>(true), "m_playerMenuPrefab")).gameObject.AddComponent<LS.XRSuite.UI.ClosablePanel>();
            // The lobby chat's voice settings button is a toggle; its history lists message items.
            var l_chat = l_dialogs.GetComponentInChildren<XRTwin.Network.UI.LobbyChatDialogContent>(true);
            ((Component)Field(l_chat, "m_settingsToggle")).gameObject.AddComponent<Toggle>();
            var l_messageItem = (Component)Field(l_chat, "m_messageItemPrefab");
            l_messageItem.gameObject.SetActive(false);
            var l_history = (Component)Field(l_chat, "m_historyScrollRect");
            Host.Set(l_history, "m_itemTemplate", l_messageItem.GetComponent<RectTransform>());
            Host.Set(l_history, "m_content", l_history.GetComponent<RectTransform>());
            // The controls each UIControl greys: the join dialog's fields, toggles, Join and Cancel buttons; the create dialog's Create and Join lobby
            // buttons and its toggles (which an error gives back), the online toggle also the connection method's; each microphone toggle's
            // toggle (the top bar's, the lobby chat's); the licence activator's activate button.
            foreach ((object Owner, string Control, string Controls) l_control in new (object, string, string)[] {
                (l_dialogs.GetComponentInChildren<XRTwin.Network.UI.JoinSessionDialog>(true), "m_control", "m_ipEditor m_portEditor m_sessionIdEditor m_passwordEditor m_usernameEditor m_toggleOnline m_desktopToggle m_joinButton m_cancelButton"),
                (l_create, "m_createSessionBtn", "m_createSessionButton"), (l_create, "m_joinLobbyBtn", "m_joinLobbyButton"), (l_create, "m_toggleStateControl", "m_toggleOnline m_desktopToggle"),
                (l_create, "m_connectionMethodControl", "m_toggleOnline"), (l_topBar.Microphone, "m_control", "m_toggle"), (Field(l_chat, "m_microToggle"), "m_control", "m_toggle"),
                (l_activator, "m_activateUIControl", "m_activateNodelockButton") })
                Host.Set(Field(l_control.Owner, l_control.Control), "m_selectables", l_control.Controls.Split(' ').SelectMany(p_field => ((Component)Field(l_control.Owner, p_field)).GetComponentsInChildren<Selectable>(true)).ToArray());
            Host.Set(l_controller, "m_controllerCache", Cache<ControllerCache>(l_root));
            Host.Set(l_controller, "m_networkControllerCache", Cache<NetworkControllerCache>(l_root));

            p_wire?.Invoke(l_root, l_scene);
            // The scene's execution order: the scene context (its own order, -9999); the editor; the
            // navigation and the tools controller, which need nothing to wake and which
            // ApplicationController's OnEnable uses (the tools also reset on entering the launcher
            // before its layout takes the Scene window away); then ApplicationController, whose
            // Awake initialises the application (modes, data model) every other controller uses.
            foreach (Component l_first in new Component[] { l_controller, l_tools, l_root.GetComponentInChildren<DesktopNavigation>(true), l_editor, l_context })
                l_first.transform.SetAsFirstSibling();
            l_root.SetActive(true);
            return l_scene;
        }

        /// <summary>
        /// The scene's references: each serialized field of the scene's components left empty gets
        /// the scene's one component (or asset) of its type. UI widgets and prefabs are set where
        /// they are built.
        /// </summary>
        private static void Wire(GameObject p_root, List<ScriptableObject> p_assets)
        {
            Component[] l_components = p_root.GetComponentsInChildren<Component>(true);
            foreach (MonoBehaviour l_behaviour in l_components.OfType<MonoBehaviour>())
                for (Type l_type = l_behaviour.GetType(); l_type != typeof(MonoBehaviour) && l_type != null; l_type = l_type.BaseType)
                    foreach (var l_field in l_type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    {
                        Type l_fieldType = l_field.FieldType;
                        if ((!l_field.IsPublic && !l_field.IsDefined(typeof(SerializeField), false)) || l_field.GetValue(l_behaviour) as UnityEngine.Object != null
                            || l_fieldType.Assembly == typeof(GameObject).Assembly || typeof(UnityEngine.EventSystems.UIBehaviour).IsAssignableFrom(l_fieldType)
                            || l_field.Name.EndsWith("Prefab") || l_field.Name.EndsWith("Template"))
                            continue;
                        UnityEngine.Object[] l_candidates = typeof(Component).IsAssignableFrom(l_fieldType) ? l_components.Where(l_fieldType.IsInstanceOfType).ToArray<UnityEngine.Object>()
                            : typeof(ScriptableObject).IsAssignableFrom(l_fieldType) ? p_assets.Where(l_fieldType.IsInstanceOfType).ToArray<UnityEngine.Object>() : new UnityEngine.Object[0];
                        if (l_candidates.Length == 1)
                            l_field.SetValue(l_behaviour, l_candidates[0]);
                    }
            foreach (MonoBehaviour l_behaviour in l_components.OfType<MonoBehaviour>().Where(p_behaviour => p_behaviour.GetType().Assembly != typeof(GameObject).Assembly))
                Host.Deserialized(Serialized(l_behaviour, 0));
        }

        /// <summary>
        /// What Unity's serializer gives a scene component: no serialized list, array or
        /// serializable class field is null (a class holds its own defaults, recursively).
        /// </summary>
        private static T Serialized<T>(T p_target, int p_depth)
        {
            for (Type l_type = p_target.GetType(); l_type != typeof(MonoBehaviour) && l_type != typeof(object); l_type = l_type.BaseType)
                foreach (var l_field in l_type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    Type l_fieldType = l_field.FieldType;
                    if ((!l_field.IsPublic && !l_field.IsDefined(typeof(SerializeField), false)) || l_field.IsNotSerialized || l_field.IsInitOnly || l_field.GetValue(p_target) != null || p_depth > 5)
                        continue;
                    if (l_fieldType.IsArray)
                        l_field.SetValue(p_target, Array.CreateInstance(l_fieldType.GetElementType(), 0));
                    else if (l_fieldType.IsGenericType && l_fieldType.GetGenericTypeDefinition() == typeof(List<>))
                        l_field.SetValue(p_target, Activator.CreateInstance(l_fieldType));
                    else if (l_fieldType.IsClass && l_fieldType.IsSerializable && !l_fieldType.IsAbstract && !typeof(UnityEngine.Object).IsAssignableFrom(l_fieldType) && !typeof(Delegate).IsAssignableFrom(l_fieldType)
                        && !(l_fieldType.Namespace ?? "").StartsWith("System") && l_fieldType.GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                        l_field.SetValue(p_target, Serialized(Activator.CreateInstance(l_fieldType, true), p_depth + 1));
                }
            return p_target;
        }

        private static object Field(object p_target, string p_name)
        {
            for (Type l_type = p_target.GetType(); l_type != null; l_type = l_type.BaseType)
            {
                var l_field = l_type.GetField(p_name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly);
                if (l_field != null)
                    return l_field.GetValue(p_target);
            }
            throw new MissingFieldException(p_target.GetType().FullName, p_name);
        }

        /// <summary>A controller cache as ApplicationController's inspector holds it: each field the scene's component of its type.</summary>
        private static T Cache<T>(GameObject p_root)
        {
            object l_cache = default(T);
            foreach (var l_field in typeof(T).GetFields())
                l_field.SetValue(l_cache, p_root.GetComponentsInChildren(l_field.FieldType, true).FirstOrDefault());
            return (T)l_cache;
        }

        /// <summary>The Scene window: the viewport's camera, navigation gizmo, handles, selection (with the selection tool's box) and its transform and point-of-view widgets.</summary>
        private static void SceneView(GameObject p_window)
        {
            XRSceneView l_view = p_window.AddComponent<XRSceneView>();
            var l_camera = new GameObject("Camera").AddComponent<Camera>();
            l_camera.transform.SetParent(p_window.transform);
            // Where a new scene's camera stands: back from the origin the editor camera orbits at first.
            l_camera.transform.position = new Vector3(0, 1, -10);
            Host.Set(l_view, "m_camera", l_camera);
            Host.Set(l_view, "m_navigationGizmo", p_window.AddComponent<NavigationGizmo>());
            var l_handles = p_window.AddComponent<ObjectHandlesController>();
            foreach ((string Field, Type Handle) l_handle in new[] { ("m_positionHandle", typeof(Battlehub.RTHandles.PositionHandle)), ("m_rotationHandle", typeof(Battlehub.RTHandles.RotationHandle)), ("m_scaleHandle", typeof(Battlehub.RTHandles.ScaleHandle)) })
                Host.Set(l_handles, l_handle.Field, Child(l_handle.Field, p_window).AddComponent(l_handle.Handle));
            Host.Set(l_handles, "m_grid", Child("Grid", p_window));
            Host.Set(l_view, "m_handlesController", l_handles);
            Host.Set(p_window.AddComponent<SelectionController>(), "m_window", l_view);
            Host.Set(l_view, "m_selectionController", p_window.GetComponent<SelectionController>());
            // The selection tool's box: pressed, then released, over the window (a click: the part under the pointer).
            p_window.AddComponent<BoxSelection>();
            Host.Set(p_window.AddComponent<XRBoxSelectionInput>(), "m_selectionController", p_window.GetComponent<SelectionController>());
            Host.Set(l_view, "m_addObject", p_window.AddComponent<AddObjectMenu>());
            foreach ((string Field, int Items) l_widget in new[] { ("m_transformWidget", 3), ("m_povWidget", 2) })
            {
                var l_toggle = new GameObject(l_widget.Field);
                l_toggle.transform.SetParent(p_window.transform);
                for (int l_i = 0; l_i < l_widget.Items; l_i++)
                    new GameObject("Item" + l_i).AddComponent<ToggleItem>().transform.SetParent(l_toggle.transform);
                Host.Set(l_view, l_widget.Field, l_toggle.AddComponent<WidgetToggle>()); // its items there before it wakes
            }
        }

        /// <summary>
        /// The inspector panel (blank art): the header (the name's field, the visibility toggle, the
        /// icon, and the delete button, GameObjectHandler's), then each feature's panel with its
        /// widgets; all hidden until the selection shows them.
        /// </summary>
        private static void Inspector(GameObject p_panel)
        {
            var l_inspector = p_panel.AddComponent<XRTwin.UI.Inspector.XRInspectorComplex>();
            var l_header = Child("Header", p_panel).AddComponent<XRTwin.UI.Inspector.InspectorHeader>();
            FillWidgets(l_header);
            var l_handler = l_header.gameObject.AddComponent<GameObjectHandler>();
            FillWidgets(l_handler);
            Child("Delete", l_header.gameObject).AddComponent<Button>().onClick.AddListener(l_handler.DeleteSelectedItem);
            l_header.gameObject.SetActive(false);
            Host.Set(l_inspector, "m_header", l_header);
            Host.Set(l_inspector, "m_panels", new (Feature Feature, EntityType Types, Type Editor)[]
            {
                (Feature.PHYSICS, EntityType.ALL, typeof(PhysicsComponent)), (Feature.ACTUATOR, EntityType.ALL, typeof(JointActuatorComponent)),
                (Feature.POINTCLOUD, EntityType.ALL, typeof(PointCloudComponent)), (Feature.APPEARANCE, EntityType.POINTCLOUD, typeof(PointCloudAppearanceComponent)),
                (Feature.CAD_PROPERTIES, EntityType.ALL, typeof(CadPropertiesComponent)), (Feature.TARGET, EntityType.ALL, typeof(TargetComponent)),
                (Feature.DEVICE, EntityType.ALL, typeof(DeviceComponent)), (Feature.PART_SOURCE, EntityType.ALL, typeof(PartSourceComponent)),
                (Feature.WS_CONTROLLER, EntityType.RIGIDBODY, typeof(XRSubscriberControllerComponent)), (Feature.WS_GRIPPER, EntityType.ALL, typeof(WSGripperComponent)),
                (Feature.WS_SENSOR, EntityType.ALL, typeof(WSSensorComponent)), (Feature.WS_SETCOLOR, EntityType.ALL, typeof(WSSetColorComponent)),
                (Feature.WS_TRIGGER, EntityType.ALL, typeof(WSTriggerComponent)), (Feature.WS_CONVEYOR, EntityType.ALL, typeof(WSConveyorComponent)),
                (Feature.WS_ASSEMBLY, EntityType.ALL, typeof(WSAssemblyComponent)), (Feature.WS_SETPOSITION, EntityType.ALL, typeof(WSSetPositionComponent)),
                (Feature.WS_COLLIDER, EntityType.ALL, typeof(WSColliderComponent)),
            }.Select(p_entry =>
            {
                var l_editor = (XRTwin.UI.Inspector.InspectorEditor)Child(p_entry.Editor.Name, p_panel).AddComponent(p_entry.Editor);
                FillWidgets(l_editor);
                // The physics panel's gizmos: the shape its joint's axis pick hovers; its joint panels, each shown for its
                // part type alone (a mobile part's the free joint's; a fixed part none, a mapped one its mimicked joint's).
                if (l_editor is PhysicsComponent)
                {
                    Host.Set(l_editor, "m_gizmoController", l_editor.gameObject.AddComponent<GizmoController>());
                    var l_joints = new[] { (KinematicsManager.PartType.MOBILE, "m_freeJoint"), (KinematicsManager.PartType.HINGE, "m_hingeJoint"),
                        (KinematicsManager.PartType.PRISMATIC, "m_prismaticJoint"), (KinematicsManager.PartType.BALL, "m_ballJoint"), (KinematicsManager.PartType.HELICAL, "m_helicalJoint") };
                    object l_layouts = Field(Field(l_editor, "m_configurator"), "m_configurator");
                    Host.Set(l_layouts, "m_parts", l_joints.Select(p_joint => new GARTATRO.Tools.Data.KeyGameObjectPair { key = p_joint.Item2, value = ((Component)Field(l_editor, p_joint.Item2)).gameObject }).ToList());
                    Host.Set(l_layouts, "m_states", l_joints.Select(p_joint => Host.Set(Host.Set(new PhysicsJointConfigurator.PhysicsState(), "m_state", p_joint.Item1), "m_visible", new List<string> { p_joint.Item2 })).ToList());
                }
                l_editor.gameObject.SetActive(false);
                return new XRTwin.UI.Inspector.XRInspectorComplex.FeaturePanel { feature = p_entry.Feature, entityTypes = p_entry.Types, editor = l_editor };
            }).ToList());
            // Each object field's picker (ObjectEditorImpl), restricted to the entities the field takes: a part's
            // physical parent, the part a target is welded to, a device's manipulated part and a joint's controlling
            // joint are physical parts (neither parent nor controlling joint the part itself); the web services'
            // targets are models, physical or not.
            foreach (ObjectEditor l_field in p_panel.GetComponentsInChildren<ObjectEditor>(true))
                Picker(l_field, l_field.name.Contains("Target") ? EntityType.MODEL | EntityType.RIGIDBODY : EntityType.RIGIDBODY, l_field.name == "m_parentType" || l_field.name.StartsWith("m_controlling"));
            // The CAD properties rows' prefab, whose value field shows its text in its own text component.
            var l_cadRow = (Component)Field(p_panel.GetComponentInChildren<CadPropertiesComponent>(true), "m_entryPrefab");
            l_cadRow.transform.SetParent(p_panel.transform.root.Find("Prefabs"));
            var l_cadValue = ((StringEditor)Field(l_cadRow, "m_valueLabel")).Input;
            l_cadValue.textComponent = Child("Text", l_cadValue.gameObject).AddComponent<TMPro.TextMeshProUGUI>();
            // The colour fields' eye dropper (a colour dialog's), which picks with the colour picker tool.
            p_panel.AddComponent<XRTwin.UI.XRTwinEyeDropper>();
            // The keypoint panel's "target of" button (a prefab): one per part a step places on (robot it moves to) the keypoint, named on it.
            var l_targetOf = (GameObject)Field(p_panel.GetComponentInChildren<TargetComponent>(true), "m_targetOf");
            l_targetOf.transform.SetParent(p_panel.transform.root.Find("Prefabs"));
            l_targetOf.AddComponent<Button>();
            Child("Text", l_targetOf).AddComponent<TMPro.TextMeshProUGUI>();
            // The device panel's controller type is shown, not typed: the Add Manipulator button changes it.
            ((StringEditor)Field(p_panel.GetComponentInChildren<DeviceComponent>(true), "m_controllerMode")).Input.interactable = false;
        }

        /// <summary>
        /// Per panel or dialog type, its groups (the objects it shows or hides) and each group's rows, as "group:row,row ...":
        /// a keypoint's trajectory or action rows and angles, a device's 3D mouse or Virtuose rows, a point cloud's size and
        /// gradient rows, a joint actuator's and a web service controller's position and velocity rows, the CAD import's
        /// options, the settings' and the device settings' tabs, the device settings' speed control, the session dialogs' address,
        /// port and session id rows with their errors, the join dialog's connecting feedback.
        /// </summary>
        private static readonly Dictionary<Type, string> s_rows = new Dictionary<Type, string>
        {
            [typeof(TargetComponent)] = "m_trajectoryHolder:m_linearSpeed,m_angularSpeed m_actionHolder:m_snapToTarget,m_weldTo m_xAnglegb:m_xAngle,m_xSymmetry m_yAnglegb:m_yAngle,m_ySymmetry m_zAnglegb:m_zAngle,m_zSymmetry",
            [typeof(DeviceComponent)] = "m_configurationSpaceMouse:m_linearSpeed,m_angularSpeed m_configurationVirtuose:m_openSettingDialog,m_configFile,m_configFileBtn,m_saveConfig",
            [typeof(PointCloudAppearanceComponent)] = "m_automaticSize:m_automaticSizeEditor m_splatSizeGb:m_splatSize m_colorType:m_gradientImage,m_activateGradient",
            [typeof(JointActuatorComponent)] = "m_positionActuator:m_targetPositionPA,m_positionGainPA,m_currentPositionPA m_velocityActuator:m_targetSpeedPV,m_speedGainPV,m_currentSpeedPV "
                + "m_positionVelocityActuator:m_targetPositionPVA,m_positionGainPVA,m_targetSpeedPVA,m_speedGainPVA,m_currentPositionPVA,m_currentSpeedPVA",
            [typeof(XRSubscriberControllerComponent)] = "m_positionProperties:m_controllerPositionPointer,m_controllerPositionUnit,m_scalePosition m_scalePosition:m_controllerPositionScale "
                + "m_velocityProperties:m_controllerVelocityPointer,m_controllerVelocityUnit,m_scaleVelocity m_scaleVelocity:m_controllerVelocityScale",
            [typeof(Settings.ProjectSettingsDialog)] = "m_physicsComponent:m_physicsTab m_graphicsComponent:m_graphicsTab m_navigationComponent:m_navigationSettings m_vrComponent:m_vrTab",
            [typeof(XRTwin.UI.CadImporterCadexDialog)] = "m_qualityDropDownRoot:m_qualityDropdown m_usePoly:m_usePolyRepresentation m_useAltImporter:m_useAlternativeImporter",
            [typeof(XRTwin.Network.UI.JoinSessionDialog)] = "m_ipEditor:m_ipError m_portEditor:m_portError m_sessionIdEditor:m_sessionIdError m_loggingFeedback:m_spinner",
            [typeof(XRTwin.Network.UI.CreateSessionDialog)] = "m_ipEditor:m_ipError m_portEditor:m_portError",
            [typeof(DeviceSettings)] = "m_hardwarePanel:m_ip,m_port,m_connection,m_currentAngle,m_openAngle,m_closeAngle,m_triggerSource,m_triggerInput,m_upSideDown,m_verticalRotation "
                + "m_simulationPanel:m_forceFactor,m_translationFactor,m_speedControl,m_speedPanel,m_translationStiffness,m_translationDamping,m_rotationonStiffness,m_rotationonDamping "
                + "m_speedPanel:m_speedFactor,m_controlMode,m_sphereRadiusPanel,m_coneAnglePanel m_sphereRadiusPanel:m_sphereRadius m_coneAnglePanel:m_coneAngle "
                + "m_buttonsPanel:m_pressedButton,m_attach,m_detach,m_gripperRotPlus,m_gripperRotMinus,m_lock",
        };

        /// <summary>p_panel's rows under their groups (p_groups: "group:row,row ...").</summary>
        private static void Rows(MonoBehaviour p_panel, string p_groups)
        {
            Transform Of(string p_field) => Field(p_panel, p_field) is GameObject l_object ? l_object.transform : ((Component)Field(p_panel, p_field)).transform;
            foreach (string[] l_group in p_groups.Split(' ').Select(p_group => p_group.Split(':')))
                foreach (string l_row in l_group[1].Split(','))
                    Of(l_row).SetParent(Of(l_group[0]));
        }

        /// <summary>An object field's picker (ObjectEditorImpl): the entities of p_types picked in the viewport, not the selected one when p_excludeCurrent.</summary>
        private static void Picker(ObjectEditor p_field, EntityType p_types, bool p_excludeCurrent)
        {
            var l_picker = p_field.gameObject.AddComponent<ObjectEditorImpl>();
            Host.Set(l_picker, "m_objectEditor", p_field);
            Host.Set(l_picker, "m_entityType", p_types);
            Host.Set(l_picker, "m_excludeCurrent", p_excludeCurrent);
        }

        private static GameObject Child(string p_name, GameObject p_parent)
        {
            var l_object = new GameObject(p_name);
            l_object.transform.SetParent(p_parent.transform);
            return l_object;
        }

        /// <summary>An inactive object of the scene holding p_contents with their widgets: a prefab the scene's components refer to.</summary>
        private static GameObject Template(string p_name, GameObject p_parent, params Type[] p_contents)
        {
            var l_template = new GameObject(p_name);
            l_template.SetActive(false);
            l_template.transform.SetParent(p_parent.transform);
            Component[] l_contents = p_contents.Select(l_template.AddComponent).ToArray();
            // A content's references to the others (a wizard's panel and activator), then its widgets.
            foreach (MonoBehaviour l_content in l_contents.OfType<MonoBehaviour>())
                for (Type l_type = l_content.GetType(); l_type != typeof(MonoBehaviour); l_type = l_type.BaseType)
                    foreach (var l_field in l_type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                        if (l_field.IsDefined(typeof(SerializeField), false) && l_field.GetValue(l_content) as UnityEngine.Object == null && l_contents.Count(l_field.FieldType.IsInstanceOfType) == 1)
                            l_field.SetValue(l_content, l_contents.Single(l_field.FieldType.IsInstanceOfType));
            foreach (MonoBehaviour l_content in l_contents.OfType<MonoBehaviour>())
                FillWidgets(l_content);
            return l_template;
        }

        /// <summary>A mesh object of the scene's prefabs.</summary>
        private static GameObject MeshObject(string p_name, GameObject p_parent, Vector3[] p_vertices, int[] p_triangles)
        {
            GameObject l_object = Template(p_name, p_parent);
            l_object.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = p_vertices, triangles = p_triangles };
            l_object.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            return l_object;
        }

        /// <summary>The media reader the image and video managers instantiate: its screen, its renderer and the player (the video manager adds the video player).</summary>
        private static GameObject MediaReader(string p_name) => Host.Prefab(p_name, p_reader =>
        {
            var l_screen = new GameObject("Screen");
            l_screen.transform.SetParent(p_reader.transform);
            l_screen.AddComponent<MeshFilter>();
            var l_renderer = l_screen.AddComponent<MeshRenderer>();
            l_renderer.sharedMaterial = new Material(Shader.Find("Standard"));
            // Its flat collider, where a click in the view picks the image or video.
            l_screen.AddComponent<BoxCollider>().size = new Vector3(1, 1, 0);
            var l_player = p_reader.AddComponent<XRTwin.Data.MediaPlayer>();
            l_player.Screen = l_screen;
            l_player.ScreenMeshRenderer = l_renderer;
        });

        /// <summary>
        /// The measure tool's measure (blank art): its label with the distance text, the X Y Z detail
        /// and the delete button, hidden until the label is hovered; its two anchors, dragged by
        /// their sphere.
        /// </summary>
        private static MeasureLine MeasureLinePrefab() => Host.Prefab("MeasureLine", p_line =>
        {
            var l_line = p_line.AddComponent<MeasureLine>();
            SpriteRenderer Sprite(string p_name, GameObject p_parent, Color p_color)
            {
                var l_sprite = Child(p_name, p_parent).AddComponent<SpriteRenderer>();
                l_sprite.color = p_color;
                return l_sprite;
            }
            GameObject l_label = Child("Label", p_line);
            l_label.AddComponent<Billboard>();
            var l_text = Child("Text", l_label).AddComponent<TMPro.TextMeshPro>();
            var l_textCollider = l_text.gameObject.AddComponent<BoxCollider>();
            l_textCollider.size = new Vector3(2f, 0.4f, 0.05f);
            GameObject l_detail = Child("Detail", l_label);
            l_detail.transform.localPosition = new Vector3(0, -0.4f, 0);
            GameObject l_deleter = Child("Delete", l_label);
            l_deleter.transform.localPosition = new Vector3(1.3f, 0, 0);
            l_deleter.SetActive(false);
            var l_binCollider = l_deleter.AddComponent<BoxCollider>();
            l_binCollider.size = new Vector3(0.4f, 0.4f, 0.05f);
            var l_delete = l_deleter.AddComponent<MeasureDeleter>();
            Color l_hidden = new Color(1, 1, 1, 0);
            foreach ((string Field, object Value) l_value in new (string, object)[] { ("m_background", Sprite("Background", l_deleter, l_hidden)), ("m_base", Sprite("Base", l_deleter, l_hidden)),
                ("m_bin", Sprite("Bin", l_deleter, l_hidden)), ("m_normalColor", Color.white), ("m_hoverColor", Color.red), ("m_binCollider", l_binCollider), ("m_measureLine", l_line),
                ("m_fadeInTime", 0.25f), ("m_fadeOutTime", 0.25f) })
                Host.Set(l_delete, l_value.Field, l_value.Value);
            var l_anchors = new MeasureAnchor[2];
            for (int l_i = 0; l_i < 2; l_i++)
            {
                l_anchors[l_i] = Child(l_i == 0 ? "Start" : "End", p_line).AddComponent<MeasureAnchor>();
                foreach ((string Field, object Value) l_value in new (string, object)[] { ("m_collider", l_anchors[l_i].gameObject.AddComponent<SphereCollider>()), ("m_measureLine", l_line), ("m_anchorSize", 0.5f) })
                    Host.Set(l_anchors[l_i], l_value.Field, l_value.Value);
            }
            foreach ((string Field, object Value) l_value in new (string, object)[]
            {
                ("m_labelGO", l_label), ("m_backgroundLabelSprite", Sprite("Background", l_label, Color.black)), ("m_labelSprite", Sprite("Sprite", l_label, Color.white)),
                ("m_normalColor", Color.white), ("m_hoverColor", Color.cyan), ("m_text", l_text), ("m_textCollider", l_textCollider), ("m_minDistToMeter", 1f),
                ("m_factorBeforeHideLabel", 25f), ("m_lineMaterial", new Material(Shader.Find("Unlit/Color"))), ("m_coneMaterial", new Material(Shader.Find("Unlit/Color"))),
                ("m_selectedConeMaterial", new Material(Shader.Find("Unlit/Color"))), ("m_factorBeforeHideMeasure", 50f), ("m_measureDeleter", l_delete), ("m_detailGo", l_detail),
                ("m_detailBackground", Sprite("Background", l_detail, Color.black)), ("m_detailText", Child("Text", l_detail).AddComponent<TMPro.TextMeshPro>()),
                ("m_pointStart", l_anchors[0]), ("m_pointEnd", l_anchors[1]),
            })
                Host.Set(l_line, l_value.Field, l_value.Value);
            // The label a tenth of its units, scaled once its parts are placed in it.
            l_label.transform.localScale = Vector3.one * 0.1f;
        }).GetComponent<MeasureLine>();

        /// <summary>
        /// The player library's avatars (blank placeholders), one per rule the player dialog offers
        /// (display, manipulation, body tracker): a VR avatar holds its armature, its T-pose dummy and its puppet's spawner.
        /// </summary>
        private static IEnumerable<PlayerLibrary.PlayerTemplate> PlayerTemplates() =>
            from PlayerDevice.DisplayDevice p_device in Enum.GetValues(typeof(PlayerDevice.DisplayDevice))
            from PlayerDevice.ManipulationDevice p_manipulation in Enum.GetValues(typeof(PlayerDevice.ManipulationDevice))
            from PlayerDevice.BodyTracker p_tracker in Enum.GetValues(typeof(PlayerDevice.BodyTracker))
            select new PlayerLibrary.PlayerTemplate
            {
                PlayerRule = new XRTwin.Data.PlayerRule(p_device, p_manipulation, p_tracker),
                Player = Host.Prefab($"Avatar {p_device} {p_manipulation} {p_tracker}", p_avatar =>
                {
                    p_avatar.AddComponent<NetworkObject>();
                    p_avatar.AddComponent<global::Network.NetworkPlayer>(); // tells the players' controller when the avatar leaves the session
                    // Its user's colour and name label, which the other users see.
                    var l_label = Child("Label", p_avatar).AddComponent<XRTwin.NetworkLabelBillboard>();
                    FillWidgets(l_label);
                    Host.Set(p_avatar.AddComponent<Interact.PlayerInfo>(), "m_playerLabel", l_label);
                    var l_camera = new GameObject("Camera").AddComponent<Camera>();
                    l_camera.transform.SetParent(p_avatar.transform);
                    l_camera.gameObject.AddComponent<AmplifyOcclusion.AmplifyOcclusionEffect>();
                    if (p_device == PlayerDevice.DisplayDevice.VR)
                    {
                        GameObject l_body = Child("Avatar", p_avatar);
                        Child("Armature", l_body);
                        Child("Armature_DUMMY", l_body);
                        l_body.AddComponent<Interact.Ergonomics.Puppet.PuppetSpawnInvoker>(); // clears the user's puppet when the simulation ends
                    }
                }),
            };

        /// <summary>A library asset: its entries in p_list (field p_field of each item, or the items themselves) and, for a library dialog's, one titled item each.</summary>
        private static T Library<T>(string p_list, System.Collections.IEnumerable p_values, string p_field, Func<object, string> p_title) where T : ScriptableObject
        {
            var l_library = ScriptableObject.CreateInstance<T>();
            var l_field = p_list == null ? null : typeof(T).GetField(p_list, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            Type l_itemType = l_field?.FieldType.GetGenericArguments()[0];
            var l_items = new List<object>();
            var l_titles = new List<LS.XRSuite.UI.Library.ItemInfo>();
            foreach (object l_value in p_values)
            {
                object l_item = l_value;
                if (p_field != null)
                {
                    l_item = Activator.CreateInstance(l_itemType);
                    l_itemType.GetField(p_field).SetValue(l_item, l_value);
                }
                l_items.Add(l_item);
                l_titles.Add(new LS.XRSuite.UI.Library.ItemInfo { m_title = p_title?.Invoke(l_value) });
            }
            if (l_field != null)
            {
                var l_list = (System.Collections.IList)Activator.CreateInstance(l_field.FieldType);
                l_items.ForEach(p_item => l_list.Add(p_item));
                l_field.SetValue(l_library, l_list);
            }
            if (l_library is LS.XRSuite.UI.Library)
                Host.Set(l_library, "m_libraryItem", l_titles);
            return l_library;
        }

        /// <summary>
        /// The environment library: environments 0 and 1, each loading its scene (a blank
        /// placeholder registered with the host: one root object, named as the environment).
        /// </summary>
        private static XRTwin.UI.EnvironmentLibrary Environments()
        {
            var l_library = Library<XRTwin.UI.EnvironmentLibrary>("m_environments", new[] { (ushort)0, (ushort)1 }, "identifier", p_id => "Environment " + p_id);
            foreach (XRTwin.UI.EnvironmentLibrary.Environment l_environment in l_library.Environments)
            {
                string l_scene = l_environment.Scene = "Environment " + l_environment.identifier;
                Host.RegisterScene(l_scene, p_scene => new GameObject(l_scene));
            }
            return l_library;
        }

        /// <summary>
        /// The entity types' permissions: a player's avatar stays under the users and an
        /// environment's scene part in its own scene (neither is moved under the scene objects with
        /// the tree); other types take the defaults.
        /// </summary>
        private static XRTwin.Data.XRModelConfiguration ModelConfiguration()
        {
            var l_configuration = ScriptableObject.CreateInstance<XRTwin.Data.XRModelConfiguration>();
            var l_entries = (System.Collections.IList)Field(l_configuration, "m_entityConfigurations");
            HierarchyConfiguration l_hierarchy = HierarchyConfiguration.Default();
            l_hierarchy.canReparentScenePart = false;
            foreach (EntityType l_type in new[] { EntityType.PLAYER, EntityType.ENVIRONMENT })
            {
                object l_entry = Activator.CreateInstance(l_entries.GetType().GetGenericArguments()[0]);
                foreach ((string Field, object Value) l_value in new (string, object)[] { ("type", l_type), ("hierarchyConfiguration", l_hierarchy), ("inspectorConfiguration", InspectorConfiguration.Default()) })
                    l_entry.GetType().GetField(l_value.Field).SetValue(l_entry, l_value.Value);
                l_entries.Add(l_entry);
            }
            l_configuration.OnAfterDeserialize();
            return l_configuration;
        }

        /// <summary>The key map's plainest form: Ctrl+S saves the project ("savescene") in the Scene window.</summary>
        private static Shortcut SaveShortcut()
        {
            var l_save = new Shortcut();
            foreach ((string Field, object Value) l_value in new (string, object)[] { ("m_name", "Save"), ("m_keyCode", new List<KeyCode> { KeyCode.S }),
                ("m_modifiers", new List<KeyCode> { KeyCode.LeftControl, KeyCode.RightControl }), ("m_executingWindows", new List<string> { "Scene" }), ("m_command", "savescene") })
                Host.Set(l_save, l_value.Field, l_value.Value);
            return l_save;
        }

        /// <summary>The scenario dialog's step icons and missing-data warnings (blank), one of each per action type.</summary>
        private static XRTwin.Data.ScenarioItem StepIcons()
        {
            var l_icons = Library<XRTwin.Data.ScenarioItem>("m_items", Enum.GetValues(typeof(XRTwin.Data.ActionType)), "actionType", null);
            foreach (XRTwin.Data.ScenarioDataItem l_item in l_icons.Items)
                (l_item.icon, l_item.warning) = (Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero), Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero));
            l_icons.GetType().GetMethod("OnEnable", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(l_icons, null);
            return l_icons;
        }

        /// <summary>The application's icons (blank): the dialogs' and the inspector's.</summary>
        private static XRTwin.UI.IconLibrary Icons()
        {
            var l_icons = ScriptableObject.CreateInstance<XRTwin.UI.IconLibrary>();
            Host.Set(l_icons, "m_dialog", new[] { "warning", "import", "error", "info", "error_delete" }.Select(p_name => new XRTwin.UI.DialogSprite { name = p_name }).ToList());
            // The inspector header's: one per entity manager's icon name.
            Host.Set(l_icons, "m_inspector", new[] { "Model", "Node", "Group", "Image", "Audio", "Video", "Environment", "Scenario", "Player", "RigidBody", "PointCloud", "Target", "Camera" }
                .Select(p_name => new XRTwin.UI.InspectorSprite { name = p_name }).ToList());
            l_icons.GetType().GetMethod("OnEnable", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(l_icons, null);
            return l_icons;
        }

        /// <summary>A UI panel's widgets: each serialized widget or object field left empty gets its own child object.</summary>
        private static void FillWidgets(MonoBehaviour p_panel, int p_depth = 2) => FillWidgets(p_panel, p_panel.transform, p_depth);

        /// <summary>
        /// p_target's widget fields (a panel's, or those of a serializable part of it, such as an
        /// activation panel), as children of p_parent; not those of the Unity UI classes it derives
        /// from (a toggle belongs to no toggle group of its own).
        /// </summary>
        private static void FillWidgets(object p_target, Transform p_parent, int p_depth)
        {
            for (Type l_type = p_target.GetType(); l_type != typeof(MonoBehaviour) && l_type != typeof(object) && l_type.Assembly != typeof(GameObject).Assembly; l_type = l_type.BaseType)
                foreach (var l_field in l_type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly)
                    .Where(p_field => p_field.IsPublic || p_field.IsDefined(typeof(SerializeField), false)))
                {
                    Type l_widgetType = Concrete(l_field.FieldType);
                    if (l_widgetType == null && p_depth > 0 && l_field.FieldType.IsSerializable && l_field.FieldType.Assembly == l_type.Assembly && !l_field.FieldType.IsEnum
                        && (l_field.FieldType.IsValueType || l_field.FieldType.GetConstructor(Type.EmptyTypes) != null) && l_field.IsDefined(typeof(SerializeField), false))
                    {
                        object l_part = Serialized(l_field.GetValue(p_target) ?? Activator.CreateInstance(l_field.FieldType), 1);
                        FillWidgets(l_part, p_parent, p_depth - 1);
                        l_field.SetValue(p_target, l_part);
                        continue;
                    }
                    if (l_field.GetValue(p_target) as UnityEngine.Object != null || (l_widgetType != typeof(GameObject) && (l_widgetType == null || !IsWidget(l_widgetType))))
                        continue;
                    var l_widget = new GameObject(l_field.Name);
                    l_widget.AddComponent<RectTransform>();
                    l_widget.transform.SetParent(p_parent);
                    if (l_widgetType == typeof(GameObject))
                    {
                        l_field.SetValue(p_target, l_widget);
                        continue;
                    }
                    Component l_component = l_widget.GetComponent(l_widgetType) ?? l_widget.AddComponent(l_widgetType);
                    l_field.SetValue(p_target, l_component);
                    if (p_depth > 0 && l_component is MonoBehaviour l_inner && l_widgetType.Assembly != typeof(GameObject).Assembly)
                        FillWidgets(l_inner, l_inner.transform, p_depth - 1);
                }
        }

        /// <summary>The widget a field of type p_type holds: the type, or for an abstract UI type the one the UI uses (text, image, layout, button).</summary>
        private static Type Concrete(Type p_type)
        {
            if (p_type == typeof(GameObject) || !typeof(Component).IsAssignableFrom(p_type) || !p_type.IsAbstract)
                return p_type == typeof(GameObject) || typeof(Component).IsAssignableFrom(p_type) ? p_type : null;
            return new[] { typeof(TMPro.TextMeshProUGUI), typeof(Image), typeof(ListLayout), typeof(Button) }.FirstOrDefault(p_type.IsAssignableFrom);
        }

        /// <summary>A list's layout (a vertical layout group: the stand-in keeps only the abstract base).</summary>
        private sealed class ListLayout : LayoutGroup { }

        /// <summary>A widget: a UI element, not a controller of the scene (which the scene's references reach).</summary>
        private static bool IsWidget(Type p_type) => !p_type.Name.EndsWith("Controller") && !p_type.Name.EndsWith("Manager") && p_type != typeof(XRApplication) && p_type != typeof(MainWindow)
            && !(p_type.Namespace ?? "").StartsWith("RalmeTor");
    }
}

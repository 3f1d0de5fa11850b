// The Unity host's part for RalmeTor.Studio: the scenes are engine assets and are not in the repo, so
// this says what each one holds (only the objects the start needs: the suite's own start classes and
// the UI objects they look up by name, with the buttons wired as the scenes wire them).
using System.Collections.Generic;
using System.IO;
using RalmeTor.Studio;
using RalmeTor.Studio.UI;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using UnityStandIn;
using Mode = RalmeTor.Studio.ApplicationManager.ApplicationMode;

public static class StudioScenes
{
    public const string Splash = "Splash";

    // dataPath is Application.dataPath (Settings.xml goes to dataPath/xde_studio/Settings);
    // resources is the folder holding the Resources assets (XdeStudioProjectSettings.xml).
    public static void Register(string dataPath, string resources)
    {
        Host.SetPaths(dataPath);
        Directory.CreateDirectory(Path.Combine(dataPath, ApplicationSettings.ApplicationBuildSubfolder));
        Host.RegisterResource("XdeStudioProjectSettings", () => new TextAsset(File.ReadAllText(Path.Combine(resources, "XdeStudioProjectSettings.xml"))));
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

    // 01_Main: the scene's Zenject context, the managers (ApplicationManager requires ObjectManager
    // and ApplicationSettings) with the root of the scene objects, the network object, the loaders
    // and recorder with the managers ApplicationEvents joins, and the scene camera.
    static void BuildMain()
    {
        var objects = new GameObject("SceneObjects");
        var context = new GameObject("SceneContext").AddComponent<Zenject.SceneContext>();
        context.Installers = new Zenject.MonoInstaller[] { context.gameObject.AddComponent<RalmeTor.Core.XdeCoreInstaller>(), context.gameObject.AddComponent<ClientSettingsInstaller>() };
        var managers = new GameObject("Managers");
        managers.AddComponent<ObjectManager>().sceneObjects = objects;
        managers.AddComponent<ApplicationSettings>();
        managers.AddComponent<ApplicationManager>();
        managers.AddComponent<KinematicsManager>();
        managers.AddComponent<ScenarioManager>().sceneObjects = objects;
        var players = new GameObject("Players");
        players.AddComponent<XdeNetwork.XdeIdentity>();
        players.AddComponent<XdeNetwork.XdeRPCApi>();
        var camera = new GameObject("SceneCamera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        players.AddComponent<PlayerManager>().sceneCamera = camera;
        var network = new GameObject("Network");
        network.AddComponent<RalmeTor.Core.XdeScene>();
        network.AddComponent<XdeNetwork.XdeIdentity>();
        network.AddComponent<XdeNetwork.XdeRPCApi>();
        network.AddComponent<XdeNetwork.XdePeersMonitor>();
        network.AddComponent<SceneSynchronizer>();
        network.AddComponent<SimulationManager>();
        var loaders = new GameObject("Loaders");
        var sceneLoader = loaders.AddComponent<SceneLoader>();
        sceneLoader.pluginSerializers = new List<PluginSerializer> { loaders.AddComponent<UnitySerializer>() };
        sceneLoader.postLoadingCollidersMode = SceneSerializer.PostLoadingCollidersCreationMode.NO_CREATION;
        sceneLoader.sceneObjects = objects;
        loaders.AddComponent<LibraryLoader>();
        loaders.AddComponent<SceneRecorder>();
        loaders.AddComponent<CADLoader>();
        loaders.AddComponent<WebLoader>();
        loaders.AddComponent<MouseManager>();
        loaders.AddComponent<HistoryManager>();
        var scenario = Child(loaders, "DynamicScenario").AddComponent<RalmeTor.Assembly.XdeAsbScenario>();
        loaders.AddComponent<ScenarioListener>().dynamicScenario = scenario;
        loaders.AddComponent<ApplicationEvents>();
    }

    // 02_Preparation .. 05_Reporting: the GUI with the application menu (mode buttons, home
    // button) and the home popup it opens, the main menu with the popups of its list and of its
    // popup instanciators, and the mode's menu with its popups (StudioPopups). A menu's popup
    // button is PopupButtons/<popup>Button.
    static void BuildMode(Mode mode)
    {
        var gui = new GameObject("GUI");
        var popups = Child(gui, "Popups");
        var templates = new GameObject("PopupTemplates");
        templates.SetActive(false);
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

        if (mode == Mode.REPORTING) // the report manager the report menu and popups find (guess: it is nowhere else)
            new GameObject("ReportManager").AddComponent<ReportManager>();
        var modeMenu = Child(gui, StudioPopups.MenuName(mode));
        if (mode == Mode.REPORTING)
        {
            var panel = Child(modeMenu, "ScreenshotPanel");
            Child(panel, "ScreenshotImage").AddComponent<RawImage>();
            Child(panel, "ScreenshotPath").AddComponent<Text>();
        }
        var modeButtons = Child(modeMenu, "PopupButtons");
        modeMenu.AddComponent(typeof(Menu).Assembly.GetType("RalmeTor.Studio.UI." + StudioPopups.MenuName(mode)));
        foreach (var (type, popupMode, children) in StudioPopups.Table)
            if (popupMode == null || popupMode == mode)
            {
                var instanciator = Child(popupMode == null ? mainButtons : modeButtons, type.Name + "Button").AddComponent<PopupInstanciator>();
                instanciator.template = StudioPopups.Build(templates, type, children).gameObject;
                instanciator.template.SetActive(true); // active in the inactive holder: the instance opens active
                instanciator.gameObject.AddComponent<Button>().onClick.AddListener(instanciator.ShowPopup);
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
        button.onClick.Invoke();
    }

    static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    static void Button(GameObject parent, string name, UnityEngine.Events.UnityAction onClick) =>
        Child(parent, name).AddComponent<Button>().onClick.AddListener(onClick);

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

// XDE networking's bindings of this client's settings and engine client, which the Studio's managers
// inject (the scene's installer; the engine stand-in has none).
public class ClientSettingsInstaller : Zenject.MonoInstaller
{
    public override void InstallBindings()
    {
        Container.Bind<XdeNetwork.ClientConfig>().FromInstance(XdeNetwork.ClientSettings.getClientSettings());
        Container.Bind<XdeNetwork.XsmClient>().AsSingle();
    }
}

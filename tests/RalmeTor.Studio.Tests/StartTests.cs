using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalmeTor.Studio.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityStandIn;
using Xunit;

namespace RalmeTor.Studio.Tests
{
    /// <summary>The program's start as examples/Studio runs it: splash, start screen, modes, menu and home popup.</summary>
    /// <summary>XDE networking's bindings of this client's settings and engine client, which the Studio's managers inject (no installer in the engine stand-in binds them).</summary>
    public class ClientSettingsInstaller : Zenject.MonoInstaller
    {
        public override void InstallBindings()
        {
            Container.Bind<XdeNetwork.ClientConfig>().FromInstance(XdeNetwork.ClientSettings.getClientSettings());
            Container.Bind<XdeNetwork.XsmClient>().AsSingle();
        }
    }

    [Collection("Unity host")]
    public class StartTests : IDisposable
    {
        readonly string m_Data = Path.Combine(Path.GetTempPath(), "studio-start-" + Guid.NewGuid().ToString("N"));
        readonly string m_Resources = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources");

        public StartTests()
        {
            Host.Reset();
            Debug.WriteToConsole = false;
            ApplicationManager.CurrentMode = ApplicationManager.ApplicationMode.PREPARATION;
            ApplicationSettings.settings.playerId = 1; // the settings are static: a test's import stays
            StudioScenes.Register(m_Data, m_Resources);
        }

        public void Dispose()
        {
            Host.Reset();
            Debug.WriteToConsole = true;
            if (Directory.Exists(m_Data)) Directory.Delete(m_Data, true);
        }

        static bool Loaded(string scene) => SceneManager.GetSceneByName(scene).isLoaded;

        void StartScreen()
        {
            Host.Start(StudioScenes.Splash);
            Assert.True(Host.RunUntil(() => Loaded(ApplicationManager.StartScene), 10));
        }

        [Fact]
        public void SplashReachesStartScreenAndAModeLoadsTheMainSceneWithItsManagers()
        {
            StartScreen();
            StudioScenes.Click("StartScreen/ModeButtons/SimulationButton");
            Host.Step(3);

            Assert.False(Loaded(ApplicationManager.StartScene));
            Assert.True(Loaded(ApplicationManager.MainScene) && Loaded("03_Simulation"));
            Assert.Equal(ApplicationManager.ApplicationMode.SIMULATION, ApplicationManager.CurrentMode);
            Assert.NotNull(UnityEngine.Object.FindObjectOfType<ApplicationManager>());
            Assert.NotNull(UnityEngine.Object.FindObjectOfType<ObjectManager>());
            Assert.NotNull(UnityEngine.Object.FindObjectOfType<ApplicationSettings>());
            Assert.True(File.Exists(ApplicationSettings.SettingsFile));
        }

        [Fact]
        public void TheMenuSwitchesModeAndItsHomePopupGoesHomeThenQuits()
        {
            StartScreen();
            StudioScenes.Click("StartScreen/ModeButtons/PreparationButton");
            StudioScenes.Click("GUI/ApplicationMenu/SIMULATIONButton");
            Host.Step(2);
            Assert.Equal(ApplicationManager.ApplicationMode.SIMULATION, ApplicationManager.CurrentMode);
            Assert.True(Loaded("03_Simulation") && !Loaded("02_Preparation"));

            StudioScenes.Click("GUI/ApplicationMenu/HomeButton");
            Assert.True(UnityEngine.Object.FindObjectOfType<HomePopup>().IsOpen);
            StudioScenes.Click("GUI/Popups/HomePopup/HomeButton");
            Host.Step();
            Assert.True(Loaded(ApplicationManager.StartScene) && !Loaded(ApplicationManager.MainScene));

            StudioScenes.Click("StartScreen/ModeButtons/ReportingButton");
            StudioScenes.Click("GUI/ApplicationMenu/HomeButton");
            File.Delete(ApplicationSettings.SettingsFile);
            StudioScenes.Click("GUI/Popups/HomePopup/QuitButton");
            Assert.True(Host.QuitRequested);
            Assert.True(File.Exists(ApplicationSettings.SettingsFile));
        }

        [Fact]
        public void AnotherPlayerThanTheFirstGetsOnlyCollaboration()
        {
            ApplicationSettings.settings.playerId = 2;
            ApplicationSettings.ExportSettingsFile();
            ApplicationSettings.settings.playerId = 1;

            StartScreen();
            Transform buttons = GameObject.Find("StartScreen/ModeButtons").transform;
            Assert.Equal(new[] { "CollaborationButton" },
                buttons.Cast<Transform>().Where(b => b.gameObject.activeSelf).Select(b => b.name).ToArray());
        }

        // What 01_Main and the mode scenes hold beyond what the example builds for the start: the
        // loaders, recorder and synchronizer with the managers ApplicationEvents joins (01_Main), and
        // the main menu with its scene loader popup (mode scenes). Each scene is built as the example
        // builds it, then these are added to it.
        void RegisterScenesWithTheirJobObjects()
        {
            Host.Reset();
            Host.RegisterScene(ApplicationManager.MainScene, s => { Example("BuildMain"); BuildMainJobObjects(); });
            foreach (string mode in ApplicationManager.ApplicationScenes)
                Host.RegisterScene(mode, s => { Example("BuildMode"); BuildModeJobObjects(); });
            StudioScenes.Register(m_Data, m_Resources);
        }

        static void Example(string builder) =>
            typeof(StudioScenes).GetMethod(builder, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, null);

        static void BuildMainJobObjects()
        {
            // the scene sets the scenario manager's root, as the object manager's
            GameObject.Find("Managers").GetComponent<ScenarioManager>().sceneObjects = GameObject.Find("SceneObjects");
            // the scene's Zenject context binds the engine client's settings the managers inject
            var context = new GameObject("SceneContext").AddComponent<Zenject.SceneContext>();
            context.Installers = new Zenject.MonoInstaller[] { context.gameObject.AddComponent<RalmeTor.Core.XdeCoreInstaller>(), context.gameObject.AddComponent<ClientSettingsInstaller>() };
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
            sceneLoader.sceneObjects = GameObject.Find("SceneObjects");
            loaders.AddComponent<LibraryLoader>();
            loaders.AddComponent<SceneRecorder>();
            loaders.AddComponent<CADLoader>();
            loaders.AddComponent<WebLoader>();
            loaders.AddComponent<MouseManager>();
            loaders.AddComponent<HistoryManager>();
            var camera = new GameObject("SceneCamera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            GameObject.Find("Players").GetComponent<PlayerManager>().sceneCamera = camera;
            var scenario = new GameObject("DynamicScenario").AddComponent<RalmeTor.Assembly.XdeAsbScenario>();
            scenario.transform.SetParent(loaders.transform);
            loaders.AddComponent<ScenarioListener>().dynamicScenario = scenario;
            loaders.AddComponent<ApplicationEvents>();
        }

        static void BuildModeJobObjects()
        {
            var gui = GameObject.Find("GUI");
            var popupObject = Child(gui.transform.Find("Popups").gameObject, "SceneLoaderPopup");
            var idle = Child(popupObject, "LoaderIdle");
            Child(idle, "FileName").AddComponent<InputField>();
            var operating = Child(popupObject, "LoaderOperating");
            Child(operating, "LoadingMessage").AddComponent<Text>();
            Child(operating, "LoadingProgressBar").AddComponent<RectTransform>();
            Child(Child(popupObject, "LoaderFinished"), "LoadingMessage").AddComponent<Text>();
            Child(popupObject, "WarningMessage").AddComponent<Text>();
            var popup = popupObject.AddComponent<SceneLoaderPopup>();
            Child(idle, "SaveButton").AddComponent<Button>().onClick.AddListener(popup.OnFileSave);

            var menuObject = Child(gui, "MainMenu");
            var menu = menuObject.AddComponent<MainMenu>();
            menu.popups.Add(popup);
            Child(Child(menuObject, "PopupButtons"), "SceneButton").AddComponent<Button>().onClick.AddListener(() => menu.OpenOrClosePopup(menu.sceneLoaderPopupId));
        }

        static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        // The main menu opens the scene loader popup; its save button saves the scene to the path the
        // file dialog would have set; ApplicationEvents drops the selection while the scene saves.
        [Fact]
        public void TheMainMenuOpensTheSceneLoaderPopupWhoseSaveButtonSavesTheScene()
        {
            RegisterScenesWithTheirJobObjects();
            StartScreen();
            StudioScenes.Click("StartScreen/ModeButtons/PreparationButton");
            Host.Step(2);
            var objects = UnityEngine.Object.FindObjectOfType<ObjectManager>();
            var part = new GameObject("Gear");
            part.transform.SetParent(objects.sceneObjects.transform);
            part.transform.localPosition = new Vector3(1, 2, 3);
            objects.SelectTarget(part.transform);
            var loader = UnityEngine.Object.FindObjectOfType<SceneLoader>();
            loader.scenePath = Path.Combine(m_Data, "cell.xbf");
            var popup = GameObject.Find("GUI/Popups").transform.Find("SceneLoaderPopup").gameObject;
            Assert.False(popup.activeSelf);

            StudioScenes.Click("GUI/MainMenu/PopupButtons/SceneButton");
            Assert.True(popup.activeSelf);
            Assert.Equal("cell", popup.transform.Find("LoaderIdle/FileName").GetComponent<InputField>().text);
            bool? saved = null;
            loader.SavingEnded += ok => saved = ok;
            StudioScenes.Click("GUI/Popups/SceneLoaderPopup/LoaderIdle/SaveButton");
            Assert.True(Host.RunUntil(() => saved.HasValue, 200));

            Assert.True(saved.Value);
            Assert.True(File.Exists(loader.scenePath));
            Assert.Null(objects.CurrentTarget);
            Assert.True(popup.transform.Find("LoaderFinished").gameObject.activeSelf);
            Assert.StartsWith("Saving complete", popup.transform.Find("LoaderFinished/LoadingMessage").GetComponent<Text>().text);
        }
    
        // ApplicationEvents follows a mode switch: switching to Simulation starts the simulation.
        [Fact]
        public void SwitchingToSimulationStartsTheSimulation()
        {
            RegisterScenesWithTheirJobObjects();
            StartScreen();
            StudioScenes.Click("StartScreen/ModeButtons/PreparationButton");
            Host.Step(2);
            var xdeScene = UnityEngine.Object.FindObjectOfType<RalmeTor.Core.XdeScene>();
            Assert.Equal(RalmeTor.Core.SIMULATION_STATE.STOP, xdeScene.SimulationState);

            StudioScenes.Click("GUI/ApplicationMenu/SIMULATIONButton");
            Assert.True(Host.RunUntil(() => xdeScene.SimulationState == RalmeTor.Core.SIMULATION_STATE.RUNNING, 300), "state: " + xdeScene.SimulationState);
            Assert.Equal(ApplicationManager.ApplicationMode.SIMULATION, ApplicationManager.CurrentMode);
        }
    }
}

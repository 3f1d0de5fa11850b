using System;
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
    /// <summary>The program's start as examples/Studio runs it, in its scenes: splash, start screen, modes, menus and their popups, ApplicationEvents.</summary>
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
            StudioScenes.Click("GUI/ApplicationMenu/SimulationButton");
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

        // The main menu opens the scene loader popup; its save button saves the scene to the path the
        // file dialog would have set; ApplicationEvents drops the selection while the scene saves.
        [Fact]
        public void TheMainMenuOpensTheSceneLoaderPopupWhoseSaveButtonSavesTheScene()
        {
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
            StartScreen();
            StudioScenes.Click("StartScreen/ModeButtons/PreparationButton");
            Host.Step(2);
            var xdeScene = UnityEngine.Object.FindObjectOfType<RalmeTor.Core.XdeScene>();
            Assert.Equal(RalmeTor.Core.SIMULATION_STATE.STOP, xdeScene.SimulationState);

            StudioScenes.Click("GUI/ApplicationMenu/SimulationButton");
            Assert.True(Host.RunUntil(() => xdeScene.SimulationState == RalmeTor.Core.SIMULATION_STATE.RUNNING, 300), "state: " + xdeScene.SimulationState);
            Assert.Equal(ApplicationManager.ApplicationMode.SIMULATION, ApplicationManager.CurrentMode);
        }
    }
}

using System;
using System.IO;
using System.Linq;
using RalmeTor.Studio.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityStandIn;
using Xunit;

namespace RalmeTor.Studio.Tests
{
    /// <summary>The program's start as examples/Studio runs it: splash, start screen, modes, menu and home popup.</summary>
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
    }
}

/*
 * Runs the whole program from its splash scene in the Unity host and clicks through the start
 * screen, the application menu and its popups. After each click it checks which scenes are loaded
 * and ApplicationManager's mode. The constructor resets the host and the static settings a
 * previous test could leave, and it registers a fresh temporary data folder with StudioScenes.
 * Dispose resets the host again and deletes that folder. StartScreen is the shared first step: it
 * starts the splash and waits for the start scene before any click.
 */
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
        /// <summary>
        /// The folder name is unique to each test instance; it is given to StudioScenes.Register
        /// and deleted in Dispose.
        /// </summary>
        readonly string m_Data = Path.Combine(Path.GetTempPath(), "studio-start-" + Guid.NewGuid().ToString("N"));
        readonly string m_Resources = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources");

        public StartTests()
        {
            Host.Reset();
            // Console output is off while the test runs and comes back on in Dispose.
            Debug.WriteToConsole = false;
            // CurrentMode is static, so a previous test may have left another mode behind.
            ApplicationManager.CurrentMode = ApplicationManager.ApplicationMode.PREPARATION;
            ApplicationSettings.settings.playerId = 1; // the settings are static: a test's import stays
            XdeNetwork.ClientSettings.getClientSettings().desc = new XdeNetwork.ClientDescription(); // so are the engine client's
            StudioScenes.Register(m_Data, m_Resources);
        }

        public void Dispose()
        {
            Host.Reset();
            Debug.WriteToConsole = true;
            // Only deleted if something created it.
            if (Directory.Exists(m_Data)) Directory.Delete(m_Data, true);
        }

        /// <summary>
        /// isLoaded is false while a scene is still loading, so this is true only once the named
        /// scene has fully loaded.
        /// </summary>
        static bool Loaded(string scene) => SceneManager.GetSceneByName(scene).isLoaded;

        void StartScreen()
        {
            Host.Start(StudioScenes.Splash);
            // Fails the test if the start scene has not loaded within RunUntil's limit of 10.
            Assert.True(Host.RunUntil(() => Loaded(ApplicationManager.StartScene), 10));
        }

        [Fact]
        public void SplashReachesStartScreenAndAModeLoadsTheMainSceneWithItsManagers()
        {
            StartScreen();
            StudioScenes.Click("StartScreen/ModeButtons/SimulationButton");
            Host.Step(3);

            Assert.False(Loaded(ApplicationManager.StartScene));
            // The main scene and the Simulation scene are loaded side by side, because a mode adds
            // its own scene next to the main one.
            Assert.True(Loaded(ApplicationManager.MainScene) && Loaded("03_Simulation"));
            Assert.Equal(ApplicationManager.ApplicationMode.SIMULATION, ApplicationManager.CurrentMode);
            Assert.NotNull(UnityEngine.Object.FindObjectOfType<ApplicationManager>());
            Assert.NotNull(UnityEngine.Object.FindObjectOfType<ObjectManager>());
            Assert.NotNull(UnityEngine.Object.FindObjectOfType<ApplicationSettings>());
            // Starting a mode leaves a settings file behind.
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
            // The menu's HomeButton only opens the popup; going home takes the popup's own
            // HomeButton.
            Assert.True(UnityEngine.Object.FindObjectOfType<HomePopup>().IsOpen);
            StudioScenes.Click("GUI/Popups/HomePopup/HomeButton");
            Host.Step();
            Assert.True(Loaded(ApplicationManager.StartScene) && !Loaded(ApplicationManager.MainScene));

            StudioScenes.Click("StartScreen/ModeButtons/ReportingButton");
            StudioScenes.Click("GUI/ApplicationMenu/HomeButton");
            // The file is deleted so that the check after the quit proves the quit writes it
            // again.
            File.Delete(ApplicationSettings.SettingsFile);
            StudioScenes.Click("GUI/Popups/HomePopup/QuitButton");
            Assert.True(Host.QuitRequested);
            Assert.True(File.Exists(ApplicationSettings.SettingsFile));
        }

        // player 2 picked in the network panel (OnSetPlayerId)
        [Fact]
        public void AnotherPlayerThanTheFirstGetsOnlyCollaborationAsASecondaryClient()
        {
            StartScreen();
            // Dropdown index 1 is the second entry, player 2, and after it only the Collaboration
            // button stays active.
            GameObject.Find("StartScreen/NetworkPanel/PlayerIdValue").GetComponent<Dropdown>().value = 1;
            Transform buttons = GameObject.Find("StartScreen/ModeButtons").transform;
            Assert.Equal(new[] { "CollaborationButton" },
                buttons.Cast<Transform>().Where(b => b.gameObject.activeSelf).Select(b => b.name).ToArray());

            // the engine connection's client, which the synchronizer and player manager read, is player 2's and not the primary
            StudioScenes.Click("StartScreen/ModeButtons/CollaborationButton");
            Host.Step(3);
            var client = XdeNetwork.ClientSettings.getClientSettings().desc;
            // The id and the primary flag are compared as one pair, so a mismatch shows both
            // values.
            Assert.Equal(("player_2", false), (client.id, client.isPrimary));
            // ClientPlayerId matches the dropdown index 1, while the client id reads player_2.
            Assert.Equal(1, UnityEngine.Object.FindObjectOfType<PlayerManager>().ClientPlayerId);
        }

        // ApplicationEvents follows a mode switch: switching to Simulation starts the simulation.
        [Fact]
        public void SwitchingToSimulationStartsTheSimulation()
        {
            StartScreen();
            StudioScenes.Click("StartScreen/ModeButtons/PreparationButton");
            Host.Step(2);
            var xdeScene = UnityEngine.Object.FindObjectOfType<RalmeTor.Core.XdeScene>();
            // The simulation is stopped in Preparation, so the RUNNING state checked later comes
            // from the switch.
            Assert.Equal(RalmeTor.Core.SIMULATION_STATE.STOP, xdeScene.SimulationState);

            StudioScenes.Click("GUI/ApplicationMenu/SimulationButton");
            // This wait uses a limit of 300 rather than 10, and on failure the message shows the
            // state reached.
            Assert.True(Host.RunUntil(() => xdeScene.SimulationState == RalmeTor.Core.SIMULATION_STATE.RUNNING, 300), "state: " + xdeScene.SimulationState);
            Assert.Equal(ApplicationManager.ApplicationMode.SIMULATION, ApplicationManager.CurrentMode);
        }

        // In each mode scene every popup opens from its menu's button (the main menu's list, the
        // menus' popup instanciators; StudioPopups) with no exception logged, nor while the scene loads.
        [Fact]
        public void EachMenuOpensItsPopupsInEveryModeScene()
        {
            StartScreen();
            // Log counts mark where each mode's logs begin, so exceptions logged during the switch
            // and the scene load are reported along with those from the popups.
            int switchLogs = Debug.Logs.Count;
            StudioScenes.Click("StartScreen/ModeButtons/PreparationButton");
            Host.Step(2);
            var failures = new System.Collections.Generic.List<string>();
            // Simulation last: the running simulation refuses a mode switch
            foreach (var mode in new[] { ApplicationManager.ApplicationMode.PREPARATION, ApplicationManager.ApplicationMode.COLLABORATION, ApplicationManager.ApplicationMode.REPORTING, ApplicationManager.ApplicationMode.SIMULATION })
            {
                // Preparation is already current on the first pass, so its button is not clicked.
                if (mode != ApplicationManager.CurrentMode)
                {
                    switchLogs = Debug.Logs.Count;
                    StudioScenes.Click("GUI/ApplicationMenu/" + StudioScenes.ModeName(mode) + "Button");
                    Host.Step(2);
                }
                // ApplicationScenes is indexed by the mode's numeric value; if a mode's scene did
                // not load, the failure is recorded and its popups are skipped.
                if (!Loaded(ApplicationManager.ApplicationScenes[(int)mode])) { failures.Add(StudioScenes.ModeName(mode) + ": scene not loaded"); continue; }
                failures.AddRange(Debug.Logs.Skip(switchLogs).Where(l => l.Type == LogType.Exception).Select(l => StudioScenes.ModeName(mode) + " scene: " + Where(l.Message)));
                // Main menu popups are checked in every mode; table entries with a null mode also
                // belong to the main menu, and the others belong to the current mode's menu.
                var buttons = StudioPopups.MainMenuList.Select(p => (menu: "MainMenu", p.popup, name: p.popup.Name))
                    .Concat(StudioPopups.Table.Where(p => p.mode == null || p.mode == mode)
                        .Select(p => (menu: p.mode == null ? "MainMenu" : StudioPopups.MenuName(mode), p.popup, name: p.popup.Name)));
                foreach (var (menu, type, name) in buttons)
                {
                    // SceneLoaderPopup's button is named SceneButton; every other popup's button
                    // is its type name followed by Button.
                    string button = "GUI/" + menu + "/PopupButtons/" + (type == typeof(SceneLoaderPopup) ? "SceneButton" : type.Name + "Button");
                    if (GameObject.Find(button) == null) // the main menu hides its scene button while the simulation runs
                    {
                        if (type != typeof(SceneLoaderPopup) || mode != ApplicationManager.ApplicationMode.SIMULATION) failures.Add(StudioScenes.ModeName(mode) + ": no button " + button);
                        continue;
                    }
                    int logs = Debug.Logs.Count;
                    string raised = "";
                    try { StudioScenes.Click(button); Host.Step(); }
                    catch (Exception e) { raised = Where(e.ToString()) + " | "; } // thrown by an async void handler on a frame
                    // Looks up the popup's object by the popup's Name; if the object or component
                    // is missing, the popup is null and is reported as not open.
                    var popup = GameObject.Find("GUI/Popups/" + name)?.GetComponent(type) as Popup;
                    var thrown = Debug.Logs.Skip(logs).Where(l => l.Type == LogType.Exception).Select(l => Where(l.Message)).ToArray();
                    if (popup == null || !popup.IsOpen || thrown.Length > 0 || raised != "")
                        failures.Add(StudioScenes.ModeName(mode) + " " + menu + " " + type.Name + (popup == null || !popup.IsOpen ? " not open " : " ") + raised + string.Join(" | ", thrown));
                    // The popup is closed before the next button, so only one popup from this loop
                    // is open at a time.
                    if (popup != null) popup.ClosePopup();
                }
            }
            // Keeps the exception's first line plus its first stack line inside RalmeTor.Studio;
            // when there is no such line, the null from ?.Trim adds nothing to the string.
            string Where(string exception) => exception.Split('\n')[0].Trim() + " " + exception.Split('\n').FirstOrDefault(l => l.Contains("at RalmeTor.Studio"))?.Trim();
            // All failures are gathered first and asserted once, so a single run lists every
            // failing popup and mode.
            Assert.True(failures.Count == 0, failures.Count + " failures:\n" + string.Join("\n", failures));
        }
    }
}

using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using RalmeTor.Core;
using RalmeTor.EFlexible;
using UnityEngine;
using UnityEngine.UI;
using UnityStandIn;
using Xunit;
using Mode = RalmeTor.Studio.ApplicationManager.ApplicationMode;

namespace RalmeTor.Studio.Tests
{
    /// <summary>The engine client's connection at start (Settings.xml's start scene and saved players), a wire's cable, and the simulation's progress display, from the example's start (StudioScenes).</summary>
    [Collection("Unity host")]
    public class ConnectionWireProgressTests : StudioStart
    {
        // the next start, as a new process's, loads no scene and has no saved players
        public override void Dispose()
        {
            ApplicationSettings.settings.loadAtStart = false;
            ApplicationSettings.settings.players.Clear();
            base.Dispose();
        }

        // A scene saved, the user's Settings.xml then naming it to load at start and holding player 1's height, mass and
        // place: the program started again applies both once the engine client has joined the server, on the main thread
        [Fact]
        public void SettingsStartSceneAndSavedPlayersAreAppliedOnceTheEngineClientIsConnected()
        {
            Start(Mode.PREPARATION);
            Primitive(PrimitiveType.Cube);
            string scene = Path.Combine(Dir, "start.xbf");
            Save(scene);
            StudioScenes.Click("GUI/ApplicationMenu/HomeButton");
            StudioScenes.Click("GUI/Popups/HomePopup/HomeButton"); // writes Settings.xml
            Host.Step(2);
            string xml = File.ReadAllText(ApplicationSettings.SettingsFile);
            xml = Regex.Replace(xml, "<Startup loadAtStart=\"False\" sceneFile=\"\"", "<Startup loadAtStart=\"true\" sceneFile=\"" + scene + "\"");
            xml = new Regex("<Player [^>]*/>").Replace(xml, "<Player type=\"0\" position=\"1.5;0;2;0;0;0;1;\" height=\"1.95\" mass=\"95\"/>", 1);
            Assert.Contains("sceneFile=\"" + scene, xml);
            File.WriteAllText(ApplicationSettings.SettingsFile, xml);

            // the program started again, its Settings.xml kept
            Host.Reset();
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            StudioScenes.Register(Path.Combine(bin, "Data"), Path.Combine(bin, "Resources"));
            XdeNetwork.ClientSettings.getClientSettings().desc = new XdeNetwork.ClientDescription();
            Host.Start(StudioScenes.Splash);
            Host.RunUntil(() => Find<ApplicationStartScreen>() != null, 10);
            StudioScenes.Click("StartScreen/ModeButtons/PreparationButton");
            int mainThread = Thread.CurrentThread.ManagedThreadId, appliedOn = 0;
            Find<ApplicationSettings>().PlayerSettingsImported += () => appliedOn = Thread.CurrentThread.ManagedThreadId;

            var objects = Find<ObjectManager>().sceneObjects.transform;
            Assert.True(Until(() => objects.Find("Cube") != null, 3000));
            Assert.Equal(mainThread, appliedOn);
            var players = Find<PlayerManager>();
            Assert.Equal(1.95f, players.PlayerHeight(0));
            Assert.Equal(95f, players.PlayerMass(0));
            Assert.Equal(new Vector3(1.5f, 0, 2), players.PlayerPosition(0).position);
        }

        // Two parts made and physicalised in the Studio, a wire between their attach points; entering Simulation gives
        // the wire's line its nodes at those points
        [Fact]
        public void WireBetweenTwoPartsHasItsCableAlongItsPointsInTheSimulation()
        {
            Start(Mode.PREPARATION);
            var a = Primitive(PrimitiveType.Cube);
            Physicalize(KinematicsManager.PartType.FIXED);
            Find<ObjectManager>().UnselectTarget();
            var b = Primitive(PrimitiveType.Cube);
            b.position = new Vector3(3, 4, 0);
            Physicalize(KinematicsManager.PartType.MOBILE);
            var wire = new GameObject("Wire");
            wire.transform.SetParent(Find<ObjectManager>().sceneObjects.transform, false);
            var line = wire.AddComponent<LineRenderer>();
            wire.AddComponent<XdeWireInteraction>().points = new[]
            {
                new WirePoint { attach = a.gameObject.AddComponent<XdeWireAttach>() },
                new WirePoint { attach = b.gameObject.AddComponent<XdeWireAttach>() },
            };

            StartSimulation();

            Assert.Equal(2, line.positionCount);
            Assert.Equal(Vector3.zero, line.GetPosition(0));
            Assert.Equal(new Vector3(3, 4, 0), line.GetPosition(1));
        }

        // The loading progress display in Simulation's GUI, through a start from the menu's Start button (the start on
        // entering the mode runs before the mode's scene is loaded): the start turns the bar to its success colour, and at
        // the start's end (initialised) the configured simulation has filled it and given the label back its idle text
        [Fact]
        public void StartingTheSimulationShowsTheProgressDisplayThroughItsStartAndEnd()
        {
            Start(Mode.PREPARATION);
            StartSimulation();
            var scene = Find<XdeScene>();
            StudioScenes.Click("GUI/SimulationMenu/StopButton");
            Assert.True(Until(() => scene.SimulationState == SIMULATION_STATE.INACTIVE));
            var display = GameObject.Find("GUI/ProgressDisplay").GetComponent<XdeStudioProgressDisplayer>();
            Assert.NotNull(display.bridge); // the engine client's operations, 01_Main's
            var bar = display.GetComponent<Image>();
            var label = display.GetComponentInChildren<Text>();
            Color? atStart = null;
            string atEnd = null;
            scene.Manager.SimulationLoadingStart += () => atStart = bar.color;
            scene.Manager.SimulationLoadingEnd += () => atEnd = bar.color + " " + bar.fillAmount + " " + label.text;

            StudioScenes.Click("GUI/SimulationMenu/StartButton");

            Assert.True(Until(() => scene.SimulationState == SIMULATION_STATE.RUNNING, 300));
            Assert.Equal(display.successColor, atStart);
            Assert.Equal(display.successColor + " 1 Simulation", atEnd);
        }
    }
}

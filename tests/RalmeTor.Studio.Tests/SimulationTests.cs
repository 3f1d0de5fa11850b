using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalmeTor.Control;
using RalmeTor.Core;
using RalmeTor.Core.Component;
using RalmeTor.Robots;
using RalmeTor.Robots.Monitoring;
using RalmeTor.Studio.UI;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace RalmeTor.Studio.Tests
{
    /// <summary>The simulation of parts, robots and monitors made in the Studio, from the example's start (StudioScenes), through the popups' handlers.</summary>
    [Collection("Unity host")]
    public class SimulationTests : IDisposable
    {
        readonly string m_Data = Path.Combine(Path.GetTempPath(), "studio-sim-" + Guid.NewGuid().ToString("N"));
        ObjectManager m_Objects;
        Transform m_Base, m_Arm;

        public SimulationTests() => m_Objects = Start();

        ObjectManager Start()
        {
            Host.Reset();
            Debug.WriteToConsole = false;
            ApplicationManager.CurrentMode = ApplicationManager.ApplicationMode.PREPARATION;
            ApplicationSettings.settings.playerId = 1;
            StudioScenes.Register(m_Data, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources"));
            Host.Start(StudioScenes.Splash);
            Assert.True(Host.RunUntil(() => UnityEngine.Object.FindObjectOfType<ApplicationStartScreen>() != null, 10));
            StudioScenes.Click("StartScreen/ModeButtons/PreparationButton");
            Host.Step(2);
            return UnityEngine.Object.FindObjectOfType<ObjectManager>();
        }

        public void Dispose()
        {
            ApplicationManager.CurrentMode = ApplicationManager.ApplicationMode.PREPARATION;
            Host.Reset();
            Debug.WriteToConsole = true;
            if (Directory.Exists(m_Data)) Directory.Delete(m_Data, true);
        }

        static T Open<T>(string menu) where T : Popup
        {
            StudioScenes.Click("GUI/" + menu + "/PopupButtons/" + typeof(T).Name + "Button");
            return GameObject.Find("GUI/Popups/" + typeof(T).Name + "(Clone)").GetComponent<T>();
        }

        static TClient Client<TClient, TBehaviour>(TBehaviour behaviour) where TClient : class, new() where TBehaviour : XdeBehaviour =>
            ((UnityComponent<TClient, TBehaviour>)behaviour.UnityComponent)?.ClientComponent;

        /// <summary>A group Cell holding Base and Arm, made FIXED and HINGE on Base with KinematicsPopup (Arm's parent picked in its parent field).</summary>
        void Physicalise()
        {
            var cell = new GameObject("Cell").transform;
            cell.SetParent(m_Objects.sceneObjects.transform, false);
            m_Base = GameObject.CreatePrimitive(PrimitiveType.Cube).transform;
            m_Arm = GameObject.CreatePrimitive(PrimitiveType.Cube).transform;
            m_Base.name = "Base";
            m_Arm.name = "Arm";
            m_Base.SetParent(cell, false);
            m_Arm.SetParent(cell, false);
            var kinematics = Open<KinematicsPopup>("PreparationMenu");
            m_Objects.SelectTarget(m_Base);
            kinematics.OnPhysicalizeCurrentObject((int)KinematicsManager.PartType.FIXED);
            m_Objects.SelectTarget(m_Arm);
            kinematics.OnPhysicalizeCurrentObject((int)KinematicsManager.PartType.HINGE);
            kinematics.OnSwitchSelectionModeAndConfirm(1); // PARENT
            m_Objects.SelectTarget(m_Base);
            kinematics.OnSwitchSelectionModeAndConfirm(0); // MAIN: the picked part is the parent
        }

        /// <summary>The Simulation mode starts the simulation (ApplicationEvents).</summary>
        static XdeScene StartSimulation()
        {
            StudioScenes.Click("GUI/ApplicationMenu/SimulationButton");
            var scene = UnityEngine.Object.FindObjectOfType<XdeScene>();
            Assert.True(Host.RunUntil(() => scene.SimulationState == SIMULATION_STATE.RUNNING, 300), "state: " + scene.SimulationState);
            Host.Step(2); // a step of the simulation; the mode switch's handler ends
            return scene;
        }

        // Bodies and joints added at runtime join the engine when the simulation starts; each joint's client names its bodies'
        [Fact]
        public void PartsPhysicalisedInTheStudioAreSimulatedWithTheirJoints()
        {
            Physicalise();
            StartSimulation();

            var baseBody = m_Base.GetComponent<XdeRigidBody>().Component.ClientComponent;
            var armBody = m_Arm.GetComponent<XdeRigidBody>().Component.ClientComponent;
            Assert.NotNull(baseBody);
            Assert.NotNull(armBody);
            var hinge = m_Arm.GetComponent<XdeHingeJoint>().Component.ClientComponent;
            Assert.Same(baseBody, hinge.p_parent);
            Assert.Same(armBody, hinge.p_child);
            Assert.Same(baseBody, m_Base.GetComponent<XdeFixedJoint>().Component.ClientComponent.p_child);
        }

        // RobotBuilderPopup.OnCreateRobot on the jointed parts; CheckerPopup.OnCheckScene -> CheckerManager.CheckScene lists no message
        [Fact]
        public void CheckerFindsNoErrorInARobotJointedInTheStudio()
        {
            Physicalise();
            var builder = Open<RobotBuilderPopup>("PreparationMenu");
            m_Objects.SelectTarget(m_Arm);
            builder.OnCreateRobot();
            Assert.NotNull(RobotManager.GetRobot(m_Arm));

            var checker = Open<CheckerPopup>("PreparationMenu");
            checker.OnCheckScene();

            Assert.Empty(checker.GetComponentsInChildren<CheckerPopupForwarder>());
        }

        // RobotBuilderPopup's create, joint value, PD controller and position monitor handlers -> RobotManager
        [Fact]
        public void RobotBuiltInTheStudioIsSimulatedAndItsMonitorReadsItsInitialPosition()
        {
            Physicalise();
            var robots = UnityEngine.Object.FindObjectOfType<RobotManager>();
            Assert.True(robots.CreateRobot(m_Arm, "Arm robot"));
            Transform robot = RobotManager.GetRobot(m_Arm);
            robots.SetCurrentRobotInitialPosition(robot, 0, 30);
            Assert.True(FramePump.Run(() => robots.AddRobotPDControllerAsync(robot)));
            Assert.True(robots.AddRobotPositionMonitor(robot));

            StartSimulation();

            Assert.NotNull(robot.GetComponent<XdeRobot>().Component);
            Assert.NotNull(Client<xde.client.robots.RobotPDController, XdeRobotPDController>(robot.GetComponent<XdeRobotPDController>()));
            var monitor = robot.GetComponent<XdeRobotPositionMonitor>();
            Assert.NotNull(Client<xde.client.robots.RobotPositionMonitor, XdeRobotPositionMonitor>(monitor));
            Assert.Equal(30, Assert.Single(monitor.currentPosition), 9);
        }

        // RobotMonitorPopup (Simulation mode, stopped): OnAddMonitor, OnSetRoot; SimulationMenu.OnStartSimulation
        [Fact]
        public void RobotMonitorAddedInTheStudioMonitorsItsRootsModelInTheEngine()
        {
            Physicalise();
            XdeScene scene = StartSimulation();
            var menu = UnityEngine.Object.FindObjectOfType<SimulationMenu>();
            menu.OnStopSimulation();
            Assert.True(Host.RunUntil(() => scene.SimulationState == SIMULATION_STATE.STOP, 300));
            var popup = Open<RobotMonitorPopup>("SimulationMenu");
            popup.OnAddMonitor();
            popup.OnNextMonitor();
            m_Objects.SelectTarget(m_Base);
            popup.OnSetRoot();
            var monitor = m_Objects.sceneObjects.GetComponentInChildren<XdeControlRobotMonitor>();
            var bodies = new[] { m_Base.GetComponent<XdeRigidBody>(), m_Arm.GetComponent<XdeRigidBody>() };
            Assert.Equal(bodies, monitor.model.bodies);

            menu.OnStartSimulation();
            Assert.True(Host.RunUntil(() => scene.SimulationState == SIMULATION_STATE.RUNNING, 300));
            Host.Step();

            var model = Client<xde.client.control.Model, XdeControlModel>(monitor.model);
            Assert.Same(model, Client<xde.client.control.RobotMonitor, XdeControlRobotMonitor>(monitor).p_model);
            Assert.Equal(bodies.Select(b => b.Component.ClientComponent), model.p_bodies);
        }

        static xde.client.robots.RobotArticularTrajectoryPlayer PlayerClient(ObjectManager objects) =>
            Client<xde.client.robots.RobotArticularTrajectoryPlayer, XdeRobotArticularTrajectoryPlayer>(objects.sceneObjects.GetComponentInChildren<XdeRobotArticularTrajectoryPlayer>());

        // RobotBuilderPopup.OnCreateRobot/OnCreatePDController, RobotTrajectoryReaderPopup.OnAddTrajectoryTracker/OnLoadTrajectorySummary/OnLoadTrajectory,
        // SceneLoaderPopup's save; the scene loaded again in a new start (SceneLoaderPopup.OnFileLoad)
        [Fact]
        public void TrajectoryLoadedInTheStudioIsPlayedByTheEngineAlsoAfterSaveAndLoad()
        {
            Physicalise();
            var builder = Open<RobotBuilderPopup>("PreparationMenu");
            m_Objects.SelectTarget(m_Arm);
            builder.OnCreateRobot();
            builder.OnCreatePDController();
            Host.Step();
            var reader = Open<RobotTrajectoryReaderPopup>("PreparationMenu");
            m_Objects.SelectTarget(m_Arm);
            reader.OnAddTrajectoryTracker();
            string csv = Path.Combine(m_Data, "trajectory.csv");
            File.WriteAllLines(csv, new[] { "Time(s),Command.1(deg),Speed-Command.1(deg_s)", "0,0,0", "0.5,45,90", "1,90,90" });
            reader.transform.Find("Valid/Loader/FileName").GetComponent<UnityEngine.UI.InputField>().text = csv;
            reader.OnLoadTrajectorySummary();
            reader.OnLoadTrajectory();
            var loader = UnityEngine.Object.FindObjectOfType<SceneLoader>();
            loader.scenePath = Path.Combine(m_Data, "cell.xbf"); // the save dialog's answer
            bool? saved = null;
            loader.SavingEnded += ok => saved = ok;
            StudioScenes.Click("GUI/MainMenu/PopupButtons/SceneButton");
            StudioScenes.Click("GUI/Popups/SceneLoaderPopup/LoaderIdle/SaveButton");
            Assert.True(Host.RunUntil(() => saved.HasValue, 300) && saved.Value);

            StartSimulation();
            Assert.Equal(new[] { 0, 0.5, 1 }, PlayerClient(m_Objects).keypoints.Select(k => k.timing));

            m_Objects = Start();
            loader = UnityEngine.Object.FindObjectOfType<SceneLoader>();
            loader.scenePath = Path.Combine(m_Data, "cell.xbf"); // the load dialog's answer
            bool? loaded = null;
            loader.LoadingEnded += ok => loaded = ok;
            StudioScenes.Click("GUI/MainMenu/PopupButtons/SceneButton");
            GameObject.Find("GUI/Popups/SceneLoaderPopup").GetComponent<SceneLoaderPopup>().OnFileLoad();
            Assert.True(Host.RunUntil(() => loaded.HasValue, 300) && loaded.Value);
            StartSimulation();
            var keypoints = PlayerClient(m_Objects).keypoints;
            Assert.Equal(new[] { 0, 0.5, 1 }, keypoints.Select(k => k.timing));
            Assert.Equal(45, keypoints[1].positions.data.Single());
        }

        // XdeRobotsSerializer's player serializer (a scene save and load): the keypoints a trajectory file gave come back
        [Fact]
        public void TrajectoryPlayerKeypointsAreSavedAndLoaded()
        {
            var serializer = new GameObject("Plugins").AddComponent<XdeRobotsSerializer>().Serializers[typeof(XdeRobotArticularTrajectoryPlayer)];
            var player = new GameObject("Player").AddComponent<XdeRobotArticularTrajectoryPlayer>();
            player.keypoints.Add(new XdeRobotArticularTrajectoryPlayer.RobotKeypoint { timing = 0.5, positions = new[] { 45, 0.02 }, velocities = new[] { 90, 0.0 } });
            var buffer = new byte[serializer.Size(player)];
            Assert.Equal(buffer.Length, serializer.Serialize(buffer, player, 0));

            var loaded = new GameObject("Loaded").AddComponent<XdeRobotArticularTrajectoryPlayer>();
            Assert.Equal(buffer.Length, serializer.Deserialize(buffer, loaded, 0));

            var keypoint = Assert.Single(loaded.keypoints);
            Assert.Equal(0.5, keypoint.timing);
            Assert.Equal(new[] { 45, 0.02 }, keypoint.positions);
            Assert.Equal(new[] { 90, 0.0 }, keypoint.velocities);
        }
    }
}

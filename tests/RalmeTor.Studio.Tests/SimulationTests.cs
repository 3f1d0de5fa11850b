using System.IO;
using System.Linq;
using RalmeTor.Core;
using RalmeTor.Robots;
using RalmeTor.Robots.Monitoring;
using RalmeTor.Studio.UI;
using UnityEngine;
using UnityStandIn;
using Xunit;
using Mode = RalmeTor.Studio.ApplicationManager.ApplicationMode;

namespace RalmeTor.Studio.Tests
{
    /// <summary>The simulation of parts, robots and monitors made in the Studio, from the example's start (StudioScenes), through the popups' handlers.</summary>
    [Collection("Unity host")]
    public class SimulationTests : StudioStart
    {
        // Bodies and joints added at runtime join the engine when the simulation starts; each joint's client names its bodies'
        [Fact]
        public void PartsPhysicalisedInTheStudioAreSimulatedWithTheirJoints()
        {
            Start(Mode.PREPARATION);
            var (part, arm) = HingedParts();
            StartSimulation();

            var baseBody = part.GetComponent<XdeRigidBody>().Component.ClientComponent;
            var armBody = arm.GetComponent<XdeRigidBody>().Component.ClientComponent;
            Assert.NotNull(baseBody);
            Assert.NotNull(armBody);
            var hinge = arm.GetComponent<XdeHingeJoint>().Component.ClientComponent;
            Assert.Same(baseBody, hinge.p_parent);
            Assert.Same(armBody, hinge.p_child);
            Assert.Same(baseBody, part.GetComponent<XdeFixedJoint>().Component.ClientComponent.p_child);
        }

        // RobotBuilderPopup's create, PD controller and position monitor handlers -> RobotManager; its initial position
        // page's row: the hinge's (-180..180) slider at 75 -> the joint at 90
        [Fact]
        public void RobotBuiltInTheStudioIsSimulatedAndItsMonitorReadsItsInitialPosition()
        {
            Start(Mode.PREPARATION);
            var (_, arm) = HingedParts();
            var builder = Open<RobotBuilderPopup>("PreparationMenu");
            builder.OnCreateRobot();
            Transform robot = RobotManager.GetRobot(arm);
            Assert.NotNull(robot);
            builder.OnChangePanel(1);
            var row = Assert.Single(builder.GetComponentsInChildren<RobotBuilderJointForwarder>());
            row.transform.Find("Position/Slider").GetComponent<UnityEngine.UI.Slider>().value = 75; // dragged
            row.OnSetJointProgress();
            builder.OnCreatePDController();
            Assert.True(Until(() => robot.GetComponent<XdeRobotPDController>() != null));
            builder.OnCreatePositionMonitor();

            StartSimulation();

            Assert.NotNull(robot.GetComponent<XdeRobot>().Component);
            Assert.NotNull(Client<xde.client.robots.RobotPDController, XdeRobotPDController>(robot.GetComponent<XdeRobotPDController>()));
            var monitor = robot.GetComponent<XdeRobotPositionMonitor>();
            Assert.NotNull(Client<xde.client.robots.RobotPositionMonitor, XdeRobotPositionMonitor>(monitor));
            Assert.Equal(90, Assert.Single(monitor.currentPosition), 9);

            // RobotPDControllerPopup under the Simulation menu: the row's gains and Send gain, its typed position and Send position
            var client = Client<xde.client.robots.RobotPDController, XdeRobotPDController>(robot.GetComponent<XdeRobotPDController>());
            var pd = Open<RobotPDControllerPopup>("SimulationMenu");
            Assert.True(pd.transform.Find("Container/RobotValid/RobotGains/GainButton").gameObject.activeSelf);
            pd.OnShowGainPanels();
            var joint = Assert.Single(pd.GetComponentsInChildren<RobotPDJointForwarder>(true));
            Field(joint, "Gains/KpValue").text = "250";
            joint.OnSetProportionalGain();
            Field(joint, "Gains/KvValue").text = "12.5";
            joint.OnSetDerivedGain();
            pd.OnSendGain();
            Assert.True(Until(() => client.p_proportional_gain.data.Count == 1 && client.p_proportional_gain.data[0] == 250));
            Assert.Equal(12.5, Assert.Single(client.p_derived_gain.data));
            pd.OnShowPositionPanels();
            Field(joint, "Position/Value").text = "30";
            joint.OnSetJointValue();
            pd.OnSetJointValues();
            Assert.Equal(System.Math.PI / 6, Assert.Single(client.desired_state.data), 9);
            Assert.Equal("Copy current position", Text(pd, "Container/RobotValid/RobotPositions/CopyPosition").text);
            pd.OnCopyPositions(); // the joint where the engine holds it
            Assert.True(Until(() => System.Math.Abs(client.desired_state.data[0] - System.Math.PI / 2) < 1e-9));
        }

        // RobotTrajectoryRecorderPopup.OnAddRecorder in Preparation (recording at start, save-at-stop on, the file the browse
        // dialog gives); SimulationMenu's StopButton ends the recording, which saves the file; in the next run (its
        // StartButton, shown once stopped), the popup in Simulation: OnStopRecording, OnExportTrajectory to another file
        [Fact]
        public void TrajectoryRecorderSavesItsFileWhenTheSimulationStopsAndExportsInSimulation()
        {
            Start(Mode.PREPARATION);
            var (_, arm) = HingedParts();
            var builder = Open<RobotBuilderPopup>("PreparationMenu");
            builder.OnCreateRobot();
            builder.OnSetJointValue(0, 45);
            var popup = Open<RobotTrajectoryRecorderPopup>("PreparationMenu");
            ClickInView(OnArm(arm));
            popup.OnAddRecorder();
            var recorder = RobotManager.GetRobot(arm).GetComponent<XdeRobotArticularTrajectoryRecorder>();
            string file = Path.Combine(Dir, "recorded.csv");
            recorder.SetFilenameAsync(file).Wait(); // the browse dialog's answer, as OnBrowseExportFile hands it on
            Assert.True(popup.transform.Find("Valid/Params/SaveAtStopToggle").GetComponent<UnityEngine.UI.Toggle>().isOn);
            StartSimulation();
            Host.Step(30);

            StudioScenes.Click("GUI/SimulationMenu/StopButton");
            Assert.True(Until(() => Find<XdeScene>().SimulationState == SIMULATION_STATE.STOP));
            string[] lines = File.ReadAllLines(file);
            Assert.True(lines.Length >= 3, lines.Length + " keypoints");
            Assert.All(lines, l => Assert.Equal(System.Math.PI / 4, double.Parse(l.Split(';')[1], System.Globalization.CultureInfo.InvariantCulture), 9));

            StudioScenes.Click("GUI/SimulationMenu/StartButton");
            Assert.True(Until(() => Find<XdeScene>().SimulationState == SIMULATION_STATE.RUNNING));
            Host.Step(30);
            popup = Open<RobotTrajectoryRecorderPopup>("SimulationMenu");
            popup.OnStopRecording();
            string export = Path.Combine(Dir, "export.csv");
            recorder.SetFilenameAsync(export).Wait();
            Assert.True(popup.transform.Find("Valid/Buttons/ExportButton").gameObject.activeSelf);
            popup.OnExportTrajectory();
            Assert.True(File.ReadAllLines(export).Length >= 3);
        }

        static xde.client.robots.RobotArticularTrajectoryPlayer PlayerClient() =>
            Client<xde.client.robots.RobotArticularTrajectoryPlayer, XdeRobotArticularTrajectoryPlayer>(Find<ObjectManager>().sceneObjects.GetComponentInChildren<XdeRobotArticularTrajectoryPlayer>());

        // RobotBuilderPopup.OnCreateRobot/OnCreatePDController, RobotTrajectoryReaderPopup.OnAddTrajectoryTracker/OnLoadTrajectorySummary/OnLoadTrajectory,
        // SceneLoaderPopup's save; the scene loaded again in a new start (SceneLoaderPopup.OnFileLoad)
        [Fact]
        public void TrajectoryLoadedInTheStudioIsPlayedByTheEngineAlsoAfterSaveAndLoad()
        {
            Start(Mode.PREPARATION);
            var (_, arm) = HingedParts();
            var builder = Open<RobotBuilderPopup>("PreparationMenu");
            ClickInView(OnArm(arm));
            builder.OnCreateRobot();
            builder.OnCreatePDController();
            Host.Step();
            var reader = Open<RobotTrajectoryReaderPopup>("PreparationMenu");
            ClickInView(OnArm(arm));
            reader.OnAddTrajectoryTracker();
            string csv = Path.Combine(Dir, "trajectory.csv");
            File.WriteAllLines(csv, new[] { "Time(s),Command.1(deg),Speed-Command.1(deg_s)", "0,0,0", "0.5,45,90", "1,90,90" });
            Field(reader, "Valid/Loader/FileName").text = csv;
            reader.OnLoadTrajectorySummary();
            reader.OnLoadTrajectory();
            Save(Path.Combine(Dir, "cell.xbf"));

            StartSimulation();
            Assert.Equal(new[] { 0, 0.5, 1 }, PlayerClient().keypoints.Select(k => k.timing));

            Host.Reset();
            Start(Mode.PREPARATION);
            bool? loaded = null;
            Find<SceneLoader>().LoadingEnded += ok => loaded = ok;
            Load(Open<SceneLoaderPopup>("MainMenu"), Path.Combine(Dir, "cell.xbf"));
            Assert.True(loaded);
            StartSimulation();
            var keypoints = PlayerClient().keypoints;
            Assert.Equal(new[] { 0, 0.5, 1 }, keypoints.Select(k => k.timing));
            Assert.Equal(45, keypoints[1].positions.data.Single());
            Assert.Equal(90, keypoints[1].velocities.data.Single());
        }
    }
}

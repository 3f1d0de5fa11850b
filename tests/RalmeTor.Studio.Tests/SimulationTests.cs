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

        // RobotBuilderPopup's create, PD controller and position monitor buttons -> RobotManager; its initial position
        // page's row: the hinge's (-180..180) slider moved to 75 -> the joint at 90
        [Fact]
        public void RobotBuiltInTheStudioIsSimulatedAndItsMonitorReadsItsInitialPosition()
        {
            Start(Mode.PREPARATION);
            var (_, arm) = HingedParts();
            var builder = Open<RobotBuilderPopup>("PreparationMenu");
            Click(builder, "Container/RobotNone/CreateRobot/CreateButton");
            Transform robot = RobotManager.GetRobot(arm);
            Assert.NotNull(robot);
            Click(builder, "Container/RobotValid/InitialPositionTab");
            var row = Assert.Single(builder.GetComponentsInChildren<RobotBuilderJointForwarder>());
            Slide(row, "Position/Slider", 75);
            Click(builder, "Container/RobotValid/AdditionalTab");
            Click(builder, "Container/RobotValid/Additional/Controller/PDControllerCreation");
            Assert.True(Until(() => robot.GetComponent<XdeRobotPDController>() != null));
            Click(builder, "Container/RobotValid/Additional/Monitor/PositionMonitorCreation");

            StartSimulation();

            Assert.NotNull(robot.GetComponent<XdeRobot>().Component);
            Assert.NotNull(Client<xde.client.robots.RobotPDController, XdeRobotPDController>(robot.GetComponent<XdeRobotPDController>()));
            var monitor = robot.GetComponent<XdeRobotPositionMonitor>();
            Assert.NotNull(Client<xde.client.robots.RobotPositionMonitor, XdeRobotPositionMonitor>(monitor));
            Assert.Equal(90, Assert.Single(monitor.currentPosition), 9);

            // RobotPDControllerPopup under the Simulation menu: the row's gains and Send gain; reopened (its positions), the row's
            // typed position, sent when the automatic send is turned on
            var client = Client<xde.client.robots.RobotPDController, XdeRobotPDController>(robot.GetComponent<XdeRobotPDController>());
            var pd = Open<RobotPDControllerPopup>("SimulationMenu");
            Assert.True(pd.transform.Find("Container/RobotValid/RobotGains/GainButton").gameObject.activeSelf);
            Click(pd, "Container/RobotValid/GainsTab");
            var joint = Assert.Single(pd.GetComponentsInChildren<RobotPDJointForwarder>(true));
            Type(joint, "Gains/KpValue", "250");
            Type(joint, "Gains/KvValue", "12.5");
            Click(pd, "Container/RobotValid/RobotGains/GainButton");
            Assert.True(Until(() => client.p_proportional_gain.data.Count == 1 && client.p_proportional_gain.data[0] == 250));
            Assert.Equal(12.5, Assert.Single(client.p_derived_gain.data));
            Click(pd, "CloseButton");
            pd = Open<RobotPDControllerPopup>("SimulationMenu");
            joint = Assert.Single(pd.GetComponentsInChildren<RobotPDJointForwarder>());
            Type(joint, "Position/Value", "30");
            Click(pd, "Container/RobotValid/RobotPositions/Toggle");
            Assert.Equal(System.Math.PI / 6, Assert.Single(client.desired_state.data), 9);
            Assert.Equal("Copy current position", Text(pd, "Container/RobotValid/RobotPositions/CopyPosition").text);
            Click(pd, "Container/RobotValid/RobotPositions/CopyPosition"); // the joint where the engine holds it
            Assert.True(Until(() => System.Math.Abs(client.desired_state.data[0] - System.Math.PI / 2) < 1e-9));
        }

        // RobotTrajectoryRecorderPopup's add button in Preparation (recording at start, save-at-stop on, the file the browse
        // dialog gives), the robot's joint typed at 45 in RobotBuilderPopup; SimulationMenu's StopButton ends the recording,
        // which saves the file; in the next run (its StartButton, shown once stopped), the popup in Simulation: its stop
        // button, its export button to another file
        [Fact]
        public void TrajectoryRecorderSavesItsFileWhenTheSimulationStopsAndExportsInSimulation()
        {
            Start(Mode.PREPARATION);
            var (_, arm) = HingedParts();
            var builder = Open<RobotBuilderPopup>("PreparationMenu");
            Click(builder, "Container/RobotNone/CreateRobot/CreateButton");
            Click(builder, "Container/RobotValid/InitialPositionTab");
            Type(Assert.Single(builder.GetComponentsInChildren<RobotBuilderJointForwarder>()), "Position/Value", "45");
            var popup = Open<RobotTrajectoryRecorderPopup>("PreparationMenu");
            ClickInView(OnArm(arm));
            Click(popup, "None/AddButton");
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
            Click(popup, "Valid/Buttons/Record/StopRecordButton");
            string export = Path.Combine(Dir, "export.csv");
            recorder.SetFilenameAsync(export).Wait();
            Assert.True(popup.transform.Find("Valid/Buttons/ExportButton").gameObject.activeSelf);
            Click(popup, "Valid/Buttons/ExportButton");
            Assert.True(File.ReadAllLines(export).Length >= 3);
        }

        static xde.client.robots.RobotArticularTrajectoryPlayer PlayerClient() =>
            Client<xde.client.robots.RobotArticularTrajectoryPlayer, XdeRobotArticularTrajectoryPlayer>(Find<ObjectManager>().sceneObjects.GetComponentInChildren<XdeRobotArticularTrajectoryPlayer>());

        // A hinged arm made a robot with its PD controller (RobotBuilderPopup), then RobotTrajectoryReaderPopup's add
        // (as a scenario step when step), read and assign buttons on the file of these lines
        void AssignTrajectory(bool step, params string[] lines)
        {
            Start(Mode.PREPARATION);
            var (_, arm) = HingedParts();
            var builder = Open<RobotBuilderPopup>("PreparationMenu");
            ClickInView(OnArm(arm));
            Click(builder, "Container/RobotNone/CreateRobot/CreateButton");
            Click(builder, "Container/RobotValid/AdditionalTab");
            Click(builder, "Container/RobotValid/Additional/Controller/PDControllerCreation");
            Host.Step();
            var reader = Open<RobotTrajectoryReaderPopup>("PreparationMenu");
            ClickInView(OnArm(arm));
            if (step)
                Click(reader, "None/AddStep");
            Click(reader, "None/AddButton");
            string csv = Path.Combine(Dir, "trajectory.csv");
            File.WriteAllLines(csv, lines);
            Type(reader, "Valid/Loader/FileName", csv);
            Click(reader, "Valid/Loader/ReadButton");
            Click(reader, "Valid/Summary/AssignButton");
        }

        // RobotBuilderPopup's create and PD controller buttons, RobotTrajectoryReaderPopup's add, read and assign buttons (the
        // typed file), SceneLoaderPopup's save; the scene loaded again in a new start (SceneLoaderPopup's load button)
        [Fact]
        public void TrajectoryLoadedInTheStudioIsPlayedByTheEngineAlsoAfterSaveAndLoad()
        {
            AssignTrajectory(false, "Time(s),Command.1(deg),Speed-Command.1(deg_s)", "0,0,0", "0.5,45,90", "1,90,90");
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

        // RobotTrajectoryReaderPopup's read and assign buttons, the file's speeds in turns per minute: 15 turn/min is 90 deg/s
        [Fact]
        public void TrajectorySpeedsInTurnsPerMinuteReachThePlayerInDegreesPerSecond()
        {
            AssignTrajectory(false, "Time(s),Command.1(deg),Speed-Command.1(turn_mn)", "0,0,0", "1,90,15");
            var player = Find<ObjectManager>().sceneObjects.GetComponentInChildren<XdeRobotArticularTrajectoryPlayer>();
            Assert.Equal(90, player.keypoints[1].velocities.Single(), 4);
        }

        // A trajectory step (RobotTrajectoryReaderPopup's AddStep) in a scenario (AssemblyPreparationPopup), its player set to
        // loop in Simulation (RobotTrajectoryPlayerPopup's Loop); once the step is done, AssemblySimulationPopup's Reset puts
        // it back to run again
        [Fact]
        public void LoopingTrajectoryStepIsPutBackByTheScenariosReset()
        {
            AssignTrajectory(true, "Time(s),Command.1(deg),Speed-Command.1(deg_s)", "0,0,0", "0.5,45,90", "1,90,90");
            var preparation = Open<AssemblyPreparationPopup>("PreparationMenu");
            Click(preparation, "Scenario/ScenarioNone/AddButton");
            Click(preparation, "AvailableSteps/UnusedStep1/AddButton");
            Click(preparation, "CloseButton");
            StartSimulation();
            var step = Find<XdeAsbTrajectoryReader>();
            Click(Open<RobotTrajectoryPlayerPopup>("SimulationMenu"), "Valid/Run/Loop");
            Assert.True(step.trajectoryPlayer.LoopEnabled);
            Assert.True(Until(() => step.IsCompleted));

            Click(Open<AssemblySimulationPopup>("SimulationMenu"), "ScenarioValid/ResetButton");
            Assert.False(step.IsCompleted);
            Assert.True(Until(() => step.IsCompleted));
        }
    }
}

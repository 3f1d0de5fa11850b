using System;
using System.IO;
using System.Linq;
using RalmeTor.Assembly;
using RalmeTor.Control;
using RalmeTor.Core;
using RalmeTor.Robots;
using RalmeTor.Studio.UI;
using UnityEngine;
using UnityEngine.UI;
using UnityStandIn;
using Xunit;
using Mode = RalmeTor.Studio.ApplicationManager.ApplicationMode;

namespace RalmeTor.Studio.Tests
{
    /// <summary>Jobs of the Preparation, Simulation and Collaboration popups, from the program's start.</summary>
    [Collection("Unity host")]
    public class PopupJobsTests : StudioStart
    {
        // TransformPopup: the x typed in its position field, the field left -> ObjectManager.PositionCurrentTarget; its +X button
        // steps x by the gizmo's threshold; its Local and Global buttons switch the gizmo's space (RuntimeGizmoManager)
        [Fact]
        public void TransformPopupMovesThePartByItsFieldAndStepAndSwitchesTheSpace()
        {
            Start(Mode.PREPARATION);
            var part = Primitive(PrimitiveType.Cube);
            var gizmos = Find<RuntimeGizmoManager>();
            var popup = Open<TransformPopup>("PreparationMenu");

            Type(popup, "Container/Position/ValueX", "2.5");
            Assert.Equal(2.5f, part.position.x);
            Click(popup, "Container/Position/IncrX");
            Assert.Equal(2.5f + gizmos.GizmoTranslationThreshold, part.position.x, 5);
            Click(popup, "Container/Type/Local");
            Assert.False(gizmos.IsGizmoGlobal);
            Click(popup, "Container/Type/Global");
            Assert.True(gizmos.IsGizmoGlobal);
        }

        // TransformPopup: y rotation 10 typed, the part turned 20 degrees more by a drag on its handle, the Preparation
        // menu's undo -> the rotation field shows 10 again
        [Fact]
        public void TransformPopupShowsTheRotationAnUndoPutsBack()
        {
            Start(Mode.PREPARATION);
            var part = Primitive(PrimitiveType.Cube);
            var popup = Open<TransformPopup>("PreparationMenu");
            Type(popup, "Container/Rotation/ValueY", "10");
            StudioScenes.Click("GUI/PreparationMenu/ManipulationButtons/RotationButton");
            PointerDrag(Camera.main.WorldToScreenPoint(part.position + Vector3.up * 0.2f), new Vector3(0, 100, 0), 10);
            Host.Step();
            Assert.Equal(30, float.Parse(Field(popup, "Container/Rotation/ValueY").text, System.Globalization.CultureInfo.InvariantCulture), 3);
            StudioScenes.Click("GUI/PreparationMenu/EditButtons/UndoButton");
            Host.Step();
            Assert.Equal(10, float.Parse(Field(popup, "Container/Rotation/ValueY").text, System.Globalization.CultureInfo.InvariantCulture), 3);
        }

        // CheckerPopup's check button -> CheckerManager.CheckScene, a row per message (a hinge axis typed in KinematicsPopup that
        // is not a unit vector: a warning); a row's select button -> ObjectManager.SelectTarget
        [Fact]
        public void CheckerPopupListsTheSceneMessagesAndSelectsTheirPart()
        {
            Start(Mode.PREPARATION);
            var objects = Find<ObjectManager>();
            Primitive(PrimitiveType.Cube);
            var kinematics = Open<KinematicsPopup>("PreparationMenu");
            Click(kinematics, "Physicalize/PhysicalizeHingeButton");
            foreach (var (field, value) in new[] { ("AxisXValue", "0"), ("AxisYValue", "0"), ("AxisZValue", "2") })
                Type(kinematics, "JointAxis/" + field, value);
            Click(kinematics, "CloseButton");
            objects.UnselectTarget();
            var popup = Open<CheckerPopup>("PreparationMenu");

            Click(popup, "Valid/CheckButton");

            var row = Assert.Single(popup.GetComponentsInChildren<CheckerPopupForwarder>());
            Assert.Equal("Cube has a non unit axis vector", row.transform.Find("Message").GetComponent<Text>().text);
            Assert.True(row.transform.Find("Level/Warning").gameObject.activeSelf);
            Click(row, "Button");
            Assert.Equal("Cube", objects.CurrentTarget.name);
        }

        // RobotBuilderPopup: the typed name, its create button -> RobotManager.CreateRobot(selected body, name);
        // the root's parent holds other components (the scene objects): a new object takes the root's place
        [Fact]
        public void RobotBuilderPopupBuildsARobotOfTheSelectedJointTree()
        {
            Start(Mode.PREPARATION);
            var (part, arm) = HingedParts();
            var popup = Open<RobotBuilderPopup>("PreparationMenu");
            Type(popup, "Container/RobotNone/CreateRobot/Name", "Arm robot");

            Click(popup, "Container/RobotNone/CreateRobot/CreateButton");

            Transform robot = RobotManager.GetRobot(arm);
            Assert.Equal("Arm robot", robot.name);
            Assert.Same(robot, part.parent);
            Assert.Equal(new[] { part, arm }, robot.GetComponent<XdeRobot>().robotBodies.Select(b => b.body.transform));
            Assert.Equal(new[] { "Cube", "Cylinder" }, popup.GetComponentsInChildren<RobotBuilderJointForwarder>().Select(r => r.transform.Find("Name").GetComponent<Text>().text));
        }

        /// <summary>The torque row of body in RobotMonitorPopup's Torques panel, its value typed (RobotMonitorTorqueLabel.OnSetTorqueValue).</summary>
        static void TypeTorque(RobotMonitorPopup popup, Transform body, string value) =>
            Type(popup.GetComponentsInChildren<RobotMonitorTorqueLabel>(true).Single(r => r.name == body.name), "Value", value);

        // RobotMonitorPopup in Preparation: its add button, its root's set button (the model takes the bodies jointed from the
        // root), a torque row's limit -> ControlManager (the joint's XdeUnitJointAdditionalParameters); the simulation's start
        // gives the monitor and its model their engine clients; in Simulation its export's start, write and stop buttons ->
        // ControlManager, a line of the monitor's values per write while exporting; back in Preparation the limit of the
        // monitor the simulation registered is edited
        [Fact]
        public void RobotMonitorKeepsTorqueLimitsAndExportsItsValuesToCsv()
        {
            Start(Mode.PREPARATION);
            var (part, arm) = HingedParts();
            var objects = Find<ObjectManager>();
            var control = Find<ControlManager>();
            var popup = Open<RobotMonitorPopup>("PreparationMenu");
            Click(popup, "None/AddButton");
            ClickInView(part.position);
            Click(popup, "Valid/Prepa/SetRootButton");
            var monitor = objects.sceneObjects.GetComponentInChildren<XdeControlRobotMonitor>();
            var bodies = new[] { part.GetComponent<XdeRigidBody>(), arm.GetComponent<XdeRigidBody>() };
            Assert.Equal(bodies, monitor.model.bodies);
            Click(popup, "Valid/ShowTorquesButton");
            Click(popup, "Valid/ShowTorquesButton"); // Main -> Pressure -> Torques

            TypeTorque(popup, arm, "12.5");
            Assert.Equal(new[] { 0, 12.5 }, control.GetRobotMonitorMaxTorques(monitor));

            StudioScenes.Click("GUI/ApplicationMenu/SimulationButton");
            Assert.True(Until(() => Find<XdeScene>().SimulationState == SIMULATION_STATE.RUNNING));
            popup = Open<RobotMonitorPopup>("SimulationMenu");
            // the monitor and its root's model reach the engine
            var model = Client<xde.client.control.Model, XdeControlModel>(monitor.model);
            Assert.Same(model, Client<xde.client.control.RobotMonitor, XdeControlRobotMonitor>(monitor).p_model);
            Assert.Equal(bodies.Select(b => b.Component.ClientComponent), model.p_bodies);
            string file = Path.Combine(Dir, "monitor.csv");
            control.SetRobotMonitorExportFile(monitor, file); // the file dialog's answer
            Click(popup, "Valid/Simu/IsNotExporting/StartExportButton");
            Assert.True(Until(() => control.IsRobotMonitorExporting(monitor)));
            Click(popup, "Valid/Simu/WriteLineButton");
            // read beside the export's background append (File.ReadAllLines would lock the writer out)
            Func<string> text = () => { using (var r = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) return r.ReadToEnd(); };
            Assert.True(Until(() => text().Count(ch => ch == '\n') == 2));
            Click(popup, "Valid/Simu/IsExporting/StopExportButton");
            Click(popup, "Valid/Simu/WriteLineButton");
            Host.Step(3);
            string[] lines = text().TrimEnd('\n').Split('\n');
            Assert.Equal(2, lines.Length);
            Assert.Equal(monitor.kineticEnergy.ToString(System.Globalization.CultureInfo.InvariantCulture), lines[1].Split(';')[1]);

            StudioScenes.Click("GUI/SimulationMenu/StopButton"); // modes are not switched while the simulation runs
            Assert.True(Until(() => Find<XdeScene>().SimulationState == SIMULATION_STATE.STOP));
            StudioScenes.Click("GUI/ApplicationMenu/PreparationButton");
            Assert.True(Until(() => GameObject.Find("GUI/PreparationMenu") != null));
            Assert.NotNull(monitor.UnityComponent);
            popup = Open<RobotMonitorPopup>("PreparationMenu");
            Click(popup, "Valid/ShowTorquesButton");
            Click(popup, "Valid/ShowTorquesButton");
            TypeTorque(popup, arm, "20");
            Assert.Equal(new[] { 0, 20.0 }, control.GetRobotMonitorMaxTorques(monitor));
        }

        // RobotMonitorPopup's torque row: a limit typed in exponent form is taken, a text that does not parse keeps the limit
        [Fact]
        public void RobotMonitorTorqueRowTakesExponentsAndKeepsTheLimitOnBadText()
        {
            Start(Mode.PREPARATION);
            var (part, arm) = HingedParts();
            var popup = Open<RobotMonitorPopup>("PreparationMenu");
            Click(popup, "None/AddButton");
            ClickInView(part.position);
            Click(popup, "Valid/Prepa/SetRootButton");
            var monitor = Find<ObjectManager>().sceneObjects.GetComponentInChildren<XdeControlRobotMonitor>();
            Click(popup, "Valid/ShowTorquesButton");
            Click(popup, "Valid/ShowTorquesButton");
            TypeTorque(popup, arm, "1.5E+2");
            TypeTorque(popup, arm, "high");
            Assert.Equal(new[] { 0, 150.0 }, Find<ControlManager>().GetRobotMonitorMaxTorques(monitor));
        }

        // AdvancedOptionsPopup in Simulation: the typed thresholds (millimetres, degrees) reach the scene's gizmo
        // (RuntimeGizmoManager) in metres; the targets panel's hide button -> ScenarioManager.ShowTargets
        [Fact]
        public void AdvancedOptionsSetTheGizmoThresholdsAndHideTheTargetsOfAssembly()
        {
            Start(Mode.PREPARATION);
            var outline = Primitive(PrimitiveType.Cube).gameObject.AddComponent<XdeAsbOutline>(); // a part's assembly target
            StudioScenes.Click("GUI/ApplicationMenu/SimulationButton");
            var popup = Open<AdvancedOptionsPopup>("SimulationMenu");
            var gizmo = Find<RuntimeGizmos.TransformGizmo>();

            Type(popup, "TranslationThresholdValue", "5");
            Type(popup, "RotationThresholdValue", "15");
            Assert.Equal((0.005f, 15f), (gizmo.moveThreshold, gizmo.rotateThreshold));

            Assert.True(popup.transform.Find("ShowTargets").gameObject.activeSelf);
            Click(popup, "ShowTargets/HideButton");
            Assert.False(outline.enabled);
        }

        // PhysicsEnginePopup: a typed timestep reaches the scene; text that does not parse, in it or in the Gauss-Seidel
        // minimum, keeps the scene's value
        [Fact]
        public void PhysicsEnginePopupKeepsTheSolverSettingsOnBadText()
        {
            Start(Mode.PREPARATION);
            var scene = Find<XdeScene>();
            var physics = Open<PhysicsEnginePopup>("PreparationMenu");
            Type(physics, "Timestep/Value", "0.002");
            Type(physics, "Timestep/Value", "0.00.1");
            int iterations = scene.gaussSeidelMinIter;
            Type(physics, "Gauss Seidel/MinValue", "ten");
            Assert.Equal((0.002, iterations), (scene.timeStep, scene.gaussSeidelMinIter));
        }

        // LayersPopup shows the scene rule's groups; a click on a pair's cell turns collide into
        // interfere, a second into none (LayerPairForwarder -> XdeCollisionRuleSet.SetInteractionMode);
        // the typed arrow size reaches the contacts display
        [Fact]
        public void LayersPopupSetsTheInteractionOfAPairOfGroups()
        {
            Start(Mode.PREPARATION);
            var rules = Find<RalmeTor.Core.Collision.XdeCollisionRuleSet>();
            var popup = Open<LayersPopup>("PreparationMenu");
            var cell = popup.GetComponentsInChildren<LayerPairForwarder>().Single(f => f.transform.Find("TypeToggle") != null && f.layerI == 2 && f.layerJ == 1);
            Assert.Equal(("FIXED", "MOBILE"), (rules.rules[0].groups[2].name, rules.rules[0].groups[1].name));

            Click(cell, "TypeToggle");
            Assert.Equal(xde_types.core.collision_mode.interaction_mode_interfere, rules.GetMode(2, 1));
            Click(cell, "TypeToggle");
            Assert.Equal(xde_types.core.collision_mode.interaction_mode_none, rules.GetMode(2, 1));

            Type(popup, "ArrowSize/Value", "0.2");
            Assert.Equal(0.2f, Find<PhysicsEngineSettings>().ContactArrowSize);
        }

        // HelpPopup (main menu): opening it lists the buttons of the application menu, the main menu and the mode's menu, each
        // with its caption (the name split at its capitals); opened again, it lists them once
        [Fact]
        public void HelpPopupListsTheMenusButtons()
        {
            Start(Mode.PREPARATION);
            var buttons = new[] { "ApplicationMenu", "MainMenu", StudioPopups.MenuName(Mode.PREPARATION) }
                .SelectMany(menu => GameObject.Find("GUI/" + menu).GetComponentsInChildren<Button>()).Select(b => b.name).ToList();
            for (int open = 0; open < 2; open++)
            {
                var legend = Open<HelpPopup>("MainMenu").transform.Find("Container");
                Assert.Equal(buttons, Enumerable.Range(0, legend.childCount).Select(i => legend.GetChild(i).name));
                Assert.Equal("Primitives Popup Button", legend.Find("PrimitivesPopupButton/Text").GetComponent<Text>().text);
                Click(legend.GetComponentInParent<HelpPopup>(), "CloseButton");
            }
        }

        // RobotPDControllerPopup in Preparation (a robot with its PD controller, RobotBuilderPopup): its gains tab shows the
        // rows' gains, its positions tab the positions again, the row's typed position the controller's desired one
        [Fact]
        public void PDControllerPopupShowsThePositionsAgainAfterTheGains()
        {
            Start(Mode.PREPARATION);
            var (_, arm) = HingedParts();
            var builder = Open<RobotBuilderPopup>("PreparationMenu");
            Click(builder, "Container/RobotNone/CreateRobot/CreateButton");
            Click(builder, "Container/RobotValid/AdditionalTab");
            Click(builder, "Container/RobotValid/Additional/Controller/PDControllerCreation");
            var controller = RobotManager.GetRobot(arm).GetComponent<XdeRobotPDController>();
            var pd = Open<RobotPDControllerPopup>("PreparationMenu");
            var joint = Assert.Single(pd.GetComponentsInChildren<RobotPDJointForwarder>());
            Click(pd, "Container/RobotValid/GainsTab");
            Assert.False(joint.transform.Find("Position").gameObject.activeSelf);

            Click(pd, "Container/RobotValid/PositionsTab");
            Assert.True(pd.transform.Find("Container/RobotValid/RobotPositions").gameObject.activeSelf);
            Type(joint, "Position/Value", "30");
            Assert.Equal(30, controller.desiredPosition[0], 6);
        }

        // ManipulationPopup's TargetAccordingScenario toggle (a scenario made with AssemblyPreparationPopup): on, the manipulator's
        // target follows the scenario (its scenario panel in place of its target's); off again, its own target
        [Fact]
        public void ManipulatorTargetFollowsTheScenarioByItsToggle()
        {
            Start(Mode.PREPARATION);
            var objects = Find<ObjectManager>();
            var preparation = Open<AssemblyPreparationPopup>("PreparationMenu");
            Click(preparation, "Scenario/ScenarioNone/AddButton");
            var popup = Open<ManipulationPopup>("PreparationMenu");
            Click(popup, "Manipulator/None/CustomVelocityProviderButton");

            Click(popup, "Manipulator/Valid/TargetAccordingScenario");
            var follower = objects.sceneObjects.GetComponentInChildren<XdeAsbManipulatorTargetAccordingScenario>();
            Assert.Same(objects.sceneObjects.GetComponentInChildren<XdeAsbScenario>(), follower.Scenario);
            Assert.Same(follower.GetComponent<XdeVelocityBasedManipulator>(), follower.manipulator);
            Assert.True(popup.transform.Find("Manipulator/Valid/Scenario").gameObject.activeSelf);
            Assert.False(popup.transform.Find("Manipulator/Valid/Target").gameObject.activeSelf);
            Click(popup, "Manipulator/Valid/TargetAccordingScenario");
            Host.Step();
            Assert.Null(objects.sceneObjects.GetComponentInChildren<XdeAsbManipulatorTargetAccordingScenario>());
            Assert.True(popup.transform.Find("Manipulator/Valid/Target").gameObject.activeSelf);
        }

        // ManipulationPopup in Preparation: two keyboard manipulators, their startup toggles clicked off, and between them a
        // force-feedback one (attached at startup, no startup panel); scrolled from the third to the first, the toggle shows off
        [Fact]
        public void ManipulatorStartupToggleShowsTheScrolledManipulatorsValue()
        {
            Start(Mode.PREPARATION);
            var popup = Open<ManipulationPopup>("PreparationMenu");
            var toggle = popup.transform.Find("Manipulator/Valid/AttachAtStartup/Toggle").GetComponent<Toggle>();
            Click(popup, "Manipulator/None/KeyboardButton");
            Click(popup, "Manipulator/Valid/AttachAtStartup/Toggle");
            Click(popup, "Manipulator/ScrollUpButton");
            Click(popup, "Manipulator/None/VirtuoseButton");
            Assert.False(popup.transform.Find("Manipulator/Valid/AttachAtStartup").gameObject.activeSelf);
            Click(popup, "Manipulator/ScrollUpButton");
            Click(popup, "Manipulator/None/KeyboardButton");
            Click(popup, "Manipulator/Valid/AttachAtStartup/Toggle");
            Assert.False(toggle.isOn);
            Click(popup, "Manipulator/ScrollDownButton");
            Click(popup, "Manipulator/ScrollDownButton");
            Assert.Equal("1", Text(popup, "Manipulator/Id").text);
            Assert.False(toggle.isOn);
        }

        // VideoPlayerPopup: a loaded video played, paused, resumed and stopped with the buttons of the panel its state shows
        [Fact]
        public void VideoPlayerPlaysPausesResumesAndStopsItsVideo()
        {
            Start(Mode.PREPARATION);
            var popup = Open<VideoPlayerPopup>("PreparationMenu");
            var video = popup.videoPlayer;
            video.url = Path.Combine(Dir, "take.mp4"); // the open dialog's answer

            Click(popup, "VideoIdle/PlayButton");
            Assert.True(video.isPlaying);
            Click(popup, "VideoReplay/PauseButton");
            Assert.True(video.isPaused);
            Click(popup, "VideoPause/ResumeButton");
            Assert.True(video.isPlaying);
            Click(popup, "VideoReplay/StopButton");
            Assert.False(video.isPlaying || video.isPaused);
            Assert.True(popup.transform.Find("VideoIdle").gameObject.activeSelf);
        }

        // EnvironmentPopup shows an icon per template and an icon's click -> EnvironmentManager
        // replaces the environment under the scene objects; TrackerPopup's (Collaboration) create button
        // -> TrackerManager adds the ViveTracker resource, its SensorType picked lighthouse (its sensor id
        // shown); PlayerPopup's create button -> PlayerManager instantiates the template
        [Fact]
        public void EnvironmentTrackerAndPlayerAreCreatedFromTheirPopups()
        {
            Start(Mode.PREPARATION);
            var objects = Find<ObjectManager>();
            var environments = Open<EnvironmentPopup>("MainMenu");
            Assert.True(Enumerable.Range(1, 5).All(i => environments.transform.Find("Env" + i).gameObject.activeSelf));
            Click(environments, "Env3"); // the third template
            Assert.Equal(2, Assert.Single(objects.sceneObjects.GetComponentsInChildren<EnvironmentSingleton>()).TemplateId);

            var players = Find<PlayerManager>();
            var playerPopup = Open<PlayerPopup>("PreparationMenu");
            Click(playerPopup, "Player1/PlayerNone/CreateButton");
            Host.Step();
            Assert.True(players.PlayerIsCreated(0));
            Assert.True(playerPopup.transform.Find("Player1/PlayerValid").gameObject.activeSelf);

            StudioScenes.Click("GUI/ApplicationMenu/CollaborationButton");
            Host.Step(2);
            var tracker = Open<TrackerPopup>("CollaborationMenu");
            Click(tracker, "CreateTrackerButton");
            Assert.True(TrackerManager.IsTrackerValid(objects.CurrentTarget));
            Assert.Same(objects.sceneObjects.transform, objects.CurrentTarget.parent);
            Pick(tracker, "Tracker/TrackerValid/SensorType", (int)xde_types.openvr_device.lighthouse);
            Assert.Equal(xde_types.openvr_device.lighthouse, objects.CurrentTarget.GetComponent<Core.XdeOpenVRDevice>().type);
            Assert.True(tracker.transform.Find("Tracker/TrackerValid/SensorId").gameObject.activeSelf);
        }

        // TrackerPopup (Collaboration): a tracker and a manip made, its x offset typed 0.00001 (shown as 1E-05 once the
        // popup is reopened), then its y offset typed 2 -> the offset takes both
        [Fact]
        public void TrackerManipOffsetIsEditedBesideAnExponentValue()
        {
            Start(Mode.PREPARATION);
            StudioScenes.Click("GUI/ApplicationMenu/CollaborationButton");
            Host.Step(2);
            var tracker = Open<TrackerPopup>("CollaborationMenu");
            Click(tracker, "CreateTrackerButton");
            Click(tracker, "ManipTitle/ManipTitleNew/AddButton");
            Type(tracker, "Manip/ManipValid/ManipIdle/OffsetX", "0.00001");
            Click(tracker, "CloseButton");
            tracker = Open<TrackerPopup>("CollaborationMenu");
            Assert.Equal("1E-05", Field(tracker, "Manip/ManipValid/ManipIdle/OffsetX").text);
            Type(tracker, "Manip/ManipValid/ManipIdle/OffsetY", "2");
            Assert.Equal(new Vector3(0.00001f, 2, 0), TrackerManager.GetTrackerManipOffset(Find<ObjectManager>().CurrentTarget, 0).position);
        }

        // TrackerPopup (Collaboration): a tracker's player typed 0, a second tracker left to player 1 (made with PlayerPopup);
        // the simulation started -> TrackerManager.UpdateTrackersReferential leaves the first unframed and frames the second
        // in player 1
        [Fact]
        public void TrackerOfPlayerZeroLeavesTheNextTrackerFramedInItsPlayer()
        {
            Start(Mode.PREPARATION);
            Click(Open<PlayerPopup>("PreparationMenu"), "Player1/PlayerNone/CreateButton");
            Host.Step();
            StudioScenes.Click("GUI/ApplicationMenu/CollaborationButton");
            Host.Step(2);
            var objects = Find<ObjectManager>();
            var tracker = Open<TrackerPopup>("CollaborationMenu");
            Click(tracker, "CreateTrackerButton");
            var first = objects.CurrentTarget.GetComponent<Core.Device.OpenVRTransform>();
            Type(tracker, "Tracker/TrackerValid/PlayerId", "0");
            Click(tracker, "CreateTrackerButton");
            var second = objects.CurrentTarget.GetComponent<Core.Device.OpenVRTransform>();
            Click(tracker, "CloseButton");
            StartSimulation();
            Assert.Null(first.baseFrame);
            Assert.Same(Find<PlayerManager>().Players[0].transform, second.baseFrame);
        }
    }
}

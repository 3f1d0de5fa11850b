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
        static XdeRigidBody Body(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent);
            return go.AddComponent<XdeRigidBody>();
        }

        /// <summary>A scene root under an XdeScene, with the ObjectManager that selects in it (the robot monitor tests, left to the simulation's work).</summary>
        static (ObjectManager, GameObject) Scene()
        {
            var root = new GameObject("Scene");
            root.AddComponent<XdeScene>();
            var managers = new GameObject("Managers");
            managers.SetActive(false);
            var objects = managers.AddComponent<ObjectManager>();
            objects.sceneObjects = root;
            managers.SetActive(true);
            return (objects, root);
        }

        /// <summary>A fixed Cube and, under it, a Cylinder hinged on it (KinematicsPopup), the Cylinder selected.</summary>
        static (Transform, Transform) HingedParts()
        {
            var part = Primitive(PrimitiveType.Cube);
            Physicalize(KinematicsManager.PartType.FIXED);
            var arm = Primitive(PrimitiveType.Cylinder);
            Physicalize(KinematicsManager.PartType.HINGE);
            var kinematics = Open<KinematicsPopup>("PreparationMenu");
            kinematics.OnSwitchSelectionModeAndConfirm(1);
            Find<ObjectManager>().SelectTarget(part);
            kinematics.OnSwitchSelectionModeAndConfirm(0);
            kinematics.ClosePopup();
            return (part, arm);
        }

        // CheckerPopup (its toggles clicked on) OnCheckScene -> CheckerManager.CheckScene, a row per message; a row's select button -> ObjectManager.SelectTarget
        [Fact]
        public void CheckerPopupListsTheSceneMessagesAndSelectsTheirPart()
        {
            Start(Mode.PREPARATION);
            var objects = Find<ObjectManager>();
            Primitive(PrimitiveType.Cube);
            Physicalize(KinematicsManager.PartType.HINGE); // a hinge on no parent
            objects.UnselectTarget();
            var popup = Open<CheckerPopup>("PreparationMenu");
            foreach (string toggle in new[] { "ErrorToggle", "WarningToggle", "InfoToggle" })
                popup.transform.Find("Valid/" + toggle).GetComponent<Toggle>().isOn = true;
            popup.OnChangeToggle();

            popup.OnCheckScene();

            var row = Assert.Single(popup.GetComponentsInChildren<CheckerPopupForwarder>());
            Assert.Equal("Cube has no rigid body to move", row.transform.Find("Message").GetComponent<Text>().text);
            Assert.True(row.transform.Find("Level/Error").gameObject.activeSelf);
            row.OnSelectTarget();
            Assert.Equal("Cube", objects.CurrentTarget.name);
        }

        // RobotBuilderPopup: the typed name, OnCreateRobot -> RobotManager.CreateRobot(selected body, name);
        // the root's parent holds other components (the scene objects): a new object takes the root's place
        [Fact]
        public void RobotBuilderPopupBuildsARobotOfTheSelectedJointTree()
        {
            Start(Mode.PREPARATION);
            var (part, arm) = HingedParts();
            var popup = Open<RobotBuilderPopup>("PreparationMenu");
            popup.transform.Find("Container/RobotNone/CreateRobot/Name").GetComponent<InputField>().text = "Arm robot";

            popup.OnCreateRobot();

            Transform robot = RobotManager.GetRobot(arm);
            Assert.Equal("Arm robot", robot.name);
            Assert.Same(robot, part.parent);
            Assert.Equal(new[] { part, arm }, robot.GetComponent<XdeRobot>().robotBodies.Select(b => b.body.transform));
            Assert.Equal(new[] { "Cube", "Cylinder" }, popup.GetComponentsInChildren<RobotBuilderJointForwarder>().Select(r => r.transform.Find("Name").GetComponent<Text>().text));
        }

        // RobotMonitorTorqueLabel.OnSetTorqueValue, RobotMonitorPopup.OnStartExport/OnWriteLine/OnStopExport -> ControlManager
        [Fact]
        public void RobotMonitorKeepsTorqueLimitsAndExportsItsValuesToCsv()
        {
            var (_, root) = Scene();
            var control = new GameObject("Control").AddComponent<ControlManager>();
            var baseBody = Body("Base", root.transform);
            var arm = Body("Arm", baseBody.transform);
            arm.gameObject.AddComponent<XdeHingeJoint>();
            var model = root.AddComponent<XdeControlModel>();
            model.bodies.AddRange(new[] { baseBody, arm });
            var monitor = control.AddRobotMonitor(root.transform);
            monitor.model = model;
            monitor.kineticEnergy = 0.75;
            Host.Step();

            control.SetRobotMonitorMaxTorque(monitor, arm, 12.5f);
            Assert.Equal(new[] { 0, 12.5 }, control.GetRobotMonitorMaxTorques(monitor));

            string file = Path.Combine(Dir, "monitor.csv");
            control.SetRobotMonitorExportFile(monitor, file);
            control.StartRobotMonitorExportAsync(monitor).Wait();
            Assert.True(control.IsRobotMonitorExporting(monitor));
            control.AddRobotMonitorExportLineAsync(monitor).Wait();
            control.StopRobotMonitorExportAsync(monitor).Wait();
            control.AddRobotMonitorExportLineAsync(monitor).Wait();

            string[] lines = File.ReadAllLines(file);
            Assert.Equal(2, lines.Length);
            Assert.Equal("0.75", lines[1].Split(';')[1]);
        }

        // RobotMonitorTorqueLabel.OnSetTorqueValue in preparation, on a monitor the scene's context registered (no engine yet)
        [Fact]
        public void RobotMonitorTorqueLimitIsEditedBeforeTheSimulation()
        {
            XdeControlRobotMonitor monitor = null;
            XdeRigidBody arm = null;
            Host.RegisterScene("Monitor", _ =>
            {
                var context = new GameObject("SceneContext").AddComponent<Zenject.SceneContext>();
                context.Installers = new Zenject.MonoInstaller[] { context.gameObject.AddComponent<XdeCoreInstaller>(), context.gameObject.AddComponent<RobotControlInstaller>() };
                var root = new GameObject("Scene");
                root.AddComponent<XdeScene>();
                arm = Body("Arm", Body("Base", root.transform).transform);
                arm.gameObject.AddComponent<XdeHingeJoint>();
                monitor = root.AddComponent<XdeControlRobotMonitor>();
            });
            Host.LoadScene("Monitor");
            var control = new GameObject("Control").AddComponent<ControlManager>();

            control.SetRobotMonitorMaxTorque(monitor, arm, 12.5f);
            Assert.Equal(12.5, arm.GetComponent<XdeUnitJointAdditionalParameters>().maxTorque);
        }

        // AdvancedOptionsPopup in Simulation: the typed thresholds (millimetres, degrees) reach the scene's gizmo
        // (RuntimeGizmoManager) in metres; the targets panel and OnHideTargets -> ScenarioManager.ShowTargets
        [Fact]
        public void AdvancedOptionsSetTheGizmoThresholdsAndHideTheTargetsOfAssembly()
        {
            Start(Mode.PREPARATION);
            var outline = Primitive(PrimitiveType.Cube).gameObject.AddComponent<XdeAsbOutline>(); // a part's assembly target
            StudioScenes.Click("GUI/ApplicationMenu/SimulationButton");
            var popup = Open<AdvancedOptionsPopup>("SimulationMenu");
            var gizmo = Find<RuntimeGizmos.TransformGizmo>();

            Field(popup, "TranslationThresholdValue").text = "5";
            popup.OnChangeTranslationThreshold();
            Field(popup, "RotationThresholdValue").text = "15";
            popup.OnChangeRotationThreshold();
            Assert.Equal((0.005f, 15f), (gizmo.moveThreshold, gizmo.rotateThreshold));

            Assert.True(popup.transform.Find("ShowTargets").gameObject.activeSelf);
            popup.OnHideTargets();
            Assert.False(outline.enabled);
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
            var toggle = cell.transform.Find("TypeToggle").GetComponent<Toggle>();

            toggle.isOn = false;
            cell.OnCheckLayerInteraction(false);
            Assert.Equal(xde_types.core.collision_mode.interaction_mode_interfere, rules.GetMode(2, 1));
            toggle.isOn = false;
            cell.OnCheckLayerInteraction(false);
            Assert.Equal(xde_types.core.collision_mode.interaction_mode_none, rules.GetMode(2, 1));

            Field(popup, "ArrowSize/Value").text = "0.2";
            popup.OnSetArrowScale();
            Assert.Equal(0.2f, Find<PhysicsEngineSettings>().ContactArrowSize);
        }

        // EnvironmentPopup shows an icon per template and OnSwitchEnvironment -> EnvironmentManager
        // replaces the environment under the scene objects; TrackerPopup (Collaboration) OnCreateTracker
        // -> TrackerManager adds the ViveTracker resource; PlayerPopup OnCreatePlayer -> PlayerManager instantiates the template
        [Fact]
        public void EnvironmentTrackerAndPlayerAreCreatedFromTheirPopups()
        {
            Start(Mode.PREPARATION);
            var objects = Find<ObjectManager>();
            var environments = Open<EnvironmentPopup>("MainMenu");
            Assert.True(Enumerable.Range(1, 5).All(i => environments.transform.Find("Env" + i).gameObject.activeSelf));
            environments.OnSwitchEnvironment(2);
            Assert.Equal(2, Assert.Single(objects.sceneObjects.GetComponentsInChildren<EnvironmentSingleton>()).TemplateId);

            var players = Find<PlayerManager>();
            var playerPopup = Open<PlayerPopup>("PreparationMenu");
            playerPopup.OnCreatePlayer(0);
            Host.Step();
            Assert.True(players.PlayerIsCreated(0));
            Assert.True(playerPopup.transform.Find("Player1/PlayerValid").gameObject.activeSelf);

            StudioScenes.Click("GUI/ApplicationMenu/CollaborationButton");
            Host.Step(2);
            Open<TrackerPopup>("CollaborationMenu").OnCreateTracker();
            Assert.True(TrackerManager.IsTrackerValid(objects.CurrentTarget));
            Assert.Same(objects.sceneObjects.transform, objects.CurrentTarget.parent);
        }

        // DistancePopup: OnCreateMonitor (DistanceManager adds the monitor and its DistanceDisplayer,
        // whose LineRenderer comes with it), a part in each group; the displayer's Start and Updates run
        [Fact]
        public void DistancePopupsDisplayerDrawsBetweenItsParts()
        {
            Start(Mode.PREPARATION);
            var objects = Find<ObjectManager>();
            var first = Primitive(PrimitiveType.Cube);
            Physicalize(KinematicsManager.PartType.MOBILE);
            objects.UnselectTarget();
            var second = Primitive(PrimitiveType.Cube);
            Physicalize(KinematicsManager.PartType.MOBILE);
            int logs = Debug.Logs.Count;
            var popup = Open<DistancePopup>("PreparationMenu");
            popup.OnCreateMonitor();
            objects.SelectTarget(first);
            popup.OnAddBodyInFirstGroup();
            objects.SelectTarget(second);
            popup.OnAddBodyInSecondGroup();
            Host.Step(3);

            var displayer = objects.sceneObjects.GetComponentInChildren<DistanceDisplayer>();
            Assert.Equal(2, displayer.GetComponent<LineRenderer>().positionCount);
            Assert.Empty(Debug.Logs.Skip(logs).Where(l => l.Type == LogType.Exception));
        }
    }
}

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
using RuntimeGizmos;
using Xunit;

namespace RalmeTor.Studio.Tests
{
    /// <summary>Jobs of the checker, robot builder and robot monitor popups.</summary>
    [Collection("Unity host")]
    public class PopupJobsTests : IDisposable
    {
        readonly string m_Dir = Path.Combine(Path.GetTempPath(), "studio-popups-" + Guid.NewGuid().ToString("N"));

        public PopupJobsTests()
        {
            Host.Reset();
            Directory.CreateDirectory(m_Dir);
        }

        public void Dispose()
        {
            ApplicationManager.CurrentMode = ApplicationManager.ApplicationMode.PREPARATION;
            Host.Reset();
            Directory.Delete(m_Dir, true);
        }

        static GameObject Child(GameObject parent, string path)
        {
            Transform t = parent.transform;
            foreach (string name in path.Split('/'))
            {
                Transform next = t.Find(name);
                if (next == null)
                {
                    next = new GameObject(name).transform;
                    next.SetParent(t, false);
                }
                t = next;
            }
            return t.gameObject;
        }

        static XdeRigidBody Body(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent);
            return go.AddComponent<XdeRigidBody>();
        }

        /// <summary>A scene root under an XdeScene, with the ObjectManager that selects in it.</summary>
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

        // CheckerPopup.OnCheckScene -> CheckerManager.CheckScene; a row's select button -> ObjectManager.SelectTarget
        [Fact]
        public void CheckerPopupListsAJointWithoutBodyAndSelectsIt()
        {
            var (objects, root) = Scene();
            var loose = new GameObject("Loose");
            loose.transform.SetParent(root.transform);
            loose.AddComponent<XdeHingeJoint>().axis = Vector3.up;
            new GameObject("Checker").AddComponent<CheckerManager>();

            var row = new GameObject("LogRow");
            Child(row, "Message").AddComponent<Text>();
            foreach (string path in new[] { "Button", "Level/Error", "Level/Warning", "Level/Info" }) Child(row, path);
            row.AddComponent<CheckerPopupForwarder>();
            var popupGo = new GameObject("CheckerPopup");
            popupGo.SetActive(false);
            Child(popupGo, "Valid/ComponentList/Scroll View/Viewport/Content").AddComponent<RectTransform>();
            foreach (string toggle in new[] { "ErrorToggle", "WarningToggle", "InfoToggle" })
                Child(popupGo, "Valid/" + toggle).AddComponent<Toggle>().isOn = true;
            var popup = popupGo.AddComponent<CheckerPopup>();
            popup.logPrefab = row;
            popupGo.SetActive(true);
            Host.Step();

            popup.OnCheckScene();

            Transform content = popupGo.transform.Find("Valid/ComponentList/Scroll View/Viewport/Content");
            var listed = content.GetComponentsInChildren<CheckerPopupForwarder>(true).Single();
            Assert.Equal("Loose has no rigid body to move", listed.transform.Find("Message").GetComponent<Text>().text);
            Assert.True(listed.transform.Find("Level/Error").gameObject.activeSelf);
            Assert.True(listed.transform.Find("Button").gameObject.activeSelf);
            listed.OnSelectTarget();
            Assert.Same(loose.transform, objects.CurrentTarget);
        }

        // RobotBuilderPopup.OnCreateRobot -> RobotManager.CreateRobot(target, name)
        [Fact]
        public void RobotIsBuiltOnTheEmptyGroupOfItsRootOrOnANewObject()
        {
            var (_, root) = Scene();
            var robots = new GameObject("Robots").AddComponent<RobotManager>();
            var cell = new GameObject("Cell").transform;
            cell.SetParent(root.transform);
            var baseBody = Body("Base", cell);
            var arm = Body("Arm", baseBody.transform);
            var hinge = arm.gameObject.AddComponent<XdeHingeJoint>();
            hinge.parentBody = baseBody;
            hinge.childBody = arm;
            baseBody.gameObject.AddComponent<XdeFixedJoint>();
            var lone = Body("Lone", root.transform);
            lone.gameObject.AddComponent<XdeFixedJoint>();
            Host.Step();

            Assert.True(robots.CreateRobot(arm.transform, "Arm robot"));
            Assert.Same(cell, RobotManager.GetRobot(arm.transform));
            Assert.Equal("Arm robot", cell.name);
            Assert.Equal(new[] { baseBody, arm }, cell.GetComponent<XdeRobot>().robotBodies.Select(b => b.body));
            Assert.False(robots.CreateRobot(arm.transform, "again"));

            // the root's parent holds other components (the scene): a new object takes the root's place
            Assert.True(robots.CreateRobot(lone.transform, "Lone robot"));
            Transform made = RobotManager.GetRobot(lone.transform);
            Assert.Equal("Lone robot", made.name);
            Assert.Same(root.transform, made.parent);
            Assert.Same(made, lone.transform.parent);
        }

        // RobotMonitorTorqueLabel.OnSetTorqueValue, RobotMonitorPopup.OnStartExport/OnWriteLine/OnStopExport -> ControlManager
        [Fact]
        public void RobotMonitorKeepsTorqueLimitsAndExportsItsValuesToCsv()
        {
            var (_, root) = Scene();
            var control = new GameObject("Control").AddComponent<ControlManager>();
            var baseBody = Body("Base", root.transform);
            var arm = Body("Arm", baseBody.transform);
            var model = root.AddComponent<XdeControlModel>();
            model.bodies.AddRange(new[] { baseBody, arm });
            var monitor = control.AddRobotMonitor(root.transform);
            monitor.model = model;
            monitor.kineticEnergy = 0.75;
            Host.Step();

            control.SetRobotMonitorMaxTorque(monitor, arm, 12.5f);
            Assert.Equal(new[] { 0, 12.5 }, control.GetRobotMonitorMaxTorques(monitor));

            string file = Path.Combine(m_Dir, "monitor.csv");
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
                monitor = root.AddComponent<XdeControlRobotMonitor>();
            });
            Host.LoadScene("Monitor");
            var control = new GameObject("Control").AddComponent<ControlManager>();

            control.SetRobotMonitorMaxTorque(monitor, arm, 12.5f);
            Assert.Equal(12.5, arm.GetComponent<XdeUnitJointAdditionalParameters>().maxTorque);
        }

        // AdvancedOptionsPopup: the targets panel and OnHideTargets -> ScenarioManager.ShowTargets; OnChangeTranslationThreshold -> GizmoManager
        [Fact]
        public void AdvancedOptionsShowsTheTargetsOfAssemblyInSimulationAndStoresThresholdsInMetres()
        {
            ApplicationManager.CurrentMode = ApplicationManager.ApplicationMode.SIMULATION;
            var (_, root) = Scene();
            var outline = root.AddComponent<XdeAsbOutline>();
            var managers = new GameObject("Gizmos");
            managers.SetActive(false);
            managers.AddComponent<TransformGizmo>();
            managers.AddComponent<RuntimeGizmoManager>();
            managers.AddComponent<ScenarioManager>().sceneObjects = root;
            managers.SetActive(true);

            var popupGo = new GameObject("AdvancedOptionsPopup");
            popupGo.SetActive(false);
            Child(popupGo, "UseThresholds").AddComponent<Toggle>();
            foreach (string field in new[] { "TranslationThresholdValue", "RotationThresholdValue", "ScaleThresholdValue" })
                Child(popupGo, field).AddComponent<InputField>();
            Child(popupGo, "LODSlider").AddComponent<Slider>();
            Child(popupGo, "LODValue").AddComponent<Text>();
            foreach (string path in new[] { "ShowAllButton", "ShowAllLabel", "ShowTargets" }) Child(popupGo, path).SetActive(false);
            var popup = popupGo.AddComponent<AdvancedOptionsPopup>();
            popupGo.SetActive(true);
            Host.Step();

            Assert.True(popupGo.transform.Find("ShowTargets").gameObject.activeSelf);
            popup.OnHideTargets();
            Assert.False(outline.enabled);

            popupGo.transform.Find("TranslationThresholdValue").GetComponent<InputField>().text = "5";
            popup.OnChangeTranslationThreshold();
            Assert.Equal(0.005f, UnityEngine.Object.FindObjectOfType<TransformGizmo>().moveThreshold, 6);
        }
    }
}

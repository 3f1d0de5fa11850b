using System;
using System.IO;
using System.Linq;
using System.Threading;
using RalmeTor.Core;
using RalmeTor.Studio;
using TMPro;
using UnityEngine;
using UnityStandIn;
using Xunit;
using XRTwin.Example;

namespace XRTwin.Tests
{
    /// <summary>
    /// Picker, measure and drag jobs through the main scene and the pointer: the physics panel's parent picker, the
    /// measure's first click and the object picker whatever its wake order (the desktop drag of a fixed
    /// part in SIMULATION: MenusPickersAndKeysTests).
    /// </summary>
    public class PickerMeasureDragTests : IDisposable
    {
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "xrtwin-pick-" + Guid.NewGuid().ToString("N"));

        public void Dispose() => SynchronizationContext.SetSynchronizationContext(null);

        /// <summary>The physics panel's parent field.</summary>
        internal static Transform ParentField => UnityEngine.Object.FindObjectsOfType<PhysicsComponent>(true).Single().transform.Find("m_parentType");

        internal static void ClickPart(MainScene p_scene, Transform p_part) => NavigationSettingsTests.Pointer(p_scene, p_part.GetComponent<Collider>().bounds.center, true);

        /// <summary>A fixed cube and a mobile one beside it; the mobile one clicked, then its parent field's picker, then the fixed one.</summary>
        private static (Transform Base, Transform Arm) PickParent(MainScene p_scene)
        {
            Transform l_camera = p_scene.Application.SceneCameraManager.CameraSelector.DisplayedCamera.Camera.transform;
            Transform l_base = SceneJobTests.Primitive(p_scene, -1.5f * l_camera.right, "CUBE");
            Transform l_arm = SceneJobTests.Primitive(p_scene, 1.5f * l_camera.right, "CUBE");
            SceneJobTests.Physicalise(p_scene, l_base.gameObject, KinematicsManager.PartType.FIXED);
            SceneJobTests.Physicalise(p_scene, l_arm.gameObject, KinematicsManager.PartType.MOBILE);
            SceneJobTests.EnterSceneWindow();
            ClickPart(p_scene, l_arm);
            SceneJobTests.Click(ParentField.Find("m_pickerToggle").gameObject);
            ClickPart(p_scene, l_base);
            return (l_base, l_arm);
        }

        /// <summary>The picked parent also stays through the arm's row dragged onto another fixed part, and after the reopen onto the picked part and from there to the root.</summary>
        [Fact]
        public void TheParentPickerMakesTheClickedPhysicalPartTheParentKeptThroughDragsSaveAndReopen()
        {
            MainScene l_scene = SceneJobTests.Build(m_root);
            SceneJobTests.OpenNewProject(l_scene);
            Transform l_stand = SceneJobTests.Primitive(l_scene, Vector3.up);
            SceneJobTests.Physicalise(l_scene, l_stand.gameObject, KinematicsManager.PartType.FIXED);
            var (l_base, l_arm) = PickParent(l_scene);

            Assert.Same(l_base, KinematicsManager.GetPartParent(l_arm));
            Assert.Equal("Cube", ParentField.Find("m_label").GetComponent<TMP_Text>().text);
            HierarchyTests.Drag(SceneJobTests.Row(l_scene, l_arm.gameObject), SceneJobTests.Row(l_scene, l_stand.gameObject));
            Assert.Equal((l_stand, l_base), (l_arm.parent, KinematicsManager.GetPartParent(l_arm)));
            SceneJobTests.SaveAndReopen(l_scene);
            // Both cubes are named Cube: the arm is the mobile one, under the stand.
            Transform l_reopened = l_scene.SceneObjects.GetComponentInChildren<XdeWeldableJoint>().transform;
            SceneJobTests.Click(SceneJobTests.Tree.Rows.Single(p_row => p_row.transform.Find("m_expander").gameObject.activeSelf).transform.Find("m_expander").gameObject);
            Transform l_picked = KinematicsManager.GetPartParent(l_reopened);
            HierarchyTests.Drag(SceneJobTests.Row(l_scene, l_reopened.gameObject), SceneJobTests.Row(l_scene, l_picked.gameObject));
            SceneJobTests.Click(SceneJobTests.Row(l_scene, l_picked.gameObject).transform.Find("m_expander").gameObject);
            HierarchyTests.Drag(SceneJobTests.Row(l_scene, l_reopened.gameObject), null);
            SceneJobTests.EnterSceneWindow();
            ClickPart(l_scene, l_reopened);
            Assert.NotNull(KinematicsManager.GetPartParent(l_reopened)?.GetComponent<XdeFixedJoint>());
            Assert.Equal("Cube", ParentField.Find("m_label").GetComponent<TMP_Text>().text);
            Assert.Equal("", SceneJobTests.Errors);
        }

        /// <summary>The tools controller's object woken after the picker's: the picker enabled before ToolsController's Awake.</summary>
        [Fact]
        public void TheObjectPickerPicksWhenItWakesBeforeTheToolsController()
        {
            Host.Reset();
            Host.SetPaths(Path.Combine(m_root, "Data"), Path.Combine(m_root, "Persistent"));
            Host.Start();
            GameObject l_tools = null;
            MainScene l_scene = MainScene.Create(Path.Combine(m_root, "Projects"), (p_root, p_main) => (l_tools = p_root.GetComponentInChildren<ToolsController>(true).gameObject).SetActive(false));
            l_tools.SetActive(true);
            Host.Step();
            SceneJobTests.OpenNewProject(l_scene);
            var (l_base, l_arm) = PickParent(l_scene);

            Assert.Same(l_base, KinematicsManager.GetPartParent(l_arm));
            Assert.Equal("", SceneJobTests.Errors);
        }

        [Fact]
        public void TheMeasuresFirstClickLabelsItZeroUntilThePointerMoves()
        {
            MainScene l_scene = SceneJobTests.Build(m_root);
            SceneJobTests.OpenNewProject(l_scene);
            Transform l_part = SceneJobTests.Primitive(l_scene, Vector3.right);
            l_scene.Application.OnExecuteCommand("measure");
            SceneJobTests.EnterSceneWindow();

            ClickPart(l_scene, l_part);

            MeasureLine l_measure = Assert.Single(UnityEngine.Object.FindObjectOfType<MeasureController>().GetComponentsInChildren<MeasureLine>());
            // Below 1 m the label is in millimetres (the scene's MeasureLine prefab).
            Assert.Equal("0 mm", l_measure.GetComponentInChildren<TMP_Text>(true).text);
        }
    }
}

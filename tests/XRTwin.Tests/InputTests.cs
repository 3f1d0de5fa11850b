using System;
using System.IO;
using System.Linq;
using System.Threading;
using GARTATRO.RuntimeEditor;
using RalmeTor.Studio;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityStandIn;
using Xunit;
using XRTwin.Data;
using XRTwin.Example;
using XRTwin.Physics.UI;
using XRTwin.Settings;
using static XRTwin.Tests.SessionViewer;

namespace XRTwin.Tests
{
    /// <summary>
    /// The main scene's input through the host's keys, buttons, pointer and wheel: the desktop camera
    /// navigation in the UNITY and SOLIDWORKS styles, the hierarchy's arrow keys, the hinge's axis
    /// pick, and a focused text field holding back Ctrl+S until Enter or a click elsewhere leaves it.
    /// </summary>
    public class InputTests : IDisposable
    {
        private readonly MainScene m_scene;
        /// <summary>The main thread's context as the host installs it (xUnit puts its own in front of it for a test's body).</summary>
        private readonly SynchronizationContext m_mainThread;

        public InputTests()
        {
            m_scene = SceneJobTests.Build(Path.Combine(Path.GetTempPath(), "xrtwin-input-" + Guid.NewGuid().ToString("N")));
            m_mainThread = SynchronizationContext.Current;
            SceneJobTests.OpenNewProject(m_scene);
        }

        public void Dispose() => SynchronizationContext.SetSynchronizationContext(null);

        private static DesktopNavigation Navigation => UnityEngine.Object.FindObjectOfType<DesktopNavigation>();
        private static Transform Camera => Navigation.RootCamera;

        /// <summary>The pointer in the Scene window, pressed there (the window made active).</summary>
        private static void InTheSceneWindow()
        {
            SceneJobTests.EnterSceneWindow();
            Host.KeyDown(KeyCode.Mouse0);
            Host.Step();
            Host.KeyUp(KeyCode.Mouse0);
            Host.Step();
        }

        /// <summary>p_keys held while the pointer moves by p_move a frame for p_frames frames, then released; true if the camera was navigating while held.</summary>
        private static bool Drag(Vector3 p_move, int p_frames, params KeyCode[] p_keys)
        {
            bool l_navigating = false;
            foreach (KeyCode l_key in p_keys)
                Host.KeyDown(l_key);
            Host.Step();
            for (int l_i = 0; l_i < p_frames; l_i++)
            {
                Host.MousePosition(Input.mousePosition + p_move);
                Host.Step();
                l_navigating |= Navigation.IsNavigating;
            }
            foreach (KeyCode l_key in Enumerable.Reverse(p_keys))
                Host.KeyUp(l_key);
            Host.Step();
            return l_navigating;
        }

        /// <summary>p_key held for p_frames frames, then released.</summary>
        private static void Hold(KeyCode p_key, int p_frames)
        {
            Host.KeyDown(p_key);
            Host.Step(p_frames);
            Host.KeyUp(p_key);
            Host.Step();
        }

        /// <summary>The camera looks at the target from p_distance.</summary>
        private static void AssertLooksAtTheTarget(float p_distance)
        {
            Vector3 l_toTarget = Navigation.Target.Position - Camera.position;
            Assert.Equal(p_distance, l_toTarget.magnitude, 3);
            Assert.True(Vector3.Angle(Camera.forward, l_toTarget) < 0.1f, Vector3.Angle(Camera.forward, l_toTarget).ToString());
        }

        [Fact]
        public void TheUnityStylesAltLeftDragOrbitsTheMiddleDragPansTheWheelZoomsAndTheArrowsMoveTheCamera()
        {
            InTheSceneWindow();
            float l_distance = Navigation.Target.Distance;
            Vector3 l_target = Navigation.Target.Position, l_position = Camera.position;
            Quaternion l_rotation = Camera.rotation;
            Assert.True(l_distance > 1f, "the editor camera stands at its focal point");
            AssertLooksAtTheTarget(l_distance);

            // Alt + left: around the target, at the distance it had.
            Assert.True(Drag(new Vector3(12, 0, 0), 20, KeyCode.LeftAlt, KeyCode.Mouse0));
            Assert.False(Navigation.IsNavigating);
            Assert.Equal(48f, Quaternion.Angle(l_rotation, Camera.rotation), 1);
            Assert.Equal(l_target, Navigation.Target.Position);
            AssertLooksAtTheTarget(l_distance);
            // The left button alone selects, it does not orbit.
            l_rotation = Camera.rotation;
            Assert.False(Drag(new Vector3(12, 0, 0), 5, KeyCode.Mouse0));
            Assert.Equal(l_rotation, Camera.rotation);

            // The middle button: camera and target together, the camera turning not.
            l_position = Camera.position;
            Assert.True(Drag(new Vector3(0, 10, 0), 10, KeyCode.Mouse2));
            Vector3 l_moved = Camera.position - l_position;
            Assert.True(l_moved.magnitude > 0.5f, l_moved.ToString());
            Assert.True(Vector3.Distance(l_target + l_moved, Navigation.Target.Position) < 1e-3f);
            Assert.Equal(l_rotation, Camera.rotation);
            AssertLooksAtTheTarget(l_distance);

            // The wheel toward the target.
            l_target = Navigation.Target.Position;
            Host.Wheel(1);
            Host.Step();
            Assert.Equal(l_target, Navigation.Target.Position);
            AssertLooksAtTheTarget(l_distance * 0.9f);

            // Up: forward, the target with the camera.
            l_position = Camera.position;
            Hold(KeyCode.UpArrow, 30);
            l_moved = Camera.position - l_position;
            Assert.True(Vector3.Dot(l_moved, Camera.forward) > 0.9f && Vector3.Cross(l_moved, Camera.forward).magnitude < 1e-3f, l_moved.ToString());
            Assert.True(Vector3.Distance(l_target + l_moved, Navigation.Target.Position) < 1e-3f);
        }

        [Fact]
        public void OnceSolidworksIsAppliedItsMiddleButtonOrbitsItsCtrlMiddlePansAndTheUnityButtonsDoNothing()
        {
            m_scene.Application.OnExecuteCommand("settings");
            Host.Step(2);
            Dialog l_dialog = m_scene.Application.WindowManager.ActiveWindowGameObject.GetComponent<Dialog>();
            TMP_Dropdown l_styles = l_dialog.Content.GetComponentInChildren<NavigationSettings>(true).GetComponentInChildren<TMP_Dropdown>(true);
            SceneJobTests.Pick(l_styles, l_styles.options.FindIndex(p_option => p_option.text == "SOLIDWORKS"));
            ClickButton(l_dialog, "m_okButton");
            InTheSceneWindow();
            float l_distance = Navigation.Target.Distance;
            Vector3 l_target = Navigation.Target.Position, l_position = Camera.position;
            Quaternion l_rotation = Camera.rotation;

            Assert.False(Drag(new Vector3(12, 0, 0), 10, KeyCode.LeftAlt, KeyCode.Mouse0));
            Assert.False(Drag(new Vector3(0, 10, 0), 10, KeyCode.LeftShift, KeyCode.Mouse0));
            Assert.Equal((l_position, l_rotation), (Camera.position, Camera.rotation));

            Assert.True(Drag(new Vector3(12, 0, 0), 10, KeyCode.Mouse2));
            Assert.Equal(24f, Quaternion.Angle(l_rotation, Camera.rotation), 1);
            Assert.Equal(l_target, Navigation.Target.Position);
            AssertLooksAtTheTarget(l_distance);

            l_position = Camera.position;
            l_rotation = Camera.rotation;
            Assert.True(Drag(new Vector3(0, 10, 0), 10, KeyCode.LeftControl, KeyCode.Mouse2));
            Vector3 l_moved = Camera.position - l_position;
            Assert.True(l_moved.magnitude > 0.5f, l_moved.ToString());
            Assert.True(Vector3.Distance(l_target + l_moved, Navigation.Target.Position) < 1e-3f);
            Assert.Equal(l_rotation, Camera.rotation);
        }

        [Fact]
        public void WithTheHierarchyActiveDownAndUpSelectTheNextAndPreviousRowsAndTheArrowsLeaveTheCamera()
        {
            Transform l_first = SceneJobTests.Primitive(m_scene, Vector3.left);
            Transform l_second = SceneJobTests.Primitive(m_scene, Vector3.right);
            InTheSceneWindow();
            SelectionInspectorTests.ClickRow(m_scene, l_first.gameObject);
            Entity Selected() => Assert.Single(m_scene.Application.DataModel.Selection.Entities);
            Assert.Same(m_scene.Application.DataModel.GetEntityFromObject(l_first.gameObject), Selected());
            Vector3 l_position = Camera.position;

            Hold(KeyCode.DownArrow, 3);
            Assert.Same(m_scene.Application.DataModel.GetEntityFromObject(l_second.gameObject), Selected());
            Hold(KeyCode.UpArrow, 3);
            Assert.Same(m_scene.Application.DataModel.GetEntityFromObject(l_first.gameObject), Selected());
            Assert.Equal(l_position, Camera.position);
        }

        [Fact]
        public void TheHingesAxisPickHoversACylindersNearestShapeAndAClickSetsTheAxisAndCentreFromIt()
        {
            var (l_base, l_arm) = SceneJobTests.HingedParts(m_scene);
            RigidBodyHandler l_hinge = ((RigidBodyEntity)m_scene.Application.DataModel.GetEntityFromObject(l_arm)).RigidBodyHandler;
            Transform l_cylinder = SceneJobTests.Primitive(m_scene, Vector3.zero, "CYLINDER");
            // Its top cap turned toward the camera.
            l_cylinder.up = -Camera.forward;
            m_scene.Application.DataModel.GetEntityFromObject(l_cylinder.gameObject).RefreshTransformHandler();
            Host.Step();
            SceneJobTests.Click(SceneJobTests.Row(m_scene, l_base).transform.Find("m_expander").gameObject);
            SceneJobTests.Click(SceneJobTests.Row(m_scene, l_arm).gameObject);
            var l_panel = UnityEngine.Object.FindObjectOfType<PhysicsComponent>();
            UnityEngine.UI.Toggle l_pick = Field<UnityEngine.UI.Toggle>(Field<XRTwin.HingeJoint>(l_panel, "m_hingeJoint"), "m_pickAxis");
            GizmoController l_gizmos = Field<GizmoController>(l_panel, "m_gizmoController");

            SceneJobTests.Click(l_pick.gameObject);
            Assert.Equal(InteractiveTool.PICKSHAPE, UnityEngine.Object.FindObjectOfType<ToolsController>().CurrentTool);
            SceneJobTests.EnterSceneWindow();
            Bounds l_mesh = l_cylinder.GetComponent<MeshFilter>().sharedMesh.bounds;
            Vector3 l_cap = l_cylinder.TransformPoint(l_mesh.center + new Vector3(0, l_mesh.extents.y, 0));
            NavigationSettingsTests.Pointer(m_scene, l_cap + 0.05f * Camera.right, false);
            Gizmo l_gizmo = Assert.Single(l_gizmos.Gizmos);
            Assert.Equal(Gizmo.GizmoTypes.Rotation, l_gizmo.GizmoType);
            Assert.Same(l_cylinder, l_gizmo.Parent);
            NavigationSettingsTests.Pointer(m_scene, l_cap + 0.05f * Camera.right, true);

            Assert.True(Vector3.Distance(l_arm.transform.InverseTransformPoint(l_cap), l_hinge.Center) < 1e-3f, l_hinge.Center.ToString());
            Assert.True(Mathf.Abs(Vector3.Dot(l_arm.transform.InverseTransformDirection(l_cylinder.up), l_hinge.Axis)) > 0.999f, l_hinge.Axis.ToString());
            Assert.False(l_pick.isOn);
            Assert.Empty(l_gizmos.Gizmos);
            Assert.Equal(InteractiveTool.SELECTION, UnityEngine.Object.FindObjectOfType<ToolsController>().CurrentTool);
        }

        /// <summary>A new part selected by its hierarchy row (the Scene window pressed first), and the inspector's name field.</summary>
        private TMP_InputField NameFieldOfANewPart(out Transform p_part)
        {
            p_part = SceneJobTests.Primitive(m_scene, Vector3.zero);
            InTheSceneWindow();
            SceneJobTests.Click(SceneJobTests.Row(m_scene, p_part.gameObject).gameObject);
            return UnityEngine.Object.FindObjectOfType<XRTwin.UI.Inspector.InspectorHeader>().GetComponentInChildren<StringEditor>().Input;
        }

        [Fact]
        public void CtrlSDoesNotSaveWhileTheNameFieldIsFocusedAndSavesOnceEnterHasLeftIt()
        {
            TMP_InputField l_name = NameFieldOfANewPart(out _);
            int l_saving = 0, l_saved = 0;
            m_scene.Serialization.SceneSaving += () => l_saving++;
            m_scene.Serialization.SceneSaved += () => l_saved++;
            // Ctrl+S held until p_done.
            void CtrlS(Func<bool> p_done)
            {
                Host.KeyDown(KeyCode.LeftControl);
                Host.KeyDown(KeyCode.S);
                SceneJobTests.RunUntil(p_done);
                Host.KeyUp(KeyCode.S);
                Host.KeyUp(KeyCode.LeftControl);
                Host.Step();
            }

            SceneJobTests.Click(l_name.gameObject);
            Keys("Tan");
            float l_end = Time.time + 2f;
            CtrlS(() => Time.time > l_end);
            Assert.Equal(0, l_saving);
            Hold(KeyCode.Return, 1);
            Assert.False(l_name.isFocused);
            CtrlS(() => l_saving == 1);
            SceneJobTests.RunUntil(() => l_saved == 1);
            SceneJobTests.Reopen(m_scene);

            Assert.Equal("Tan", Assert.Single(m_scene.SceneObjects.transform.Cast<Transform>()).name);
        }

        /// <summary>With the hierarchy active (a row clicked), Down while "Tan" is typed in the name field leaves the selection and the edit; Enter then names the part.</summary>
        [Fact]
        public void WhileTheNameFieldIsFocusedTheHierarchysArrowsLeaveTheSelectionAndTheEdit()
        {
            TMP_InputField l_name = NameFieldOfANewPart(out Transform l_part);
            SceneJobTests.Primitive(m_scene, Vector3.right);
            SelectionInspectorTests.ClickRow(m_scene, l_part.gameObject);
            SceneJobTests.Click(l_name.gameObject);
            Keys("Tan");

            Hold(KeyCode.DownArrow, 1);
            Assert.Equal(new[] { l_part.gameObject }, Battlehub.RTCommon.IOC.Resolve<Battlehub.RTCommon.IRTE>().Selection.gameObjects);
            Assert.True(l_name.isFocused);
            Hold(KeyCode.Return, 1);
            Assert.Equal("Tan", l_part.name);
        }

        /// <summary>
        /// Help/Log folder chosen in the main menu (on the main thread's context), its Process.Start throwing under
        /// Mono, with Up held in the Scene window: the exception, posted to the main thread by the async command, is
        /// logged, and the frame goes on (the camera moves forward).
        /// </summary>
        [Fact]
        public void AnExceptionFromWorkPostedToTheMainThreadIsLoggedAndTheFrameGoesOn()
        {
            InTheSceneWindow();
            Vector3 l_position = Camera.position;
            SynchronizationContext.SetSynchronizationContext(m_mainThread);
            SceneJobTests.Click(UnityEngine.Object.FindObjectOfType<MenuCreator>().transform.Find("Help").gameObject);
            Host.KeyDown(KeyCode.UpArrow);
            SceneJobTests.Click(UnityEngine.Object.FindObjectOfType<ContextMenuPanel>().GetComponentsInChildren<UnityEngine.UI.Button>().Single(p_entry => p_entry.GetComponentInChildren<TMP_Text>().text == "Log folder").gameObject);

            Assert.Contains(Debug.Logs, p_log => p_log.Type == LogType.Exception && p_log.Message.Contains("Win32Exception"));
            Assert.True(Vector3.Dot(Camera.position - l_position, Camera.forward) > 0f);
        }

        /// <summary>A name typed in the focused name field is applied when a click in the Scene window leaves the field, and Ctrl+S then saves.</summary>
        [Fact]
        public void AClickInTheSceneWindowEndsTheNameFieldsEditAndCtrlSThenSaves()
        {
            TMP_InputField l_name = NameFieldOfANewPart(out Transform l_part);
            int l_saved = 0;
            m_scene.Serialization.SceneSaved += () => l_saved++;
            SceneJobTests.Click(l_name.gameObject);
            Keys("Tan");

            InTheSceneWindow();
            Assert.Equal("Tan", l_part.name);
            Assert.False(l_name.isFocused);
            Host.KeyDown(KeyCode.LeftControl);
            Host.KeyDown(KeyCode.S);
            SceneJobTests.RunUntil(() => l_saved == 1);
        }
    }
}

/*
 * Exercises context menus, pickers, hints, the launcher panel, the save shortcut and simulation
 * dragging through one main scene per test. The scene is built in the constructor, and each test
 * opens a new project on it before acting. The menu helpers read the context menu panel's buttons
 * by their label text, so entries are chosen by name and listed in button order. Parts are placed
 * relative to the displayed camera, and the Scene window is entered before the pointer is moved or
 * clicked there through NavigationSettingsTests.Pointer. Each test then checks the current tool,
 * the data model's entities or the parts' transforms. Press sends a down and an up with one host
 * step after each, so each state lasts a frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GARTATRO.RuntimeEditor;
using Interact.Immersion.Interaction;
using RalmeTor.Core;
using RalmeTor.Studio;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityStandIn;
using Xunit;
using XRTwin.Data;
using XRTwin.Example;

namespace XRTwin.Tests
{
    /// <summary>
    /// Menus, pickers and keys through the main scene, the pointer and the keys: an entity's context menu
    /// (Move origin), a feature copied and pasted, the inspector's object and colour pickers, a
    /// tool's hint, the launcher's project list and panel, Ctrl+S, and the desktop manipulator.
    /// </summary>
    public class MenusPickersAndKeysTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets a fresh root and, through
        /// the constructor, a fresh scene on it.
        /// </summary>
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "xrtwin-menus-" + Guid.NewGuid().ToString("N"));
        private readonly MainScene m_scene;

        public MenusPickersAndKeysTests()
        {
            m_scene = SceneJobTests.Build(m_root);
        }

        public void Dispose() => SynchronizationContext.SetSynchronizationContext(null);

        /// <summary>
        /// Model is a shorthand for the application's DataModel; Tools and Menu search the scene
        /// again on every access, so they always reflect the objects present at that moment.
        /// </summary>
        private DataModel Model => m_scene.Application.DataModel;
        private ToolsController Tools => UnityEngine.Object.FindObjectOfType<ToolsController>();
        private static ContextMenuPanel Menu => UnityEngine.Object.FindObjectOfType<ContextMenuPanel>();
        /// <summary>The menu's entries shown (the buttons under its panel), in the items' order.</summary>
        private static UnityEngine.UI.Button[] Buttons => Menu.GetComponentsInChildren<UnityEngine.UI.Button>();
        /// <summary>
        /// Each button's first TMP_Text child holds its label, so Entries lists the labels in the
        /// same order as Buttons.
        /// </summary>
        private static IEnumerable<string> Entries => Buttons.Select(p_entry => p_entry.GetComponentInChildren<TMP_Text>().text);

        /// <summary>
        /// Clicks the only button whose label equals p_entry; Single fails the test if the label is
        /// absent or appears twice.
        /// </summary>
        private static void Choose(string p_entry) => SceneJobTests.Click(Buttons.Single(p_button => p_button.GetComponentInChildren<TMP_Text>().text == p_entry).gameObject);

        /// <summary>A press of the host's left button (the pointer where it is).</summary>
        private static void Press()
        {
            // The step after the key-down lets one frame see the button held before it is
            // released, and the final step lets the release be handled before the caller goes on.
            Host.KeyDown(KeyCode.Mouse0);
            Host.Step();
            Host.KeyUp(KeyCode.Mouse0);
            Host.Step();
        }

        [Fact]
        public void ARightClickOnAModelsRowOpensItsMenuWhoseMoveOriginMovesTheOriginToTheFaceClicked()
        {
            SceneJobTests.OpenNewProject(m_scene);
            Transform l_cube = SceneJobTests.Primitive(m_scene, Vector3.zero, "CUBE");
            // The bounds are taken before the move; l_face is the centre of the mesh's -z face, so
            // for a unit cube at the origin it is (0, 0, -0.5).
            Bounds l_mesh = l_cube.GetComponent<Renderer>().bounds;
            Vector3 l_face = l_mesh.center - new Vector3(0, 0, l_mesh.extents.z);

            // A right-click on the cube's hierarchy row opens its context menu, whose entries are
            // checked in order.
            SceneJobTests.Click(SceneJobTests.Row(m_scene, l_cube.gameObject).gameObject, PointerEventData.InputButton.Right);
            Assert.Equal(new[] { "Save as library", "Export 3D Model", "Move origin", "Merge" }, Entries);
            Choose("Move origin");
            SceneJobTests.EnterSceneWindow();
            // The click lands 0.1 m right of and 0.2 m above the face centre but still on the
            // face; the assertions then expect the origin at the face centre rather than at the
            // clicked point.
            NavigationSettingsTests.Pointer(m_scene, l_face + new Vector3(0.1f, 0.2f, 0), true);

            // The new origin is at the face, and forward points back along the face's outward
            // normal. The world bounds centre is unchanged, which shows that the mesh itself
            // stayed put while the origin moved.
            Assert.True(Vector3.Distance(l_face, l_cube.position) < 1e-4f, l_cube.position.ToString());
            Assert.Equal(Vector3.back, l_cube.forward);
            Assert.True(Vector3.Distance(l_mesh.center, l_cube.GetComponent<Renderer>().bounds.center) < 1e-4f);
            // Once the origin is placed, the tool returns to SELECTION.
            Assert.Equal(InteractiveTool.SELECTION, Tools.CurrentTool);
        }

        [Fact]
        public void CopyingAHingePartsPhysicsAndPastingItOnAnotherPartGivesItTheSameJoint()
        {
            SceneJobTests.OpenNewProject(m_scene);
            // HingedParts gives the base and the hinge; the bracket is found by name as a child of
            // the base.
            var (l_base, l_hinge) = SceneJobTests.HingedParts(m_scene, "Bracket");
            GameObject l_bracket = l_base.transform.Find("Bracket").gameObject;
            // In front of the displayed camera: the base, the hinge on its left, the bracket on its right.
            Transform l_camera = m_scene.Application.SceneCameraManager.CameraSelector.DisplayedCamera.Camera.transform;
            // Along the camera's right axis, the base is centred, the hinge is 1.5 m to the left
            // and the bracket 1.5 m to the right, so each can be clicked without hitting another.
            foreach ((GameObject Part, float Offset) l_part in new[] { (l_base, 0f), (l_hinge, -1.5f), (l_bracket, 1.5f) })
                SceneJobTests.InFrontOfTheCamera(m_scene, l_part.Part.transform, l_part.Offset * l_camera.right);
            PhysicsComponent l_physics = UnityEngine.Object.FindObjectsOfType<PhysicsComponent>(true).Single();
            // The physics panel's options button opens the context menu that offers Copy and
            // Paste.
            GameObject l_options = l_physics.transform.Find("m_openContextMenu").gameObject;
            SceneJobTests.EnterSceneWindow();

            // The click aims at local point (0.2, 0.2, 0) of the hinge, so it follows the hinge's
            // own rotation and scale, and it selects the hinge for the physics panel.
            NavigationSettingsTests.Pointer(m_scene, l_hinge.transform.TransformPoint(new Vector3(0.2f, 0.2f, 0)), true);
            // The hinge's physics panel: its joint type and mass.
            Assert.True(l_physics.gameObject.activeSelf);
            // The values are read as the text of the editors' input fields, hence the strings
            // "HINGE" and "1".
            Assert.Equal(("HINGE", "1"), (l_physics.transform.Find("m_jointType").GetComponent<StringEditor>().Input.text, l_physics.transform.Find("m_massValue").GetComponent<FloatEditor>().Input.text));
            SceneJobTests.Click(l_options);
            Choose("Copy");
            // Selecting the bracket points the same physics panel at it, so the options button and
            // the Paste entry now act on the bracket.
            NavigationSettingsTests.Pointer(m_scene, l_bracket.transform.TransformPoint(new Vector3(0.2f, 0.2f, 0)), true);
            SceneJobTests.Click(l_options);
            Choose("Paste");

            // The paste gives the bracket a hinge joint whose rigid body handler has the
            // Vector3.up axis, which is the joint the copied part carried.
            Assert.NotNull(l_bracket.GetComponent<XdeHingeJoint>());
            Assert.Equal(Vector3.up, ((RigidBodyEntity)Model.GetEntityFromObject(l_bracket)).RigidBodyHandler.Axis);
        }

        [Fact]
        public void AnInspectorFieldsObjectPickerPicksTheModelClickedAndIgnoresAPointCloud()
        {
            SceneJobTests.OpenNewProject(m_scene);
            // The holder is placed 1.5 m down and the pump 1 m right, so the pick targets and the
            // cloud sit apart on screen.
            Transform l_holder = SceneJobTests.Primitive(m_scene, Vector3.down * 1.5f, "CUBE");
            Transform l_pump = SceneJobTests.Primitive(m_scene, Vector3.right);
            string l_cloud = Path.Combine(m_root, "cloud.xyz");
            // The file has 25 lines; point p gets x = p % 5 × 0.1 and y = p / 5 × 0.1 (integer
            // division), with z = 0 and the same three trailing values. This makes a 5 × 5 grid
            // 0.1 m apart, so p = 7 gives "0.2 0.1 0 …".
            File.WriteAllLines(l_cloud, Enumerable.Range(0, 25).Select(p_point => $"{p_point % 5 * 0.1f} {p_point / 5 * 0.1f} 0 255 0 0"));
            m_scene.Application.CommandHandlers.OfType<ResourceController>().Single().Import(l_cloud);
            // The import finishes over later steps, so the test waits for the point cloud entity
            // and for every progress dialog to close.
            SceneJobTests.RunUntil(() => Model.Entities.OfType<PointCloudEntity>().Any() && !UnityEngine.Object.FindObjectsOfType<ProgressDialog>().Any());
            PointCloudEntity l_points = Model.Entities.OfType<PointCloudEntity>().Single();
            // The cloud is moved 2 m left of the pump; RefreshTransformHandler lets its entity
            // take the new transform.
            l_points.ScenePart.transform.position = l_pump.position + 2 * Vector3.left;
            l_points.RefreshTransformHandler();
            SceneJobTests.EnterSceneWindow();
            // Clicking 0.5 m in front of the holder's collider centre along -z selects the holder,
            // so the ws_setposition panel opens for it.
            NavigationSettingsTests.Pointer(m_scene, l_holder.GetComponent<Collider>().bounds.center - new Vector3(0, 0, 0.5f), true);
            m_scene.Application.OnExecuteCommand("ws_setposition");
            Host.Step();
            // The picker toggle of the panel's first position target; the handler fetched below is
            // the holder's, where a picked target is stored.
            GameObject l_picker = UnityEngine.Object.FindObjectOfType<WSSetPositionComponent>().transform.Find("m_setPositionTarget0/m_pickerToggle").gameObject;
            NetworkSubscriberHandler l_handler = Model.GetEntityFromObject(l_holder.gameObject).NetworkSubscriberHandler;

            // The first click turns on OBJECTPICKER; the click on the cloud leaves
            // SetPositionTarget0 null, so a point cloud is not taken as a target.
            SceneJobTests.Click(l_picker);
            Assert.Equal(InteractiveTool.OBJECTPICKER, Tools.CurrentTool);
            NavigationSettingsTests.Pointer(m_scene, l_points.ScenePart.transform.position + new Vector3(0.2f, 0.2f, 0), true);
            Assert.Null(l_handler.SetPositionTarget0);
            SceneJobTests.Click(l_picker);
            NavigationSettingsTests.Pointer(m_scene, l_pump.position + 0.2f * Vector3.up, true);

            // The pump's own transform is stored as the holder's first target, and the tool is
            // back to SELECTION after the pick.
            Assert.Same(l_pump, l_handler.SetPositionTarget0);
            Assert.Equal(InteractiveTool.SELECTION, Tools.CurrentTool);
        }

        [Fact]
        public void TheColourDialogsEyeDropperPicksWithTheColourPickerUntilAClick()
        {
            SceneJobTests.OpenNewProject(m_scene);
            Transform l_lamp = SceneJobTests.Primitive(m_scene, Vector3.zero);
            SceneJobTests.EnterSceneWindow();
            // Clicking above the lamp's position selects it, so the ws_setcolor panel and its
            // false colour editor act on the lamp.
            NavigationSettingsTests.Pointer(m_scene, l_lamp.position + 0.2f * Vector3.up, true);
            m_scene.Application.OnExecuteCommand("ws_setcolor");
            Host.Step();
            SceneJobTests.Click(UnityEngine.Object.FindObjectOfType<WSSetColorComponent>().transform.Find("m_falseColorEditor/m_button").gameObject);
            Dialog l_dialog = m_scene.Application.WindowManager.ActiveWindowGameObject.GetComponent<Dialog>();

            // The eye dropper switches the tool to PICKCOLOR; the Press that follows clicks
            // wherever the pointer is, which ends the tool while the colour dialog stays open.
            SceneJobTests.Click(l_dialog.GetComponentInChildren<ColorDialog>().transform.Find("m_eyeDropperButton").gameObject);
            Assert.Equal(InteractiveTool.PICKCOLOR, Tools.CurrentTool);
            Press();

            Assert.Equal(InteractiveTool.SELECTION, Tools.CurrentTool);
            Assert.False(l_dialog.IsClosed);
        }

        [Fact]
        public void AToolsHintShowsWhileTheToolIsOn()
        {
            SceneJobTests.OpenNewProject(m_scene);
            // The hint is the cursor skin controller's text, looked up including inactive objects
            // because it is hidden while no tool shows a hint.
            TMP_Text l_hint = UnityEngine.Object.FindObjectOfType<CursorSkinController>().GetComponentInChildren<TMP_Text>(true);

            // The movepivot command turns the hint on with the tool's first step, and the
            // selection command hides it again.
            m_scene.Application.OnExecuteCommand("movepivot");
            Host.Step();
            Assert.Equal(("1. Select new origin", true), (l_hint.text, l_hint.gameObject.activeSelf));
            m_scene.Application.OnExecuteCommand("selection");
            Host.Step();
            Assert.False(l_hint.gameObject.activeSelf);
        }

        [Fact]
        public void AProjectPickedInTheLaunchersListShowsItsInfoAndOpensWithOpen()
        {
            // The metadata is set and saved so the panel reads it back, and one empty file in the
            // replays folder makes the replay count "1"; a second project makes the pick choose
            // among several items.
            XRTwinProject l_pump = SceneJobTests.CreateProject(m_scene);
            (l_pump.Metadata.Name, l_pump.Metadata.Author, l_pump.Metadata.Description, l_pump.Metadata.Tags) = ("Pump line", "M. Durand", "Line 2 pumps", "pump");
            l_pump.SaveMetadata();
            File.WriteAllBytes(Path.Combine(l_pump.ReplaysPath, "take.xrreplay"), new byte[0]);
            SceneJobTests.CreateProject(m_scene);
            var l_info = UnityEngine.Object.FindObjectsOfType<XRTwin.UI.XRTwinLauncherItemInfo>(true).Single();

            SceneJobTests.Click(UnityEngine.Object.FindObjectOfType<XRLauncherController>().Items.Single(p_item => p_item.Item.Guid == l_pump.Guid).gameObject);
            Assert.True(l_info.gameObject.activeSelf);
            // The four text fields come first, in the same order as the expected values, followed
            // by the replay count text.
            Assert.Equal(new[] { "Pump line", "M. Durand", "Line 2 pumps", "pump", "1" }, new[] { l_info.Name, l_info.Author, l_info.Description, l_info.Tags }.Select(p_field => p_field.text)
                .Append(l_info.transform.Find("m_nbReplayText").GetComponent<TMP_Text>().text));
            Assert.NotEmpty(l_info.transform.Find("m_projectSizeText").GetComponent<TMP_Text>().text);
            Assert.False(l_info.transform.Find("m_createSessionButton").GetComponent<UnityEngine.UI.Button>().interactable);
            // Both handlers are attached before the open click, so the load and the single save it
            // brings are counted.
            bool l_loaded = false;
            m_scene.Serialization.SceneLoaded += () => l_loaded = true;
            int l_saves = 0;
            m_scene.Serialization.SceneSaved += () => l_saves++;
            SceneJobTests.Click(l_info.transform.Find("m_openProjectButton").gameObject);

            // Opened in DESIGN (a new project is saved once opened).
            SceneJobTests.RunUntil(() => l_loaded && m_scene.Application.CurrentMode == XRApplicationMode.DESIGN && l_saves == 1);
            // The project manager's current ID is the picked project's Guid, so Open opened that
            // project and not the other one.
            Assert.Equal(l_pump.Guid, m_scene.Projects.CurrentProjectID);
        }

        [Fact]
        public void CtrlSInTheSceneWindowSavesTheProject()
        {
            SceneJobTests.OpenNewProject(m_scene);
            SceneJobTests.Primitive(m_scene, Vector3.zero);
            SceneJobTests.EnterSceneWindow();
            // This press comes before the save counter is attached, so any save it leads to is not
            // counted.
            Press();
            int l_saves = 0;
            m_scene.Serialization.SceneSaved += () => l_saves++;

            // Ctrl is held, then S is pressed; the host is stepped until exactly one save is seen,
            // and the keys are released in reverse order.
            Host.KeyDown(KeyCode.LeftControl);
            Host.KeyDown(KeyCode.S);
            SceneJobTests.RunUntil(() => l_saves == 1);
            Host.KeyUp(KeyCode.S);
            Host.KeyUp(KeyCode.LeftControl);
            // Reopen loads the saved project again; the single child named "Capsule" shows that
            // the part made by Primitive without a kind argument was kept.
            SceneJobTests.Reopen(m_scene);

            Assert.Equal("Capsule", Assert.Single(m_scene.SceneObjects.transform.Cast<Transform>()).name);
        }

        [Fact]
        public void InSimulationADraggedMobilePartFollowsThePointerAndTheManipulatorReportsTheGrabAndTheReleaseWhileAFixedPartStays()
        {
            SceneJobTests.OpenNewProject(m_scene);
            Transform l_crate = SceneJobTests.Primitive(m_scene, Vector3.zero, "CUBE");
            Transform l_stand = SceneJobTests.Primitive(m_scene, new Vector3(0, -2, 0), "CUBE");
            // 6 m in front of the camera shown in SIMULATION (the avatar's, at the users' origin looking along +z).
            l_crate.position = new Vector3(0, 0, 6);
            l_stand.position = new Vector3(0, -2, 6);
            foreach (Transform l_part in new[] { l_crate, l_stand })
                m_scene.Application.DataModel.GetEntityFromObject(l_part.gameObject).RefreshTransformHandler();
            SceneJobTests.Physicalise(m_scene, l_crate.gameObject, KinematicsManager.PartType.MOBILE);
            SceneJobTests.Physicalise(m_scene, l_stand.gameObject, KinematicsManager.PartType.FIXED);
            SceneJobTests.GoToSimulation(m_scene);
            XdeRigidBody l_body = l_crate.GetComponent<XdeRigidBody>(), l_standBody = l_stand.GetComponent<XdeRigidBody>();
            // The engine bodies are created over later steps; both client components must exist
            // before the parts can be grabbed.
            SceneJobTests.RunUntil(() => l_body.Component?.ClientComponent != null && l_standBody.Component?.ClientComponent != null);
            Assert.Equal(InteractiveTool.MANIPULATION, Tools.CurrentTool);
            var l_events = new List<bool>();
            // The manipulator's grab events are recorded in order: true on a grab and false on a
            // release.
            UnityEngine.Object.FindObjectOfType<DesktopCameraManipulatorTool>().GetComponentInChildren<DesktopCameraManipulator>().OnDragRigidbody += l_events.Add;
            Camera l_camera = m_scene.Application.SceneCameraManager.CameraSelector.DisplayedCamera.Camera;
            Vector3 l_start = l_crate.position, l_standStart = l_stand.position;
            // Pressed on the part, moved by 200,100 px, released: the part's position while held.
            Vector3 Drag(Transform p_part)
            {
                // Aims at the collider centre moved 0.5 m along -z, presses, moves the pointer by
                // (200, 100) px for two steps, reads the position while held, releases, then parks
                // the pointer at zero.
                Host.MousePosition(l_camera.WorldToScreenPoint(p_part.GetComponent<Collider>().bounds.center - new Vector3(0, 0, 0.5f)));
                Host.KeyDown(KeyCode.Mouse0);
                Host.Step();
                Host.MousePosition(Input.mousePosition + new Vector3(200, 100, 0));
                Host.Step(2);
                Vector3 l_held = p_part.position;
                Host.KeyUp(KeyCode.Mouse0);
                Host.Step();
                Host.MousePosition(Vector3.zero);
                Host.Step(2);
                return l_held;
            }

            Vector3 l_dragged = Drag(l_crate);
            Assert.Equal(new[] { true, false }, l_events);
            // The crate moved more than 0.5 m; its engine body sits within 1e-4 of the held
            // position, and after the release the transform still equals that position.
            Assert.True(Vector3.Distance(l_start, l_dragged) > 0.5f, l_dragged.ToString());
            Assert.True(Vector3.Distance(l_dragged, l_body.Component.ClientComponent.position.position) < 1e-4f);
            Assert.Equal(l_dragged, l_crate.position);

            // The engine holds a fixed part: no grab, it and its engine body stay.
            Assert.Equal(l_standStart, Drag(l_stand));
            // The list is unchanged from the crate's drag, so the fixed stand produced no grab or
            // release event.
            Assert.Equal(new[] { true, false }, l_events);
            Assert.Equal(l_standStart, l_stand.position);
            Assert.True(Vector3.Distance(l_standStart, l_standBody.Component.ClientComponent.position.position) < 1e-4f);
        }
    }
}

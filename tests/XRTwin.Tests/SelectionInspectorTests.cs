using System;
using System.IO;
using System.Linq;
using System.Threading;
using Battlehub.RTCommon;
using GARTATRO.RuntimeEditor;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityStandIn;
using Xunit;
using XRTwin.Data;
using XRTwin.Example;
using XRTwin.UI.Inspector;

namespace XRTwin.Tests
{
    /// <summary>
    /// Issue 46's jobs through the main scene and the pointer: a part selected by a click in the
    /// Scene window (or on its hierarchy row) and moved by the move handle, its row named, its
    /// inspector's header renaming, hiding and deleting it.
    /// </summary>
    public class SelectionInspectorTests : IDisposable
    {
        private readonly MainScene m_scene;

        public SelectionInspectorTests()
        {
            m_scene = SceneJobTests.Build(Path.Combine(Path.GetTempPath(), "xrtwin-selection-" + Guid.NewGuid().ToString("N")));
            SceneJobTests.OpenNewProject(m_scene);
        }

        public void Dispose() => SynchronizationContext.SetSynchronizationContext(null);

        private DataModel Model => m_scene.Application.DataModel;
        private static InspectorHeader Header => UnityEngine.Object.FindObjectsOfType<InspectorHeader>(true).Single();

        /// <summary>Two parts side by side in front of the camera, the pointer in the Scene window.</summary>
        private (Transform Left, Transform Right) TwoParts()
        {
            (Transform, Transform) l_parts = (SceneJobTests.Primitive(m_scene, Vector3.left), SceneJobTests.Primitive(m_scene, Vector3.right));
            SceneJobTests.EnterSceneWindow();
            return l_parts;
        }

        /// <summary>A click in the Scene window's corner, where no part is.</summary>
        private static void ClickOffTheParts()
        {
            Host.MousePosition(new Vector3(2, 2, 0));
            Host.Step();
            SceneJobTests.Click(UnityEngine.Object.FindObjectOfType<XRTwin.UI.Scene.XRSceneView>().gameObject);
        }

        private Vector3 Screen(Vector3 p_point) => m_scene.Application.SceneCameraManager.CameraSelector.DisplayedCamera.Camera.WorldToScreenPoint(p_point);

        private static GameObject SceneView => UnityEngine.Object.FindObjectOfType<XRTwin.UI.Scene.XRSceneView>().gameObject;

        private static void Pointer<T>(ExecuteEvents.EventFunction<T> p_event) where T : IEventSystemHandler =>
            ExecuteEvents.Execute(SceneView, new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left }, p_event);

        /// <summary>A click in the Scene window with the host's left button held through it (so the editor makes the window its active one).</summary>
        internal static void PressedClick()
        {
            Host.KeyDown(KeyCode.Mouse0);
            SceneJobTests.Click(SceneView);
            Host.KeyUp(KeyCode.Mouse0);
            Host.Step();
        }

        /// <summary>
        /// A user's drag in the Scene window: the left button pressed at p_from (the host's button, the
        /// window's pointer-down), the pointer moved to p_to over ten frames (the window's drag), released
        /// there (the host's button, the window's pointer-up).
        /// </summary>
        internal static void DragInTheSceneWindow(Vector3 p_from, Vector3 p_to)
        {
            Host.MousePosition(p_from);
            Host.KeyDown(KeyCode.Mouse0);
            Pointer<IPointerDownHandler>((p_handler, p_data) => p_handler.OnPointerDown((PointerEventData)p_data));
            Host.Step();
            for (int l_i = 1; l_i <= 10; l_i++)
            {
                Host.MousePosition(Vector3.Lerp(p_from, p_to, l_i / 10f));
                Pointer<IDragHandler>((p_handler, p_data) => p_handler.OnDrag((PointerEventData)p_data));
                Host.Step();
            }
            Host.KeyUp(KeyCode.Mouse0);
            Pointer<IPointerUpHandler>((p_handler, p_data) => p_handler.OnPointerUp((PointerEventData)p_data));
            Host.Step();
        }

        [Fact]
        public void AClickSelectsThePartUnderThePointerOrNothingAndTheMoveHandleMovesItKeptAfterReopen()
        {
            var (l_first, l_second) = TwoParts();

            NavigationSettingsTests.Pointer(m_scene, l_first.position, true);
            // The data model's selection, the editor's, and the part's row highlighted.
            Assert.Equal(new[] { Model.GetEntityFromObject(l_first.gameObject) }, Model.Selection.Entities);
            Assert.Equal(new[] { l_first.gameObject }, IOC.Resolve<IRTE>().Selection.gameObjects);
            Assert.Equal(new[] { true, false }, new[] { l_first, l_second }.Select(p_part => ((TreeViewItemDelegate)SceneJobTests.Row(m_scene, p_part.gameObject).ItemDelegate).IsSelected));
            ClickOffTheParts();
            Assert.Empty(Model.Selection.Entities);
            Assert.Empty(IOC.Resolve<IRTE>().Selection.gameObjects);

            NavigationSettingsTests.Pointer(m_scene, l_second.position, false);
            PressedClick();
            Assert.True(UnityEngine.Object.FindObjectOfType<XRTwin.UI.Scene.XRSceneView>().HandlesController.IsPositionHandleEnabled);
            // The move handle's x axis, 0.5 m from the part, dragged 0.5 m further along it.
            Vector3 l_moved = l_second.position + new Vector3(0.5f, 0, 0);
            DragInTheSceneWindow(Screen(l_second.position + new Vector3(0.5f, 0, 0)), Screen(l_moved + new Vector3(0.5f, 0, 0)));
            Assert.Equal(new[] { l_second.gameObject }, IOC.Resolve<IRTE>().Selection.gameObjects);
            SceneJobTests.SaveAndReopen(m_scene);

            Assert.Contains(m_scene.SceneObjects.transform.Cast<Transform>(), p_part => Vector3.Distance(p_part.position, l_moved) < 1e-4f);
        }

        [Fact]
        public void UnderTheRotateToolADragOnAHandleAxisTurnsThePartAboutItAndADragBesideTheHandlesBoxSelectsAsBefore()
        {
            var (l_left, l_right) = TwoParts();
            NavigationSettingsTests.Pointer(m_scene, l_right.position, false);
            PressedClick();
            m_scene.Application.OnExecuteCommand("rotate");
            Host.Step();

            Vector3 l_at = l_right.position;
            DragInTheSceneWindow(Screen(l_at + new Vector3(0, 0.5f, 0)), Screen(l_at + new Vector3(0, 1, 0)));
            Assert.Equal(l_at, l_right.position);
            Assert.True(Vector3.Angle(Vector3.up, l_right.up) < 0.01f && Vector3.Angle(Vector3.forward, l_right.forward) > 10, l_right.eulerAngles.ToString());
            Quaternion l_turned = l_right.rotation;
            // Beside the handles: the selection tool's box, drawn around the left part's middle, holds the left part.
            Vector3 l_middle = Screen(l_left.GetComponentInChildren<Renderer>().bounds.center);
            DragInTheSceneWindow(l_middle + new Vector3(-20, 20, 0), l_middle + new Vector3(20, -20, 0));
            Assert.Equal(l_turned, l_right.rotation);
            Assert.Equal(new[] { l_left.gameObject }, IOC.Resolve<IRTE>().Selection.gameObjects);
        }

        [Fact]
        public void AClickOnAHierarchyRowSelectsItsEntityAndEachRowShowsItsEntitysName()
        {
            Transform l_part = SceneJobTests.Primitive(m_scene, Vector3.zero);
            AbstractTreeViewItem l_user = SceneJobTests.Tree.Rows.Single(p_row => p_row.Item is PlayerEntity);

            SceneJobTests.Click(l_user.gameObject);
            Assert.Equal(new[] { l_user.Item }, Model.Selection.Entities);
            SceneJobTests.Click(SceneJobTests.Row(m_scene, l_part.gameObject).gameObject);
            Assert.Equal(new[] { l_part.gameObject }, IOC.Resolve<IRTE>().Selection.gameObjects);

            Assert.Equal("Capsule", SceneJobTests.Row(m_scene, l_part.gameObject).Text);
            Assert.Equal(SceneJobTests.Tree.Rows.Select(p_row => ((Entity)p_row.Item).Name ?? ""), SceneJobTests.Tree.Rows.Select(p_row => p_row.Text));
        }

        [Fact]
        public void TheInspectorsHeaderRenamesHidesAndDeletesTheSelectedPartKeptAfterReopen()
        {
            var (l_kept, l_deleted) = TwoParts();
            NavigationSettingsTests.Pointer(m_scene, l_kept.position, true);
            Assert.True(Header.gameObject.activeSelf);
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<InspectorEditor>(true), p_editor => p_editor != Header && p_editor.gameObject.activeSelf);

            TMPro.TMP_InputField l_name = Header.transform.Find("m_stringEditor").GetComponent<StringEditor>().Input;
            Assert.Equal("Capsule", l_name.text);
            l_name.text = "Pump";
            l_name.onEndEdit.Invoke(l_name.text);
            Assert.Equal(("Pump", "Pump"), (l_kept.name, SceneJobTests.Row(m_scene, l_kept.gameObject).Text));
            SceneJobTests.Click(Header.transform.Find("m_isActiveEditor").gameObject);
            Assert.False(l_kept.gameObject.activeSelf);
            NavigationSettingsTests.Pointer(m_scene, l_deleted.position, true);
            SceneJobTests.Click(Header.transform.Find("Delete").gameObject);
            Assert.Null(Model.GetEntityFromObject(l_deleted.gameObject));
            SceneJobTests.SaveAndReopen(m_scene);

            Transform l_part = Assert.Single(m_scene.SceneObjects.transform.Cast<Transform>());
            Assert.Equal("Pump", l_part.name);
            Assert.False(l_part.gameObject.activeSelf);
            // Shown again from its header.
            SceneJobTests.Click(SceneJobTests.Row(m_scene, l_part.gameObject).gameObject);
            SceneJobTests.Click(Header.transform.Find("m_isActiveEditor").gameObject);
            Assert.True(l_part.gameObject.activeSelf);
        }
    }
}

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
    /// Selection and inspector jobs through the main scene and the pointer: a part selected by a click in the
    /// Scene window (or on its hierarchy row) and moved by the move handle, its row named, its
    /// inspector's header renaming, hiding and deleting it; the handles under the editor's pivot
    /// mode and the camera's navigation.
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

        private static void Pointer<T>(ExecuteEvents.EventFunction<T> p_event, KeyCode p_button = KeyCode.Mouse0) where T : IEventSystemHandler =>
            ExecuteEvents.Execute(SceneView, new PointerEventData(EventSystem.current) { button = (PointerEventData.InputButton)(p_button - KeyCode.Mouse0) }, p_event);

        /// <summary>
        /// A user's click on p_part's row: the pointer moved from the Scene window into the hierarchy, the host's
        /// left button held through the row's click (so the editor makes the hierarchy its active window).
        /// </summary>
        internal static void ClickRow(MainScene p_scene, GameObject p_part)
        {
            Pointer<IPointerExitHandler>((p_handler, p_data) => p_handler.OnPointerExit((PointerEventData)p_data));
            ExecuteEvents.Execute<IPointerEnterHandler>(SceneJobTests.Tree.transform.parent.gameObject, new PointerEventData(EventSystem.current), (p_handler, p_data) => p_handler.OnPointerEnter((PointerEventData)p_data));
            Host.KeyDown(KeyCode.Mouse0);
            SceneJobTests.Click(SceneJobTests.Row(p_scene, p_part).gameObject);
            Host.KeyUp(KeyCode.Mouse0);
            Host.Step();
        }

        /// <summary>The pointer moved from the hierarchy into the Scene window's corner.</summary>
        private static void BackInTheSceneWindow()
        {
            ExecuteEvents.Execute<IPointerExitHandler>(SceneJobTests.Tree.transform.parent.gameObject, new PointerEventData(EventSystem.current), (p_handler, p_data) => p_handler.OnPointerExit((PointerEventData)p_data));
            SceneJobTests.EnterSceneWindow();
        }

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
        /// there (the host's button, the window's pointer-up). p_held keys are pressed before the button
        /// and let go before it.
        /// </summary>
        internal static void DragInTheSceneWindow(Vector3 p_from, Vector3 p_to, params KeyCode[] p_held) => DragInTheSceneWindow(KeyCode.Mouse0, p_from, p_to, p_held);

        /// <summary>The same drag with the host's button p_button (Mouse0, Mouse1 or Mouse2) and the window's events for it.</summary>
        private static void DragInTheSceneWindow(KeyCode p_button, Vector3 p_from, Vector3 p_to, params KeyCode[] p_held)
        {
            Host.MousePosition(p_from);
            foreach (KeyCode l_key in p_held)
                Host.KeyDown(l_key);
            if (p_held.Length > 0)
                Host.Step();
            Host.KeyDown(p_button);
            Pointer<IPointerDownHandler>((p_handler, p_data) => p_handler.OnPointerDown((PointerEventData)p_data), p_button);
            Host.Step();
            for (int l_i = 1; l_i <= 10; l_i++)
            {
                Host.MousePosition(Vector3.Lerp(p_from, p_to, l_i / 10f));
                Pointer<IDragHandler>((p_handler, p_data) => p_handler.OnDrag((PointerEventData)p_data), p_button);
                Host.Step();
            }
            foreach (KeyCode l_key in p_held)
                Host.KeyUp(l_key);
            if (p_held.Length > 0)
                Host.Step();
            Host.KeyUp(p_button);
            Pointer<IPointerUpHandler>((p_handler, p_data) => p_handler.OnPointerUp((PointerEventData)p_data), p_button);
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

        /// <summary>
        /// A part picked by a click on its row (the hierarchy the active window), then the first press in the
        /// Scene window: an Alt+left orbit and a middle-button pan keep it selected, and a drag on its move
        /// handle's x axis moves it along x by the pointer's 0.5 m (as the turned view shows it).
        /// </summary>
        [Fact]
        public void AfterARowClickAnAltOrbitAndAMiddlePanKeepThePartSelectedAndItsHandleDragsIt()
        {
            Transform l_part = SceneJobTests.Primitive(m_scene, Vector3.zero), l_camera = m_scene.Application.SceneCameraManager.CameraSelector.DisplayedCamera.Camera.transform;
            Vector3 l_corner = new Vector3(40, 40, 0), l_at = l_camera.position;
            Quaternion l_view = l_camera.rotation;

            ClickRow(m_scene, l_part.gameObject);
            BackInTheSceneWindow();
            DragInTheSceneWindow(l_corner, l_corner + new Vector3(120, 0, 0), KeyCode.LeftAlt);
            Assert.True(Quaternion.Angle(l_view, l_camera.rotation) > 5f);
            Assert.Equal(new[] { l_part.gameObject }, IOC.Resolve<IRTE>().Selection.gameObjects);
            ClickRow(m_scene, l_part.gameObject);
            BackInTheSceneWindow();
            l_at = l_camera.position;
            DragInTheSceneWindow(KeyCode.Mouse2, l_corner, l_corner + new Vector3(0, 100, 0));
            Assert.True(Vector3.Distance(l_at, l_camera.position) > 0.5f);
            Assert.Equal(new[] { l_part.gameObject }, IOC.Resolve<IRTE>().Selection.gameObjects);
            ClickRow(m_scene, l_part.gameObject);
            BackInTheSceneWindow();
            l_at = l_part.position;
            DragInTheSceneWindow(Screen(l_at + new Vector3(0.5f, 0, 0)), Screen(l_at + new Vector3(1, 0, 0)));

            Assert.Equal(0.5f, l_part.position.x - l_at.x, 1);
            Assert.Equal((l_at.y, l_at.z), (l_part.position.y, l_part.position.z));
        }

        /// <summary>
        /// The first physical part selected since the start, clicked in the Scene window in SIMULATION (the top
        /// bar's Play; the desktop manipulator switched off by its toggle), where the inspector is closed: it is
        /// selected and no exception is logged.
        /// </summary>
        [Fact]
        public void APhysicalPartSelectedInSimulationWhereTheInspectorIsClosedLogsNoError()
        {
            Transform l_part = SceneJobTests.Primitive(m_scene, Vector3.zero);
            // The new part, selected, left for none before it is physicalised (its physics panel never shown).
            SceneJobTests.EnterSceneWindow();
            ClickOffTheParts();
            SceneJobTests.Physicalise(m_scene, l_part.gameObject, RalmeTor.Studio.KinematicsManager.PartType.MOBILE);
            SceneJobTests.Save(m_scene);
            SceneJobTests.Click(m_scene.TopBar.PlayButton.gameObject);
            SceneJobTests.RunUntil(() => m_scene.Application.CurrentMode == XRApplicationMode.SIMULATION && !m_scene.Application.ApplicationModeMachine.Processing);
            SceneJobTests.Click(m_scene.TopBar.transform.parent.Find("ToolBar/m_toggle").gameObject);
            SceneJobTests.InFrontOfTheCamera(m_scene, l_part, Vector3.zero);
            NavigationSettingsTests.Pointer(m_scene, l_part.position, true);

            Assert.Equal(new[] { l_part.gameObject }, IOC.Resolve<IRTE>().Selection.gameObjects);
            Assert.DoesNotContain(Debug.Logs, p_log => p_log.Type == LogType.Exception);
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

        /// <summary>
        /// The handles under the editor's pivot mode and the camera's navigation: a point cloud far from
        /// its transform (a .pts, its points around (150.5, 0.5, 4.5), the recentring declined), selected
        /// by a click on its row and panned into view (the first press in the Scene window keeping it
        /// selected), has its handle at its points' centre; an Alt+left drag on the handle's axis (Alt
        /// let go before the button) turns the camera only, the cloud staying where it was and selected;
        /// a drag there moves it, kept after the reopen.
        /// </summary>
        [Fact]
        public void AFarPointCloudsHandleStandsAtItsCentreWhereAnAltDragOnlyOrbitsAndADragMovesItKeptAfterReopen()
        {
            string l_file = Path.Combine(Path.GetTempPath(), "xrtwin-far-" + Guid.NewGuid().ToString("N") + ".pts");
            File.WriteAllLines(l_file, new[] { "8" }.Concat(Enumerable.Range(0, 8).Select(p_corner => $"{150 + p_corner % 2} {p_corner / 2 % 2} {4 + p_corner / 4} 200 255 0 0")));
            m_scene.Application.CommandHandlers.OfType<ResourceController>().Single().Import(l_file);
            SceneJobTests.RunUntil(() => Model.Entities.OfType<PointCloudEntity>().Any() && !UnityEngine.Object.FindObjectsOfType<ProgressDialog>().Any());
            SessionViewer.ClickButton(m_scene.Application.WindowManager.ActiveWindowGameObject.GetComponent<Dialog>(), "m_cancelButton");
            Transform l_cloud = Model.Entities.OfType<PointCloudEntity>().Single().ScenePart.transform;
            ClickRow(m_scene, l_cloud.gameObject);
            BackInTheSceneWindow();
            // Middle-button drags to the left until the cloud is in the view's middle.
            Vector3 l_centre = new Vector3(150.5f, 0.5f, 4.5f);
            for (int l_drags = 0; Screen(l_centre).x > UnityEngine.Screen.width / 2; l_drags++)
            {
                Assert.True(l_drags < 20, "the view pans");
                Host.MousePosition(new Vector3(1500, 500, 0));
                Host.Step();
                Host.KeyDown(KeyCode.Mouse2);
                Pointer<IPointerDownHandler>((p_handler, p_data) => p_handler.OnPointerDown((PointerEventData)p_data), KeyCode.Mouse2);
                for (int l_i = 1; l_i <= 10 && Screen(l_centre).x > UnityEngine.Screen.width / 2; l_i++)
                {
                    Host.MousePosition(new Vector3(1500 - 100 * l_i, 500, 0));
                    Pointer<IDragHandler>((p_handler, p_data) => p_handler.OnDrag((PointerEventData)p_data), KeyCode.Mouse2);
                    Host.Step();
                }
                Host.KeyUp(KeyCode.Mouse2);
                Pointer<IPointerUpHandler>((p_handler, p_data) => p_handler.OnPointerUp((PointerEventData)p_data), KeyCode.Mouse2);
                Host.Step();
            }

            Transform l_camera = m_scene.Application.SceneCameraManager.CameraSelector.DisplayedCamera.Camera.transform;
            Quaternion l_view = l_camera.rotation;
            DragInTheSceneWindow(Screen(l_centre + Vector3.right), Screen(l_centre + 2 * Vector3.right), KeyCode.LeftAlt);
            Assert.True(Quaternion.Angle(l_view, l_camera.rotation) > 5f);
            Assert.Equal(Vector3.zero, l_cloud.position);
            Assert.Equal(new[] { l_cloud.gameObject }, IOC.Resolve<IRTE>().Selection.gameObjects);
            DragInTheSceneWindow(Screen(l_centre + Vector3.right), Screen(l_centre + 2 * Vector3.right));
            SceneJobTests.SaveAndReopen(m_scene);
            Host.Step();

            PointCloudEntity l_reopened = Model.Entities.OfType<PointCloudEntity>().Single();
            Assert.True(Vector3.Distance(l_centre + Vector3.right, l_reopened.TransformHandler.GetBounds(l_reopened).center) < 0.05f, l_reopened.ScenePart.transform.position.ToString());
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
            SessionViewer.Type(l_name, "Pump");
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

/*
 * Drives a PositionHandle through a simulated mouse drag and checks which objects it moves.
 * MainEditor supplies the selection, and SceneWindow exposes a chosen camera to the handles.
 * ObjectHandlesController receives the handle by reflection. InitTransformHandles targets the
 * selection, SetForcedTargets overrides it, and the host's mouse and key calls with Step frames
 * perform the drag. Clearing the forced targets returns the handle to the selection, and
 * destroying the editor is expected to unregister IRTE.
 */
using System.Collections.Generic;
using Battlehub.RTCommon;
using Battlehub.RTHandles;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityStandIn;
using Xunit;

namespace GARTATRO.RuntimeEditor.Tests
{
    public class HandlesTests
    {
        /// <summary>A scene window showing its camera.</summary>
        private class SceneWindow : RuntimeWindow
        {
            public Camera Shown;
            /// <summary>
            /// The handles project through this camera, so Shown must be set before any drag.
            /// </summary>
            public override Camera Camera => Shown;
        }

        [Fact]
        public void HandlesFollowTheSelectionUnlessForcedAndReportDrags()
        {
            var editor = new GameObject("Editor").AddComponent<MainEditor>();
            var selected = new GameObject("selected");
            var plane = new GameObject("CuttingPlane");
            plane.transform.position = new Vector3(0, 0, 5);
            // The selection is set before InitTransformHandles, which reads it to pick the
            // handle's targets.
            editor.Selection.gameObjects = new[] { selected };
            var window = new GameObject("Scene").AddComponent<SceneWindow>();
            window.Shown = new GameObject("Camera").AddComponent<Camera>();
            var controller = window.gameObject.AddComponent<ObjectHandlesController>();
            var position = TestUtil.Child(window.gameObject, "Position").AddComponent<PositionHandle>();
            TestUtil.Set(controller, "m_positionHandle", position);
            var events = new List<string>();
            controller.DragStarted += () => events.Add("started");
            controller.DragEnded += () => events.Add("ended");

            controller.InitTransformHandles();
            Assert.Equal(new[] { selected.transform }, position.Targets);

            // The pointer in the window, pressed on the handle's x axis 0.5 m from the plane, moved 1 m further along it.
            controller.SetForcedTargets(new[] { plane.transform });
            // Marks the pointer as inside the scene window before any mouse input arrives.
            ExecuteEvents.Execute<IPointerEnterHandler>(window.gameObject, new PointerEventData(null), (p_handler, p_data) => p_handler.OnPointerEnter((PointerEventData)p_data));
            Host.MousePosition(window.Shown.WorldToScreenPoint(new Vector3(0.5f, 0, 5)));
            // Press, move and release each take their own Step, so the handle sees the button
            // down, a drag and the button up in separate frames.
            Host.KeyDown(KeyCode.Mouse0);
            Host.Step();
            Host.MousePosition(window.Shown.WorldToScreenPoint(new Vector3(1.5f, 0, 5)));
            Host.Step();
            Host.KeyUp(KeyCode.Mouse0);
            Host.Step();
            // The plane starts at (0, 0, 5), and the drag moves 1 m along x, giving (1, 0, 5). A
            // tolerance is used because the points pass through screen projection; the message
            // shows the actual position.
            Assert.True(Vector3.Distance(new Vector3(1, 0, 5), plane.transform.position) < 1e-4f, plane.transform.position.ToString());
            // The selected object stays put because forced targets replace the selection rather
            // than adding to it.
            Assert.Equal(Vector3.zero, selected.transform.position);
            Assert.Equal(new[] { "started", "ended" }, events);

            controller.SetForcedTargets(null);
            Assert.Equal(new[] { selected.transform }, position.Targets);
            Object.DestroyImmediate(window.gameObject);
            Object.DestroyImmediate(editor.gameObject);
            // Destroying the MainEditor is expected to clear its IRTE registration, so no stale
            // editor leaks into later tests.
            Assert.Null(IOC.Resolve<IRTE>());
        }
    }
}

using System.Collections.Generic;
using Battlehub.RTCommon;
using Battlehub.RTHandles;
using UnityEngine;
using Xunit;

namespace GARTATRO.RuntimeEditor.Tests
{
    public class HandlesTests
    {
        [Fact]
        public void HandlesFollowTheSelectionUnlessForcedAndReportDrags()
        {
            var editor = new GameObject("Editor").AddComponent<MainEditor>();
            var selected = new GameObject("selected");
            var plane = new GameObject("CuttingPlane");
            editor.Selection.gameObjects = new[] { selected };
            var controller = new GameObject("Handles").AddComponent<ObjectHandlesController>();
            var position = new GameObject("Position").AddComponent<BaseHandle>();
            TestUtil.Set(controller, "m_positionHandle", position);
            var events = new List<string>();
            controller.DragStarted += () => events.Add("started");
            controller.DragEnded += () => events.Add("ended");

            controller.InitTransformHandles();
            Assert.Equal(new[] { selected.transform }, position.Targets);

            controller.SetForcedTargets(new[] { plane.transform });
            position.BeginDragging();
            position.DragBy(Vector3.up);
            position.EndDragging();
            Assert.Equal(Vector3.up, plane.transform.position);
            Assert.Equal(Vector3.zero, selected.transform.position);
            Assert.Equal(new[] { "started", "ended" }, events);

            controller.SetForcedTargets(null);
            Assert.Equal(new[] { selected.transform }, position.Targets);
            Object.DestroyImmediate(editor.gameObject);
            Assert.Null(IOC.Resolve<IRTE>());
        }
    }
}

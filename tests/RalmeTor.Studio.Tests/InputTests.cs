/*
 * Drives MouseManager from StudioStart's Preparation start by pointing the host's mouse at View
 * and stepping, then checks the main camera and ObjectManager's selection. The wheel test compares
 * MouseManager's distance with how far the camera moved along its forward axis. PointerDrag takes
 * a start point, an offset and a count, and a zero offset with a zero count stands for the click.
 * The drag tests run once over HelpPopup's collider and once over View, and the last test checks
 * the pitch after RecenterCameraButton.
 */
using System.Linq;
using RalmeTor.Studio.UI;
using UnityEngine;
using UnityStandIn;
using Xunit;
using Mode = RalmeTor.Studio.ApplicationManager.ApplicationMode;

namespace RalmeTor.Studio.Tests
{
    /// <summary>The 3D view's mouse (MouseManager) from the program's start: the wheel, and a drag or a click over an open popup.</summary>
    [Collection("Unity host")]
    public class InputTests : StudioStart
    {
        /// <summary>
        /// The tests rely on this screen point lying over the 3D view, since the drags from it
        /// orbit the camera and the click from it unselects.
        /// </summary>
        static readonly Vector3 View = new Vector3(1500, 800, 0);

        static Transform Camera => UnityEngine.Camera.main.transform;

        [Fact]
        public void TheWheelOverThe3DViewBringsTheCameraCloser()
        {
            Start(Mode.PREPARATION);
            var mouse = Find<MouseManager>();
            Host.MousePosition(View);
            Host.Step();
            float distance = mouse.distance;
            Vector3 position = Camera.position;

            Host.Wheel(2);
            Host.Step();

            // Each of the two wheel notches takes zoomSpeed * 0.2 of the distance: a distance of
            // 10 and a zoomSpeed of 1 give 10 - 2 * 1 * 10 * 0.2 = 6.
            float closer = distance - 2 * mouse.zoomSpeed * distance * 0.2f;
            Assert.Equal(closer, mouse.distance, 5);
            // The camera moved forward by exactly the distance it lost, and the cross product
            // below shows it did not move sideways.
            Assert.Equal(distance - closer, Vector3.Dot(Camera.position - position, Camera.forward), 4);
            Assert.True(Vector3.Cross(Camera.position - position, Camera.forward).magnitude < 1e-4f);
        }

        [Fact]
        public void ADragOrAClickOverAnOpenPopupLeavesTheCameraAndTheSelectionWhileOverThe3DViewTheyOrbitAndUnselect()
        {
            Start(Mode.PREPARATION);
            Transform part = Primitive(PrimitiveType.Cube);
            var help = Open<HelpPopup>("MainMenu");
            var box = help.GetComponent<BoxCollider2D>();
            // Offset plus 0.4 of the size stays inside the collider, whose edges lie half a size
            // from its centre; TransformPoint turns that point into world space.
            Vector3 overHelp = help.transform.TransformPoint(box.offset + 0.4f * box.size);
            Quaternion rotation = Camera.rotation;
            PointerDrag(overHelp, new Vector3(-20, 0, 0), 10);
            PointerDrag(overHelp, Vector3.zero, 0);
            Assert.Equal(rotation, Camera.rotation);
            Assert.Same(part, Find<ObjectManager>().CurrentTarget);
            // The pointer events over the popup logged no exception.
            Assert.Empty(Debug.Logs.Where(l => l.Type == LogType.Exception).Select(l => l.Message));

            PointerDrag(View, new Vector3(100, 0, 0), 10);
            // A 100-pixel horizontal drag over the view turns the camera about 25 degrees, give or
            // take one degree.
            Assert.Equal(25f, Quaternion.Angle(rotation, Camera.rotation), 1);
            Assert.Same(part, Find<ObjectManager>().CurrentTarget);
            PointerDrag(View, Vector3.zero, 0);
            // The click over the view, away from the cube, clears the selection that the drag left
            // in place.
            Assert.Null(Find<ObjectManager>().CurrentTarget);
        }

        // The camera dragged to look up (eulerAngles.x then reads 315), PreparationMenu's RecenterCameraButton with nothing
        // selected, then a small drag down: the camera turns by 1.2 degrees instead of snapping to look down
        [Fact]
        public void ACameraLookingUpKeepsItsPitchAfterARecenterAndADrag()
        {
            Start(Mode.PREPARATION);
            PointerDrag(View, new Vector3(0, 500, 0), 10);
            Assert.Equal(315, Camera.eulerAngles.x, 2);
            StudioScenes.Click("GUI/PreparationMenu/EditButtons/RecenterCameraButton");
            PointerDrag(View, new Vector3(0, -10, 0), 1);
            Assert.Equal(316.2f, Camera.eulerAngles.x, 2);
        }
    }
}

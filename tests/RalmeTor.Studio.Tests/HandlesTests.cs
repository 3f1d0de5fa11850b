using UnityEngine;
using UnityStandIn;
using Xunit;
using Mode = RalmeTor.Studio.ApplicationManager.ApplicationMode;

namespace RalmeTor.Studio.Tests
{
    /// <summary>
    /// The selected part's handles picked and dragged by the pointer, as MouseManager hands a press
    /// to RuntimeGizmoManager, in each manipulation mode the Preparation menu's buttons switch to;
    /// its undo button reverts the move and the turn; a press beside the handles orbits.
    /// </summary>
    [Collection("Unity host")]
    public class HandlesTests : StudioStart
    {
        [Fact]
        public void ADragOnAHandleMovesTurnsOrScalesThePartAlongItsAxisAndTheMenusRevertUndoesIt()
        {
            Start(Mode.PREPARATION);
            Transform cube = Primitive(PrimitiveType.Cube);
            Camera camera = Camera.main;
            Vector3 seen = camera.transform.position;
            // A point on a handle (a tenth of the camera's 2 m along its axis); 100 px of the 234 px
            // handle (0.5 m) is 0.21 m, 24 degrees or 0.43 added to the scale (the cube's is 0.1), in the settings' steps (0.1, 5, 0.1).
            Vector3 OnHandle(Vector3 p_axis) => camera.WorldToScreenPoint(cube.position + p_axis * 0.2f);

            PointerDrag(OnHandle(Vector3.right), new Vector3(100, 0, 0), 10);
            Assert.Equal(new Vector3(0.2f, 0, 0), cube.position);
            Assert.Equal(seen, camera.transform.position);
            StudioScenes.Click("GUI/PreparationMenu/EditButtons/UndoButton");
            Assert.Equal(Vector3.zero, cube.position);

            StudioScenes.Click("GUI/PreparationMenu/ManipulationButtons/RotationButton");
            PointerDrag(OnHandle(Vector3.up), new Vector3(0, 100, 0), 10);
            Assert.True(Quaternion.Angle(Quaternion.Euler(0, 20, 0), cube.rotation) < 0.01f, cube.rotation.eulerAngles.ToString());
            StudioScenes.Click("GUI/PreparationMenu/EditButtons/UndoButton");
            Assert.True(Quaternion.Angle(Quaternion.identity, cube.rotation) < 0.01f, cube.rotation.eulerAngles.ToString());
            StudioScenes.Click("GUI/PreparationMenu/ManipulationButtons/ScaleButton");
            PointerDrag(OnHandle(Vector3.right), new Vector3(100, 0, 0), 10);
            Assert.Equal(new Vector3(0.5f, 0.1f, 0.1f), cube.localScale);

            PointerDrag(new Vector3(100, 100, 0), new Vector3(100, 0, 0), 10);
            Assert.Equal(new Vector3(0.5f, 0.1f, 0.1f), cube.localScale);
            Assert.NotEqual(seen, camera.transform.position);
        }
    }
}

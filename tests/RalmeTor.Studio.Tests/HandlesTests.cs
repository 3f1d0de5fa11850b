using RalmeTor.Studio.UI;
using UnityEngine;
using UnityStandIn;
using Xunit;
using Mode = RalmeTor.Studio.ApplicationManager.ApplicationMode;

namespace RalmeTor.Studio.Tests
{
    /// <summary>
    /// Issue 57's Studio job: the selected part's handles picked and dragged by the pointer, as
    /// MouseManager hands a press to RuntimeGizmoManager, in each manipulation mode the Preparation
    /// menu switches to; the menu's revert undoes the move; a press beside the handles orbits.
    /// </summary>
    public class HandlesTests : StudioStart
    {
        /// <summary>The left button pressed at p_from, moved by p_by in ten frames, released.</summary>
        private static void Drag(Vector3 p_from, Vector3 p_by)
        {
            Host.MousePosition(p_from);
            Host.Step();
            Host.KeyDown(KeyCode.Mouse0);
            Host.Step();
            for (int i = 1; i <= 10; i++)
            {
                Host.MousePosition(p_from + p_by * i / 10);
                Host.Step();
            }
            Host.KeyUp(KeyCode.Mouse0);
            Host.Step();
        }

        [Fact]
        public void ADragOnAHandleMovesTurnsOrScalesThePartAlongItsAxisAndTheMenusRevertUndoesIt()
        {
            Start(Mode.PREPARATION);
            Transform cube = Primitive(PrimitiveType.Cube);
            var menu = Find<PreparationMenu>();
            Camera camera = Camera.main;
            Vector3 seen = camera.transform.position;
            // A point on a handle (a tenth of the camera's 2 m along its axis); 100 px of the 234 px
            // handle (0.5 m) is 0.21 m, 24 degrees or 0.43 added to the scale (the cube's is 0.1), in the settings' steps (0.1, 5, 0.1).
            Vector3 OnHandle(Vector3 p_axis) => camera.WorldToScreenPoint(cube.position + p_axis * 0.2f);

            Drag(OnHandle(Vector3.right), new Vector3(100, 0, 0));
            Assert.Equal(new Vector3(0.2f, 0, 0), cube.position);
            Assert.Equal(seen, camera.transform.position);
            menu.OnRevertLastHistoryItem();
            Assert.Equal(Vector3.zero, cube.position);

            menu.OnSwitchManipulationMode((int)ObjectManager.ManipulationMode.ROTATION);
            Drag(OnHandle(Vector3.up), new Vector3(0, 100, 0));
            Assert.True(Quaternion.Angle(Quaternion.Euler(0, 20, 0), cube.rotation) < 0.01f, cube.rotation.eulerAngles.ToString());
            menu.OnRevertLastHistoryItem();
            menu.OnSwitchManipulationMode((int)ObjectManager.ManipulationMode.SCALE);
            Drag(OnHandle(Vector3.right), new Vector3(100, 0, 0));
            Assert.Equal(new Vector3(0.5f, 0.1f, 0.1f), cube.localScale);

            Drag(new Vector3(100, 100, 0), new Vector3(100, 0, 0));
            Assert.Equal(new Vector3(0.5f, 0.1f, 0.1f), cube.localScale);
            Assert.NotEqual(seen, camera.transform.position);
        }
    }
}

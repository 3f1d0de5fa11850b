/*
 * Checks small GARTATRO.Tools helpers: rect growth and vector swizzles, the GUI enabled and colour
 * stacks, and a Layout slider driven by GUI events posted to Host. The constructor calls
 * Host.Reset, so every test starts from the same engine state. The "engine" collection keeps xUnit
 * from running these tests in parallel with the others that share that host.
 */
using System.Collections.Generic;
using GARTATRO.Tools;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace GARTATRO.Tools.Tests
{
    [Collection("engine")]
    public class MathAndGuiTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so this reset runs before each one.
        /// </summary>
        public MathAndGuiTests() => Host.Reset();

        [Fact]
        public void Encapsulate_grows_a_rect_to_points_on_every_side()
        {
            var r = new Rect(0, 0, 2, 2);
            // Worked case: (0,0,2,2) spans x 0..2 and y 0..2; adding (-1,5) widens it to x -1..2,
            // y 0..5, then (4,-3) widens it to x -1..4, y -3..5, which is exactly
            // MinMaxRect(-1,-3,4,5).
            r = r.Encapsulate(new Vector2(-1, 5));
            r = r.Encapsulate(new Vector2(4, -3));
            Assert.Equal(Rect.MinMaxRect(-1, -3, 4, 5), r);
            // xz keeps x and z and zeroes y. Inverse takes each component's reciprocal: 1/2 = 0.5,
            // 1/-4 = -0.25, 1/0.5 = 2.
            Assert.Equal(new Vector3(1, 0, 3), new Vector3(1, 2, 3).xz());
            Assert.Equal(new Vector3(0.5f, -0.25f, 2), new Vector3(2, -4, 0.5f).Inverse());
        }

        [Fact]
        public void GUI_push_pop_restores_previous_values_and_ignores_an_unmatched_pop()
        {
            // Enabled is pushed false then true, so one pop returns to false and a second pop
            // returns to the value from before any push (true). The third pop has nothing left to
            // pop and changes nothing.
            GUI.PushEnabled(false);
            GUI.PushColor(Color.red);
            GUI.PushEnabled(true);
            Assert.True(UnityEngine.GUI.enabled);
            GUI.PopEnabled();
            Assert.False(UnityEngine.GUI.enabled);
            GUI.PopEnabled();
            GUI.PopEnabled();
            Assert.True(UnityEngine.GUI.enabled);
            // The colour stack is separate from the enabled stack, so a single pop undoes the red
            // push and restores white.
            GUI.PopColor();
            Assert.Equal(Color.white, UnityEngine.GUI.color);
        }

        // A window drawing one slider with Layout, as the runtime panels do in OnGUI.
        public class SliderPanel : MonoBehaviour
        {
            public float value = 1f;
            public List<float> seen = new List<float>();
            void OnGUI()
            {
                GUILayout.BeginArea(new Rect(0, 0, 104, 200));
                // The range is 0..10 with a step of 2, drawn in an area 104 pixels wide.
                value = Layout.FloatRangeField(value, 0f, 10f, 2f, GUILayout.Height(24));
                GUILayout.EndArea();
                seen.Add(value);
            }
        }

        [Fact]
        public void FloatRangeField_drag_snaps_to_steps_from_min()
        {
            var panel = new GameObject("panel").AddComponent<SliderPanel>();
            // The track is the box inset by 2 pixels: x 2..102. 55% across is x = 57.
            Host.GuiEvent(EventType.MouseDown, new Vector2(57, 10));
            Host.Step();
            Assert.Equal(6f, panel.value);
            // The field must leave GUI.backgroundColor as it found it after drawing.
            Assert.Equal(UnityEngine.Color.white, UnityEngine.GUI.backgroundColor);

            // The mouse is released before the drag arrives, so the drag moves nothing. At x = 90
            // it would otherwise give 8.8, which snaps to 8, but the value stays 6.
            Host.GuiEvent(EventType.MouseUp, new Vector2(90, 10));
            Host.GuiEvent(EventType.MouseDrag, new Vector2(90, 10));
            Host.Step();
            Assert.Equal(6f, panel.value);
        }
    }
}

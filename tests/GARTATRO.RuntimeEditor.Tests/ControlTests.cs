/*
 * Tests three UI pieces: UIControl.SetState turns a control's Selectables on or off and tints its
 * UITint graphics with named UIAppearance colours, Tooltip shows its panel on hover only when it
 * is enabled and has text, and GraphicsUtility.GetScreenScale grows in step with the point's depth
 * from the camera.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace GARTATRO.RuntimeEditor.Tests
{
    public class ControlTests
    {
        /// <summary>
        /// The name and the value are private fields, so they are set through TestUtil.Set.
        /// </summary>
        private static ColorInfo Color(string p_name, Color p_value)
        {
            var info = new ColorInfo();
            TestUtil.Set(info, "m_name", p_name);
            TestUtil.Set(info, "m_value", p_value);
            return info;
        }

        [Fact]
        public void SetStateGreysOutSelectablesAndTintsWithTheAppearanceColours()
        {
            var appearance = ScriptableObject.CreateInstance<UIAppearance>();
            // The control takes text_normal when enabled and text_disabled when disabled.
            appearance.Colors.AddRange(new[] { Color("text_normal", UnityEngine.Color.white), Color("text_disabled", UnityEngine.Color.gray) });
            var root = new GameObject("Activate");
            var button = TestUtil.Child(root, "Button").AddComponent<Button>();
            var label = TestUtil.Child(root, "Label").AddComponent<Image>();
            var tint = label.gameObject.AddComponent<UITint>();
            var control = root.AddComponent<UIControl>();
            TestUtil.Set(control, "m_tints", new[] { tint });

            // Gives the control the appearance whose colours SetState uses below.
            UIControl.InitControls(new List<UIControl> { control }, appearance);
            control.SetState(false);
            Assert.False(button.interactable);
            Assert.Equal(UnityEngine.Color.gray, label.color);

            control.SetState(true);
            Assert.True(button.interactable);
            Assert.Equal(UnityEngine.Color.white, label.color);
        }

        [Fact]
        public void TooltipShowsItsTextOnHoverOnlyWhenEnabledAndNotEmpty()
        {
            var panel = new GameObject("Panel");
            panel.SetActive(false);
            var label = TestUtil.Child(panel, "Text").AddComponent<TMPro.TextMeshProUGUI>();
            var go = new GameObject("Record");
            var tooltip = go.AddComponent<Tooltip>();
            TestUtil.Set(tooltip, "m_panel", panel);
            TestUtil.Set(tooltip, "m_label", label);

            // Text is still empty, so hovering leaves the panel hidden.
            tooltip.OnPointerEnter(null);
            Assert.False(panel.activeSelf);

            tooltip.Text = "Upgrade your licence to access this feature";
            tooltip.OnPointerEnter(null);
            Assert.True(panel.activeSelf);
            Assert.Equal(tooltip.Text, label.text);
            tooltip.OnPointerExit(null);

            // A disabled Tooltip ignores hover even though it has text.
            tooltip.enabled = false;
            tooltip.OnPointerEnter(null);
            Assert.False(panel.activeSelf);
        }

        [Fact]
        public void ScreenScaleGrowsWithDistanceSoGraphicsKeepTheirScreenSize()
        {
            var camera = new GameObject("Camera").AddComponent<Camera>();
            camera.fieldOfView = 90f;

            // With a 90° field of view, tan 45° is 1. The second point is 4 deep along the
            // camera's z axis, even though it sits 1 to the side.
            float near = GraphicsUtility.GetScreenScale(new Vector3(0f, 0f, 2f), camera);
            float far = GraphicsUtility.GetScreenScale(new Vector3(1f, 0f, 4f), camera);

            // 0.2 at depth 2 and 0.4 at depth 4: the scale follows depth along the view axis, not
            // the straight-line distance, which would be √17 for the second point.
            Assert.Equal(2f * 2f * 0.05f, near, 4);
            Assert.Equal(2f * near, far, 4);
        }
    }
}

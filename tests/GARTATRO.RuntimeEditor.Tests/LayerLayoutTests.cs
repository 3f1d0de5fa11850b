/*
 * Checks how LayerLayout moves a GameObject subtree between its configured layers. Layout()
 * creates the ScriptableObject and sets its three private layer fields by reflection. Each test
 * builds a root with children, one of them on a layer the layout does not configure, and checks
 * which objects each operation touches, inactive ones included.
 */
using UnityEngine;
using Xunit;

namespace GARTATRO.RuntimeEditor.Tests
{
    public class LayerLayoutTests
    {
        /// <summary>
        /// These are distinct layer indices; OTHER is deliberately none of the three configured
        /// ones.
        /// </summary>
        private const int DEFAULT = 0, IGNORE = 2, SELECTABLE = 8, OTHER = 5;

        private static LayerLayout Layout()
        {
            var layout = ScriptableObject.CreateInstance<LayerLayout>();
            TestUtil.Set(layout, "m_default", DEFAULT);
            TestUtil.Set(layout, "m_ignoreSelection", IGNORE);
            TestUtil.Set(layout, "m_selectable", SELECTABLE);
            return layout;
        }

        [Fact]
        public void SelectAndUnselectMoveOnlyDefaultLayerObjectsIncludingHiddenOnes()
        {
            var root = new GameObject("root");
            var hidden = TestUtil.Child(root, "hidden");
            hidden.SetActive(false);
            var other = TestUtil.Child(root, "other");
            other.layer = OTHER;
            LayerLayout layout = Layout();

            // Select moves only objects on the default layer to SELECTABLE, and it reaches the
            // inactive child too; the OTHER-layer child is left alone.
            layout.Select(root);
            Assert.Equal(new[] { SELECTABLE, SELECTABLE, OTHER }, new[] { root.layer, hidden.layer, other.layer });

            // Unselect returns those objects to DEFAULT and again leaves OTHER as it was.
            layout.Unselect(root);
            Assert.Equal(new[] { DEFAULT, DEFAULT, OTHER }, new[] { root.layer, hidden.layer, other.layer });
        }

        [Fact]
        public void IgnoreThenRestoreReturnsEveryObjectToDefault()
        {
            var root = new GameObject("root");
            var other = TestUtil.Child(root, "other");
            other.layer = OTHER;
            LayerLayout layout = Layout();

            // IgnoreSelection moves even the OTHER-layer child, unlike Select.
            layout.IgnoreSelection(root);
            Assert.Equal(IGNORE, other.layer);

            // RestoreSelection puts everything on DEFAULT, so the child's earlier layer 5 is not
            // remembered; it ends on 0.
            layout.RestoreSelection(root);
            Assert.Equal(new[] { DEFAULT, DEFAULT }, new[] { root.layer, other.layer });
        }
    }
}

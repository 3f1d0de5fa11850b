/*
 * Checks that SelectionController, through an ObjectHighlightService built on a LayerLayout, moves
 * selected objects to the selectable layer 9 and returns deselected ones to 0. MainEditor supplies
 * the shared Selection that the controller writes into. CanSelect switches selection off.
 */
using Battlehub.RTCommon;
using UnityEngine;
using Xunit;

namespace GARTATRO.RuntimeEditor.Tests
{
    public class SelectionTests
    {
        [Fact]
        public void SelectedObjectsAreHighlightedAndDeselectedOnesRestored()
        {
            var layout = ScriptableObject.CreateInstance<LayerLayout>();
            TestUtil.Set(layout, "m_default", 0);
            TestUtil.Set(layout, "m_selectable", 9);
            var editor = new GameObject("Editor").AddComponent<MainEditor>();
            var a = new GameObject("a");
            var b = new GameObject("b");
            var controller = new GameObject("Selection").AddComponent<SelectionController>();
            controller.HighlightService = new ObjectHighlightService(layout);

            controller.Select(new[] { a });
            // Passing true adds b to the existing selection, so both objects are highlighted.
            controller.Select(new[] { b }, true);
            Assert.Equal(new[] { 9, 9 }, new[] { a.layer, b.layer });

            // Without the flag the selection is replaced, and a goes back to layer 0.
            controller.Select(new[] { b });
            Assert.Equal(new[] { 0, 9 }, new[] { a.layer, b.layer });

            controller.CanSelect = false;
            // With CanSelect off, Select changes nothing and the editor's selection is still b.
            controller.Select(new[] { a });
            Assert.Equal(new[] { b }, editor.Selection.gameObjects);
            Object.DestroyImmediate(editor.gameObject);
        }
    }
}

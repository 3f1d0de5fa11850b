/*
 * Checks that WidgetToggle keeps exactly one child ToggleItem on and reports switches by index.
 * Create adds the items as children first and the WidgetToggle last, so the widget finds them when
 * it is added. The tests check that programmatic and clicked switches both raise
 * ToggleItemChanged, and that silent, repeated, out-of-range and non-interactable changes raise
 * nothing.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace GARTATRO.RuntimeEditor.Tests
{
    public class WidgetToggleTests
    {
        private static (WidgetToggle widget, ToggleItem[] items) Create(int p_count)
        {
            var root = new GameObject("Widget");
            var items = new ToggleItem[p_count];
            for (int i = 0; i < p_count; i++)
                items[i] = TestUtil.Child(root, "Item" + i).AddComponent<ToggleItem>();
            // Adding the widget after its items matters because Unity runs Awake at once for a
            // component added to an active object.
            return (root.AddComponent<WidgetToggle>(), items);
        }

        [Fact]
        public void SwitchingRaisesTheIndexAndMovesTheOnState()
        {
            var (widget, items) = Create(3);
            var raised = new List<int>();
            widget.ToggleItemChanged += raised.Add;

            widget.SetCurrentToggle(1);
            // A click on an item switches just as SetCurrentToggle does, raising its index 2.
            items[2].OnPointerClick(null);

            Assert.Equal(new[] { 1, 2 }, raised);
            Assert.Same(items[2], widget.GetCurrentToggleItem());
            Assert.Equal(new[] { false, false, true }, new[] { items[0].IsOn, items[1].IsOn, items[2].IsOn });
        }

        [Fact]
        public void SilentSameIndexOutOfRangeAndNonInteractableChangesRaiseNothing()
        {
            var (widget, items) = Create(3);
            var raised = new List<int>();
            widget.ToggleItemChanged += raised.Add;

            // The silent set selects item 2 without an event, so the next call finds index 2
            // already current.
            widget.SetCurrentToggleWhitoutNotify(2);
            widget.SetCurrentToggle(2);
            // Index 5 is out of range for three items; it is ignored and item 2 stays current.
            widget.SetCurrentToggle(5);
            widget.SetInteractableToggle(0, false);
            // A click on a non-interactable item is ignored.
            items[0].OnPointerClick(null);

            Assert.Empty(raised);
            Assert.Same(items[2], widget.GetCurrentToggleItem());
        }
    }
}

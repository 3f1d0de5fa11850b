/*
 * Checks BaseHierarchyController wiring a GameObjectItemModel to a TreeView. The controller's
 * constructor connects model and view, and expanding a row asks it for children. Drops are passed
 * on to the model as reparenting or sibling moves, and drops that would make a cycle are refused.
 * The last test shows a derived controller's filter only taking effect after a Refresh.
 */
using System.Linq;
using Battlehub.UIControls;
using UnityEngine;
using Xunit;

namespace GARTATRO.RuntimeEditor.Tests
{
    public class TreeViewTests
    {
        [Fact]
        public void TreeListsHierarchyAndReparentsOnDrop()
        {
            var a = new GameObject("A");
            var a1 = TestUtil.Child(a, "A1");
            var b = new GameObject("B");
            var model = new GameObjectItemModel(new[] { a, b });
            var view = new GameObject("Tree").AddComponent<TreeView>();
            var controller = new BaseHierarchyController<GameObject>(model, view);

            // A1 shows as a row only once A is expanded; unexpanded children are not listed.
            view.SetExpanded(a, true);
            Assert.Equal(new[] { "A", "A1", "B" }, view.Rows.Select(r => ((GameObject)r.Item).name));
            // Roots are at depth 0, so A1 is at 1.
            Assert.Equal(1, view.GetTreeViewItem(a1).Depth);

            // SetLastChild makes the root B the last child of A1.
            view.Drop(new object[] { b }, a1, ItemDropAction.SetLastChild);
            Assert.Same(a1.transform, b.transform.parent);

            // SetPrevSibling next to the root A makes A1 a root placed before A, and B moves along
            // under A1. Since A1 is not expanded, the rows are just A1 and A.
            view.Drop(new object[] { a1 }, a, ItemDropAction.SetPrevSibling);
            Assert.Null(a1.transform.parent);
            Assert.Equal(new[] { "A1", "A" }, view.Rows.Select(r => ((GameObject)r.Item).name));
        }

        [Fact]
        public void DropIntoOwnSubtreeIsRefused()
        {
            var a = new GameObject("A");
            var a1 = TestUtil.Child(a, "A1");
            var model = new GameObjectItemModel(new[] { a });
            var view = new GameObject("Tree").AddComponent<TreeView>();
            new BaseHierarchyController<GameObject>(model, view);

            // A cannot go into its own child A1; the drop is refused and the hierarchy stays
            // unchanged.
            view.Drop(new object[] { a }, a1, ItemDropAction.SetLastChild);

            Assert.Null(a.transform.parent);
            Assert.Same(a.transform, a1.transform.parent);
        }

        /// <summary>A derived controller whose rows depend on what its own constructor sets (XRTwin's hierarchy: its filter).</summary>
        private class HidingController : BaseHierarchyController<GameObject>
        {
            /// <summary>
            /// This is assigned only after the base constructor has returned, so anything the base
            /// constructor expands sees it as null.
            /// </summary>
            private readonly string m_hidden;

            public HidingController(IItemModel<GameObject> p_model, TreeView p_view, string p_hidden) : base(p_model, p_view) => m_hidden = p_hidden;

            public override void OnItemExpanding(object p_sender, VirtualizingItemExpandingArgs p_args)
            {
                base.OnItemExpanding(p_sender, p_args);
                // Filters the children the base filled in, dropping those whose names start with
                // m_hidden.
                p_args.Children = p_args.Children.Cast<GameObject>().Where(item => !item.name.StartsWith(m_hidden)).ToList();
            }
        }

        [Fact]
        public void DerivedControllerFillsTheViewOnceMade()
        {
            var model = new GameObjectItemModel(new[] { new GameObject("A"), new GameObject("B") });
            var view = new GameObject("Tree").AddComponent<TreeView>();

            new HidingController(model, view, "B");
            // Refresh rebuilds the rows now that m_hidden is set, so B is filtered out and only A
            // remains.
            view.Refresh();

            Assert.Equal(new[] { "A" }, view.Rows.Select(r => ((GameObject)r.Item).name));
        }
    }
}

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

            view.Expand(a);
            Assert.Equal(new[] { "A", "A1", "B" }, view.Rows.Select(r => ((GameObject)r.Item).name));
            Assert.Equal(1, view.GetTreeViewItem(a1).Depth);

            view.Drop(new object[] { b }, a1, ItemDropAction.SetLastChild);
            Assert.Same(a1.transform, b.transform.parent);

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

            view.Drop(new object[] { a }, a1, ItemDropAction.SetLastChild);

            Assert.Null(a.transform.parent);
            Assert.Same(a.transform, a1.transform.parent);
        }
    }
}

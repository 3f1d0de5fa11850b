/*
 * Checks that BaseGridViewController shows one cell per element of its model's Data and rebuilds
 * when Data is replaced. NameCell and NameGrid close the generic types over string. The cell
 * template and the grid stay inactive while the prefab and model are set, so activation finds both
 * in place.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace GARTATRO.RuntimeEditor.Tests
{
    public class GridTests
    {
        private class NameCell : GridViewItem<string> { }
        private class NameGrid : BaseGridViewController<string> { }

        [Fact]
        public void GridShowsOneCellPerItemAndRebuildsWhenDataChanges()
        {
            var cell = new GameObject("Cell");
            cell.SetActive(false);
            var prefab = cell.AddComponent<NameCell>();
            var go = new GameObject("Grid");
            go.SetActive(false);
            var grid = go.AddComponent<NameGrid>();
            TestUtil.Set(grid, "m_itemPrefab", prefab);
            grid.Model = new BaseGridItemModel<string> { Data = new[] { "replay1" } };
            // Activating the grid alone builds the cells; no explicit refresh call is made.
            go.SetActive(true);
            Assert.Equal(new[] { "replay1" }, grid.Items.Select(i => i.Item));

            // Assigning a new Data array is expected to trigger the rebuild by itself.
            grid.Model.Data = new[] { "replay1", "replay2" };
            Assert.Equal(new[] { "replay1", "replay2" }, grid.Items.Select(i => i.Item));
            // Two children means the old cell is reused or removed rather than left behind, and
            // the inactive template is not parented under the grid.
            Assert.Equal(2, go.transform.childCount);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Battlehub.UIControls;
using UnityEngine;
using UnityEngine.UI;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>One row of a TreeView: the item, its depth, whether it is expanded, its UI.</summary>
    public class TreeViewItem
    {
        public object Item;
        public int Indent;
        public bool IsExpanded;
        public TreeViewItemDelegate ItemDelegate;
    }

    /// <summary>UI of one tree row: selection and hover highlight.</summary>
    public class TreeViewItemDelegate : MonoBehaviour
    {
        [SerializeField] protected Graphic m_background;
        [SerializeField] protected Color m_normalColor = Color.clear;
        [SerializeField] protected Color m_selectedColor = new Color(0.2f, 0.4f, 0.8f, 1f);

        protected bool m_isSelected;

        public bool IsSelected => m_isSelected;

        public virtual void ShowSelection()
        {
            m_isSelected = true;
            SetBackground(m_selectedColor);
        }

        public virtual void HideSelection()
        {
            m_isSelected = false;
            SetBackground(m_normalColor);
        }

        public void SetHighlightColor(Color p_color) => SetBackground(p_color);

        private void SetBackground(Color p_color)
        {
            if (m_background != null)
                m_background.color = p_color;
        }
    }

    /// <summary>
    /// Shows a tree of items as rows (depth first, children of expanded items only). Its
    /// controller fills it through Expanding; Drop asks the controller to move items.
    /// </summary>
    public class TreeView : MonoBehaviour
    {
        [SerializeField] private TreeViewItemDelegate m_itemPrefab = null;
        [SerializeField] private Transform m_content = null;

        private readonly List<TreeViewItem> m_rows = new List<TreeViewItem>();
        private readonly HashSet<object> m_expanded = new HashSet<object>();
        private readonly List<object> m_selection = new List<object>();

        /// <summary>Asks for the children of an item (null: the roots).</summary>
        public event EventHandler<VirtualizingItemExpandingArgs> ItemExpanding;
        /// <summary>Items dropped on a target: (target, items, action).</summary>
        public event Action<object, object[], ItemDropAction> ItemDrop;
        public event EventHandler<ItemArgs> ItemEnter;
        public event EventHandler<ItemArgs> SelectionChanged;

        public IReadOnlyList<TreeViewItem> Rows => m_rows;
        public IReadOnlyList<object> SelectedItems => m_selection;

        public TreeViewItem GetTreeViewItem(object p_item) => m_rows.FirstOrDefault(r => Equals(r.Item, p_item));

        public bool IsExpanded(object p_item) => m_expanded.Contains(p_item);

        public void Expand(object p_item)
        {
            m_expanded.Add(p_item);
            Refresh();
        }

        public void Collapse(object p_item)
        {
            m_expanded.Remove(p_item);
            Refresh();
        }

        /// <summary>Rebuilds the rows from the controller's answer to ItemExpanding.</summary>
        public void Refresh()
        {
            foreach (TreeViewItem row in m_rows)
                if (row.ItemDelegate != null)
                    Destroy(row.ItemDelegate.gameObject);
            m_rows.Clear();
            AddRows(null, 0);
            m_selection.RemoveAll(item => GetTreeViewItem(item) == null);
            foreach (TreeViewItem row in m_rows)
                if (row.ItemDelegate != null && m_selection.Contains(row.Item))
                    row.ItemDelegate.ShowSelection();
        }

        private void AddRows(object p_parent, int p_indent)
        {
            var args = new VirtualizingItemExpandingArgs(p_parent);
            ItemExpanding?.Invoke(this, args);
            if (args.Children == null)
                return;
            foreach (object child in args.Children)
            {
                var row = new TreeViewItem { Item = child, Indent = p_indent, IsExpanded = m_expanded.Contains(child) };
                if (m_itemPrefab != null)
                    row.ItemDelegate = Instantiate(m_itemPrefab, m_content != null ? m_content : transform);
                m_rows.Add(row);
                if (row.IsExpanded)
                    AddRows(child, p_indent + 1);
            }
        }

        public void Select(params object[] p_items)
        {
            foreach (TreeViewItem row in m_rows)
                if (row.ItemDelegate != null)
                {
                    if (p_items.Contains(row.Item)) row.ItemDelegate.ShowSelection();
                    else row.ItemDelegate.HideSelection();
                }
            m_selection.Clear();
            m_selection.AddRange(p_items);
            SelectionChanged?.Invoke(this, new ItemArgs(p_items));
        }

        public void PointerEnter(object p_item) => ItemEnter?.Invoke(this, new ItemArgs(new[] { p_item }));

        /// <summary>Drops p_items on p_target (null: the root) with the given placement.</summary>
        public void Drop(object[] p_items, object p_target, ItemDropAction p_action) => ItemDrop?.Invoke(p_target, p_items, p_action);
    }
}

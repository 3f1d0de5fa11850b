using System;
using System.Collections.Generic;
using System.Linq;
using Battlehub.UIControls;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>The look of one tree row: selection and hover highlight.</summary>
    public interface IItemDelegate
    {
        void ShowSelection();
        void HideSelection();
        void SetHighlightColor(Color p_color);
    }

    /// <summary>Row state the tree view sets: depth in the tree and expansion.</summary>
    public class TreeViewItemData
    {
        public int Depth;
        public bool IsExpanded;
    }

    /// <summary>Default row look: a background coloured for selection and hover.</summary>
    public class TreeViewItemDelegate : MonoBehaviour, IItemDelegate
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
    /// One row of a TreeView: the item it shows, its text, its depth (indent) and expansion,
    /// whether it can be selected, and its look (ItemDelegate). A click on it is its tree's
    /// ItemClick.
    /// </summary>
    public abstract class AbstractTreeViewItem : MonoBehaviour, IPointerClickHandler
    {
        [SerializeField] private float m_indentWidth = 15f;
        [SerializeField] private RectTransform m_indented = null;
        [SerializeField] private TMP_Text m_text = null;

        protected TreeViewItemData m_treeViewItemData = new TreeViewItemData();
        private object m_item;

        public virtual object Item
        {
            get => m_item;
            set
            {
                m_item = value;
                UpdateIndent();
            }
        }

        public abstract IItemDelegate ItemDelegate { get; }
        public bool CanBeSelected { get; set; } = true;

        /// <summary>What the row shows of its item (its controller binds it: TreeView.ItemDataBinding).</summary>
        public string Text
        {
            get => m_text != null ? m_text.text : null;
            set { if (m_text != null) m_text.text = value; }
        }
        public int Depth => m_treeViewItemData.Depth;
        public bool IsExpanded => m_treeViewItemData.IsExpanded;

        private void Awake() => AwakeOverride();

        protected virtual void AwakeOverride() { }

        public void OnPointerClick(PointerEventData p_eventData) => GetComponentInParent<TreeView>()?.Click(this, p_eventData);

        internal void SetState(int p_depth, bool p_isExpanded)
        {
            m_treeViewItemData.Depth = p_depth;
            m_treeViewItemData.IsExpanded = p_isExpanded;
        }

        /// <summary>Moves the row's indented part right by Depth indent widths.</summary>
        protected void UpdateIndent()
        {
            if (m_indented == null)
                return;
            Vector2 offset = m_indented.offsetMin;
            offset.x = m_treeViewItemData.Depth * m_indentWidth;
            m_indented.offsetMin = offset;
        }
    }

    /// <summary>A row with a TreeViewItemDelegate look.</summary>
    public class TreeViewItem : AbstractTreeViewItem
    {
        [SerializeField] private TreeViewItemDelegate m_itemDelegate = null;

        public override IItemDelegate ItemDelegate => m_itemDelegate;
    }

    /// <summary>
    /// Shows a tree of items as rows (depth first, children of expanded items only), one row
    /// object each from m_itemPrefab. Its controller fills it through ItemExpanding and binds each
    /// row to its item through ItemDataBinding; Drop asks the controller to move items; a row
    /// clicked is ItemClick (its selection controller selects it).
    /// </summary>
    public class TreeView : MonoBehaviour
    {
        [SerializeField] private AbstractTreeViewItem m_itemPrefab = null;
        [SerializeField] private Transform m_content = null;

        private readonly List<AbstractTreeViewItem> m_rows = new List<AbstractTreeViewItem>();
        private readonly HashSet<object> m_expanded = new HashSet<object>();
        private readonly List<object> m_selection = new List<object>();

        /// <summary>Asks for the children of an item (null: the roots).</summary>
        public event EventHandler<VirtualizingItemExpandingArgs> ItemExpanding;
        /// <summary>Items dropped on a target: (target, items, action).</summary>
        public event Action<object, object[], ItemDropAction> ItemDrop;
        /// <summary>A row made for its item, to show it.</summary>
        public event Action<AbstractTreeViewItem> ItemDataBinding;
        public event EventHandler<ItemArgs> ItemEnter;
        public event EventHandler<ItemArgs> ItemClick;
        public event EventHandler<ItemArgs> SelectionChanged;

        public IReadOnlyList<AbstractTreeViewItem> Rows => m_rows;

        public AbstractTreeViewItem GetTreeViewItem(object p_item) => m_rows.FirstOrDefault(r => Equals(r.Item, p_item));

        public bool IsExpanded(object p_item) => m_expanded.Contains(p_item);

        public void Expand(object p_item)
        {
            m_expanded.Add(p_item);
            Refresh();
        }

        /// <summary>Rebuilds the rows from the controller's answer to ItemExpanding.</summary>
        public void Refresh()
        {
            foreach (AbstractTreeViewItem row in m_rows)
                DestroyImmediate(row.gameObject);
            m_rows.Clear();
            AddRows(null, 0);
            m_selection.RemoveAll(item => GetTreeViewItem(item) == null);
            foreach (AbstractTreeViewItem row in m_rows)
                if (m_selection.Contains(row.Item))
                    row.ItemDelegate?.ShowSelection();
        }

        private void AddRows(object p_parent, int p_depth)
        {
            var args = new VirtualizingItemExpandingArgs(p_parent);
            ItemExpanding?.Invoke(this, args);
            if (args.Children == null)
                return;
            foreach (object child in args.Children)
            {
                AbstractTreeViewItem row = m_itemPrefab != null
                    ? Instantiate(m_itemPrefab, m_content != null ? m_content : transform)
                    : new GameObject("TreeViewItem").AddComponent<TreeViewItem>();
                if (m_itemPrefab == null)
                    row.transform.SetParent(m_content != null ? m_content : transform, false);
                row.gameObject.SetActive(true);
                row.SetState(p_depth, m_expanded.Contains(child));
                row.Item = child;
                ItemDataBinding?.Invoke(row);
                m_rows.Add(row);
                if (row.IsExpanded)
                    AddRows(child, p_depth + 1);
            }
        }

        /// <summary>Selects the items whose rows can be selected.</summary>
        public void Select(params object[] p_items)
        {
            object[] selectable = p_items.Where(item => GetTreeViewItem(item)?.CanBeSelected ?? true).ToArray();
            foreach (AbstractTreeViewItem row in m_rows)
            {
                if (selectable.Contains(row.Item)) row.ItemDelegate?.ShowSelection();
                else row.ItemDelegate?.HideSelection();
            }
            m_selection.Clear();
            m_selection.AddRange(selectable);
            SelectionChanged?.Invoke(this, new ItemArgs(selectable));
        }

        /// <summary>A row clicked (with the pointer event: which button).</summary>
        public void Click(AbstractTreeViewItem p_row, PointerEventData p_eventData = null) => ItemClick?.Invoke(this, new ItemArgs(new[] { p_row.Item }, p_eventData));

        /// <summary>Drops p_items on p_target (null: the root) with the given placement.</summary>
        public void Drop(object[] p_items, object p_target, ItemDropAction p_action) => ItemDrop?.Invoke(p_target, p_items, p_action);
    }
}

using System;
using System.Collections;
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
    /// whether it can be selected, and its look (ItemDelegate). A click on it is its
    /// tree's ItemClick; its expander, shown while its item has children, expands and collapses
    /// it; dragged, then released over another row (or the tree's empty space), it is dropped there.
    /// </summary>
    public abstract class AbstractTreeViewItem : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler, IDragHandler, IPointerUpHandler
    {
        [SerializeField] private float m_indentWidth = 15f;
        [SerializeField] private RectTransform m_indented = null;
        [SerializeField] private TMP_Text m_text = null;
        [SerializeField] private Toggle m_expander = null;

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

        private TreeView Tree => GetComponentInParent<TreeView>();

        private void Awake()
        {
            if (m_expander != null)
                m_expander.onValueChanged.AddListener(p_isOn => Tree?.SetExpanded(Item, p_isOn));
            AwakeOverride();
        }

        protected virtual void AwakeOverride() { }

        public void OnPointerClick(PointerEventData p_eventData) => Tree?.Click(this, p_eventData);
        public void OnPointerEnter(PointerEventData p_eventData) => Tree?.PointerEnter(this);
        public void OnPointerExit(PointerEventData p_eventData) => Tree?.PointerExit(this);
        public void OnDrag(PointerEventData p_eventData) => Tree?.Drag(this);
        public void OnPointerUp(PointerEventData p_eventData) => Tree?.EndDrag();

        internal void SetState(int p_depth, bool p_hasChildren, bool p_isExpanded)
        {
            m_treeViewItemData.Depth = p_depth;
            m_treeViewItemData.IsExpanded = p_hasChildren && p_isExpanded;
            if (m_expander == null)
                return;
            m_expander.gameObject.SetActive(p_hasChildren);
            m_expander.SetIsOnWithoutNotify(IsExpanded);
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
    /// object each from m_itemPrefab. Its controller fills it through ItemExpanding (the roots'
    /// request starts from RootItems, which a handler may change or leave) and binds each row to
    /// its item through ItemDataBinding; Drop asks the controller to move items; a row clicked is
    /// ItemClick (its selection controller selects it, with the keys its input provider reports).
    /// Rows dragged (the selection, when the row is selected: the items CanDrag allows) and
    /// released over another row drop on it as its last children; released over the tree's empty
    /// space, they drop on no item (ItemDropAction.None).
    /// </summary>
    public class TreeView : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] private AbstractTreeViewItem m_itemPrefab = null;
        [SerializeField] private Transform m_content = null;

        private readonly List<AbstractTreeViewItem> m_rows = new List<AbstractTreeViewItem>();
        private readonly HashSet<object> m_expanded = new HashSet<object>();
        private readonly List<object> m_selection = new List<object>();
        private bool m_isPointerOver;
        private AbstractTreeViewItem m_pointerRow;
        private object[] m_dragged;
        private object m_lastClicked;

        /// <summary>The root items (its controller gives its model's).</summary>
        public Func<IEnumerable> RootItems { get; set; }
        /// <summary>Whether an item may be dragged, shown or not (its controller's answer); all may when unset.</summary>
        public Func<object, bool> CanDrag { get; set; }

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

        /// <summary>Expands or collapses p_item's row (its expander's toggle).</summary>
        public void SetExpanded(object p_item, bool p_isExpanded)
        {
            if (p_isExpanded)
                m_expanded.Add(p_item);
            else
                m_expanded.Remove(p_item);
            Refresh();
        }

        /// <summary>
        /// Rebuilds the rows from the controller's answer to ItemExpanding. Selected items without a
        /// row (under a collapsed row) stay selected: their rows show it once shown.
        /// </summary>
        public void Refresh()
        {
            foreach (AbstractTreeViewItem row in m_rows)
                DestroyImmediate(row.gameObject);
            m_rows.Clear();
            m_pointerRow = null;
            AddRows(Children(null, RootItems?.Invoke()), 0);
            foreach (AbstractTreeViewItem row in m_rows)
                if (m_selection.Contains(row.Item))
                    row.ItemDelegate?.ShowSelection();
        }

        /// <summary>The controller's answer to ItemExpanding for p_parent (null: the roots), starting from p_default.</summary>
        private IEnumerable Children(object p_parent, IEnumerable p_default = null)
        {
            var args = new VirtualizingItemExpandingArgs(p_parent) { Children = p_default };
            ItemExpanding?.Invoke(this, args);
            return args.Children;
        }

        private void AddRows(IEnumerable p_items, int p_depth)
        {
            if (p_items == null)
                return;
            foreach (object child in p_items)
            {
                AbstractTreeViewItem row = m_itemPrefab != null
                    ? Instantiate(m_itemPrefab, m_content != null ? m_content : transform)
                    : new GameObject("TreeViewItem").AddComponent<TreeViewItem>();
                if (m_itemPrefab == null)
                    row.transform.SetParent(m_content != null ? m_content : transform, false);
                row.gameObject.SetActive(true);
                List<object> children = Children(child)?.Cast<object>().ToList();
                row.SetState(p_depth, children?.Count > 0, m_expanded.Contains(child));
                row.Item = child;
                ItemDataBinding?.Invoke(row);
                m_rows.Add(row);
                if (row.IsExpanded)
                    AddRows(children, p_depth + 1);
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

        /// <summary>
        /// The selection a click on p_item makes, with the keys the tree's input provider reports
        /// held: its functional button (Ctrl) adds p_item to the selection or removes it, its second
        /// one (Shift) selects the rows from the last clicked one to p_item; else p_item alone.
        /// </summary>
        public object[] ClickSelection(object p_item)
        {
            VirtualizingItemsControlInputProvider input = GetComponent<VirtualizingItemsControlInputProvider>();
            int from = m_rows.FindIndex(row => Equals(row.Item, m_lastClicked)), to = m_rows.FindIndex(row => Equals(row.Item, p_item));
            m_lastClicked = p_item;
            if (input != null && input.IsFunctional2ButtonPressed && from >= 0 && to >= 0)
                return m_rows.Skip(Math.Min(from, to)).Take(Math.Abs(to - from) + 1).Select(row => row.Item).ToArray();
            if (input != null && input.IsFunctionalButtonPressed)
                return m_selection.Contains(p_item) ? m_selection.Where(item => !Equals(item, p_item)).ToArray() : m_selection.Append(p_item).ToArray();
            return new[] { p_item };
        }

        /// <summary>A row clicked (with the pointer event: which button).</summary>
        public void Click(AbstractTreeViewItem p_row, PointerEventData p_eventData = null) => ItemClick?.Invoke(this, new ItemArgs(new[] { p_row.Item }, p_eventData));

        /// <summary>Drops p_items on p_target (null: the root) with the given placement.</summary>
        public void Drop(object[] p_items, object p_target, ItemDropAction p_action) => ItemDrop?.Invoke(p_target, p_items, p_action);

        public void OnPointerEnter(PointerEventData p_eventData) => m_isPointerOver = true;

        public void OnPointerExit(PointerEventData p_eventData) => m_isPointerOver = false;

        internal void PointerEnter(AbstractTreeViewItem p_row) => m_pointerRow = p_row;

        internal void PointerExit(AbstractTreeViewItem p_row)
        {
            if (m_pointerRow == p_row)
                m_pointerRow = null;
        }

        /// <summary>p_row dragged: its drag takes the selection (what of it can be dragged) if it is selected, else its item alone.</summary>
        internal void Drag(AbstractTreeViewItem p_row)
        {
            bool Draggable(object item) => CanDrag?.Invoke(item) ?? true;
            if (m_dragged == null && Draggable(p_row.Item))
                m_dragged = m_selection.Contains(p_row.Item) ? m_selection.Where(Draggable).ToArray() : new[] { p_row.Item };
        }

        /// <summary>The pointer released: the dragged items dropped on the row under it, or on the tree's empty space.</summary>
        internal void EndDrag()
        {
            object[] items = m_dragged;
            m_dragged = null;
            if (items == null)
                return;
            if (m_pointerRow != null)
                Drop(items, m_pointerRow.Item, ItemDropAction.SetLastChild);
            else if (m_isPointerOver)
                Drop(items, null, ItemDropAction.None);
        }
    }
}

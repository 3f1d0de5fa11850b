using System.Collections.Generic;
using System.Linq;
using Battlehub.UIControls;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>
    /// Binds an item model to a TreeView: the view's rows follow the model (its roots are the
    /// model's, which the controller's answer for the roots may change), and dropping rows moves
    /// the items in the model (last child of the target, or before/after it). The view is filled
    /// by its first refresh, once the controller (a derived one included) is made.
    /// </summary>
    public class BaseHierarchyController<T> where T : class
    {
        protected readonly TreeView m_treeView;

        public BaseHierarchyController(IItemModel<T> p_model, TreeView p_treeView)
        {
            Model = p_model;
            m_treeView = p_treeView;
            m_treeView.RootItems = () => Model.GetChildren(null);
            m_treeView.ItemExpanding += OnItemExpanding;
            m_treeView.ItemDrop += (p_target, p_items, p_action) => MoveItems(p_target as T, p_items.Cast<T>().ToArray(), p_action);
            Model.Changed += m_treeView.Refresh;
        }

        public IItemModel<T> Model { get; }

        public virtual void OnItemExpanding(object p_sender, VirtualizingItemExpandingArgs p_args)
        {
            p_args.Children = Model.GetChildren(p_args.Item as T);
        }

        public virtual void MoveItems(T p_destination, T[] p_items, ItemDropAction p_action)
        {
            // An item cannot go into itself or its own subtree.
            if (p_destination != null && p_items.Any(item => IsAncestorOrSelf(item, p_destination)))
                return;
            foreach (T item in p_items)
            {
                Model.RemoveChildWithoutNotify(item, Model.GetParent(item));
                switch (p_action)
                {
                    case ItemDropAction.SetLastChild:
                        Model.AddChildWithoutNotify(item, p_destination);
                        break;
                    case ItemDropAction.SetPrevSibling:
                    case ItemDropAction.SetNextSibling:
                        T parent = p_destination == null ? null : Model.GetParent(p_destination);
                        List<T> siblings = Model.GetChildren(parent).ToList();
                        int index = siblings.IndexOf(p_destination);
                        if (p_action == ItemDropAction.SetNextSibling)
                            index++;
                        Model.InsertChildWithoutNotify(item, parent, index < 0 ? siblings.Count : index);
                        break;
                }
            }
            Model.Invalidate();
        }

        private bool IsAncestorOrSelf(T p_item, T p_node)
        {
            for (T node = p_node; node != null; node = Model.GetParent(node))
                if (node == p_item)
                    return true;
            return false;
        }
    }

    /// <summary>Hover and selection handling of a TreeView's rows: a row clicked is selected (Ctrl and Shift as the tree's ClickSelection says).</summary>
    public class BaseItemSelectionController
    {
        protected readonly TreeView treeView;

        public BaseItemSelectionController(TreeView p_treeView)
        {
            treeView = p_treeView;
            treeView.ItemEnter += OnItemEnter;
            treeView.ItemClick += OnItemClick;
        }

        public virtual void OnItemEnter(object p_sender, ItemArgs p_args) { }

        public virtual void OnItemClick(object p_sender, ItemArgs p_args) => treeView.Select(treeView.ClickSelection(p_args.Items[0]));
    }
}

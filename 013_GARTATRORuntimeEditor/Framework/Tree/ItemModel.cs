using System;
using System.Collections.Generic;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>
    /// A tree of items as a hierarchy view sees it. The *WithoutNotify edits change the tree
    /// silently; Invalidate then tells the views once.
    /// </summary>
    public interface IItemModel<T> where T : class
    {
        event Action Changed;
        /// <summary>Children of p_parent; the roots for null.</summary>
        IEnumerable<T> GetChildren(T p_parent);
        T GetParent(T p_item);
        void AddChildWithoutNotify(T p_child, T p_parent);
        void InsertChildWithoutNotify(T p_child, T p_parent, int p_index);
        void RemoveChildWithoutNotify(T p_child, T p_parent);
        void Invalidate();
    }
}

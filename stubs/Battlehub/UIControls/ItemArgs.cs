// Stand-in for Battlehub.UIControls' item-control event types (Battlehub Runtime Editor): the
// arguments its tree and list views hand to their handlers.
using System;
using System.Collections;

namespace Battlehub.UIControls
{
    /// <summary>Where dropped items go relative to the drop target.</summary>
    public enum ItemDropAction
    {
        None,
        SetLastChild,
        SetPrevSibling,
        SetNextSibling,
    }

    public class ItemArgs : EventArgs
    {
        public ItemArgs(object[] p_items)
        {
            Items = p_items;
        }

        public object[] Items { get; }
    }

    /// <summary>Raised before an item expands; handlers fill Children.</summary>
    public class VirtualizingItemExpandingArgs : EventArgs
    {
        public VirtualizingItemExpandingArgs(object p_item)
        {
            Item = p_item;
        }

        public object Item { get; }
        public IEnumerable Children { get; set; }
    }
}

// Stand-in for Battlehub.UIControls' item-control event types (Battlehub Runtime Editor): the
// arguments its tree and list views hand to their handlers.
using System;
using System.Collections;
using UnityEngine.EventSystems;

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
        public ItemArgs(object[] p_items, PointerEventData p_pointerEventData = null)
        {
            Items = p_items;
            PointerEventData = p_pointerEventData;
        }

        public object[] Items { get; }

        /// <summary>The pointer event that raised it (a click: which button), or null.</summary>
        public PointerEventData PointerEventData { get; }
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

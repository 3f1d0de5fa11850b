/*
 * Grid model over ReplayItemData that funnels each item's Deleted event into a single
 * argument-free ItemDeleted event.
 */
using GARTATRO.RuntimeEditor;
using System;
using System.Collections.Generic;

namespace XRTwin
{
    public class ReplayGridItemModel : BaseGridItemModel<ReplayItemData>
    {
        public event Action ItemDeleted;

        public override IEnumerable<ReplayItemData> Data
        {
            get
            {
                return base.Data;
            }

            set
            {
                // Detaches from the old items before replacing them, so a discarded item no longer
                // raises ItemDeleted and a reassigned item is not subscribed twice.
                UnsubscribeItems();
                base.Data = value;
                SubscribeItems();
            }
        }

        private void SubscribeItems()
        {
            // A null collection is allowed and leaves nothing subscribed.
            if (this.Data == null)
            {
                return;
            }

            foreach (var item in this.Data)
            {
                item.Deleted += OnItemDeleted;
            }
        }

        private void UnsubscribeItems()
        {
            if (this.Data == null)
            {
                return;
            }

            foreach (var item in this.Data)
            {
                item.Deleted -= OnItemDeleted;
            }
        }

        private void OnItemDeleted(ReplayItemData p_itemData)
        {
            this.ItemDeleted?.Invoke();
        }
    }
}

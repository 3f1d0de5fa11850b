/*
 * Shows one Entity as a tree view row. Setting Item copies the entity's depth into the row data,
 * or 0 when the delegate has indentation off, and copies whether the entity can be selected. While
 * enabled, the row listens to the delegate's UseIndentChanged, recomputes the depth on each change
 * and calls UpdateIndent to redraw.
 */
using GARTATRO.RuntimeEditor;
using UnityEngine;
using XRTwin.Data;

namespace XRTwin.UI
{
    public class EntityItem : AbstractTreeViewItem
    {
        [SerializeField]
        protected EntityItemDelegate m_itemDelegate;

        public override IItemDelegate ItemDelegate { get => m_itemDelegate; }

        public override object Item 
        { 
            get 
            { 
                return base.Item;
            }

            set
            {
                base.Item = value;

                if (value is Entity entity)
                {
                    // With indentation off, every entity reads depth 0, so the tree draws as a
                    // flat list.
                    m_treeViewItemData.Depth = m_itemDelegate.UseIndentation ? entity.Depth : 0;
                    CanBeSelected = entity.HierarchyConfiguration.canSelect;
                }
            }
        }


        private void OnEnable()
        {
            m_itemDelegate.UseIndentChanged += OnUseIndentationChanged;
        }

        private void OnDisable()
        {
            m_itemDelegate.UseIndentChanged -= OnUseIndentationChanged;
        }

        protected override void AwakeOverride()
        {
            base.AwakeOverride();
            // The setter raises UseIndentChanged only when the value actually changes, so this
            // fires only if indentation was off before.
            m_itemDelegate.UseIndentation = true;
        }

        private void OnUseIndentationChanged(bool p_value)
        {
            Entity entity = Item as Entity;
            if (entity != null)
                m_treeViewItemData.Depth = m_itemDelegate.UseIndentation ? entity.Depth : 0;

            UpdateIndent();
        }
    }
}

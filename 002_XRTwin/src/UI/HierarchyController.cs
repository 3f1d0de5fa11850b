/*
 * Runs the scene entity hierarchy. It blocks item expansion while the filter is active and sends
 * every drag-and-drop move through a ReparentAction. That action is given DoMoveItems, the model's
 * InsertChildWithoutNotify and Invalidate, so the actual move runs back through DoMoveItems.
 */
using Battlehub.UIControls;
using GARTATRO.RuntimeEditor;
using XRTwin.Data;

namespace XRTwin.UI
{
    public class HierarchyController : BaseHierarchyController<SceneEntity>
    {
        private XRFilterModel m_filter;
        private readonly ReparentAction m_reparentAction;

        public HierarchyController(IItemModel<SceneEntity> p_model, GARTATRO.RuntimeEditor.TreeView p_treeView, XRFilterModel p_filter) : base(p_model, p_treeView)
        {
            m_filter = p_filter;
            m_reparentAction = new ReparentAction(DoMoveItems, p_model.InsertChildWithoutNotify, p_model.Invalidate);
        }

        public override void OnItemExpanding(object p_sender, VirtualizingItemExpandingArgs p_args)
        {
            if (m_filter.IsActive)
                return;

            base.OnItemExpanding(p_sender, p_args);
        }


        public override void MoveItems(SceneEntity p_destination, SceneEntity[] p_items, ItemDropAction p_action)
        {
            m_reparentAction.Do(p_destination, p_items, p_action);
        }

        private void DoMoveItems(SceneEntity p_destination, SceneEntity[] p_items, ItemDropAction p_action)
        {
            // A drop with no action has an effect only when there is no destination. Each item
            // leaves its current parent and becomes a root without a per-item notification, and
            // then a single Invalidate refreshes the model. A None drop onto an entity does
            // nothing.
            if (p_action == ItemDropAction.None)
            {
                if (p_destination == null)
                {
                    foreach (SceneEntity entity in p_items)
                    {
                        Model.RemoveChildWithoutNotify(entity, Model.GetParent(entity));
                        Model.AddChildWithoutNotify(entity, null);
                    }

                    Model.Invalidate();
                }
                return;
            }

            base.MoveItems(p_destination, p_items, p_action);
        }
    }
}

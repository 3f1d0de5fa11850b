// XRTwin's own data-model code, missing from the first commit: the working-tree check the node and
// primitive commands run before creating an entity at the root of the tree.

namespace XRTwin.Data
{
    public partial class DataModel
    {
        private static readonly HierarchyOperator[] s_adding = { HierarchyOperator.CHILD_ENTERING_PARENT, HierarchyOperator.PARENT_ADDING_CHILD };

        /// <summary>The hierarchy rules of the working tree; without them every entity may be added.</summary>
        public HierarchyRuleSet HierarchyRules { get; set; }

        /// <summary>Whether a new entity of p_type may enter the root of the working tree; when not, the result says why.</summary>
        public ResultHolder CanAddEntityOfType(EntityType p_type)
        {
            if (HierarchyRules == null)
                return new ResultHolder(true);
            return HierarchyRules.EvaluateActions(p_type, m_root, s_adding);
        }
    }
}

/*
 * An asset holding an ordered list of hierarchy rules, used to check whether a parent-child
 * relationship is allowed for one or more operators. A rule whose Evaluate returns true counts as
 * a violation. The first violating rule in list order supplies the error message and tips of the
 * failed ResultHolder. The plural overloads check operators in turn and stop at the first failure.
 * Each pair of overloads takes either a child entity or only a child EntityType.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace XRTwin.Data
{
    [CreateAssetMenu(fileName = "Hierarchy RuleSet", menuName = "XRTwin/Library/Hierarchy RuleSet", order = 3)]
    public class HierarchyRuleSet : ScriptableObject
    {
        [SerializeField]
        private List<HierarchyRule> m_rules;
        public IEnumerable<HierarchyRule> Rules => m_rules;
        
        /// <summary>
        /// An empty operator list returns success.
        /// </summary>
        public ResultHolder EvaluateActions(Entity p_child, Entity p_parent, IEnumerable<HierarchyOperator> p_operators) {
            foreach (HierarchyOperator hierarchyOperator in p_operators)
            {
                var res = EvaluateAction(p_child, p_parent, hierarchyOperator);
                if (!res.Result) return res;
            }
            return new ResultHolder(true);
        }
        
        public ResultHolder EvaluateActions(EntityType p_childType, Entity p_parent, IEnumerable<HierarchyOperator> p_operators) {
            foreach (HierarchyOperator hierarchyOperator in p_operators)
            {
                var res = EvaluateAction(p_childType, p_parent, hierarchyOperator);
                if (!res.Result) return res;
            }
            return new ResultHolder(true);
        }

        public ResultHolder EvaluateAction(Entity p_child, Entity p_parent,
            HierarchyOperator p_operator) {
            // Only rules registered for this operator are tested; if none match, the result is
            // success.
            var rules = m_rules.Where(p_rule => p_rule.ruleOperator == p_operator);
            foreach (var rule in rules) {
                if (rule.Evaluate(p_child, p_parent)) {
                    return new ResultHolder(false) { 
                        Error = rule.m_violationMessage, 
                        Tips = rule.m_violationTips 
                    };
                }
            }

            return new ResultHolder(true);
        }
        
        public ResultHolder EvaluateAction(EntityType p_childType, Entity p_parent,
            HierarchyOperator p_operator) {
            var rules = m_rules.Where(p_rule => p_rule.ruleOperator == p_operator);
            foreach (var rule in rules) {
                if (rule.Evaluate(p_childType, p_parent)) {
                    return new ResultHolder(false) { 
                        Error = rule.m_violationMessage, 
                        Tips = rule.m_violationTips 
                    };
                }
            }

            return new ResultHolder(true);
        }

        /// <summary>
        /// The new rule is appended, so it is tested after all existing rules.
        /// </summary>
        public HierarchyRule CreateRule() {
            var res = new HierarchyRule();
            m_rules.Add(res);
            return res;
        }

        public bool RemoveRule(HierarchyRule p_environment) {
            return m_rules.Remove(p_environment);
        }

        /// <summary>
        /// The item is removed before it is inserted, so p_newIndex refers to the shortened list:
        /// moving index 0 to 2 in [A, B, C] gives [B, C, A]. The first violation wins, so
        /// reordering changes which message is reported.
        /// </summary>
        public void ReorderRule(int p_oldIndex, int p_newIndex) {
            var environment = m_rules[p_oldIndex];
            m_rules.RemoveAt(p_oldIndex);
            m_rules.Insert(p_newIndex, environment);
        }
    }
}

// XRTwin's own data-model code, missing from the first commit: the rules of the entity hierarchy
// (which entity may enter which parent, HierarchyRuleSet), the feature rules FeatureRuleFactory
// builds, and the result of a rule check.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace XRTwin.Data
{
    /// <summary>The outcome of a check; when it fails, Error says why and Tips what to do.</summary>
    public class ResultHolder
    {
        public bool Result { get; }
        public string Error { get; set; }
        public string Tips { get; set; }

        public ResultHolder(bool p_result)
        {
            Result = p_result;
        }
    }

    /// <summary>
    /// One forbidden hierarchy change: for its operator, a child whose type is in m_childTypes
    /// may not be joined to (or released from) a parent whose type is in m_parentTypes.
    /// Evaluate is true when the change breaks the rule.
    /// </summary>
    [Serializable]
    public class HierarchyRule
    {
        public HierarchyOperator ruleOperator;
        [SerializeField] private EntityType m_childTypes;
        [SerializeField] private EntityType m_parentTypes;
        public string m_violationMessage;
        public string m_violationTips;

        public bool Evaluate(Entity p_child, Entity p_parent) => Evaluate(p_child.EntityType, p_parent);

        public bool Evaluate(EntityType p_childType, Entity p_parent) =>
            (m_childTypes & p_childType) != 0 && p_parent != null && (m_parentTypes & p_parent.EntityType) != 0;
    }

    /// <summary>Features offered on an entity when all the conditions hold.</summary>
    public class FeaturesRule
    {
        public FeaturesRule(Feature[] p_features, List<IModelCondition> p_conditions)
        {
        }
    }

    public static class HierarchyRuleFactory
    {
        /// <summary>Whether an entity below p_entity (not itself) carries one of p_features.</summary>
        public static bool HasDescendantWithFeature(Entity p_entity, IEnumerable<Feature> p_features)
        {
            foreach (Entity l_child in p_entity.Children)
            {
                if (p_features.Any(l_child.HasFeature) || HasDescendantWithFeature(l_child, p_features))
                    return true;
            }
            return false;
        }
    }
}

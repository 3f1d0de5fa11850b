/*
 * Model condition that checks whether a feature is present on the entity, on any ancestor or on
 * any descendant, depending on its scope. m_hasFeature decides whether presence makes the
 * condition pass or fail. Any other scope gives false.
 */
using System;
using UnityEngine;

namespace XRTwin.Data
{
    [Serializable]
    public class FeatureCondition : IModelCondition
    {
        [SerializeField]
        private Scope m_scope;

        [SerializeField]
        private Feature m_feature;

        [SerializeField]
        private bool m_hasFeature;

        public Scope Scope => m_scope;

        public FeatureCondition(Scope p_scope, Feature p_feature, bool p_hasFeature)
        {
            m_scope = p_scope;
            m_feature = p_feature;
            m_hasFeature = p_hasFeature;
        }
        /// <summary>
        /// The default condition is SELF scope on IDENTITY with presence not wanted, so it passes
        /// only for entities that lack IDENTITY.
        /// </summary>
        public FeatureCondition()
        {
            m_scope = Scope.SELF;
            m_feature = Feature.IDENTITY;
            m_hasFeature = false;
        }

        public bool Evaluate(Entity p_entity)
        {
            switch (Scope)
            {
                case Scope.SELF:
                    // SELF compares presence directly: with m_hasFeature false, this passes
                    // exactly when the entity lacks the feature.
                    return p_entity.HasFeature(m_feature) == m_hasFeature;
                case Scope.PARENTS:
                    // Returns at the first ancestor holding the feature. Example:
                    // FeatureCondition(PARENTS, COMBINED, false) fails as soon as any ancestor is
                    // COMBINED and passes for an entity with no parents.
                    foreach (var parent in p_entity.GetAllParents())
                    {
                        if(parent.HasFeature(m_feature))
                            return m_hasFeature;
                    }
                    return !m_hasFeature;
                case Scope.CHILDREN:
                    // With m_hasFeature true, this means "some descendant has it". With false, it
                    // returns false at the first descendant holding it, so true only if no
                    // descendant has it or there are none.
                    foreach(var child in p_entity.GetDeepChildren())
                    {
                        if (child.HasFeature(m_feature))
                            return m_hasFeature;
                    }
                    return !m_hasFeature;
                default:
                    return false;
            }
        }
    }
}

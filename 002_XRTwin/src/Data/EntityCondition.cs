/*
 * Model condition that tests entity types against a flag set, on the entity itself, on its
 * ancestors or on its descendants, depending on its scope. m_hasType decides whether a match makes
 * the condition pass or fail. Any other scope evaluates to false.
 */
using System;
using UnityEngine;

namespace XRTwin.Data
{
    [Serializable]
    public class EntityCondition : IModelCondition
    {
        [SerializeField]
        private Scope m_scope;

        [SerializeField]
        private EntityType m_typeFlag;

        [SerializeField]
        private bool m_hasType;


        public Scope Scope => m_scope;

        public EntityCondition(Scope p_scope, EntityType p_typeFlag, bool hasType)
        {
            m_scope = p_scope;
            m_typeFlag = p_typeFlag;
            m_hasType = hasType;
        }
        /// <summary>
        /// With the empty default type set, SELF evaluation passes for any entity whose type value
        /// is nonzero, since HasFlag on an empty set is false for those.
        /// </summary>
        public EntityCondition()
        {
            m_scope = Scope.SELF;
            m_typeFlag = default;
            m_hasType = false;
        }

        public bool Evaluate(Entity p_entity)
        {
            switch (Scope)
            {
                case Scope.SELF:
                    // HasFlag asks whether all of the entity's type bits lie inside the configured
                    // set. Example: set NODE|MODEL and an entity of type MODEL give true, which
                    // equals m_hasType true, so the condition passes.
                    return m_typeFlag.HasFlag(p_entity.EntityType) == m_hasType;
                case Scope.PARENTS:
                    // Returns m_hasType at the first ancestor whose type is in the set; if none
                    // matches, or there are no parents, it returns the opposite.
                    foreach (var parent in p_entity.GetAllParents())
                    {
                        if (m_typeFlag.HasFlag(parent.EntityType))
                            return m_hasType;
                    }
                    return !m_hasType;
                case Scope.CHILDREN:
                    // With m_hasType true, this means "some descendant matches". With false, it
                    // returns false at the first descendant in the set, so true only if no
                    // descendant matches or there are none.
                    foreach (var child in p_entity.GetDeepChildren())
                    {
                        if(m_typeFlag.HasFlag(child.EntityType))
                            return m_hasType;
                    }
                    return !m_hasType;
                default:
                    return false;
            }
        }
    }
}

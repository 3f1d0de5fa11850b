/*
 * Model condition that passes for a rigid-body entity whose part type is in the configured
 * ActuatorRule flag set and which does not yet have the ACTUATOR feature. Because the rule is a
 * flag set, several part types can be accepted at once. It always checks the entity itself, in
 * SELF scope.
 */
using System;
using UnityEngine;
using static XRTwin.Data.Scope;
using RalmeTor.Studio;
using xde.dynamics;
using xde.csharp;
using xde.kinematics;

namespace XRTwin.Data
{
    [Serializable]
    public class ActuatorCondition : IModelCondition
    {
        [SerializeField]
        private ActuatorRule m_actuatorRule;

        /// <summary>
        /// Each member is a distinct bit, so rules combine with | and HasFlag tests membership;
        /// NONE is bit 1 rather than zero, so it is tested like any other type.
        /// </summary>
        [Flags]
        public enum ActuatorRule
        {
            NONE = 0b0000_0001,         // 1       
            MOBILE = 0b0000_0010,       // 2
            FIXED = 0b0000_0100,        // 4
            HINGE = 0b0000_1000,        // 8
            PRISMATIC = 0b0001_0000,    // 16
            MAPPED = 0b0010_0000,       // 32
            BALL = 0b0100_0000,         // 64
            HELICAL = 0b1000_0000       // 128
        }
        public ActuatorCondition(ActuatorRule p_actuatorRule)
        {
            m_actuatorRule = p_actuatorRule;
        }

        public ActuatorCondition()
        {
            m_actuatorRule = ActuatorRule.NONE;
        }

        public Scope Scope => SELF;

        public bool Evaluate(Entity p_entity)
        {
            if (p_entity is not RigidBodyEntity body) return false;
            // Maps the part type to an ActuatorRule by its name, so every part type name must
            // match a member here or Enum.Parse throws. Example: a part type printed as HINGE
            // parses to 8, and a rule of HINGE|PRISMATIC (24) contains it.
            var type = (ActuatorRule)Enum.Parse(typeof(ActuatorRule), body.RigidBodyHandler.PartType.ToString());
            if (m_actuatorRule.HasFlag(type) && !p_entity.HasFeature(Feature.ACTUATOR))
                return true;
            return false;
        }
    }
}

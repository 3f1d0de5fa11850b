/*
 * Holds a serialized configurator whose list of PhysicsState entries is keyed by PartType.
 * ApplyState forwards a requested part type to it, and OnValidate reapplies its current state
 * whenever Unity validates the component.
 */
using System;
using System.Collections.Generic;
using GARTATRO.Tools;
using UnityEngine;
using static RalmeTor.Studio.KinematicsManager;

namespace XRTwin
{
    public class PhysicsJointConfigurator : MonoBehaviour
    {
        [Serializable]
        public class PhysicsState : ConfigurationState<PartType>
        {
        }

        [Serializable]
        public class JointConfigurator : PrefabConfigurator<PartType>
        {
            [SerializeField] private List<PhysicsState> m_states;
            /// <summary>
            /// States exposes the serialized m_states list to the base configurator, so only
            /// entries added in the inspector can be applied.
            /// </summary>
            public override IEnumerable<IConfigurationState<PartType>> States => m_states;
        }

        [SerializeField] private JointConfigurator m_configurator;

        /// <summary>
        /// Reapplying CurrentState here keeps the configured prefab in step after inspector edits,
        /// without waiting for ApplyState to be called at runtime.
        /// </summary>
        private void OnValidate()
        {
            m_configurator.ApplyState(m_configurator.CurrentState);
        }

        public void ApplyState(PartType p_value)
        {
            m_configurator.ApplyState(p_value);
        }
    }
}

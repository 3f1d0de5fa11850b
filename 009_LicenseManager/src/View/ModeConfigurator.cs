/*
 * Switches a set of prefab configurations between a nodelock layout and a server layout. The
 * nested PrefabConfigurator exposes its inspector-edited list of states to the generic base, and
 * ApplyState forwards the chosen Mode to it; LicenseController calls ApplyState from
 * DisplayMachine and DisplayFloating.
 */
using System.Collections;
using System.Collections.Generic;
using GARTATRO.Tools;
using UnityEngine;

namespace LicenseManager.View
{
    public class ModeConfigurator : MonoBehaviour
    {
        public enum Mode
        {
            NODELOCK,
            SERVER
        }

        /// <summary>
        /// Empty subclass that fixes the generic argument to Mode so the state list holds a
        /// concrete serializable type.
        /// </summary>
        [System.Serializable]
        public class PrefabState : ConfigurationState<Mode>
        {
        }

        [System.Serializable]
        public class PrefabConfigurator : PrefabConfigurator<Mode>
        {
            [SerializeField]
            private List<PrefabState>	    m_states        = default;

            public override IEnumerable<IConfigurationState<Mode>>  States { get { return m_states; } }
        }

        #region Component

        [SerializeField]
        private PrefabConfigurator  m_configurator = default;

        #endregion

        #region MonoBehaviour

        /// <summary>
        /// Runs in the editor when inspector values change and re-applies the current state, so
        /// edits show at once.
        /// </summary>
        private void OnValidate()
        {
            m_configurator.ApplyState(m_configurator.CurrentState);
        }

        #endregion

        #region Interface

        public void ApplyState(Mode p_value)
        {
            m_configurator.ApplyState(p_value);
        }
        #endregion
    }
}

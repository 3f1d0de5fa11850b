/*
 * Switches visuals between NORMAL, WARNING and ERROR: a serialized list of per-state
 * configurations is handed to the generic base through States, and ApplyState forwards the
 * requested state. LicenseBanner and LicenseController call it whenever a license status or
 * message changes.
 */
using System.Collections;
using System.Collections.Generic;
using GARTATRO.Tools;
using UnityEngine;

namespace LicenseManager.View
{
    public class StatusConfigurator : MonoBehaviour
    {
        public enum State
        {
            NORMAL,
            WARNING,
            ERROR
        }

        /// <summary>
        /// Empty subclass that fixes the generic argument to State so the list holds a concrete
        /// serializable type.
        /// </summary>
        [System.Serializable]
        public class PrefabState : ConfigurationState<State>
        {
        }

        [System.Serializable]
        public class PrefabConfigurator : PrefabConfigurator<State>
        {
            [SerializeField]
            private List<PrefabState>	    m_states        = default;

            public override IEnumerable<IConfigurationState<State>>  States { get { return m_states; } }
        }

        #region Component

        [SerializeField]
        private PrefabConfigurator  m_configurator = default;

        #endregion

        #region MonoBehaviour

        /// <summary>
        /// Editor-time re-application of the current state after inspector edits.
        /// </summary>
        private void OnValidate()
        {
            m_configurator.ApplyState(m_configurator.CurrentState);
        }

        #endregion

        #region Interface

        public void ApplyState(State p_value)
        {
            m_configurator.ApplyState(p_value);
        }
        #endregion
    }
}

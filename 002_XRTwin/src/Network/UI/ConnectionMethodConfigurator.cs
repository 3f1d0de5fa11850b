/*
 * Drives a prefab's look from a ConnectionMethod value. A serializable nested configurator holds
 * the list of states edited in the inspector, and the component passes each requested value on to
 * it. It also reapplies the configurator's current state whenever the inspector validates.
 */
using GARTATRO.Tools;
using System.Collections.Generic;
using UnityEngine;

namespace XRTwin.Network.UI
{
    public class ConnectionMethodConfigurator : MonoBehaviour
    {
        [System.Serializable]
        public class NetworkState : ConfigurationState<ConnectionMethod>
        {

        }

        [System.Serializable]
        public class DialogConfigurator : PrefabConfigurator<ConnectionMethod>
        {
            [SerializeField]
            private List<NetworkState> m_states = null;

            /// <summary>
            /// Returns the inspector list itself rather than a copy, so edits to the list show
            /// through.
            /// </summary>
            public override IEnumerable<IConfigurationState<ConnectionMethod>> States => m_states;
        }

        #region Serialized Fields

        [SerializeField]
        private DialogConfigurator m_configurator;

        #endregion

        #region Unity Methods

        private void OnValidate()
        {
            m_configurator.ApplyState(m_configurator.CurrentState);
        }

        #endregion

        #region Methods

        /// <summary>
        /// CreateSessionDialog calls this with RELAY or IP_ADDRESS as its online toggle changes.
        /// </summary>
        public void ApplyState(ConnectionMethod p_value)
        {
            m_configurator.ApplyState(p_value);
        }

        #endregion
    }
}

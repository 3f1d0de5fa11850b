/*
 * Drives a prefab's look from a NetworkMode value. A serializable nested configurator holds the
 * list of states edited in the inspector and receives each requested value. It also reapplies its
 * current state on inspector validation.
 */
using GARTATRO.Tools;
using System.Collections.Generic;
using UnityEngine;

namespace XRTwin.Network.UI
{
    public class CreateSessionDialogConfigurator : MonoBehaviour
    {
        [System.Serializable]
        public class NetworkState : ConfigurationState<NetworkMode>
        {

        }

        [System.Serializable]
        public class DialogConfigurator : PrefabConfigurator<NetworkMode>
        {
            [SerializeField]
            private List<NetworkState> m_states = null;

            /// <summary>
            /// Returns the inspector list itself rather than a copy.
            /// </summary>
            public override IEnumerable<IConfigurationState<NetworkMode>> States => m_states;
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

        public void ApplyState(NetworkMode p_value)
        {
            // CreateSessionDialog calls this with CONNECTING, HOST or SOLO as a connection attempt
            // progresses or fails.
            m_configurator.ApplyState(p_value);
        }

        #endregion
    }
}

/*
 * Builds the inspector panel for a sensor on the selected scene entities, binding the pointer and
 * length editors to each entity's publisher handler rather than a subscriber handler. The remove
 * button passes the current selection to the webservice controller's RemoveWSSensor.
 * OnRestrictionChanged switches the component between the dark mode used while active and the
 * light mode used when deactivated.
 */
using System.Linq;
using Battlehub.Utils;
using GARTATRO.RuntimeEditor;
using UnityEngine;
using UnityEngine.UI;
using XRTwin.Data;

namespace XRTwin
{
    /// <summary>
    /// Inspector component for defining WebService sensor state
    /// </summary>
    public class WSSensorComponent : UI.Inspector.InspectorEditor
    {
        [SerializeField]
        private XRApplication     m_application;
        
        [SerializeField] 
        private Button m_openContextMenu;

        [SerializeField] 
        private Button m_removeComponent;
        [SerializeField] 
        private ComponentBehaviour m_componentBehaviour;

        [Header("Sensor")] 
        [SerializeField] 
        private GameObject m_sensor;

        [SerializeField] 
        private StringEditor m_sensorPointer;

        [SerializeField] 
        private FloatEditor m_sensorLength;
        
        private int                  m_index;
        private SceneEntity[]        m_entities;

        private NetworkPublisherHandler[] m_pubHandler;

        // Webservice
        private WebserviceController m_webserviceController;

        /// <summary>
        /// Entities were selected in the treeview and the inspector populates data
        /// </summary>
        /// <param name="p_entities">objects selected</param>
        protected override void OnActivation(System.Collections.Generic.IEnumerable<SceneEntity> p_entities, int p_index = 0)
        {
            // Matches on the exact runtime type, so a subclass instance in CommandHandlers would
            // not be found.
            m_webserviceController = (WebserviceController)m_application.CommandHandlers.FirstOrDefault(m_p => m_p.GetType() == typeof(WebserviceController));

            // Materializes the selection once; m_entities then gets its own copy below.
            var entities = p_entities as SceneEntity[] ?? p_entities.ToArray();
            if (entities.Any())
            {
                // Only do if something is selected
                m_index = p_index;
                m_entities = entities.ToArray();
                // Unlike the other webservice panels, this one reads each entity's
                // NetworkPublisherHandler; the array is index-parallel with m_entities.
                m_pubHandler = m_entities.Select(p_sceneEntity => p_sceneEntity.NetworkPublisherHandler).ToArray();

                // Both editors receive every selected handler and a typed reference to the member
                // they edit.
                m_sensorPointer.Init(m_pubHandler, Strong.MemberInfo((NetworkPublisherHandler m_p) => m_p.SensorPointer));
                m_sensorLength.Init(m_pubHandler, Strong.MemberInfo((NetworkPublisherHandler m_p) => m_p.SensorLength));
            }

            var componentOption = new ComponentOption(m_application, Feature.WS_SENSOR, m_openContextMenu);
            m_componentBehaviour.SetMode(true, Theme.Dark);
        }
        /// <summary>
        /// The entities were deselected and the inspector should empty its states
        /// </summary>
        protected override void OnDeactivation()
        {
            m_componentBehaviour.SetMode(false, Theme.Light);
        }

        private void Start()
        {
            m_removeComponent.onClick.AddListener(RemoveComponent);
        }

        private void OnDestroy()
        {
            m_removeComponent.onClick.RemoveAllListeners();
        }

        /// <summary>
        /// Remove Component's dynamic inspector
        /// </summary>
        private void RemoveComponent()
        {
            m_webserviceController.RemoveWSSensor(m_entities);
        }

        protected override void OnRestrictionChanged(bool p_isRestricted)
        {
            // A restricted panel gets the same light, inactive mode as a deactivated one;
            // otherwise it returns to the dark mode set on activation.
            if (p_isRestricted)
            {
                m_componentBehaviour.SetMode(false, Theme.Light);
                return;
            }
            m_componentBehaviour.SetMode(true, Theme.Dark);
        }
    }
}

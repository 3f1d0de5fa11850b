/*
 * Inspector panel for the webservice trigger on the selected scene entities. On activation it
 * finds the webservice command handler and collects each entity's network publisher handler. It
 * binds the pointer and value editors to all of those handlers and shows the trigger limits from
 * the first one. The remove button asks the webservice controller to remove the trigger from the
 * same entities. Activation, deactivation and restriction changes switch the component between the
 * default and red themes.
 */
using System.Linq;
using GARTATRO.RuntimeEditor;
using LS.XRSuite.DesignSystem.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XRTwin.Data;
using XRTwin.UI.Inspector;
using Feature = XRTwin.Data.Feature;

namespace XRTwin
{
    public class WSTriggerComponent : InspectorEditor
    {
        [SerializeField]
        private XRApplication     m_application;
        [SerializeField]
        private Button            m_openContextMenu;
        [SerializeField]
        private Button            m_removeComponent;
        [SerializeField]
        private ComponentBehaviour m_componentBehaviour;
        [Header("Trigger")]
        [SerializeField]
        private GameObject      m_trigger;
        [SerializeField]
        private StringEditor    m_triggerPointer;
        [SerializeField]
        private FloatEditor     m_triggerValue;
        [SerializeField]
        private TMP_Text        m_triggerMinValue;
        [SerializeField]
        private TMP_Text        m_triggerMaxValue;

        private int                             m_index;
        private SceneEntity[]                   m_entities;
        private WebserviceController            m_webserviceController;
        private NetworkPublisherHandler[]       m_pubHandler;

        protected override void OnActivation(System.Collections.Generic.IEnumerable<SceneEntity> p_entities, int p_index = 0)
        {
            // Matches the exact runtime type, so a subclass of WebserviceController would not be
            // found; with no match the field is null.
            m_webserviceController = (WebserviceController)m_application.CommandHandlers.FirstOrDefault(p_p => p_p.GetType() == typeof(WebserviceController));
            // Reuses the input when it is already an array, so the sequence is not enumerated
            // twice.
            var entities = p_entities as SceneEntity[] ?? p_entities.ToArray();
            // With no entities, the previous bindings and labels are kept, but the component is
            // still set to the default theme.
            if (entities.Length > 0)
            {
                m_index = p_index;
                m_entities = entities.ToArray();
                m_pubHandler = m_entities.Select(p_sceneEntity => p_sceneEntity.NetworkPublisherHandler).ToArray();

                // Each editor is bound to every handler at once through a strongly typed member
                // reference, so an edit applies to all selected entities.
                m_triggerPointer .Init(m_pubHandler, Battlehub.Utils.Strong.MemberInfo<NetworkPublisherHandler, string>(p_pubHandler => p_pubHandler.TriggerPointer));
                m_triggerValue   .Init(m_pubHandler, Battlehub.Utils.Strong.MemberInfo<NetworkPublisherHandler, float >(p_pubHandler => p_pubHandler.TriggerValue  ));

                // The minimum and maximum shown come from the first handler only.
                m_triggerMinValue.text = m_pubHandler.First().TriggerMinValue.ToString();
                m_triggerMaxValue.text = m_pubHandler.First().TriggerMaxValue.ToString();

            }
            ComponentOption componentOption = new ComponentOption(m_application, Feature.WS_TRIGGER, m_openContextMenu);
            m_componentBehaviour.SetMode(true, Theme.Default);
        }

        protected override void OnDeactivation()
        {
            m_componentBehaviour.SetMode(false, Theme.Red);
        }

        private void Start()
        {
            m_removeComponent.onClick.AddListener(RemoveComponent);
        }

        private void OnDestroy()
        {
            m_removeComponent.onClick.RemoveAllListeners();
        }

        private void RemoveComponent()
        {
            // Removes the trigger from the entities stored at the last activation that had
            // entities.
            m_webserviceController.RemoveWSTrigger(m_entities);
        }

        protected override void OnRestrictionChanged(bool p_isRestricted)
        {
            // Restricted uses the same mode and theme as deactivation, and unrestricted uses the
            // same as activation.
            if (p_isRestricted)
            {
                m_componentBehaviour.SetMode(false, Theme.Red);
            }
            else
            {

                m_componentBehaviour.SetMode(true, Theme.Default);
            }
        }
    }
}

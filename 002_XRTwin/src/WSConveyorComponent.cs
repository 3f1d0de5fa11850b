/*
 * Inspector panel for the conveyor settings of the selected scene entities. On activation it
 * collects each entity's network subscriber handler and binds five field editors (velocity,
 * direction, pointer, scale, offset) to the matching handler properties, handing each editor the
 * whole selection at once. The remove button is wired once in Start and passes the stored entity
 * array to the web service controller. Restriction changes switch the panel between its active
 * look and a dark, inactive one.
 */
using System.Linq;
using System.Numerics;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;
using Battlehub.RTEditor;
using Battlehub.Utils;
using GARTATRO.RuntimeEditor;
using XRTwin.Data;
using XRTwin.UI.Inspector;
using XRTwin.Utilities;

namespace XRTwin
{
    public class WSConveyorComponent : InspectorEditor
    {
        [SerializeField] XRApplication m_application;
        [SerializeField] private Button m_openContextMenu;
        [SerializeField] private Button m_removeComponent;
        [SerializeField] private ComponentBehaviour m_componentBehaviour;
        [Header("Conveyor")]
        [SerializeField] private GameObject m_conveyor;
        [SerializeField] private FloatEditor m_conveyorVelocity;
        [SerializeField] private Vector3Editor m_conveyorDirection;
        [SerializeField] private StringEditor m_conveyorPointer;
        [SerializeField] private FloatEditor m_conveyorScale;
        [SerializeField] private FloatEditor m_conveyorOffset;

        private SceneEntity[] m_entities;
        private SceneObjectController m_scene;
        private NetworkSubscriberHandler[] m_subHandler;
        private WebserviceController m_webserviceController;

        protected override void OnActivation(IEnumerable<SceneEntity> p_entities, int p_index = 0)
        {
            // Picks the command handler whose runtime type is exactly WebserviceController, so a
            // subclass would not match; with no match this field is null when RemoveComponent
            // later uses it.
            m_webserviceController = (WebserviceController)m_application.CommandHandlers.FirstOrDefault(p_p => p_p.GetType() == typeof(WebserviceController));
            // Reuses the array when the caller already passed one, so the sequence is not
            // enumerated twice.
            var entities = p_entities as SceneEntity[] ?? p_entities.ToArray();

            // With an empty selection the editors and stored entities keep their earlier state,
            // but the context menu option and active mode below are still set up.
            if (entities.Any())
            {
                m_entities = entities.ToArray();
                m_subHandler = m_entities.Select(p_sceneEntity => p_sceneEntity.NetworkSubscriberHandler).ToArray();

                m_conveyorVelocity.Init(
                    m_subHandler,
                    Strong.MemberInfo((NetworkSubscriberHandler p_subHandler) => p_subHandler.ConveyorVelocity)
                );

                m_conveyorDirection.Init(
                    m_subHandler,
                    Strong.MemberInfo((NetworkSubscriberHandler p_subHandler) => p_subHandler.ConveyorDirection)
                );

                m_conveyorPointer.Init(
                    m_subHandler,
                    Strong.MemberInfo((NetworkSubscriberHandler p_subHandler) => p_subHandler.ConveyorPointer)
                );

                m_conveyorScale.Init(
                    m_subHandler,
                    Strong.MemberInfo((NetworkSubscriberHandler p_subHandler) => p_subHandler.ConveyorScale)
                );

                m_conveyorOffset.Init(
                    m_subHandler,
                    Strong.MemberInfo((NetworkSubscriberHandler p_subHandler) => p_subHandler.ConveyorOffset)
                );
            }

            new ComponentOption(m_application, Feature.WS_CONVEYOR, m_openContextMenu);
            m_componentBehaviour.SetMode(true);
        }
        
        protected override void OnDeactivation()
        {
            m_componentBehaviour.SetMode(false, Theme.Dark);
        }

        void Start()
        {
            m_removeComponent.onClick.AddListener(RemoveComponent);
        }

        private void OnDestroy()
        {
            m_removeComponent.onClick.RemoveAllListeners();
        }

        private void RemoveComponent()
        {
            // Targets every entity of the last non-empty selection, since an empty activation
            // leaves m_entities unchanged.
            m_webserviceController.RemoveWSConveyor(m_entities);
        }

        protected override void OnRestrictionChanged(bool p_isRestricted)
        {
            // A restricted panel takes the same dark, inactive look that OnDeactivation gives it.
            if (p_isRestricted == true)
            {
                m_componentBehaviour.SetMode(false, Theme.Dark);
            }
            else
            {
                m_componentBehaviour.SetMode(true);
            }
        }
    }
}

/*
 * Inspector panel for the web-service controller settings of the selected entities, showing
 * position fields, velocity fields or both, depending on the actuator's coupling mode. Activation
 * binds pointer, scale and unit editors to every selected entity's subscriber handler. It takes
 * the part type and coupling mode from the first rigid-body entity only, and it derives the unit
 * from the first handler's stored scale. It subscribes to that actuator's coupling-mode event so
 * the groups rebuild when the mode changes, and it unsubscribes on deactivation. Picking a unit
 * writes the matching scale back.
 */
using System.Linq;
using System.Collections.Generic;

using UnityEngine.UI;
using UnityEngine;
using Battlehub.RTEditor;
using Battlehub.RTEditor.RangeOptions;
using Battlehub.Utils;

using GARTATRO.RuntimeEditor;
using LS.Utility.Core;

using RalmeTor.Studio;

using XRTwin.Data;
using XRTwin.Ergonomics;
using XRTwin.UI.Inspector;
using XRTwin.Utilities;

namespace XRTwin
{
    public class XRSubscriberControllerComponent : InspectorEditor
    {
        [SerializeField] XRApplication m_application;
        [SerializeField] private Button m_openContextMenu;
        [SerializeField] private Button m_removeComponent;
        [SerializeField] private ComponentBehaviour m_componentBehaviour;
        [Header("Controller")]
        [SerializeField] private GameObject m_controller;
        [Header("Position")]
        [SerializeField] private GameObject m_positionProperties;
        [SerializeField] private GameObject m_scalePosition;
        [SerializeField] private StringEditor m_controllerPositionPointer;
        [SerializeField] private OptionsEditorUnit m_controllerPositionUnit;
        [SerializeField] private FloatEditor m_controllerPositionScale;
        [Header("Velocity")]
        [SerializeField] private GameObject m_velocityProperties;
        [SerializeField] private GameObject m_scaleVelocity;
        [SerializeField] private StringEditor m_controllerVelocityPointer;
        [SerializeField] private OptionsEditorUnit m_controllerVelocityUnit;
        [SerializeField] private FloatEditor m_controllerVelocityScale;

        private int m_index;
        private WebserviceController m_webserviceController;
        private SceneEntity[] m_entities;
        private NetworkSubscriberHandler[] m_subHandler;
        /// <summary>
        /// First selected handler; unit inference and the unit-change callbacks read and write only
        /// this one, even though the editors are bound to all handlers.
        /// </summary>
        private NetworkSubscriberHandler m_subscriberHandler;
        private ActuatorHandler m_actuatorHandler;
        private RigidBodyHandler m_rigidBodyHandler;
        private Option[] m_positionOptions;
        private Option[] m_velocityOptions;
        /// <summary>
        /// Recomputed on each activation; it tells OnDeactivation whether there is an event
        /// subscription to remove.
        /// </summary>
        private bool m_hasRigidBodyEntity;

        protected override void OnActivation(IEnumerable<SceneEntity> p_entities, int p_index = 0)
        {
            m_webserviceController = (WebserviceController)m_application.CommandHandlers.FirstOrDefault(p_p => p_p.GetType() == typeof(WebserviceController));

            var entities = p_entities as SceneEntity[] ?? p_entities.ToArray();

            // An empty selection returns before any state is replaced, so no context menu option
            // is created and the mode stays unchanged.
            if (!entities.Any())
                return;

            m_index = p_index;
            m_entities = entities.ToArray();
            m_subHandler = m_entities.Select(p_sceneEntity => p_sceneEntity.NetworkSubscriberHandler).ToArray();
            m_subscriberHandler = m_subHandler.FirstOrDefault();

            // Collects the selected rigid-body entities; without any, neither group is initialised
            // or toggled, so both keep whatever visibility they last had.
            var rigidBodyEntity = new List<RigidBodyEntity>();
            foreach (var entity in entities)
            {
                if (entity is RigidBodyEntity)
                {
                    rigidBodyEntity.Add(entity as RigidBodyEntity);
                }
            }
            m_hasRigidBodyEntity = rigidBodyEntity.Count > 0;
            if (m_hasRigidBodyEntity)
            {
                // Part type and coupling mode come from the first rigid-body entity alone, so that
                // entity decides the layout for a mixed selection.
                m_rigidBodyHandler = rigidBodyEntity.Select(p_rigidBodyEntity => p_rigidBodyEntity.RigidBodyHandler).ToArray().FirstOrDefault();
                m_actuatorHandler = rigidBodyEntity.Select(p_rigidBodyEntity => p_rigidBodyEntity.ActuatorHandler).ToArray().FirstOrDefault();
                // Subscribed on every activation and removed in OnDeactivation; the pairing relies
                // on m_actuatorHandler still being the same object at deactivation.
                m_actuatorHandler.CouplingModeChanged += OnCouplingModeChanged;

                if (m_actuatorHandler.ActuatorMode == ActuatorHandler.CouplingMode.POSITION)
                {
                    InitControllerPosition();
                    m_positionProperties.SetActive(true);
                    m_velocityProperties.SetActive(false);
                }
                else if (m_actuatorHandler.ActuatorMode == ActuatorHandler.CouplingMode.VELOCITY)
                {
                    InitControllerVelocity();
                    m_positionProperties.SetActive(false);
                    m_velocityProperties.SetActive(true);
                }
                else
                {
                    // Any coupling mode other than position or velocity shows both groups and
                    // initialises both unit lists.
                    InitControllerPosition();
                    InitControllerVelocity();
                    m_positionProperties.SetActive(true);
                    m_velocityProperties.SetActive(true);
                }
            }
            new ComponentOption(m_application, Feature.WS_CONTROLLER, m_openContextMenu);
            m_componentBehaviour.SetMode(true);
        }

        protected override void OnDeactivation()
        {
            m_componentBehaviour.SetMode(false, Theme.Dark);
            // Skipped when no rigid body was selected, because no subscription was made then.
            if (m_hasRigidBodyEntity)
            {
                m_actuatorHandler.CouplingModeChanged -= OnCouplingModeChanged;
            }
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
            // Targets the entities of the last non-empty selection.
            m_webserviceController.RemoveWSController(m_entities);
        }

        protected override void OnRestrictionChanged(bool p_isRestricted)
        {
            if (p_isRestricted == true)
            {
                m_componentBehaviour.SetMode(false, Theme.Dark);
            }
            else
            {
                m_componentBehaviour.SetMode(true);
            }
        }

        private void InitControllerPosition()
        {
            // Hinge parts get angular units (rad, deg) and any other part type gets linear ones
            // (m, mm); both lists end with a custom entry.
            if (m_rigidBodyHandler.PartType == KinematicsManager.PartType.HINGE)
            {
                m_positionOptions = new Option[]
                {
                    new Option("rad", UnitType.RADIAN),
                    new Option("deg", UnitType.DEGREE),
                    new Option("custom", UnitType.CUSTOM)
                };
            }
            else
            {
                m_positionOptions = new Option[]
                {
                    new Option("m", UnitType.METERS),
                    new Option("mm", UnitType.MILLIMETERS),
                    new Option("custom", UnitType.CUSTOM)
                };
            }

            // The list is rebuilt on every call, so a coupling-mode change refreshes the choices
            // for the current part type.
            m_controllerPositionUnit.Options = m_positionOptions;

            m_controllerPositionPointer.Init(m_subHandler, Strong.MemberInfo((NetworkSubscriberHandler p_subHandler) => p_subHandler.ControllerPositionPointer));
            m_controllerPositionScale.Init(m_subHandler, Strong.MemberInfo((NetworkSubscriberHandler p_subHandler) => p_subHandler.ControllerPositionScale));
            // PositionUnitChanged is passed as the change callback, so choosing a unit in the
            // dropdown recomputes the scale.
            m_controllerPositionUnit.Init(m_subHandler, m_subHandler, Strong.MemberInfo((NetworkSubscriberHandler p_x) => p_x.ControllerPositionUnit), null, string.Empty, null, null, PositionUnitChanged);

            // Runs after the editors are bound and overwrites the stored unit with one inferred
            // from the current scale, so the unit shown follows the saved scale.
            InitPositionUnit();
        }

        private void InitPositionUnit()
        {
            // Infers a unit from the first handler's current scale, limited to the options just
            // offered for this part type.
            var unitType = UnitConvertor.FromScaleToPositionUnit(m_subscriberHandler.ControllerPositionScale, m_positionOptions, m_rigidBodyHandler.PartType);
            m_subscriberHandler.ControllerPositionUnit = unitType;

            // Only the custom unit shows the raw scale field, because the named units get their
            // scale from the unit itself in PositionUnitChanged.
            if (unitType == UnitType.CUSTOM)
            {
                m_scalePosition.SetActive(true);
            }
            else
            {
                m_scalePosition.SetActive(false);
            }
        }

        private void InitControllerVelocity()
        {
            // Same split as for position: hinges get rad/sec and deg/sec, other parts get m/sec
            // and mm/sec, and each list is followed by custom.
            if (m_rigidBodyHandler.PartType == KinematicsManager.PartType.HINGE)
            {
                m_velocityOptions = new Option[]
                {
                    new Option("rad/sec", UnitType.RADIAN_PER_SEC),
                    new Option("deg/sec", UnitType.DEGREE_PER_SEC),
                    new Option("custom", UnitType.CUSTOM)
                };
            }
            else
            {
                m_velocityOptions = new Option[]
                {
                    new Option("m/sec", UnitType.METERS_PER_SEC),
                    new Option("mm/sec", UnitType.MILLIMETERS_PER_SEC),
                    new Option("custom", UnitType.CUSTOM)
                };
            }

            m_controllerVelocityUnit.Options = m_velocityOptions;

            m_controllerVelocityPointer.Init(m_subHandler, Strong.MemberInfo((NetworkSubscriberHandler p_subHandler) => p_subHandler.ControllerVelocityPointer));
            m_controllerVelocityScale.Init(m_subHandler, Strong.MemberInfo((NetworkSubscriberHandler p_subHandler) => p_subHandler.ControllerVelocityScale));
            m_controllerVelocityUnit.Init(m_subHandler, m_subHandler, Strong.MemberInfo((NetworkSubscriberHandler p_x) => p_x.ControllerVelocityUnit), null, string.Empty, null, null, VelocityUnitChanged);

            InitVelocityUnit();
        }

        private void InitVelocityUnit()
        {
            var unitType = UnitConvertor.FromScaleToVelocityUnit(m_subscriberHandler.ControllerVelocityScale, m_velocityOptions, m_rigidBodyHandler.PartType);
            // Written only to the first handler, while the editors cover the whole selection.
            m_subscriberHandler.ControllerVelocityUnit = unitType;

            if (unitType == UnitType.CUSTOM)
            {
                m_scaleVelocity.SetActive(true);
            }
            else
            {
                m_scaleVelocity.SetActive(false);
            }
        }

        private void OnCouplingModeChanged(ActuatorHandler.CouplingMode p_couplingMode)
        {
            // Unlike OnActivation, the panels are toggled before the unit lists are rebuilt; each
            // case re-runs the full init, which rebinds the editors and infers the units again
            // from the stored scale.
            switch (p_couplingMode)
            {
                case ActuatorHandler.CouplingMode.POSITION:
                    m_positionProperties.SetActive(true);
                    m_velocityProperties.SetActive(false);
                    InitControllerPosition();
                    break;
                case ActuatorHandler.CouplingMode.VELOCITY:
                    m_positionProperties.SetActive(false);
                    m_velocityProperties.SetActive(true);
                    InitControllerVelocity();
                    break;
                // The fallback matches OnActivation: both groups are shown and both are
                // initialised.
                default:
                    m_positionProperties.SetActive(true);
                    m_velocityProperties.SetActive(true);
                    InitControllerPosition();
                    InitControllerVelocity();
                    break;
            }
        }

        private void PositionUnitChanged()
        {
            // Visibility of the scale field is decided from the unit just chosen, before the scale
            // is recomputed.
            if (m_subscriberHandler.ControllerPositionUnit == UnitType.CUSTOM)
            {
                m_scalePosition.SetActive(true);
            }
            else
            {
                m_scalePosition.SetActive(false);
            }

            // The scale is reassigned from the chosen unit on every change, custom included, and
            // only on the first handler.
            m_subscriberHandler.ControllerPositionScale = UnitConvertor.FromPositionUnitToScale(m_subscriberHandler.ControllerPositionUnit);
        }

        private void VelocityUnitChanged()
        {
            if (m_subscriberHandler.ControllerVelocityUnit == UnitType.CUSTOM)
            {
                m_scaleVelocity.SetActive(true);
            }
            else
            {
                m_scaleVelocity.SetActive(false);
            }

            // The same rule applies to velocity: the scale is derived from the newly chosen unit
            // and written to the first handler only.
            m_subscriberHandler.ControllerVelocityScale = UnitConvertor.FromVelocityUnitToScale(m_subscriberHandler.ControllerVelocityUnit);
        }
    }
}

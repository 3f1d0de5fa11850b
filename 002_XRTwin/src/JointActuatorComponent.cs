/*
 * Drives an inspector panel that edits the actuator settings of one or more selected rigid-body
 * entities at once. On activation it collects each entity's actuator handler, binds the mode
 * selector and the gain and target editors to the whole handler array, and subscribes to
 * rigid-body data updates. After activation, a mode edit or any rigid-body data update reruns the
 * mode check, which shows the one sub-panel that matches the shared actuator mode. Deactivation
 * drops the subscription and dims the panel, and the remove button deletes the actuator feature
 * from the entities stored at activation.
 */
using GARTATRO.RuntimeEditor;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using static XRTwin.Data.ActuatorHandler;

namespace XRTwin
{
    public class JointActuatorComponent : XRTwin.UI.Inspector.InspectorEditor
    {
        [SerializeField]
        private XRApplication m_application;
        [SerializeField]
        private Button m_openContextMenu;
        [SerializeField]
        private Button m_removeComponent;
        /// <summary>
        /// Selection index stored at activation and passed back to the manager when the feature is
        /// removed.
        /// </summary>
        private int m_index;

        [Header("Commune Actuator")]
        [SerializeField]
        private Battlehub.RTEditor.EnumEditor m_controlMode;

        [Header("Position Actuator")]
        [SerializeField]
        private GameObject m_positionActuator;
        [SerializeField]
        private FloatEditor m_targetPositionPA;
        [SerializeField]
        private FloatEditor m_positionGainPA;
        [SerializeField]
        private FloatEditor m_currentPositionPA;

        [Header("Velocity Actuator")]
        [SerializeField]
        private GameObject m_velocityActuator;
        [SerializeField]
        private FloatEditor m_targetSpeedPV;
        [SerializeField]
        private FloatEditor m_speedGainPV;
        [SerializeField]
        private FloatEditor m_currentSpeedPV;

        [Header("Position+Velocity Actuator")]
        [SerializeField]
        private GameObject m_positionVelocityActuator;
        [SerializeField]
        private FloatEditor m_targetPositionPVA;
        [SerializeField]
        private FloatEditor m_positionGainPVA;
        [SerializeField]
        private FloatEditor m_targetSpeedPVA;
        [SerializeField]
        private FloatEditor m_speedGainPVA;
        [SerializeField]
        private FloatEditor m_currentPositionPVA;
        [SerializeField]
        private FloatEditor m_currentSpeedPVA;

        [SerializeField]
        private ComponentBehaviour m_componentBehaviour;

        /// <summary>
        /// These three arrays and the first handler are replaced only when an activation brings a
        /// non-empty selection, so an empty activation keeps the previous selection's values.
        /// </summary>
        private Data.RigidBodyEntity[] m_rbEntities;
        private Data.ActuatorHandler[] m_rigidBodyHandler;
        /// <summary>
        /// Reference handler whose mode the others are compared against; it stays null until the
        /// first non-empty activation.
        /// </summary>
        private Data.ActuatorHandler m_firstRigidBodyHandler;

        protected override void OnActivation(IEnumerable<Data.SceneEntity> p_entities, int p_index)
        {
            // Each activation adds this handler, so it relies on OnDeactivation running in between
            // to remove it again; otherwise one update would trigger the mode check several times.
            m_application.DataModel.Managers.RigidBodies.EntitiesDataUpdated += OnDataChanged;

            // Reuses the sequence when it is already an array instead of copying it.
            var entities = p_entities as Data.Entity[] ?? p_entities.ToArray();
            if (entities.Length > 0)
            {
                m_index = p_index;
                // Cast throws InvalidCastException if any selected entity is not a
                // RigidBodyEntity.
                m_rbEntities = entities.Cast<Data.RigidBodyEntity>().ToArray();
                m_rigidBodyHandler = m_rbEntities.Select(p_rigidBodyEntity => p_rigidBodyEntity.ActuatorHandler).ToArray();
                m_firstRigidBodyHandler = m_rigidBodyHandler.First();

                // The same handler array goes in both of the first two arguments, and
                // OnActuatorModeChanged is handed in as the last argument.
                m_controlMode.Init(
                    m_rigidBodyHandler, 
                    m_rigidBodyHandler, 
                    Battlehub.Utils.Strong.MemberInfo((Data.ActuatorHandler p_x) => p_x.ActuatorMode), 
                    null,
                    string.Empty,
                    null,
                    null,
                    OnActuatorModeChanged);

                m_targetPositionPA.Init(
                  m_rigidBodyHandler,
                  Battlehub.Utils.Strong.MemberInfo((Data.ActuatorHandler p_rigidBodyEntity) => p_rigidBodyEntity.Position),
                  string.Empty);
                m_positionGainPA.Init(
                    m_rigidBodyHandler,
                    Battlehub.Utils.Strong.MemberInfo((Data.ActuatorHandler p_rigidBodyEntity) => p_rigidBodyEntity.ProportionalGain),
                    string.Empty);

                m_targetSpeedPV.Init(
                    m_rigidBodyHandler,
                    Battlehub.Utils.Strong.MemberInfo((Data.ActuatorHandler p_rigidBodyEntity) => p_rigidBodyEntity.Velocity),
                    "TargetPoss");
                m_speedGainPV.Init(
                    m_rigidBodyHandler,
                    Battlehub.Utils.Strong.MemberInfo((Data.ActuatorHandler p_rigidBodyEntity) => p_rigidBodyEntity.DerivedGain),
                    string.Empty);

                // The PVA editors bind the same Position, ProportionalGain, Velocity and
                // DerivedGain members as the single-mode editors, so both panels show one shared
                // set of values per handler.
                m_targetPositionPVA.Init(
                    m_rigidBodyHandler, 
                    Battlehub.Utils.Strong.MemberInfo((Data.ActuatorHandler p_rigidBodyEntity) => p_rigidBodyEntity.Position),
                    string.Empty);
                m_positionGainPVA.Init(
                    m_rigidBodyHandler,
                    Battlehub.Utils.Strong.MemberInfo((Data.ActuatorHandler p_rigidBodyEntity) => p_rigidBodyEntity.ProportionalGain),
                    string.Empty);

                m_targetSpeedPVA.Init(
                    m_rigidBodyHandler, 
                    Battlehub.Utils.Strong.MemberInfo((Data.ActuatorHandler p_rigidBodyEntity) => p_rigidBodyEntity.Velocity),
                    string.Empty);
                m_speedGainPVA.Init(
                    m_rigidBodyHandler, 
                    Battlehub.Utils.Strong.MemberInfo((Data.ActuatorHandler p_rigidBodyEntity) => p_rigidBodyEntity.DerivedGain),
                    string.Empty);
            }

            new ComponentOption(m_application, Data.Feature.ACTUATOR, m_openContextMenu);

            // Runs even when the selection is empty; OnActuatorModeChanged does nothing while
            // m_firstRigidBodyHandler, which is only set inside the branch above, is unset.
            OnActuatorModeChanged();

            m_componentBehaviour.SetMode(true, Theme.Light_White);
        }

        private void Start()
        {
            // Registered once per component lifetime, unlike the data subscription, which follows
            // activation.
            m_removeComponent.onClick.AddListener(RemoveComponent);
        }

        private void OnDestroy()
        {
            // This clears every listener on the button, not only RemoveComponent.
            m_removeComponent.onClick.RemoveAllListeners();
        }

        private void RemoveComponent()
        {
            // Uses the index and entity array from the last non-empty activation.
            m_application.DataModel.Managers.RigidBodies.RemoveFeature(m_index, m_rbEntities, Data.Feature.ACTUATOR);
        }

        protected override void OnDeactivation()
        {
            m_application.DataModel.Managers.RigidBodies.EntitiesDataUpdated -= OnDataChanged;
            m_componentBehaviour.SetMode(false, Theme.Dark_White);
        }

        /// <summary>
        /// Restricted state gets the same inactive look as deactivation, and lifting it restores
        /// the active look from activation.
        /// </summary>
        protected override void OnRestrictionChanged(bool p_isRestricted)
        {
            if (p_isRestricted)
            {
                m_componentBehaviour.SetMode(false, Theme.Dark_White);
            }
            else
            {
                m_componentBehaviour.SetMode(true, Theme.Light_White);
            }
        }

        private void OnActuatorModeChanged()
        {
            if (m_firstRigidBodyHandler == null)
            {
                return;
            }
            CouplingMode mode = m_firstRigidBodyHandler.ActuatorMode;
            // The panels change only when every handler agrees on the mode; for example, modes
            // POSITION, POSITION, VELOCITY fail this check and the panels keep their previous
            // visibility.
            if (m_rigidBodyHandler.All(p_rigidBody => p_rigidBody.ActuatorMode == m_firstRigidBodyHandler.ActuatorMode))
            {
                switch (mode)
                {
                    case CouplingMode.POSITION:
                        m_positionActuator.SetActive(true);
                        m_velocityActuator.SetActive(false);
                        m_positionVelocityActuator.SetActive(false);
                        break;
                    case CouplingMode.VELOCITY:
                        m_positionActuator.SetActive(false);
                        m_velocityActuator.SetActive(true);
                        m_positionVelocityActuator.SetActive(false);
                        break;
                    case CouplingMode.POSITION_VELOCITY:
                        m_positionActuator.SetActive(false);
                        m_velocityActuator.SetActive(false);
                        m_positionVelocityActuator.SetActive(true);
                        break;
                    // Any other mode value leaves all three panels as they were.
                    default: break;
                }
            }
        }

        /// <summary>
        /// The updated entity is ignored; any rigid-body update reruns the check across the whole
        /// selection.
        /// </summary>
        private void OnDataChanged(Data.SceneEntity p_entity)
        {
            OnActuatorModeChanged();
        }
    }
}

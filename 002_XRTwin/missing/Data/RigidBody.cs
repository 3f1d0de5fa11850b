// XRTwin's own data-model code, missing from the first commit: the PHYSICS behaviour of a rigid-body
// entity, the handler that drives its joint through RalmeTor.Studio's KinematicsManager, and the
// physics hooks of Behaviour.CreateBehaviour and DataModelManagers.
using System;
using UnityEngine;
using RalmeTor.Studio;

namespace XRTwin.Data
{
    public abstract partial class Behaviour
    {
        /// <summary>
        /// Sets p_behaviour only for PHYSICS, ACTUATOR and SHAPE. For any other feature it leaves
        /// p_behaviour as passed in, so an earlier value or null survives the call.
        /// </summary>
        static partial void CreatePhysicsBehaviour(Feature p_feature, EntityType p_entityType, ref Behaviour p_behaviour)
        {
            if (p_feature == Feature.PHYSICS)
                p_behaviour = new RigidbodyBehaviour(p_feature);
            else if (p_feature == Feature.ACTUATOR)
                p_behaviour = new ActuatorBehaviour(p_feature);
            else if (p_feature == Feature.SHAPE)
                p_behaviour = new ShapeBehaviour(p_feature);
        }
    }

    public partial class DataModelManagers
    {
        /// <summary>
        /// Set once by CreatePhysicsManagers. The private setter keeps callers outside the class
        /// from replacing the manager.
        /// </summary>
        public RigidBodyEntityManager RigidBodies { get; private set; }

        partial void CreatePhysicsManagers(XRModelConfiguration p_configuration)
        {
            // The assignment and the registration happen in one expression, so RigidBodies and the
            // entry in All are the same manager instance.
            All.Add(RigidBodies = new RigidBodyEntityManager("RigidBody", p_configuration));
        }
    }

    /// <summary>Saved joint settings of a rigid body: its part type and the joint values.</summary>
    [Serializable]
    public class RigidbodyBehaviour : Behaviour
    {
        /// <summary>
        /// A new behaviour starts as a MOBILE part with its axis along Vector3.right. m_scale
        /// starts at 1, so a mimic copies its controlling joint's motion unscaled until a factor is
        /// set.
        /// </summary>
        public KinematicsManager.PartType m_partType = KinematicsManager.PartType.MOBILE;
        public string m_jointType;
        public Vector3 m_center;
        public Vector3 m_axis = Vector3.right;
        public bool m_useAxisMin, m_useAxisMax, m_useAxisDamping, m_useFriction, m_useDamping, m_weldAtStart, m_isWeld, m_isMimic;
        public float m_axisMin, m_axisMax, m_axisDamping, m_axisFriction, m_initialAngle, m_screw, m_scale = 1, m_offset;
        public float m_translationDamping, m_rotationDamping;

        /// <summary>
        /// This constructor keeps every field initialiser, so a freshly created PHYSICS feature is
        /// MOBILE, has axis X and scale 1, and has all flags false.
        /// </summary>
        public RigidbodyBehaviour(Feature p_feature) : base(p_feature) { }

        /// <summary>
        /// The base constructor takes the common Behaviour state, then Copy takes the joint fields.
        /// If p_behaviour is another behaviour type, the joint fields keep their initial values.
        /// </summary>
        public RigidbodyBehaviour(Behaviour p_behaviour) : base(p_behaviour)
        {
            Copy(p_behaviour);
        }

        public override void Copy(Behaviour p_behaviour)
        {
            // A behaviour of any other type is ignored silently rather than rejected, so this
            // instance stays unchanged.
            if (p_behaviour is not RigidbodyBehaviour l_other)
                return;
            // Every value here is a struct, a float, a bool, an enum or an immutable string, so
            // the copy shares no mutable state with its source. A field added to the class must be
            // added here and in SyncWithData, or Clone and sync will drop it.
            m_partType = l_other.m_partType; m_jointType = l_other.m_jointType;
            m_center = l_other.m_center; m_axis = l_other.m_axis;
            m_useAxisMin = l_other.m_useAxisMin; m_useAxisMax = l_other.m_useAxisMax;
            m_useAxisDamping = l_other.m_useAxisDamping; m_useFriction = l_other.m_useFriction;
            m_useDamping = l_other.m_useDamping; m_weldAtStart = l_other.m_weldAtStart;
            m_isWeld = l_other.m_isWeld; m_isMimic = l_other.m_isMimic;
            m_axisMin = l_other.m_axisMin; m_axisMax = l_other.m_axisMax;
            m_axisDamping = l_other.m_axisDamping; m_axisFriction = l_other.m_axisFriction;
            m_initialAngle = l_other.m_initialAngle; m_screw = l_other.m_screw;
            m_scale = l_other.m_scale; m_offset = l_other.m_offset;
            m_translationDamping = l_other.m_translationDamping; m_rotationDamping = l_other.m_rotationDamping;
        }

        /// <summary>
        /// Clone goes through the copy constructor, so it carries both the base state and every
        /// joint field.
        /// </summary>
        public override Behaviour Clone() => new RigidbodyBehaviour(this);
    }

    /// <summary>
    /// Reads the joint from the scene part's RalmeTor components through KinematicsManager and
    /// writes each value both there and into the entity's PHYSICS behaviour (as ActuatorHandler
    /// does for the controller).
    /// </summary>
    public partial class RigidBodyHandler
    {
        private readonly ITransformHandler m_transformHandler;
        private readonly RigidBodyEntityManager m_manager;
        private readonly RigidBodyEntity m_entity;

        public RigidBodyHandler(ITransformHandler p_transformHandler, RigidBodyEntityManager p_manager, RigidBodyEntity p_entity)
        {
            m_transformHandler = p_transformHandler;
            m_manager = p_manager;
            m_entity = p_entity;
        }

        /// <summary>
        /// Evaluated on every use, so each property acts on whatever transform the transform
        /// handler holds at that moment.
        /// </summary>
        private Transform Target => m_transformHandler.Transform;

        /// <summary>
        /// Looked up anew on each access instead of cached, so it always reflects the entity's
        /// current PHYSICS behaviour. Every setter below writes into it and so expects the entity
        /// to have that feature.
        /// </summary>
        private RigidbodyBehaviour Behaviour
        {
            get
            {
                m_entity.TryGetBehaviour(Feature.PHYSICS, out RigidbodyBehaviour o);
                return o;
            }
        }

        /// <summary>Setting it physicalises the part again as the new joint type.</summary>
        public KinematicsManager.PartType PartType
        {
            // Getters read the live scene part through KinematicsManager's static methods. Setters
            // write the saved behaviour first, then the part, so the data and the scene stay in
            // step.
            get => KinematicsManager.GetPartType(Target);
            set
            {
                // m_jointType keeps the enum's name; for example, PRISMATIC is stored as
                // "PRISMATIC".
                Behaviour.m_partType = value;
                Behaviour.m_jointType = value.ToString();
                // Reshaping the part needs the manager's KinematicsManager instance. Without it
                // only the saved data changes, and OnJointTypeChanged still runs whenever
                // m_manager is not null.
                if (m_manager?.KinematicsManager != null)
                    m_manager.KinematicsManager.PhysicalizeTarget(Target, value, false);
                m_manager?.OnJointTypeChanged();
            }
        }

        public Vector3 Center
        {
            get => KinematicsManager.GetPartAxisCenter(Target);
            // Like the properties below it, the setter stores the value in the behaviour and
            // pushes it to the part in the same call.
            set { Behaviour.m_center = value; KinematicsManager.SetTargetAxisCenter(Target, value); }
        }

        public Vector3 Axis
        {
            get => KinematicsManager.GetPartAxis(Target);
            set { Behaviour.m_axis = value; KinematicsManager.SetTargetAxis(Target, value); }
        }

        public bool UseAxisMinValue
        {
            get => KinematicsManager.GetPartAxisMinUse(Target);
            set { Behaviour.m_useAxisMin = value; KinematicsManager.SetTargetAxisMinUse(Target, value); }
        }

        public float MinAxisValue
        {
            get => KinematicsManager.GetPartAxisMinValue(Target);
            set { Behaviour.m_axisMin = value; KinematicsManager.SetTargetAxisMinValue(Target, value); }
        }

        public bool UseAxisMaxValue
        {
            get => KinematicsManager.GetPartAxisMaxUse(Target);
            set { Behaviour.m_useAxisMax = value; KinematicsManager.SetTargetAxisMaxUse(Target, value); }
        }

        public float MaxAxisValue
        {
            get => KinematicsManager.GetPartAxisMaxValue(Target);
            set { Behaviour.m_axisMax = value; KinematicsManager.SetTargetAxisMaxValue(Target, value); }
        }

        public bool UseRotationDamping
        {
            get => KinematicsManager.GetPartAxisDampingUse(Target);
            set { Behaviour.m_useAxisDamping = value; KinematicsManager.SetTargetAxisDampingUse(Target, value); }
        }

        public float AxisDampingValue
        {
            get => KinematicsManager.GetPartAxisDampingValue(Target);
            set { Behaviour.m_axisDamping = value; KinematicsManager.SetTargetAxisDampingValue(Target, value); }
        }

        public bool UseFriction
        {
            get => KinematicsManager.GetPartAxisFrictionUse(Target);
            set { Behaviour.m_useFriction = value; KinematicsManager.SetTargetAxisFrictionUse(Target, value); }
        }

        public float AxisFrictionValue
        {
            get => KinematicsManager.GetPartAxisFrictionValue(Target);
            set { Behaviour.m_axisFriction = value; KinematicsManager.SetTargetAxisFrictionValue(Target, value); }
        }

        /// <summary>Initial joint position (angle for a hinge, distance for a slider).</summary>
        public float InitialAngle
        {
            // The manager's initial-position value is cast to float here, as are the helical lead
            // and the two damping values further down.
            get => (float)KinematicsManager.GetPartAxisInitialPosition(Target);
            set { Behaviour.m_initialAngle = value; KinematicsManager.SetTargetAxisInitialPosition(Target, value); }
        }

        public float ScrewValue
        {
            get => (float)KinematicsManager.GetPartHelicalLead(Target);
            set { Behaviour.m_screw = value; KinematicsManager.SetTargetHelicalLead(Target, value); }
        }

        public bool UseDamping
        {
            get => KinematicsManager.GetPartDampingUse(Target);
            set { Behaviour.m_useDamping = value; KinematicsManager.SetTargetDampingUse(Target, value); }
        }

        public float TranslationDampingValue
        {
            get => (float)KinematicsManager.GetPartTranslationDampingValue(Target);
            set { Behaviour.m_translationDamping = value; KinematicsManager.SetTargetTranslationDampingValue(Target, value); }
        }

        public float RotationDampingValue
        {
            get => (float)KinematicsManager.GetPartRotationDampingValue(Target);
            set { Behaviour.m_rotationDamping = value; KinematicsManager.SetTargetRotationDampingValue(Target, value); }
        }

        public bool WeldAtStart
        {
            get => KinematicsManager.GetPartWeldAtStart(Target);
            set { Behaviour.m_weldAtStart = value; KinematicsManager.SetTargetWeldAtStart(Target, value); }
        }

        /// <summary>Weld mode while simulating: only the behaviour holds it.</summary>
        public bool IsWeld
        {
            // Never reaches the part: both get and set touch only the saved flag, and SyncWithData
            // does not push it.
            get => Behaviour.m_isWeld;
            set => Behaviour.m_isWeld = value;
        }

        /// <summary>A hinge or slider that copies another joint: the part becomes a MAPPED joint of the same motion, and back.</summary>
        public bool IsMimic
        {
            // Read from the live part type rather than from m_isMimic, so the answer is true
            // exactly when the part is currently MAPPED.
            get => PartType == KinematicsManager.PartType.MAPPED;
            set
            {
                // Setting the current value, or having no KinematicsManager to reshape the part,
                // returns before anything is written, so data and part cannot drift apart.
                if (value == IsMimic || m_manager?.KinematicsManager == null)
                    return;
                // The motion kind is decided before the part type changes. When turning mimic on,
                // a HINGE counts as rotation and every other type as translation. When turning it
                // off, IsMimicHinge decides. For example, a PRISMATIC part set to mimic becomes
                // MAPPED with TRANSLATION mapping.
                bool l_rotation = value ? PartType == KinematicsManager.PartType.HINGE : IsMimicHinge;
                Behaviour.m_isMimic = value;
                // When turning mimic off, the part goes back to HINGE for rotation or PRISMATIC
                // for translation. Its previous type is not restored beyond that choice.
                Behaviour.m_partType = value ? KinematicsManager.PartType.MAPPED : l_rotation ? KinematicsManager.PartType.HINGE : KinematicsManager.PartType.PRISMATIC;
                Behaviour.m_jointType = Behaviour.m_partType.ToString();
                // The mapping type is written only after the part has been physicalised as MAPPED,
                // and only when mimic is being turned on.
                m_manager.KinematicsManager.PhysicalizeTarget(Target, Behaviour.m_partType, false);
                if (value)
                    KinematicsManager.SetTargetMappingType(Target, l_rotation ? xde_types.core.mapped_joint_type.ROTATION : xde_types.core.mapped_joint_type.TRANSLATION);
                m_manager.OnJointTypeChanged();
            }
        }

        public Transform MimicControllingJoint
        {
            // Unlike the other values, the controlling joint is kept only on the part. The
            // behaviour has no field for it, and SyncWithData does not set it.
            get => KinematicsManager.GetPartMappingControllingJoint(Target);
            set => KinematicsManager.SetTargetMappingControllingJoint(Target, value);
        }

        public float MultiplicationFactor
        {
            // The mapping scale and offset start at 1 and 0 in a new behaviour.
            get => KinematicsManager.GetPartMappingScale(Target);
            set { Behaviour.m_scale = value; KinematicsManager.SetTargetMappingScale(Target, value); }
        }

        public float Offset
        {
            get => KinematicsManager.GetPartMappingOffset(Target);
            set { Behaviour.m_offset = value; KinematicsManager.SetTargetMappingOffset(Target, value); }
        }

        /// <summary>Stores the given values, then pushes all of them to the part.</summary>
        public void CopyMetadataValues(RigidbodyBehaviour p_behaviour)
        {
            // The parameter's type always matches, so Copy replaces every saved value before the
            // whole part is rewritten from it.
            Behaviour.Copy(p_behaviour);
            SyncWithData();
        }

        /// <summary>Makes the part match the stored behaviour: joint type first, then the values.</summary>
        public void SyncWithData()
        {
            // Takes one snapshot of the behaviour, so every value below comes from the same
            // instance.
            RigidbodyBehaviour l_data = Behaviour;
            // Re-physicalises only when the type differs, so repeated syncs do not rebuild the
            // joint. This must come before the values, so that they land on the joint of the saved
            // type.
            if (KinematicsManager.GetPartType(Target) != l_data.m_partType && m_manager?.KinematicsManager != null)
                m_manager.KinematicsManager.PhysicalizeTarget(Target, l_data.m_partType, false);
            // Every value is pushed whatever the part type, including the helical lead and mapping
            // values of types that may not use them.
            KinematicsManager.SetTargetAxisCenter(Target, l_data.m_center);
            KinematicsManager.SetTargetAxis(Target, l_data.m_axis);
            KinematicsManager.SetTargetAxisMinUse(Target, l_data.m_useAxisMin);
            KinematicsManager.SetTargetAxisMinValue(Target, l_data.m_axisMin);
            KinematicsManager.SetTargetAxisMaxUse(Target, l_data.m_useAxisMax);
            KinematicsManager.SetTargetAxisMaxValue(Target, l_data.m_axisMax);
            KinematicsManager.SetTargetAxisDampingUse(Target, l_data.m_useAxisDamping);
            KinematicsManager.SetTargetAxisDampingValue(Target, l_data.m_axisDamping);
            KinematicsManager.SetTargetAxisFrictionUse(Target, l_data.m_useFriction);
            KinematicsManager.SetTargetAxisFrictionValue(Target, l_data.m_axisFriction);
            KinematicsManager.SetTargetAxisInitialPosition(Target, l_data.m_initialAngle);
            KinematicsManager.SetTargetDampingUse(Target, l_data.m_useDamping);
            KinematicsManager.SetTargetTranslationDampingValue(Target, l_data.m_translationDamping);
            KinematicsManager.SetTargetRotationDampingValue(Target, l_data.m_rotationDamping);
            KinematicsManager.SetTargetHelicalLead(Target, l_data.m_screw);
            KinematicsManager.SetTargetMappingScale(Target, l_data.m_scale);
            KinematicsManager.SetTargetMappingOffset(Target, l_data.m_offset);
            // m_isWeld and m_isMimic are not pushed. The mimic state follows from the part type
            // applied above.
            KinematicsManager.SetTargetWeldAtStart(Target, l_data.m_weldAtStart);
        }
    }
}

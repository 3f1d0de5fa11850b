using UnityEngine;
using Zenject;
using cysario.unity.math;
using xde_types.core;
using RalmeTor.Core.Component;

namespace RalmeTor.Core
{
    /// <summary>
    /// A joint between the rigid body of its GameObject (childBody) and parentBody (the world when
    /// null). transStiffness/rotStiffness and the dampings make the joint compliant when not zero.
    /// </summary>
    public abstract partial class XdeJoint : XdeBehaviour
    {
        [Inject] private UCJoint m_component;

        public XdeRigidBody parentBody;
        public XdeRigidBody childBody;
        /// <summary>On: the engine may solve the joint in reduced (joint) coordinates, as robot chains are.</summary>
        public ReductionMode reductionMode = ReductionMode.On;
        public double transStiffness;
        public double transDamping;
        public double rotStiffness;
        public double rotDamping;

        [Inject]
        private void Register()
        {
            if (EnabledInHierarchy(this))
                m_component.RegisterBehaviour(this);
        }

        public override IUnityComponent UnityComponent => m_component;

        public UCJoint Component => m_component;

        public virtual bool CanBeReduced => reductionMode == ReductionMode.On;

        /// <summary>World pose of the parent body, identity for the world.</summary>
        public Displacement ParentPosition => parentBody != null ? Displacement.FromTransformWorld(parentBody.transform) : Displacement.identity;

        /// <summary>Reset runs in the editor only: a joint added at runtime (a part physicalised in the Studio) moves its own GameObject's body.</summary>
        protected virtual void Awake()
        {
            if (childBody == null)
                childBody = GetComponent<XdeRigidBody>();
        }

        protected virtual void Reset()
        {
            childBody = GetComponent<XdeRigidBody>();
            if (transform.parent != null)
                parentBody = transform.parent.GetComponentInParent<XdeRigidBody>();
        }
    }

    /// <summary>A joint with one degree of freedom along or about axis.</summary>
    public abstract partial class XdeUnitJoint : XdeJoint
    {
        /// <summary>Frame center and axis are given in; the joint's own transform when null.</summary>
        public Transform configurationTransform;
        public Vector3 center;
        public Vector3 axis = Vector3.forward;
        public bool useMin;
        public float minValue;
        public bool useMax;
        public float maxValue;
        public bool useDamping;
        public float damping;
        public bool useDryFriction;
        public float dryFriction;
        public bool weldedAtStart;
        public double initialVelocity;

        /// <summary>Joint values are shown in Scale units per engine unit (degrees for an angle).</summary>
        public abstract double Scale { get; }

        /// <summary>Initial value, in joint units.</summary>
        public abstract double InitialValue { get; }

        public override bool CanBeReduced => base.CanBeReduced && !weldedAtStart;
    }

    [AddComponentMenu("XDE/Joints/Xde Hinge Joint")]
    public partial class XdeHingeJoint : XdeUnitJoint
    {
        public double initialAngle;
        public double referenceAngle;

        public override double Scale => 180.0 / System.Math.PI;
        public override double InitialValue => initialAngle;
    }

    [AddComponentMenu("XDE/Joints/Xde Prismatic Joint")]
    public partial class XdePrismaticJoint : XdeUnitJoint
    {
        public double initialPosition;
        public double referencePosition;

        public override double Scale => 1.0;
        public override double InitialValue => initialPosition;
    }

    /// <summary>A screw: rotating by one turn translates by lead along the axis.</summary>
    [AddComponentMenu("XDE/Joints/Xde Helical Joint")]
    public partial class XdeHelicalJoint : XdeUnitJoint
    {
        public double initialAngle;
        public double referenceAngle;
        public double lead = 0.01;

        public override double Scale => 180.0 / System.Math.PI;
        public override double InitialValue => initialAngle;
    }

    [AddComponentMenu("XDE/Joints/Xde Ball Joint")]
    public partial class XdeBallJoint : XdeJoint
    {
        public Transform configurationTransform;
        public Vector3 center;
        public Vector3 initialVelocity;
        public double rotationDamping;
    }

    [AddComponentMenu("XDE/Joints/Xde Fixed Joint")]
    public partial class XdeFixedJoint : XdeJoint
    {
    }

    [AddComponentMenu("XDE/Joints/Xde Free Joint")]
    public partial class XdeFreeJoint : XdeJoint
    {
        public Twistd velocity;

        public override bool CanBeReduced => false;
    }

    /// <summary>A fixed joint that can be released (unwelded) and welded again while the simulation runs.</summary>
    [AddComponentMenu("XDE/Joints/Xde Weldable Joint")]
    public partial class XdeWeldableJoint : XdeJoint
    {
        public bool weldAtStart = true;
        /// <summary>Welds again by itself when the bodies come back to their welded pose.</summary>
        public bool automaticWelding;
        public bool useDamping;
        public double translationDamping;
        public double rotationDamping;
        public Twistd initialVelocity;

        public override bool CanBeReduced => false;
    }

    /// <summary>A joint whose value follows controllingJoint's: value = scale * controlling value + offset (a gear or a linkage).</summary>
    [AddComponentMenu("XDE/Joints/Xde Mapped Joint")]
    public partial class XdeMappedJoint : XdeJoint
    {
        public mapped_joint_type mappedType;
        public Transform configurationTransform;
        public Vector3 center;
        public Vector3 axis = Vector3.forward;
        public XdeUnitJoint controllingJoint;
        public float offset;
        public float scale = 1f;
        public float referencePosition;

        public override bool CanBeReduced => false;
    }
}

/*
 * Declares four scene behaviours (a joint PD controller, a Cartesian coupling, an internal
 * coupling between two bodies and a surface sliding velocity), each paired with a UC component
 * class that drives an engine client object. Each behaviour gets its component through Zenject
 * injection and registers it with the scene manager only when it is enabled in the hierarchy. Once
 * the client object exists, Configure copies the inspector fields into it, and Write sends the
 * values that may change while the simulation runs. The internal coupling has no Write, so its
 * settings stay as they were when Configure ran.
 */
using cysario.unity.math;
using UnityEngine;
using Zenject;
using xde_types.core;
using RalmeTor.Core.Component;

namespace RalmeTor.Core
{
    /// <summary>
    /// PD controller of a one-degree-of-freedom joint: each step the engine drives targetJoint
    /// towards desiredPosition and desiredVelocity (joint units: degrees or metres) with the two
    /// gains. The simulation starts from initialDesiredPosition.
    /// </summary>
    [AddComponentMenu("XDE/Control/Xde Unit Joint PD Controller")]
    public class XdeUnitJointPDController : XdeBehaviour
    {
        [Inject] private UCUnitJointPDController m_component;

        public XdeUnitJoint targetJoint;
        public bool enableOnStart = true;
        public coupling_mode mode = coupling_mode.POSITION;
        public double desiredPosition;
        public double desiredVelocity;
        public double proportionalGain = 100;
        public double derivedGain = 100;
        public double initialDesiredPosition;

        /// <summary>
        /// Zenject runs injected methods after it fills injected fields, so m_component is already
        /// set here; a behaviour that is disabled at this point is never registered and gets no
        /// engine counterpart.
        /// </summary>
        [Inject]
        private void Register()
        {
            if (EnabledInHierarchy(this))
                m_component.RegisterBehaviour(this);
        }

        public override IUnityComponent UnityComponent => m_component;
        public UCUnitJointPDController Component => m_component;

        /// <summary>
        /// Unity calls Reset when the component is added or reset in the editor; it picks the joint
        /// on the same GameObject, or null when there is none.
        /// </summary>
        private void Reset() { targetJoint = GetComponent<XdeUnitJoint>(); }
    }

    /// <summary>
    /// Couples a frame of targetRigidBody (H_ic_0_t0 at start, the body's frame when null) to the
    /// frame H_ref with a Cartesian spring-damper (kt/bt translation, kr/br rotation): the body
    /// follows H_ref as it moves, at most at the maximal velocities, and with the saturation
    /// thresholds when saturationEnabled.
    /// </summary>
    [AddComponentMenu("XDE/Control/Xde Cartesian PD Coupling")]
    public class XdeCartesianPDcoupling : XdeBehaviour
    {
        [Inject] private UCCartesianPDcoupling m_component;

        public XdeRigidBody targetRigidBody;
        public Transform H_ref;
        public Transform H_ic_0_t0;
        public Transform H_jc_0_t0;
        public double kr = 1e4, kt = 1e5, br = 100, bt = 1000;
        public double maxLinearVelocity = 1, maxAngularVelocity = 1;
        public bool saturationEnabled;
        public double linearSaturationThreshold = 0.1, angularSaturationThreshold = 0.1;
        public bool enableOnStart = true;

        [Inject]
        private void Register()
        {
            if (EnabledInHierarchy(this))
                m_component.RegisterBehaviour(this);
        }

        public override IUnityComponent UnityComponent => m_component;
        public UCCartesianPDcoupling Component => m_component;
    }

    /// <summary>
    /// Spring-damper between a frame of targetRigidBody1 (H_1c_1, in its frame) and a frame of
    /// targetRigidBody2 (H_2c_2, in its frame).
    /// </summary>
    [AddComponentMenu("XDE/Control/Xde Internal PD Coupling")]
    public class XdeInternalPDcoupling : XdeBehaviour
    {
        [Inject] private UCInternalPDcoupling m_component;

        public XdeRigidBody targetRigidBody1;
        public XdeRigidBody targetRigidBody2;
        public double kr = 1e4, kt = 1e5, br = 100, bt = 1000;
        public Displacement H_1c_1 = Displacement.identity;
        public Displacement H_2c_2 = Displacement.identity;
        public bool enableOnStart = true;

        [Inject]
        private void Register()
        {
            if (EnabledInHierarchy(this))
                m_component.RegisterBehaviour(this);
        }

        public override IUnityComponent UnityComponent => m_component;
        public UCInternalPDcoupling Component => m_component;
    }

    /// <summary>
    /// Makes the surface of targetBody slide at velocity (m/s) along direction (in the body's
    /// frame), as a conveyor belt carries what lies on it; the body itself does not move.
    /// </summary>
    [AddComponentMenu("XDE/Control/Xde Rigid Body Sliding Velocity")]
    public class XdeRigidBodySlidingVelocity : XdeBehaviour
    {
        [Inject] private UCRigidBodySlidingVelocity m_component;

        public XdeRigidBody targetBody;
        public float velocity;
        public Vector3 direction = Vector3.forward;

        [Inject]
        private void Register()
        {
            if (EnabledInHierarchy(this))
                m_component.RegisterBehaviour(this);
        }

        public override IUnityComponent UnityComponent => m_component;
        public UCRigidBodySlidingVelocity Component => m_component;

        private void Reset() { targetBody = GetComponent<XdeRigidBody>(); }
    }
}

namespace RalmeTor.Core.Component
{
    public class UCUnitJointPDController : UnityComponent<xde.client.core.UnitJointPDController, XdeUnitJointPDController>
    {
        public override void Configure()
        {
            var c = m_behaviour;
            // A missing joint, or a joint without a component or client object, leaves p_joint
            // null instead of throwing.
            m_icc.p_joint = c.targetJoint?.Component?.ClientComponent;
            m_icc.p_mode = c.mode;
            m_icc.p_proportional_gain = c.proportionalGain;
            m_icc.p_derived_gain = c.derivedGain;
            m_icc.p_enabled = c.enableOnStart;
            // Overwrites desiredPosition, so each simulation start begins from
            // initialDesiredPosition wherever the target was left; the Write call below then sends
            // it to the engine.
            c.desiredPosition = c.initialDesiredPosition;
            Write();
        }

        /// <summary>The targets, in engine units (radians or metres).</summary>
        public override void Write()
        {
            var c = m_behaviour;
            // With no joint the scale stays 1 and the targets pass unchanged; position and
            // velocity are divided by the same factor.
            double scale = c.targetJoint != null ? c.targetJoint.Scale : 1;
            // Mode and gains are sent again every step, so inspector edits made during the
            // simulation take effect; p_enabled is not sent here, so it keeps the value set in
            // Configure.
            m_icc.p_mode = c.mode;
            m_icc.p_proportional_gain = c.proportionalGain;
            m_icc.p_derived_gain = c.derivedGain;
            m_icc.write_desired_state(c.desiredPosition / scale, c.desiredVelocity / scale, false);
        }
    }

    public class UCCartesianPDcoupling : UnityComponent<xde.client.core.CartesianPDCoupling, XdeCartesianPDcoupling>
    {
        public override void Configure()
        {
            var c = m_behaviour;
            m_icc.p_body = c.targetRigidBody?.Component?.ClientComponent;
            m_icc.p_kr = c.kr; m_icc.p_kt = c.kt; m_icc.p_br = c.br; m_icc.p_bt = c.bt;
            m_icc.p_max_linear_velocity = c.maxLinearVelocity;
            m_icc.p_max_angular_velocity = c.maxAngularVelocity;
            m_icc.p_saturation_enabled = c.saturationEnabled;
            m_icc.p_linear_saturation = c.linearSaturationThreshold;
            m_icc.p_angular_saturation = c.angularSaturationThreshold;
            m_icc.p_enabled = c.enableOnStart;
            // Stores the coupled frame in body coordinates as the inverse of the body's world pose
            // times the frame's world pose. For example, a body at world x=1 and a frame at x=1.5
            // with the same rotation give an offset of 0.5 along x. When either transform is null,
            // p_H_b_c is left unset.
            if (c.targetRigidBody != null && c.H_ic_0_t0 != null)
                m_icc.p_H_b_c = Displacement.FromTransformWorld(c.targetRigidBody.transform).inverse * Displacement.FromTransformWorld(c.H_ic_0_t0);
            Write();
        }

        public override void Write()
        {
            // Without H_ref nothing is written, so the engine keeps the last reference it
            // received.
            if (m_behaviour.H_ref != null)
                m_icc.write_reference(Displacement.FromTransformWorld(m_behaviour.H_ref), false);
        }
    }

    public class UCInternalPDcoupling : UnityComponent<xde.client.core.InternalPDCoupling, XdeInternalPDcoupling>
    {
        public override void Configure()
        {
            var c = m_behaviour;
            m_icc.p_body1 = c.targetRigidBody1?.Component?.ClientComponent;
            m_icc.p_body2 = c.targetRigidBody2?.Component?.ClientComponent;
            // Gains and frames are sent only here, so changing them during the simulation has no
            // effect until the next Configure.
            m_icc.p_kr = c.kr; m_icc.p_kt = c.kt; m_icc.p_br = c.br; m_icc.p_bt = c.bt;
            m_icc.p_H_1c_1 = c.H_1c_1;
            m_icc.p_H_2c_2 = c.H_2c_2;
            m_icc.p_enabled = c.enableOnStart;
        }
    }

    public class UCRigidBodySlidingVelocity : UnityComponent<xde.client.core.RigidBodySlidingVelocity, XdeRigidBodySlidingVelocity>
    {
        public override void Configure()
        {
            m_icc.p_body = m_behaviour.targetBody?.Component?.ClientComponent;
            Write();
        }

        public override void Write()
        {
            // The direction is normalized so that its length does not change the speed. For
            // example, direction (0,0,2) with velocity 0.5 sends (0,0,0.5). A zero direction
            // normalizes to zero in Unity, so it sends no sliding.
            m_icc.write_velocity(m_behaviour.direction.normalized * m_behaviour.velocity, false);
        }
    }
}

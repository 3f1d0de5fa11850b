/*
 * Scene-side monitor behaviours and their engine-side unity components. Each behaviour gets its
 * component by injection and registers with it once injected, if it is enabled in the hierarchy.
 * The component's Configure points the engine monitor at the targets, and Read writes results back
 * into the behaviour's read-only fields. UCJointMonitor serves both kinds of joint monitor and
 * scales the raw joint value by kind, while UCDistanceMonitor resends its targets on every read.
 */
using System.Collections.Generic;
using cysario.unity.math;
using UnityEngine;
using Zenject;
using xde_types.core;
using RalmeTor.Core.Component;

namespace RalmeTor.Core.Monitoring
{
    /// <summary>Reads the velocity of targetBody each step (angular rad/s, linear m/s, world frame).</summary>
    [AddComponentMenu("XDE/Monitoring/Xde Rigid Body Velocity Monitor")]
    public class XdeRigidBodyVelocityMonitor : XdeBehaviour
    {
        [Inject] private UCRigidBodyVelocityMonitor m_component;

        public XdeRigidBody targetBody;
        /// <summary>
        /// Written through a ref by UCRigidBodyVelocityMonitor.Read, so it holds the last read.
        /// </summary>
        [ReadOnly] public Twist velocity;

        /// <summary>
        /// Same rule as the other monitors: a behaviour disabled in the hierarchy is never
        /// registered.
        /// </summary>
        [Inject]
        private void Register()
        {
            if (EnabledInHierarchy(this))
                m_component.RegisterBehaviour(this);
        }

        public override IUnityComponent UnityComponent => m_component;
        public UCRigidBodyVelocityMonitor Component => m_component;

        /// <summary>
        /// Unity calls Reset when the component is added or reset in the editor; it defaults the
        /// target to the body on the same object.
        /// </summary>
        private void Reset() { targetBody = GetComponent<XdeRigidBody>(); }
    }

    /// <summary>Reads the value of targetJoint each step, in its units (degrees or metres).</summary>
    [AddComponentMenu("XDE/Monitoring/Xde Unit Joint Monitor")]
    public class XdeUnitJointMonitor : XdeBehaviour
    {
        [Inject] private UCJointMonitor m_component;

        public XdeUnitJoint targetJoint;
        /// <summary>
        /// The raw joint value times the joint's own Scale, set by UCJointMonitor.
        /// </summary>
        [ReadOnly] public double currentPosition;

        [Inject]
        private void Register()
        {
            if (EnabledInHierarchy(this))
                m_component.RegisterBehaviour(this);
        }

        public override IUnityComponent UnityComponent => m_component;

        private void Reset() { targetJoint = GetComponent<XdeUnitJoint>(); }
    }

    /// <summary>Reads the value of a mapped joint each step, in degrees for a rotation and metres for a translation.</summary>
    [AddComponentMenu("XDE/Monitoring/Xde Mapped Joint Monitor")]
    public class XdeMappedJointMonitor : XdeBehaviour
    {
        [Inject] private UCJointMonitor m_component;

        public XdeMappedJoint targetJoint;
        /// <summary>
        /// Radians are converted to degrees for rotations, and translations pass through unchanged.
        /// </summary>
        [ReadOnly] public double currentPosition;

        [Inject]
        private void Register()
        {
            if (EnabledInHierarchy(this))
                m_component.RegisterBehaviour(this);
        }

        public override IUnityComponent UnityComponent => m_component;

        private void Reset() { targetJoint = GetComponent<XdeMappedJoint>(); }
    }

    /// <summary>Reads the engine connection's throughput each step (megabits per second).</summary>
    [AddComponentMenu("XDE/Monitoring/Xde Performances Timer Monitor")]
    public class XdePerformancesTimerMonitor : XdeBehaviour
    {
        [Inject] private UCPerformancesTimerMonitor m_component;

        [ReadOnly] public float xsmClientMbps;

        public float XsmClientMpbs => xsmClientMbps;

        [Inject]
        private void Register()
        {
            if (EnabledInHierarchy(this))
                m_component.RegisterBehaviour(this);
        }

        public override IUnityComponent UnityComponent => m_component;
    }
}

namespace RalmeTor.Core
{
    /// <summary>
    /// Measures each step the smallest distance (gap, metres) between the bodies of
    /// targetRigidBody1 and those of targetRigidBody2, and the two nearest points pos1 and pos2.
    /// </summary>
    [AddComponentMenu("XDE/Monitoring/Xde Distance Monitor")]
    public class XdeDistanceMonitor : XdeBehaviour
    {
        [Inject] private UCDistanceMonitor m_component;

        public XdeRigidBody[] targetRigidBody1 = new XdeRigidBody[0];
        public XdeRigidBody[] targetRigidBody2 = new XdeRigidBody[0];
        [ReadOnly] public float gap;
        [ReadOnly] public Vector3 pos1;
        [ReadOnly] public Vector3 pos2;

        [Inject]
        private void Register()
        {
            if (EnabledInHierarchy(this))
                m_component.RegisterBehaviour(this);
        }

        public override IUnityComponent UnityComponent => m_component;
    }
}

namespace RalmeTor.Core.Component
{
    public class UCRigidBodyVelocityMonitor : UnityComponent<xde.client.core.RigidBodyVelocityMonitor, Monitoring.XdeRigidBodyVelocityMonitor>
    {
        /// <summary>
        /// Leaves p_body null when the target or its client is missing.
        /// </summary>
        public override void Configure() { m_icc.p_body = m_behaviour.targetBody?.Component?.ClientComponent; }

        public override void Read() { m_icc.read_velocity(ref m_behaviour.velocity); }
    }

    /// <summary>Engine side of the unit and mapped joint monitors.</summary>
    public class UCJointMonitor : UnityComponent<xde.client.core.JointMonitor, MonoBehaviour>
    {
        /// <summary>
        /// Factor from the engine's raw value to the displayed unit; it stays 1 for behaviours of
        /// any other type.
        /// </summary>
        private double m_scale = 1;

        public override void Configure()
        {
            // The component is bound to MonoBehaviour so one type serves both monitors. The
            // pattern match picks the actual kind, and any other kind leaves p_joint unset.
            switch (m_behaviour)
            {
                case Monitoring.XdeUnitJointMonitor u:
                    m_icc.p_joint = u.targetJoint?.Component?.ClientComponent;
                    m_scale = u.targetJoint != null ? u.targetJoint.Scale : 1;
                    break;
                case Monitoring.XdeMappedJointMonitor m:
                    m_icc.p_joint = m.targetJoint?.Component?.ClientComponent;
                    // 180/π turns radians into degrees, so a raw value of π/2 reads as 90.
                    m_scale = m.targetJoint != null && m.targetJoint.mappedType == mapped_joint_type.ROTATION ? 180.0 / System.Math.PI : 1;
                    break;
            }
            // Reads at once so currentPosition is filled as soon as the monitor is configured,
            // without waiting for the next read.
            Read();
        }

        public override void Read()
        {
            // Starts at 0, so 0 is what gets scaled if the client leaves q unchanged.
            double q = 0;
            m_icc.read_position(ref q);
            if (m_behaviour is Monitoring.XdeUnitJointMonitor u)
                u.currentPosition = q * m_scale;
            else if (m_behaviour is Monitoring.XdeMappedJointMonitor m)
                m.currentPosition = q * m_scale;
        }
    }

    public class UCPerformancesTimerMonitor : UnityComponent<xde.client.core.PerformancesTimerMonitor, Monitoring.XdePerformancesTimerMonitor>
    {
        /// <summary>
        /// Written through a ref into the serialized field behind XsmClientMpbs.
        /// </summary>
        public override void Read() { m_icc.read_xsm_client_mbps(ref m_behaviour.xsmClientMbps); }
    }

    public class UCDistanceMonitor : UnityComponent<xde.client.core.DistanceMonitor, XdeDistanceMonitor>
    {
        /// <summary>The targets are taken again each step: the Studio edits them while the simulation runs.</summary>
        public override void Read()
        {
            m_icc.p_bodies1 = Clients(m_behaviour.targetRigidBody1);
            m_icc.p_bodies2 = Clients(m_behaviour.targetRigidBody2);
            m_icc.read_distance(ref m_behaviour.gap, ref m_behaviour.pos1, ref m_behaviour.pos2);
        }

        /// <summary>
        /// Builds a fresh list on each call. A null array gives an empty list, and null bodies or
        /// bodies without a client are skipped.
        /// </summary>
        private static List<xde.client.core.RigidBody> Clients(XdeRigidBody[] bodies)
        {
            var r = new List<xde.client.core.RigidBody>();
            foreach (var b in bodies ?? new XdeRigidBody[0])
                if (b != null && b.Component?.ClientComponent != null)
                    r.Add(b.Component.ClientComponent);
            return r;
        }
    }
}

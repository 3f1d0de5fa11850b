using cysario.unity.math;
using UnityEngine;

namespace RalmeTor.Core.Component
{
    /// <summary>
    /// Engine side of an XdeRigidBody: gives the engine its mass properties and pose, moves the
    /// GameObject to the engine's pose each step, and sends the pose back when something in Unity
    /// moved the GameObject since.
    /// </summary>
    public class UCRigidBody : UnityComponent<xde.client.core.RigidBody, XdeRigidBody>
    {
        private Displacement m_pose;

        public override void Configure()
        {
            m_icc.p_name = m_behaviour.name;
            m_icc.p_mass = m_behaviour.mass;
            m_icc.p_weight_enabled = m_behaviour.weightEnabledOnStart;
            if (m_behaviour.overwriteCOG)
                m_icc.p_center_of_gravity = m_behaviour.centerOfGravity;
            if (m_behaviour.customMomentsOfInertia)
                m_icc.p_moments_of_inertia = m_behaviour.momentsOfInertia;
            m_pose = Displacement.FromTransformWorld(m_behaviour.transform);
            m_icc.write_position(m_pose, true);
        }

        public override void Write()
        {
            var pose = Displacement.FromTransformWorld(m_behaviour.transform);
            if (pose.position != m_pose.position || pose.rotation != m_pose.rotation)
            {
                m_pose = pose;
                m_icc.write_position(pose, false);
            }
        }

        public override void Read()
        {
            m_icc.read_position(ref m_pose);
            m_pose.ToTransformWorld(m_behaviour.transform);
        }
    }
}

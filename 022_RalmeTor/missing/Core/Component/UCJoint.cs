using UnityEngine;

namespace RalmeTor.Core.Component
{
    /// <summary>
    /// Engine side of an XdeJoint: ties the client components of its two bodies with the joint's
    /// frame, limits and initial value (engine units: radians and metres), and reads the joint
    /// value back each step into Position (joint units: degrees and metres).
    /// </summary>
    public class UCJoint : UnityComponent<xde.client.core.Joint, XdeJoint>
    {
        /// <summary>Current value of a one-degree-of-freedom joint, in its units.</summary>
        public double Position { get; private set; }

        public override void Configure()
        {
            XdeJoint j = m_behaviour;
            m_icc.p_name = j.name;
            m_icc.p_parent = j.parentBody?.Component?.ClientComponent;
            m_icc.p_child = j.childBody?.Component?.ClientComponent;
            m_icc.p_reduced = j.CanBeReduced;

            switch (j)
            {
                case XdeUnitJoint u:
                    m_icc.p_type = u is XdePrismaticJoint ? "prismatic" : u is XdeHelicalJoint ? "helical" : "hinge";
                    SetFrame(u.configurationTransform, u.center, u.axis);
                    if (u.useMin) m_icc.p_min = u.minValue / u.Scale;
                    if (u.useMax) m_icc.p_max = u.maxValue / u.Scale;
                    m_icc.p_damping = u.useDamping ? u.damping : 0;
                    m_icc.p_dry_friction = u.useDryFriction ? u.dryFriction : 0;
                    m_icc.p_welded = u.weldedAtStart;
                    if (u is XdeHelicalJoint h)
                        m_icc.p_lead = h.lead;
                    m_icc.write_position(u.InitialValue / u.Scale, true);
                    Position = u.InitialValue;
                    break;
                case XdeMappedJoint m:
                    m_icc.p_type = "mapped";
                    SetFrame(m.configurationTransform, m.center, m.axis);
                    m_icc.p_controlling = m.controllingJoint?.Component?.ClientComponent;
                    m_icc.p_scale = m.scale;
                    m_icc.p_offset = m.offset;
                    break;
                case XdeBallJoint b:
                    m_icc.p_type = "ball";
                    SetFrame(b.configurationTransform, b.center, Vector3.forward);
                    m_icc.p_damping = b.rotationDamping;
                    break;
                case XdeWeldableJoint w:
                    m_icc.p_type = "weldable";
                    m_icc.p_welded = w.weldAtStart;
                    break;
                case XdeFreeJoint _:
                    m_icc.p_type = "free";
                    break;
                default:
                    m_icc.p_type = "fixed";
                    m_icc.p_welded = true;
                    break;
            }
        }

        public override void Read()
        {
            if (m_behaviour is XdeUnitJoint u)
            {
                double q = 0;
                m_icc.read_position(ref q);
                Position = q * u.Scale;
            }
        }

        /// <summary>center and axis are given in frame, the joint's own transform when null; the engine takes them in world.</summary>
        private void SetFrame(Transform frame, Vector3 center, Vector3 axis)
        {
            if (frame == null)
                frame = m_behaviour.transform;
            m_icc.p_center = frame.TransformPoint(center);
            m_icc.p_axis = frame.TransformDirection(axis).normalized;
        }
    }
}

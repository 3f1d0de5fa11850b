using System;
using System.Collections.Generic;
using UnityEngine;
using RalmeTor.Core;

namespace RalmeTor.EFlexible
{
    /// <summary>
    /// Points where wires can be attached, given in this object's frame; the wire holds to the
    /// rigid body carrying them (this object's or a parent's).
    /// </summary>
    [AddComponentMenu("XDE/Bodies/Xde Wire Attach")]
    public class XdeWireAttach : MonoBehaviour
    {
        public List<Vector3> points = new List<Vector3> { Vector3.zero };

        public XdeRigidBody Body => GetComponentInParent<XdeRigidBody>();

        public Vector3 GetAttachPointInWorldSpace(int idx) => transform.TransformPoint(points[idx]);
    }

    /// <summary>One point of a wire: point pointIdx of attach.</summary>
    [Serializable]
    public struct WirePoint
    {
        public XdeWireAttach attach;
        public int pointIdx;

        public bool isValid => attach != null && pointIdx >= 0 && pointIdx < attach.points.Count;
    }
}

namespace RalmeTor.EFlexible.Component
{
    using RalmeTor.Core.Component;
    using xde.client.eflexible;

    /// <summary>
    /// Engine side of a wire: gives the engine its attach points (world positions and their
    /// bodies) and physical parameters, and each step hands the solved wire (nodes, tension,
    /// broken) to the behaviour.
    /// </summary>
    public class UCWireInteraction : UnityComponent<WireInteraction, XdeWireInteraction>
    {
        public override void Configure()
        {
            var w = m_behaviour;
            m_icc.p_bodies.Clear();
            m_icc.p_points.Clear();
            if (w.points != null && w.CheckValidity(out _))
                foreach (var p in w.points)
                {
                    m_icc.p_bodies.Add(p.attach.Body?.Component?.ClientComponent);
                    m_icc.p_points.Add(p.attach.GetAttachPointInWorldSpace(p.pointIdx));
                }
            m_icc.p_radius = w.wireRadius;
            m_icc.p_axial_stiffness = w.axialStiffness;
            m_icc.p_damping = w.dampingFactor;
            m_icc.restLength = w.restLength;
            m_icc.minimumBreakingForce = w.minimumBreakingForce;
            m_icc.enabled = w.enabledAtStart;
        }

        public override void Read()
        {
            var state = new xde_types.eflexible.wire_state();
            m_icc.read_state(ref state);
            m_behaviour.UpdateNodes(ref state);
        }
    }

    /// <summary>Engine side of a stretcher: the law of the wire it stretches, and its nodes and radius each step.</summary>
    public class UCWireInteractionStretcher : UnityComponent<WireInteractionStretcher, XdeWireInteractionStretcher>
    {
        public override void Configure()
        {
            var s = m_behaviour;
            m_icc.p_wire = s.wire?.Component;
            m_icc.restLength = s.restLength;
            m_icc.p_elongation_at_break = s.elongationAtBreak;
            m_icc.p_radius_at_rest = s.radiusAtRest;
            m_icc.p_radius_at_break = s.radiusAtBreak;
            m_icc.p_linear_param = s.axialForceLawLinearParam;
            m_icc.p_quadratic_param = s.axialForceLawQuadraticParam;
        }

        public override void Read()
        {
            var state = new xde_types.eflexible.stretcher_state();
            m_icc.read_state(ref state);
            m_behaviour.UpdateNodes(ref state);
        }
    }
}

/*
 * Links three control behaviours to their engine client components (m_icc). Configure hands over
 * links and settings, Write sends per-step inputs, and Read copies the engine's results back to
 * the behaviour. The monitor and efforts components reach their model's client by casting the
 * model's UnityComponent to UCControlModel, so a model without that engine side leaves p_model
 * null.
 */
using System.Linq;
using cysario.unity.math;
using RalmeTor.Core.Component;
using xde.client.control;
using xde_types;

namespace RalmeTor.Control
{
    /// <summary>Engine side of an XdeControlModel: its bodies and gravity.</summary>
    public class UCControlModel : UnityComponent<Model, XdeControlModel>
    {
        public override void Configure()
        {
            m_behaviour.UpdateBodies();
            // Bodies without a component or client are dropped, so p_bodies can be shorter than
            // bodies and its indices need not match.
            m_icc.p_bodies = m_behaviour.bodies.Select(b => b.Component?.ClientComponent).Where(c => c != null).ToList();
            m_icc.p_use_gravity = m_behaviour.useGravity;
        }
    }

    /// <summary>Engine side of an XdeControlRobotMonitor: reads the measured values each step and the contact pressure from them.</summary>
    public class UCControlRobotMonitor : UnityComponent<RobotMonitor, XdeControlRobotMonitor>
    {
        public override void Configure()
        {
            var m = m_behaviour;
            m_icc.p_model = (m.model?.UnityComponent as UCControlModel)?.ClientComponent;
            m_icc.p_body = m.body?.Component?.ClientComponent;
            // Frames are sent as world displacements only when set; a missing frame leaves the
            // client's value as it was.
            if (m.toolFrame != null)
                m_icc.p_tool_frame = Displacement.FromTransformWorld(m.toolFrame);
            if (m.sensorFrame != null)
                m_icc.p_sensor_frame = Displacement.FromTransformWorld(m.sensorFrame);
        }

        public override void Read()
        {
            var m = m_behaviour;
            m.kineticEnergy = m_icc.kinetic_energy;
            m.effectiveMass = m_icc.effective_mass;
            m.effectiveEffort = m_icc.effective_effort;
            m.toolFrameVelocity = m_icc.tool_velocity;
            m.manipulatibilityEigenValues = m_icc.manipulability_eigen_values.ToList();
            m.manipulatibilityEigenVectors = m_icc.manipulability_eigen_vectors.ToList();
            m.massEigenValues = m_icc.mass_eigen_values.ToList();
            m.massEigenVectors = m_icc.mass_eigen_vectors.ToList();
            // Pressure is the effort's magnitude over the contact area, so 12 over 0.4 gives 30.
            // An area of 0 or below gives 0 instead of a division.
            m.effectivePressure = m.contactArea > 0 ? m.effectiveEffort.magnitude / m.contactArea : 0;
        }
    }

    /// <summary>Engine side of an XdeControlEfforts: writes the external wrenches at their frames, reads the joint efforts.</summary>
    public class UCControlEfforts : UnityComponent<Efforts, XdeControlEfforts>
    {
        private vector_double m_efforts = new vector_double();

        public override void Configure()
        {
            m_icc.p_model = (m_behaviour.model?.UnityComponent as UCControlModel)?.ClientComponent;
        }

        public override void Write()
        {
            for (int i = 0; i < m_behaviour.extWrench.Count; i++)
            {
                var w = m_behaviour.extWrench[i];
                var frame = w.frame != null ? Displacement.FromTransformWorld(w.frame) : Displacement.identity;
                // The engine slot is the list position, so reordering extWrench moves wrenches
                // between slots. A wrench without a frame acts at the identity displacement.
                m_icc.write_external_wrench(i, frame, w.wrench, false);
            }
        }

        public override void Read()
        {
            m_icc.read_joint_efforts(ref m_efforts);
            // m_efforts is reused every step, so its data is copied into a new array rather than
            // shared with the behaviour.
            m_behaviour.jointEfforts = m_efforts.data.ToArray();
        }
    }
}

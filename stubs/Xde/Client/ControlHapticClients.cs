// Stands in for the XDE engine's control library clients (xde.client.control: the control model
// of a kinematic tree, its robot safety monitor and its joint efforts) and for its haptic device
// clients (xde.client.haptic: a Haption Virtuose arm, its gripper controller). Plain stand-in: the
// parameters are kept in memory; the engine computes nothing, so the measured values are those last
// written (zero at start). The Virtuose is the device edge: no arm is connected, its pose stays
// where it was written and its buttons are those written to `buttons`.
using System.Collections.Generic;
using System.Threading.Tasks;
using cysario.unity.math;
using UnityEngine;
using xde_types;
using xde_types.haptic;

namespace xde.client.control
{
    using xde.client.core;

    public class Model : ClientComponent
    {
        public List<RigidBody> p_bodies = new List<RigidBody>();
        public bool p_use_gravity;
    }

    public class RobotMonitor : ClientComponent
    {
        public Model p_model;
        public RigidBody p_body;
        public Displacement p_tool_frame = Displacement.identity;
        public Displacement p_sensor_frame = Displacement.identity;

        public double kinetic_energy;
        public double effective_mass;
        public Vector3 effective_effort;
        public Twistd tool_velocity;
        public List<double> manipulability_eigen_values = new List<double>();
        public List<Vector3> manipulability_eigen_vectors = new List<Vector3>();
        public List<double> mass_eigen_values = new List<double>();
        public List<Vector3> mass_eigen_vectors = new List<Vector3>();
    }

    public class Efforts : ClientComponent
    {
        public Model p_model;
        /// <summary>External wrench i, applied at the world pose of its frame.</summary>
        public readonly Dictionary<int, KeyValuePair<Displacement, Wrench>> external_wrenches = new Dictionary<int, KeyValuePair<Displacement, Wrench>>();
        /// <summary>Torque (or force) each joint of the model takes, in body order.</summary>
        public vector_double joint_efforts = new vector_double();

        public void write_external_wrench(int index, Displacement frame, Wrench wrench, bool immediate) =>
            external_wrenches[index] = new KeyValuePair<Displacement, Wrench>(frame, wrench);

        public void read_joint_efforts(ref vector_double value) => value = joint_efforts;
    }
}

namespace xde.client.haptic
{
    using xde.client.core;

    public class Virtuose : ClientComponent
    {
        public string p_address;
        public double p_kt, p_kr, p_bt, p_br;
        public double p_force_factor = 1, p_speed_factor = 1;
        public button_mode p_button_mode;
        public Displacement p_base_frame = Displacement.identity;
        public Displacement p_observation_frame = Displacement.identity;

        public Displacement position = Displacement.identity;
        public vector_bool buttons = new vector_bool();
        public double speedControlFactor, speedControlRadius, speedControlAngle;
        public bool speedControlTranslation, speedControlRotation;

        public void read_position(ref Displacement value) => value = position;
        public void read_buttons(ref vector_bool value) => value = buttons;

        public Task call_configure_speed_controlAsync(double factor, bool translation, double radius, bool rotation, double angle)
        {
            speedControlFactor = factor; speedControlTranslation = translation; speedControlRadius = radius;
            speedControlRotation = rotation; speedControlAngle = angle;
            return Task.CompletedTask;
        }
    }

    public class VirtuoseGripperController : ClientComponent
    {
        public Virtuose p_virtuose;
        public double p_open_value, p_closed_value;
        public trigger_input p_trigger_source;
        public int p_trigger_index;
    }
}

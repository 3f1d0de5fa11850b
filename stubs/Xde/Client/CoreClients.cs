// Stands in for the XDE engine's core client components behind RalmeTor.Core's rigid body and
// joint unity components: the parameters the unity component sets before the simulation starts,
// and the body pose / joint value the engine would integrate, kept in memory (nothing moves them
// but a write).
using System.Threading.Tasks;
using cysario.unity.math;
using UnityEngine;

namespace xde.client.core
{
    public class RigidBody : ClientComponent
    {
        public string p_name;
        public double p_mass;
        public bool p_weight_enabled;
        public Vector3 p_center_of_gravity;
        public Vector3 p_moments_of_inertia;

        public Displacement position = Displacement.identity;

        public void read_position(ref Displacement value) { value = position; }
        public void write_position(Displacement value, bool immediate) { position = value; moved?.Invoke(value); }

        /// <summary>Each pose written, as the engine's recorders (SweptVolume) see the body move.</summary>
        internal event System.Action<Displacement> moved;

        /// <summary>Stores the body's composite collision shape; the stand-in engine computes none.</summary>
        public Task call_save_persistenceAsync(string fileName) => Task.CompletedTask;
    }

    public class Joint : ClientComponent
    {
        public string p_name;
        public string p_type;
        public RigidBody p_parent;
        public RigidBody p_child;
        public bool p_reduced;
        public Vector3 p_center;
        public Vector3 p_axis;
        public double p_min = double.NegativeInfinity;
        public double p_max = double.PositiveInfinity;
        public double p_damping;
        public double p_dry_friction;
        public double p_lead;
        public bool p_welded;
        public Joint p_controlling;
        public double p_scale = 1;
        public double p_offset;

        public double position;

        public void read_position(ref double value) { value = position; }
        public void write_position(double value, bool immediate) { position = value; }
    }
}

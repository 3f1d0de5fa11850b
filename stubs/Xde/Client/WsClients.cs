// Stands in for the XDE engine's web-service, wire and beam client components (xde.client.core
// WS*, xde.client.eflexible): plain stand-in. Parameters set by the unity components are kept in
// memory, engine calls complete at once, and the wire/stretcher/beam states read back are the
// ones last stored in them (nothing simulates a cable or a beam; a wire with none stored lies
// through its points).
using System.Collections.Generic;
using System.Threading.Tasks;
using cysario.unity.math;
using UnityEngine;
using xde_types.eflexible;

namespace xde.client.core
{
    /// <summary>The engine's view of a web-service reader: the address it polls.</summary>
    public class WebServiceGet : ClientComponent { public string p_url; }

    public class WSExtract : ClientComponent { }
    public class WSToBool : WsComponent { }
    public class WSToInt : WsComponent { }
    public class WSToUnitJointController : WsComponent { }
    public class WSToRigidBodySlidingVelocity : WsComponent { }

    public class WSToWeldableJoint : WsComponent
    {
        public Joint p_joint;
        public List<RigidBody> p_parts = new List<RigidBody>();
        public double p_tolerance;
        public bool welded;

        public Task<bool> call_weldAsync() { welded = true; return Task.FromResult(true); }
        public Task<bool> call_unweldAsync() { welded = false; return Task.FromResult(true); }
    }

    public class WSToGraspManipulator : WsComponent
    {
        public RigidBody p_gripper;
        public List<RigidBody> p_parts = new List<RigidBody>();
        public double p_tolerance;
        public bool p_weld_parts;
        public bool grasped;

        public Task<bool> call_graspAsync() { grasped = true; return Task.FromResult(true); }
        public Task<bool> call_ungraspAsync() { grasped = false; return Task.FromResult(true); }
    }

    public class WSToSetPosition : WsComponent
    {
        public Joint p_joint;
        public Displacement position = Displacement.identity;

        public Task<bool> call_set_positionAsync(Displacement target) { position = target; return Task.FromResult(true); }
    }
}

namespace xde.client.eflexible
{
    using xde.client.core;

    public partial class WireInteraction
    {
        public List<RigidBody> p_bodies = new List<RigidBody>();
        public List<Vector3> p_points = new List<Vector3>();
        public double p_radius, p_axial_stiffness, p_damping;
        public wire_state state = new wire_state { positions = new XSMList<Vector3>() };

        /// <summary>The wire's state: its positions, once stored, stand for the cable; until then the cable lies through its points.</summary>
        public void read_state(ref wire_state value)
        {
            value = state;
            if (state.positions.Count > 0) return;
            value.positions = new XSMList<Vector3>();
            value.positions.AddRange(p_points);
        }
    }

    public partial class WireInteractionStretcher
    {
        public WireInteraction p_wire;
        public double p_elongation_at_break, p_radius_at_rest, p_radius_at_break, p_linear_param, p_quadratic_param;
        public stretcher_state stretcher = new stretcher_state { positions = new XSMList<Vector3>() };

        public void read_state(ref stretcher_state value) { value = stretcher; }
    }

    /// <summary>A Cosserat beam of circular section: its nodes' frames, attached to bodies at some nodes.</summary>
    public class CircularBeam : ClientComponent
    {
        public xde_types.BeamMaterial p_material;
        public List<Displacement> p_start_configuration = new List<Displacement>();
        public List<Twist> p_start_velocities = new List<Twist>();
        public double p_translation_ambient_damping;
        public List<(int node, RigidBody body, int mode)> p_attaches = new List<(int, RigidBody, int)>();
        public List<Displacement> nodes = new List<Displacement>();

        public void read_nodes(ref List<Displacement> value) { value = nodes; }
    }
}

// Stands in for the XDE engine's core client components behind RalmeTor.Core's controllers,
// couplings, monitors, manipulators and devices: the parameters the unity component sets and the
// commands it writes are kept in memory; what a monitor reads is what the engine would measure,
// taken from the stand-in bodies and joints (joint value, nearest body origins, the velocity of a
// body whose poses are written) or left for the engine to set (other bodies' velocity, throughput).
// The devices (space mouse, OpenVR, Kinect) have no hardware: they report no motion and no tracker;
// the Kinect sees only the bodies the host stands before it.
using System.Collections.Generic;
using System.Threading.Tasks;
using cysario.unity.math;
using UnityEngine;
using xde_types;
using xde_types.core;

namespace xde.client.core
{
    public class UnitJointPDController : ClientComponent
    {
        public Joint p_joint;
        public coupling_mode p_mode;
        public double p_proportional_gain;
        public double p_derived_gain;
        public bool p_enabled;

        public double desired_position;
        public double desired_velocity;

        public void write_desired_state(double position, double velocity, bool immediate) { desired_position = position; desired_velocity = velocity; }
    }

    public class CartesianPDCoupling : ClientComponent
    {
        public RigidBody p_body;
        public double p_kr, p_kt, p_br, p_bt;
        public double p_max_linear_velocity, p_max_angular_velocity;
        public bool p_saturation_enabled;
        public double p_linear_saturation, p_angular_saturation;
        /// <summary>Coupled frame in the body's frame.</summary>
        public Displacement p_H_b_c = Displacement.identity;
        public bool p_enabled;

        public Displacement reference = Displacement.identity;

        public void write_reference(Displacement value, bool immediate) { reference = value; }
    }

    public class InternalPDCoupling : ClientComponent
    {
        public RigidBody p_body1, p_body2;
        public double p_kr, p_kt, p_br, p_bt;
        public Displacement p_H_1c_1 = Displacement.identity, p_H_2c_2 = Displacement.identity;
        public bool p_enabled;
    }

    public class RigidBodySlidingVelocity : ClientComponent
    {
        public RigidBody p_body;
        /// <summary>Surface velocity in the body's frame.</summary>
        public Vector3 velocity;

        public void write_velocity(Vector3 value, bool immediate) { velocity = value; }
    }

    /// <summary>
    /// The body's velocity in the world frame (angular rad/s, linear m/s). The stand-in engine integrates nothing: while
    /// the project writes the body's pose (it writes and reads each frame's step), the velocity is the change of that pose
    /// between two reads over the Unity time between them; a body whose pose did not change between two reads reads
    /// `velocity`, what the engine would integrate (0: nothing sets it but a test playing the engine).
    /// </summary>
    public class RigidBodyVelocityMonitor : ClientComponent
    {
        public RigidBody p_body;
        public Twist velocity;

        RigidBody m_read;
        Displacement m_pose;
        float m_time;
        Twist? m_moving;

        public void read_velocity(ref Twist value)
        {
            if (p_body != m_read || Time.time != m_time) // a second read in the same frame gives the first's
            {
                float dt = Time.time - m_time;
                bool moved = p_body != null && p_body == m_read && dt > 0 && (p_body.position.position != m_pose.position || p_body.position.rotation != m_pose.rotation);
                m_moving = moved ? Between(m_pose, p_body.position, dt) : null;
                m_read = p_body;
                m_pose = p_body?.position ?? Displacement.identity;
                m_time = Time.time;
            }
            value = m_moving ?? velocity;
        }

        static Twist Between(Displacement from, Displacement to, float dt)
        {
            Quaternion turn = to.rotation * Quaternion.Inverse(from.rotation); // in the world frame, the shorter way
            Vector3 axis = new Vector3(turn.x, turn.y, turn.z) * (turn.w < 0 ? -1 : 1);
            float sin = axis.magnitude, angle = 2 * (float)System.Math.Atan2(sin, Mathf.Abs(turn.w));
            return new Twist(sin > 0 ? axis * (angle / sin / dt) : Vector3.zero, (to.position - from.position) / dt);
        }
    }

    public class JointMonitor : ClientComponent
    {
        public Joint p_joint;

        public void read_position(ref double value) { if (p_joint != null) value = p_joint.position; }
    }

    /// <summary>Smallest distance between the two sets; the stand-in engine measures between body origins.</summary>
    public class DistanceMonitor : ClientComponent
    {
        public List<RigidBody> p_bodies1 = new List<RigidBody>();
        public List<RigidBody> p_bodies2 = new List<RigidBody>();

        public void read_distance(ref float gap, ref Vector3 point1, ref Vector3 point2)
        {
            float best = float.PositiveInfinity;
            foreach (var a in p_bodies1)
                foreach (var b in p_bodies2)
                {
                    if (a == null || b == null) continue;
                    float d = Vector3.Distance(a.position.position, b.position.position);
                    if (d < best) { best = d; point1 = a.position.position; point2 = b.position.position; }
                }
            if (!float.IsPositiveInfinity(best)) gap = best;
        }
    }

    public class PerformancesTimerMonitor : ClientComponent
    {
        public float xsm_client_mbps;

        public void read_xsm_client_mbps(ref float value) { value = xsm_client_mbps; }
    }

    /// <summary>Couples a body to a device: to its pose (position based) or its velocity (velocity based).</summary>
    public class Manipulator : ClientComponent
    {
        public RigidBody p_body;
        public double p_tau;
        public bool p_lever_arm, p_saturation;
        public double p_saturation_translation, p_saturation_rotation;
        public Displacement p_offset = Displacement.identity;

        public bool attached;
        public Displacement device_pose = Displacement.identity;
        public Twist device_velocity;

        public Task<bool> call_attachAsync() { attached = p_body != null; return Task.FromResult(attached); }
        public Task<bool> call_detachAsync() { bool was = attached; attached = false; return Task.FromResult(was); }
        public void write_device_pose(Displacement value, bool immediate) { device_pose = value; }
        public void write_device_velocity(Twist value, bool immediate) { device_velocity = value; }
    }

    /// <summary>A 3D space mouse; the stand-in has none plugged in: no type, no motion.</summary>
    public class SpaceMouse : ClientComponent
    {
        public Twist motion;

        public void read_motion(ref Twist value) { value = motion; }
        public Task<string> call_get_typeAsync() => Task.FromResult("");
    }

    /// <summary>
    /// Tracks a body's poses and voxelizes the volume it sweeps. The stand-in engine holds no shape of
    /// the body: the volume is that of its origin, the voxel (p_voxel_resolution a side) holding it at
    /// each recorded pose, given as their outer faces.
    /// </summary>
    public class SweptVolume : ClientComponent
    {
        public RigidBody p_body;
        public float p_voxel_resolution;
        public int p_mesh_resolution;
        public bool p_only_top_part;
        public bool recording;
        /// <summary>A recorded trajectory is kept (until a new recording that does not append).</summary>
        public bool has_record;

        readonly List<Vector3> m_path = new List<Vector3>();
        RigidBody m_recorded;

        public Task call_start_recordingAsync(bool append)
        {
            if (!append) m_path.Clear();
            if (!recording && p_body != null) { m_recorded = p_body; m_recorded.moved += Record; Record(m_recorded.position); }
            recording = true; has_record &= append; return Task.CompletedTask;
        }

        public Task call_stop_recordingAsync()
        {
            if (m_recorded != null) m_recorded.moved -= Record;
            m_recorded = null;
            has_record |= recording; recording = false; return Task.CompletedTask;
        }

        void Record(Displacement pose) => m_path.Add(pose.position);

        public Task<bool> call_computeAsync(List<Vector3> vertices, List<int> triangles)
        {
            float r = p_voxel_resolution;
            var voxels = new HashSet<(int, int, int)>();
            if (r > 0)
                foreach (Vector3 q in m_path) { Vector3 p = q / r; voxels.Add((Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.y), Mathf.FloorToInt(p.z))); }
            foreach (var (x, y, z) in voxels)
                for (int axis = 0; axis < 3; axis++)
                    for (int side = -1; side <= 1; side += 2)
                    {
                        if (voxels.Contains((x + (axis == 0 ? side : 0), y + (axis == 1 ? side : 0), z + (axis == 2 ? side : 0)))) continue;
                        Vector3 corner = new Vector3(x, y, z) * r, du = Vector3.zero, dw = Vector3.zero;
                        if (side > 0) corner[axis] += r;
                        du[(axis + 1) % 3] = r;
                        dw[(axis + 2) % 3] = r;
                        int first = vertices.Count;
                        vertices.AddRange(new[] { corner, corner + du, corner + du + dw, corner + dw });
                        // (du, dw) turns about +axis: the triangles face out of the voxel
                        triangles.AddRange(side > 0 ? new[] { first, first + 1, first + 2, first, first + 2, first + 3 }
                                                    : new[] { first, first + 2, first + 1, first, first + 3, first + 2 });
                    }
            return Task.FromResult(vertices.Count > 0);
        }
    }
}

namespace xde.client.devices
{
    /// <summary>The OpenVR runtime; no headset or tracker is connected to the stand-in.</summary>
    public static class OpenVR
    {
        public static bool read_pose(int userId, openvr_device type, int trackerId, ref Displacement pose) => false;
    }

    /// <summary>The Kinect runtime; the stand-in sees the bodies the host stands before it (none by default).</summary>
    public static class Kinect
    {
        public static readonly Dictionary<int, kinect_body_data> bodies = new Dictionary<int, kinect_body_data>();

        public static void read_bodies(Dictionary<int, kinect_body_data> result) { result.Clear(); foreach (var b in bodies) result.Add(b.Key, b.Value); }
    }
}

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using cysario.unity.math;
using UnityEngine;
using Zenject;
using XdeNetwork;
using xde_types;
using RalmeTor.Core.Component;

namespace RalmeTor.Core
{
    /// <summary>
    /// Moves a rigid body with a device while attached: the engine couples the body to the
    /// device's pose or velocity. With AutoAttach, the body is attached when the simulation starts.
    /// </summary>
    public abstract class XdeManipulator : XdeBehaviour
    {
        [Inject] private UCManipulator m_component;

        public XdeRigidBody targetRigidBody;
        public bool autoAttach = true;
        public bool useObservationFrame;
        /// <summary>Frame the device moves in, the world when null or not used.</summary>
        public Transform observationFrame;
        /// <summary>Time constant of the coupling (s).</summary>
        public double tau = 0.05;

        [Inject]
        private void Register()
        {
            if (EnabledInHierarchy(this))
                m_component.RegisterBehaviour(this);
        }

        public override IUnityComponent UnityComponent => m_component;
        public UCManipulator Component => m_component;

        public XdeRigidBody TargetRigidBody => targetRigidBody;

        public bool AutoAttach { get => autoAttach; set => autoAttach = value; }

        public bool IsAttached => m_component?.ClientComponent != null && m_component.ClientComponent.attached;

        /// <summary>Changes the manipulated body; an attached manipulator lets go of the old one and takes the new one.</summary>
        public async void SetTargetRigidBody(XdeRigidBody body)
        {
            bool attached = IsAttached;
            if (attached)
                await DetachAsync();
            targetRigidBody = body;
            if (m_component?.ClientComponent != null)
                m_component.ClientComponent.p_body = body?.Component?.ClientComponent;
            if (attached && body != null)
                await AttachAsync();
        }

        /// <summary>True when the engine coupled the body; false when not simulated or without body.</summary>
        public Task<bool> AttachAsync() => m_component?.ClientComponent != null ? m_component.AttachAsync() : Task.FromResult(false);

        public Task<bool> DetachAsync() => m_component?.ClientComponent != null ? m_component.ClientComponent.call_detachAsync() : Task.FromResult(false);

        /// <summary>World pose of the observation frame used.</summary>
        internal Displacement ObservationPose => useObservationFrame && observationFrame != null ? Displacement.FromTransformWorld(observationFrame) : Displacement.identity;
    }

    /// <summary>
    /// Moves targetRigidBody to the pose of a position device (expressed in baseFrame), shifted by
    /// offset. computeOffsetOnAttach keeps the body where it is on attach; enableSaturation limits
    /// each step's motion to saturationTranslation (m) and saturationRotation (rad).
    /// </summary>
    [AddComponentMenu("XDE/Manipulators/Xde Position Based Manipulator")]
    public class XdePositionBasedManipulator : XdeManipulator
    {
        public XdePositionDevice device;
        public Transform baseFrame;
        public bool computeOffsetOnAttach = true;
        public bool enableLeverArm;
        public bool enableSaturation;
        public double saturationTranslation = 0.1;
        public double saturationRotation = 0.1;
        public Displacement offset = Displacement.identity;

        /// <summary>Device pose in the world: its pose relative to baseFrame, placed in the observation frame.</summary>
        internal Displacement DevicePose
        {
            get
            {
                if (device == null)
                    return Displacement.identity;
                var pose = Displacement.FromTransformWorld(device.transform);
                if (baseFrame != null)
                    pose = Displacement.FromTransformWorld(baseFrame).inverse * pose;
                return ObservationPose * pose;
            }
        }
    }

    /// <summary>Moves targetRigidBody at the velocity of a velocity device (expressed in the observation frame).</summary>
    [AddComponentMenu("XDE/Manipulators/Xde Velocity Based Manipulator")]
    public class XdeVelocityBasedManipulator : XdeManipulator
    {
        public XdeVelocityDevice device;
    }

    /// <summary>A velocity device whose velocity the scripts write (keyboard, VR controller, custom code).</summary>
    [AddComponentMenu("XDE/Devices/Xde Velocity Provider")]
    public class XdeVelocityProvider : XdeVelocityDevice
    {
        public Twist Velocity { get; private set; }

        public void WriteVelocity(Twist velocity) { Velocity = velocity; }
    }

    /// <summary>
    /// A 3D space mouse as a velocity device: its motion scaled by linearSpeed and angularSpeed,
    /// without rotation or translation when switched off, and only along its largest axis in
    /// dominating mode.
    /// </summary>
    [AddComponentMenu("XDE/Devices/Xde Space Mouse")]
    public class XdeSpaceMouse : XdeVelocityProvider
    {
        private readonly xde.client.core.SpaceMouse m_device = new xde.client.core.SpaceMouse();

        public double angularSpeed = 1;
        public double linearSpeed = 0.1;
        public bool rotationOn = true;
        public bool translationOn = true;
        public bool dominatingModeOn;

        public double LinearSpeed => linearSpeed;
        public double AngularSpeed => angularSpeed;

        public void SetLinearSpeed(double value) { linearSpeed = value; }
        public void SetAngularSpeed(double value) { angularSpeed = value; }

        public Task<string> GetSpacemouseTypeAsync() => m_device.call_get_typeAsync();

        private void Update()
        {
            Twist m = default;
            m_device.read_motion(ref m);
            Vector3 w = rotationOn ? m.angularVelocity * (float)angularSpeed : Vector3.zero;
            Vector3 v = translationOn ? m.linearVelocity * (float)linearSpeed : Vector3.zero;
            if (dominatingModeOn)
            {
                // Keeps the one component of largest magnitude.
                float[] c = { w.x, w.y, w.z, v.x, v.y, v.z };
                int k = 0;
                for (int i = 1; i < 6; i++)
                    if (Mathf.Abs(c[i]) > Mathf.Abs(c[k])) k = i;
                for (int i = 0; i < 6; i++)
                    if (i != k) c[i] = 0;
                w = new Vector3(c[0], c[1], c[2]);
                v = new Vector3(c[3], c[4], c[5]);
            }
            WriteVelocity(new Twist(w, v));
        }
    }

    /// <summary>An OpenVR headset, controller or tracker as a position device of the engine, for user userId.</summary>
    [AddComponentMenu("XDE/Devices/Xde OpenVR Device")]
    public class XdeOpenVRDevice : XdePositionDevice
    {
        public int userId = 1;
        public openvr_device type = openvr_device.tracker;
        public int trackerId;
        public openvr_role trackerRole;
        /// <summary>Client whose OpenVR runtime serves the device.</summary>
        public string clientId = "";
    }

    /// <summary>
    /// Records the poses targetRigidBody goes through (or computes at once from its current pose)
    /// and has the engine voxelize the volume it sweeps at voxelRes (m) into the mesh of
    /// sweptVolumeMeshFilter.
    /// </summary>
    [AddComponentMenu("XDE/Tools/Xde Swept Volume")]
    public class XdeSweptVolume : XdeBehaviour
    {
        [Inject] private UCSweptVolume m_component;

        public XdeBody target;
        public float voxelRes = 0.01f;
        public int meshRes = 1;
        public bool onlyConsiderTopPart;
        public string meshName = "swept_volume";
        public MeshFilter sweptVolumeMeshFilter;
        public MeshRenderer sweptVolumeMeshRenderer;

        [Inject]
        private void Register()
        {
            if (EnabledInHierarchy(this))
                m_component.RegisterBehaviour(this);
        }

        public override IUnityComponent UnityComponent => m_component;

        public bool IsRecording => m_component?.ClientComponent != null && m_component.ClientComponent.recording;

        /// <summary>A trajectory was recorded that the volume can be computed from, or appended to.</summary>
        public bool HasRecord => m_component?.ClientComponent != null && m_component.ClientComponent.has_record;

        public Task LaunchTrajectoryRecordingAsync(bool append) => m_component?.ClientComponent?.call_start_recordingAsync(append) ?? Task.CompletedTask;

        public Task StopTrajectoryRecordingAsync() => m_component?.ClientComponent?.call_stop_recordingAsync() ?? Task.CompletedTask;

        public Task ComputeTrajectorySweptVolumeAsync() => ComputeSweptVolumeAsync(null);

        /// <summary>Fills sweptVolumeMeshFilter's mesh with the engine's volume; progress gets (operation, 0..1).</summary>
        public async Task ComputeSweptVolumeAsync(Action<string, float> progress)
        {
            var client = m_component?.ClientComponent;
            if (client == null || sweptVolumeMeshFilter == null)
                return;
            progress?.Invoke("compute", 0f);
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            if (await client.call_computeAsync(vertices, triangles))
            {
                var mesh = new Mesh { name = meshName };
                mesh.SetVertices(vertices);
                mesh.SetTriangles(triangles, 0);
                sweptVolumeMeshFilter.sharedMesh = mesh;
            }
            progress?.Invoke("compute", 1f);
        }
    }
}

namespace RalmeTor.Core.Device
{
    /// <summary>Moves its transform with an OpenVR device of user userId, placed in baseFrame (the world when null).</summary>
    [AddComponentMenu("XDE/Devices/OpenVR Transform")]
    public class OpenVRTransform : MonoBehaviour
    {
        public int userId = 1;
        public openvr_device type = openvr_device.tracker;
        public int trackerId;
        public openvr_role trackerRole;
        public Transform baseFrame;
        public string clientId = "";

        private void Update()
        {
            var pose = Displacement.identity;
            if (!xde.client.devices.OpenVR.read_pose(userId, type, trackerId, ref pose))
                return;
            if (baseFrame != null)
                pose = Displacement.FromTransformWorld(baseFrame) * pose;
            pose.ToTransformWorld(transform);
        }
    }

    /// <summary>Matches the buttons of user userId's OpenVR controllers to the actions of this object.</summary>
    [AddComponentMenu("XDE/Devices/OpenVR Button Matcher")]
    public class OpenVRButtonMatcher : MonoBehaviour
    {
        public int userId = 1;
        public string clientId = "";
    }

    /// <summary>Moves its transform with an Xsens motion-capture segment.</summary>
    [AddComponentMenu("XDE/Devices/Xsens Transform")]
    public class XsensTransform : MonoBehaviour
    {
    }

    /// <summary>The bodies a Kinect sensor tracks: their ids and their joints, refreshed every frame.</summary>
    public class KinectManager : MonoBehaviour
    {
        private readonly Dictionary<int, kinect_body_data> m_bodies = new Dictionary<int, kinect_body_data>();

        public List<int> BodyIds { get; } = new List<int>();

        public kinect_body_data BodyData(int id) => m_bodies.TryGetValue(id, out var b) ? b : null;

        private void Update()
        {
            xde.client.devices.Kinect.read_bodies(m_bodies);
            BodyIds.Clear();
            BodyIds.AddRange(m_bodies.Keys);
        }
    }
}

namespace RalmeTor.Core.Component
{
    /// <summary>Engine side of the manipulators: couples the body to the device's pose or velocity each step.</summary>
    public class UCManipulator : UnityComponent<xde.client.core.Manipulator, XdeManipulator>
    {
        public override void Configure()
        {
            var m = m_behaviour;
            m_icc.p_body = m.targetRigidBody?.Component?.ClientComponent;
            m_icc.p_tau = m.tau;
            if (m is XdePositionBasedManipulator p)
            {
                m_icc.p_lever_arm = p.enableLeverArm;
                m_icc.p_saturation = p.enableSaturation;
                m_icc.p_saturation_translation = p.saturationTranslation;
                m_icc.p_saturation_rotation = p.saturationRotation;
                m_icc.p_offset = p.offset;
            }
            Write();
            if (m.autoAttach)
                _ = AttachAsync();
        }

        public override void Write()
        {
            switch (m_behaviour)
            {
                case XdePositionBasedManipulator p:
                    m_icc.write_device_pose(p.DevicePose, false);
                    break;
                case XdeVelocityBasedManipulator v:
                    var twist = v.device is XdeVelocityProvider provider ? provider.Velocity : default;
                    var frame = v.ObservationPose.rotation;
                    m_icc.write_device_velocity(new Twist(frame * twist.angularVelocity, frame * twist.linearVelocity), false);
                    break;
            }
        }

        /// <summary>Attaches; a position based manipulator that computes its offset on attach keeps the body where it is.</summary>
        internal Task<bool> AttachAsync()
        {
            if (m_behaviour is XdePositionBasedManipulator p && p.computeOffsetOnAttach && p.targetRigidBody != null)
            {
                p.offset = p.DevicePose.inverse * Displacement.FromTransformWorld(p.targetRigidBody.transform);
                m_icc.p_offset = p.offset;
            }
            return m_icc.call_attachAsync();
        }
    }

    public class UCSweptVolume : UnityComponent<xde.client.core.SweptVolume, XdeSweptVolume>
    {
        public override void Configure()
        {
            var s = m_behaviour;
            m_icc.p_body = (s.target as XdeRigidBody)?.Component?.ClientComponent;
            m_icc.p_voxel_resolution = s.voxelRes;
            m_icc.p_mesh_resolution = s.meshRes;
            m_icc.p_only_top_part = s.onlyConsiderTopPart;
        }
    }
}

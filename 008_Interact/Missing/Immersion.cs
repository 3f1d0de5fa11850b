// Interact's immersion pieces XRTwin's viewers, players and desktop tools use, missing from the
// first commit: the settings asset the VR rigs read, the proxy that hands it to a rig, the desktop
// manipulator that grabs rigid bodies under the mouse, and the avatar IK switch.
using System;
using cysario.unity.math;
using RalmeTor.Core;
using UnityEngine;

namespace Interact
{
    /// <summary>The VR locomotion settings of the open project (XRTwin's SettingsController writes them).</summary>
    public class InteractSettings : ScriptableObject
    {
        public LocomotionMode DefaultLocomotionMode { get; set; } = LocomotionMode.TELEPORTATION;
        public float TeleportationRange { get; set; }
        public float MoveSpeed { get; set; }
        public float AccelerationFactor { get; set; }
        public float TurnStep { get; set; }
    }
}

namespace Interact.Immersion
{
    /// <summary>Sits on a viewer or player rig; the rig's locomotion reads Settings.</summary>
    public class InteractSettingsProxy : MonoBehaviour
    {
        public InteractSettings Settings { get; set; }
    }
}

namespace Interact.Immersion.Avatar
{
    /// <summary>Drives an avatar's limbs from the tracked head and hands while enabled.</summary>
    public class AvatarIK : MonoBehaviour
    {
    }
}

namespace Interact.Immersion.Interaction
{
    /// <summary>
    /// Grabs the rigid body under the mouse in the desktop view through Camera: while the left
    /// button is held, the grabbed point follows the pointer at the depth it was grabbed at, the
    /// body's pose written to its engine body (a body the simulation runs). Only a mobile body is
    /// grabbed (its joint free or weldable, KinematicsManager's MOBILE): the engine holds a fixed or
    /// jointed one. OnDragRigidbody reports a drag starting (true) and ending (false, also when
    /// disabled mid-drag).
    /// </summary>
    public class DesktopCameraManipulator : MonoBehaviour
    {
        private XdeRigidBody m_body;
        private float m_distance;
        private Vector3 m_offset;

        public Camera Camera { get; set; }

        public event Action<bool> OnDragRigidbody;

        private void Update()
        {
            if (m_body == null)
            {
                if (Camera != null && Input.GetMouseButtonDown(0))
                    Grab();
                return;
            }
            xde.client.core.RigidBody l_client = m_body.Component?.ClientComponent;
            if (Camera == null || l_client == null || !Input.GetMouseButton(0))
            {
                Release();
                return;
            }
            Displacement l_pose = default;
            l_client.read_position(ref l_pose);
            l_pose.position = Camera.ScreenPointToRay(Input.mousePosition).GetPoint(m_distance) + m_offset;
            l_client.write_position(l_pose, false);
        }

        private void OnDisable() => Release();

        private void Grab()
        {
            Ray l_ray = Camera.ScreenPointToRay(Input.mousePosition);
            if (!Physics.Raycast(l_ray, out RaycastHit l_hit))
                return;
            XdeRigidBody l_body = l_hit.collider.GetComponentInParent<XdeRigidBody>();
            if (l_body == null || l_body.Component?.ClientComponent == null)
                return;
            XdeJoint l_joint = l_body.GetComponent<XdeJoint>();
            if (!(l_joint is XdeFreeJoint || l_joint is XdeWeldableJoint))
                return;
            m_body = l_body;
            m_distance = l_hit.distance;
            m_offset = l_body.transform.position - l_hit.point;
            OnDragRigidbody?.Invoke(true);
        }

        private void Release()
        {
            if (m_body == null)
                return;
            m_body = null;
            OnDragRigidbody?.Invoke(false);
        }
    }
}

namespace Interact
{
    /// <summary>Interact's mode helpers; XRTwin's unit converter imports it statically and takes nothing from it.</summary>
    public static class InteractMode
    {
    }
}

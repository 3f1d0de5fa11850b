// Interact's immersion pieces XRTwin's viewers, players and desktop tools use, missing from the
// first commit: the settings asset the VR rigs read, the proxy that hands it to a rig, the desktop
// manipulator that grabs rigid bodies under the mouse, and the avatar IK switch.
using System;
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
    /// Grabs the rigid body under the mouse in the desktop view through Camera. OnDragRigidbody
    /// reports a drag starting (true) and ending (false); the stand-in's input drives no drag.
    /// </summary>
    public class DesktopCameraManipulator : MonoBehaviour
    {
        public Camera Camera { get; set; }

        public event Action<bool> OnDragRigidbody;
    }
}

namespace Interact
{
    /// <summary>Interact's mode helpers; XRTwin's unit converter imports it statically and takes nothing from it.</summary>
    public static class InteractMode
    {
    }
}

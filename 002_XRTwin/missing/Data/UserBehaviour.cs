// XRTwin's own data-model code, missing from the first commit: the saved values of a player (the
// USER feature): who it is with which devices (PlayerInfo) and the manipulators bound to it
// (Device, one per DEVICE feature), joined to Behaviour.CreateBehaviour and DataModelManagers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace XRTwin.Data
{
    [Serializable]
    public class UserBehaviour : Behaviour
    {
        /// <summary>The player's rule and its id in a session (0 for the local player).</summary>
        [Serializable]
        public class PlayerInfo
        {
            public PlayerRule playerRule = new PlayerRule();
            public int playerID;

            public PlayerInfo Clone() => new PlayerInfo
            {
                playerRule = playerRule == null ? null : new PlayerRule(playerRule.DisplayDevice, playerRule.ManipulationDevice, playerRule.BodyTracker),
                playerID = playerID,
            };
        }

        /// <summary>
        /// One manipulator of the player: its kind, its scene object (instance id; the saved uid
        /// until the scene is loaded), its observation frame and the gripper settings of a
        /// haptic arm.
        /// </summary>
        [Serializable]
        public class Device
        {
            public int index;
            public DeviceController.ManipulatorType Type;
            public int scenePart = -1;
            public ManipulatorComplement.CameraFrame CameraFrame = ManipulatorComplement.CameraFrame.EYE_FRAME;
            public int CameraIndex;
            public float m_closeAngle;
            public float m_openAngle = 1f;
            public int m_positiveRotationButton = -1;
            public int m_negativeRotationButton = -1;
            public int m_triggerSource;
            public int m_triggerIndex;
            public bool m_syncToScenarioTarget;

            public Device Clone() => (Device)MemberwiseClone();

            public override string ToString() => $"{index} {Type} (object {scenePart})";
        }

        public PlayerInfo player = new PlayerInfo();
        public List<Device> devices = new List<Device>();

        public UserBehaviour(Feature p_feature) : base(p_feature) { }

        public override void Copy(Behaviour p_behaviour)
        {
            if (p_behaviour is not UserBehaviour l_other)
                return;
            player = l_other.player?.Clone();
            devices = l_other.devices.Select(p_device => p_device.Clone()).ToList();
        }

        public override Behaviour Clone()
        {
            var l_clone = new UserBehaviour(Feature);
            l_clone.Copy(this);
            return l_clone;
        }
    }

    public abstract partial class Behaviour
    {
        static partial void CreateUserBehaviour(Feature p_feature, EntityType p_entityType, ref Behaviour p_behaviour)
        {
            if (p_feature == Feature.USER)
                p_behaviour = new UserBehaviour(p_feature);
        }
    }

    public partial class DataModelManagers
    {
        public PlayerEntityManager Players { get; private set; }

        partial void CreateUserManagers(XRModelConfiguration p_configuration)
        {
            All.Add(Players = new PlayerEntityManager("Player", p_configuration));
        }
    }
}

// XRTwin's own player code, missing from the first commit: the devices a player is made of (how
// the scene is shown, what manipulates it, what tracks the body), the rule combining them, and the
// library of avatar templates, one per rule.
using System;
using System.Collections.Generic;
using LS.XRSuite.UI;
using UnityEngine;

namespace XRTwin.PlayerDevice
{
    /// <summary>Stored as a byte in the session's client data; 1 is the desktop (LobbyPlayersDialogContent, GetCameraData).</summary>
    public enum DisplayDevice
    {
        VR = 0,
        DESKTOP = 1,
    }

    public enum ManipulationDevice
    {
        NO_MANIPULATOR = 0,
        CONTROLLERS = 1,
    }

    /// <summary>Any tracker other than NONE makes the player an ergonomic (manikin) player.</summary>
    public enum BodyTracker
    {
        NONE = 0,
        TRACKERS = 1,
    }
}

namespace XRTwin.Data
{
    /// <summary>The three devices of a player; saved with the user behaviour, so fields and a default of a plain desktop user.</summary>
    [Serializable]
    public class PlayerRule
    {
        public PlayerDevice.DisplayDevice DisplayDevice = PlayerDevice.DisplayDevice.DESKTOP;
        public PlayerDevice.ManipulationDevice ManipulationDevice = PlayerDevice.ManipulationDevice.NO_MANIPULATOR;
        public PlayerDevice.BodyTracker BodyTracker = PlayerDevice.BodyTracker.NONE;

        public PlayerRule()
        {
        }

        public PlayerRule(PlayerDevice.DisplayDevice p_displayDevice, PlayerDevice.ManipulationDevice p_manipulationDevice, PlayerDevice.BodyTracker p_bodyTracker)
        {
            DisplayDevice = p_displayDevice;
            ManipulationDevice = p_manipulationDevice;
            BodyTracker = p_bodyTracker;
        }
    }
}

namespace XRTwin
{
    /// <summary>Asset listing the avatar template of each player rule.</summary>
    [CreateAssetMenu(fileName = "PlayerLibrary", menuName = "XRTwin/Library/Players", order = 1)]
    public class PlayerLibrary : Library
    {
        [Serializable]
        public class PlayerTemplate
        {
            public Data.PlayerRule PlayerRule = new Data.PlayerRule();
            public GameObject Player;
        }

        [SerializeField] private List<PlayerTemplate> m_playerTemplates = new List<PlayerTemplate>();

        public List<PlayerTemplate> PlayerTemplates => m_playerTemplates;
    }
}

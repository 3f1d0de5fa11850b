// XRTwin's viewport "add object" menu, missing from the first commit: the scene view's toggles
// that each send a command (e.g. the puppet toggle), which the command's handler can switch back.
using System;
using System.Collections.Generic;
using LS.XRSuite.UI;
using UnityEngine;

namespace XRTwin
{
    public class AddObjectMenu : MonoBehaviour
    {
        [Serializable]
        public struct CommandToggle
        {
            public string command;
            public XRToggle toggle;
        }

        [SerializeField] private List<CommandToggle> m_toggles = new List<CommandToggle>();

        /// <summary>Sets the command's toggle, raising its change (which sends the command again).</summary>
        public void SetToggleIsOn(string p_command, bool p_isOn)
        {
            XRToggle l_toggle = Find(p_command);
            if (l_toggle != null)
                l_toggle.IsOn = p_isOn;
        }

        /// <summary>Sets the command's toggle without raising its change.</summary>
        public void SetToggleIsOnWithoutNotify(string p_command, bool p_isOn)
        {
            XRToggle l_toggle = Find(p_command);
            if (l_toggle != null)
                l_toggle.SetOnWithoutNotify(p_isOn);
        }

        private XRToggle Find(string p_command) => m_toggles.Find(t => t.command == p_command).toggle;
    }
}

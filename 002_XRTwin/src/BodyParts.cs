/*
 * Shows one toggle per body part and turns their on/off state into a set of names and back.
 * Reading Parts collects the names of the toggles currently on. Assigning Parts switches on the
 * toggles whose names are in the given set. ChangeState flips an image between two serialized
 * colours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace XRTwin
{
    /// <summary>
    /// Popup for selecting body parts
    /// </summary>
    public class BodyParts : LSPopup
    {
        [SerializeField] private List<Toggle> m_bodyPartsToggles;
        [SerializeField] private List<Toggle> m_bodyPartsToggless;
        private HashSet<string> m_bodyParts;

        [SerializeField] private Color m_disabled;
        [SerializeField] private Color m_enabled;
        
        /// <summary>
        /// Getter example: toggles named "Arm", "Leg" and "Head" with Arm and Head on give {"Arm",
        /// "Head"}, compared ordinally, so "arm" would not match "Arm".
        /// </summary>
        public HashSet<string> Parts{
            get => m_bodyPartsToggles
                .FindAll(p_toggle => p_toggle.isOn)
                .Select(p_toggle => p_toggle.name)
                .ToHashSet(StringComparer.Ordinal);
            set
            {
                // The setter only switches toggles on: toggles not named in the new set keep their
                // current state, so assigning a set adds to the selection rather than replacing
                // it. A null set throws in the foreach.
                m_bodyParts = value; 
                m_bodyPartsToggless = new List<Toggle>();
                foreach (string l_part in m_bodyParts)
                {
                    // Find returns null for a name with no toggle; such names are skipped.
                    Toggle l_found = m_bodyPartsToggles.Find(p_toggle => p_toggle.name == l_part);
                    if (l_found != null)
                    {
                        m_bodyPartsToggless.Add(l_found);
                    }
                }

                foreach (Toggle l_toggle in m_bodyPartsToggless)
                {
                    l_toggle.isOn = true;
                }
            }
        }

        public void ChangeState(Image p_image)
        {
            // Colours are compared exactly: only m_disabled turns into m_enabled, and any other
            // colour, m_enabled included, becomes m_disabled.
            p_image.color = p_image.color == m_disabled ? m_enabled : m_disabled;
        }
    }
}

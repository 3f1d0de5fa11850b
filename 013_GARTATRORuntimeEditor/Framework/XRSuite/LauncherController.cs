using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace GARTATRO.XRSuite.UI
{
    /// <summary>
    /// The launcher screen. Its licence-gated buttons are usable only while the licence allows
    /// them; pages that show their own licence controls hide these buttons meanwhile.
    /// </summary>
    public class LauncherController : MonoBehaviour
    {
        /// <summary>A launcher button that needs a valid licence.</summary>
        [Serializable]
        public class LicenseButton
        {
            public Button button;
        }

        [SerializeField] private List<LicenseButton> m_buttonLicenses = new List<LicenseButton>();

        public IEnumerable<LicenseButton> ButtonLicenses => m_buttonLicenses;

        public void SetInteractableButtonFromLicence(LicenseButton p_button, bool p_isLicenceValid)
        {
            p_button.button.interactable = p_isLicenceValid;
        }
    }
}

/*
 * Extends the license activator so the activate control mirrors each key-format check result while
 * active and enabled. Every displayed message ends with a "Show logs" link targeting the
 * application's persistent data path.
 */
using LicenseManager.View;
using GARTATRO.RuntimeEditor;
using LS.Utility.Extension;
using System.ComponentModel;
using UnityEngine;

namespace XRTwin.License
{
    /// <summary>
    /// Represent a License activator.
    /// It can enter a code to activate the tool
    /// </summary>
    public class XRTWINLicenseActivator : LicenseManager.View.LicenseActivator
    {
        [SerializeField]
        private UIControl m_activateUIControl = null;

        protected override void OnKeyFormatChecked(bool p_value)
        {
            base.OnKeyFormatChecked(p_value);

            if(m_activateUIControl.isActiveAndEnabled)
                m_activateUIControl.SetState(p_value);
        }

        protected override string OnMessageDisplay(string p_message)
        {
            return p_message + $" <u><link=\"{Application.persistentDataPath}\">Show logs</link></u>";
        }
    }
}

/*
 * Appends a "Show logs" link, whose target is the application's persistent data path, to every
 * message the license controller displays.
 */
using LicenseManager.View;
using GARTATRO.RuntimeEditor;
using LS.Utility.Extension;
using System.ComponentModel;
using UnityEngine;

namespace XRTwin.License
{
    /// <summary>
    /// Represent a License controller.
    /// </summary>
    public class XRTWINLicenseController : LicenseController
    {
        protected override string OnMessageDisplay(string p_message)
        {
            
            return p_message + $" <u><link=\"{Application.persistentDataPath}\">Show logs</link></u>";
        }
    }
}

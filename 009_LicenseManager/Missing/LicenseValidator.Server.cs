using LicenseManager.Core;
using UnityEngine;

namespace LicenseManager
{
    /// <summary>
    /// What XRTwin's floating-session watchdog asks of its licence (XRApplication.License).
    /// </summary>
    public partial class LicenseValidator : ScriptableObject
    {
        /// <summary>
        /// The licence is a floating one, leased from a licence server.
        /// </summary>
        public bool IsServerLicense => m_service.LicenseType == LicenseType.Floating;
    }
}

/*
 * Validator whose wrapper is a LicenseXRTwin instance.
 */
using LicenseManager.Core;

namespace LicenseManager
{
    public class XRTwinLicenseValidator : LicenseValidator
    {
        internal override LicenseBase InstantiateWrapper()
        {
            return new LicenseXRTwin();
        }
    }
}

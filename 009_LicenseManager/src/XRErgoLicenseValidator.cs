/*
 * Validator whose wrapper is a LicenseXRErgo instance.
 */
using LicenseManager.Core;

namespace LicenseManager
{
    public class XRErgoLicenseValidator : LicenseValidator
    {
        internal override LicenseBase InstantiateWrapper()
        {
            return new LicenseXRErgo();
        }
    }
}

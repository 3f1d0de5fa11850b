/*
 * Validator whose wrapper is a LicenseXRKitting instance.
 */
using LicenseManager.Core;

namespace LicenseManager
{
    public class XRKittingLicenseValidator : LicenseValidator
    {
        internal override LicenseBase InstantiateWrapper()
        {
            return new LicenseXRKitting();
        }
    }
}

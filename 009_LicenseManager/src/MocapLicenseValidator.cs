/*
 * Validator whose wrapper is a LicenseMocap instance.
 */
using LicenseManager.Core;

namespace LicenseManager
{
    public class MocapLicenseValidator : LicenseValidator
    {
        internal override LicenseBase InstantiateWrapper()
        {
            return new LicenseMocap();
        }
    }
}

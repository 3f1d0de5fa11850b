/*
 * Validator whose wrapper is a LicenseStipple instance.
 */
using LicenseManager.Core;

namespace LicenseManager
{
    public class StippleLicenseValidator : LicenseValidator
    {
        internal override LicenseBase InstantiateWrapper()
        {
            return new LicenseStipple();
        }
    }
}

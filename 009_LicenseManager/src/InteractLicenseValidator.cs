/*
 * Validator whose wrapper is a LicenseInteract instance.
 */
using LicenseManager.Core;

namespace LicenseManager
{
    public class InteractLicenseValidator : LicenseValidator
    {
        internal override LicenseBase InstantiateWrapper()
        {
            return new LicenseInteract();
        }
    }
}

/*
 * Validator whose wrapper is a LicenseXRPaint instance.
 */
using LicenseManager.Core;

namespace LicenseManager
{
    public class XRPaintLicenseValidator : LicenseValidator
    {
        internal override LicenseBase InstantiateWrapper()
        {
            return new LicenseXRPaint();
        }
    }
}

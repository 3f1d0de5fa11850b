/*
 * Service-level codes, placed in the band from 4096 above the TA and TF bands.
 */
namespace LicenseManager.Core
{
    public static class ServiceError
    {
        public const int LS_E_BAD_KEY_FORMAT = LicenseError.m_errorCodeShiftCS + 1;
    }
}

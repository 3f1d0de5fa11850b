namespace LicenseManager
{
    public enum LicenseState
    {
        UNKNOWN,
        ERROR,
        VALID,
    }

    /// <summary>
    /// Defaults to UNKNOWN state and NONE reason when created with default.
    /// </summary>
    public struct LicenseStatus
    {
        public LicenseState state;
        public LicenseReason reason;
    }
}

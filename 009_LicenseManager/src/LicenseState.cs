namespace LicenseManager
{
    public enum LicenseState
    {
        UNKNOWN,
        ERROR,
        VALID,
        // Other versions' names: XRTwin's Valid and Error; INCOMPLETE (no complete status yet).
        Valid = VALID,
        Error = ERROR,
        INCOMPLETE = UNKNOWN,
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

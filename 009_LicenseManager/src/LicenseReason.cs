namespace LicenseManager
{
    /// <summary>
    /// Gives the reason behind a license status; NONE is the default value of the enum.
    /// </summary>
    public enum LicenseReason
    {
        NONE,
        MISSING_TOKEN,
        REMAINING_DAYS,
        UNVERIFIED,
        MISSING_MANDATORY,
        START_INVALID,
        EXPIRED,
        UNTRUSTED,
        // XRTwin's names: valid with nothing to report, valid from the cached (unverified)
        // activation, valid but expiring soon.
        isValid = NONE,
        cachedKeyIsValid = UNVERIFIED,
        gracePeriod = REMAINING_DAYS,
    }
}

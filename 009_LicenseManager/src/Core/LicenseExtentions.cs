using System;

namespace LicenseManager.Core
{
    /// <summary>
    /// Extension methods for <see cref="LicenseBase.LicenseDefinition"/> covering
    /// validity-period checks (start date, remaining days)
    /// </summary>
    internal static class LicenseExtentions
    {
        internal static bool IsStartDateValid(this LicenseBase.LicenseDefinition p_definition)
        {
            // A start date equal to today counts as valid.
            return p_definition.GetValidityTime().StartDate <= DateTime.Today;
        }

        internal static bool IsRemainingDateValid(this LicenseBase.LicenseDefinition p_definition)
        {
            // Zero remaining days still counts as valid; only negative values fail.
            return p_definition.GetValidityTime().RemainingDays >= 0;
        }
    }
}

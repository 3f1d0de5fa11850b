using System;

namespace LicenseManager.Core
{
    internal static class LicenseExtentions
    {
        /// <summary>
        /// In time arithmetic process control is start time before or equal to the current time.
        /// </summary>
        /// <param name="p_definition">Time validity definition.</param>
        /// <returns>True if the control inside the time validity.</returns>
        internal static Boolean IsStartDateValid(this LicenseBase.LicenseDefinition p_definition)
        {
            // Compares against today at midnight, so a start date with a time later today still
            // counts as started.
            Boolean result = p_definition.GetValidityTime().StartDate <= DateTime.Today;
            return result;
        }

        /// <summary>
        /// In time arithmetic process control is end time after or equal to the current time.
        /// </summary>
        /// <param name="p_definition">Time validity definition.</param>
        /// <returns>True if the control inside the time validity.</returns>
        internal static Boolean IsRemainingDateValid(this LicenseBase.LicenseDefinition p_definition)
        {
            // TimeSpan.Days truncates toward zero, so anything up to one day past expiration still
            // gives 0 and passes.
            Boolean result = p_definition.GetValidityTime().RemainingDays >= 0; // Si on est sur ou avant la date limite
            return result;
        }
    }
}

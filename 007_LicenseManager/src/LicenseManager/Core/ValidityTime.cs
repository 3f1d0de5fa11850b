using System;
using System.Security.Cryptography;

namespace LicenseManager.Core
{
    /// <summary>
    /// Time infomration about the license. Using for time limitation license.
    /// </summary>
    internal class ValidityTime
    {
        /// <summary>
        /// Field which contains the license starting date.
        /// </summary>
        private readonly DateTime m_startDate;
        
        /// <summary>
        /// Field which contains the license limit date.
        /// </summary>
        private readonly DateTime m_expirationDate;

        /// <summary>
        /// Get StartDate.
        /// </summary>
        public DateTime StartDate
        {
            get { return m_startDate; }
        }

        /// <summary>
        /// Get ExpirationDate.
        /// </summary>
        public DateTime Expiration
        {
            get { return m_expirationDate; }
        }

        /// <summary>
        /// Get number of day until expiration of license (or the end of the time control). 
        /// </summary>
        public int RemainingDays
        {
            // Uses the current time while the start check uses today's date; a result below zero
            // means the expiration has passed by at least a whole day.
            get { return (m_expirationDate - DateTime.Now).Days; }
        }

        /// <summary>
        /// Initialize instance of this class.
        /// </summary>
        /// <param name="p_startDate">Starting date</param>
        /// <param name="p_expirationDate">Expiration date</param>
        public ValidityTime(DateTime p_startDate, DateTime p_expirationDate)
        {
            m_expirationDate = p_expirationDate;
            m_startDate = p_startDate;
        }
    }
}

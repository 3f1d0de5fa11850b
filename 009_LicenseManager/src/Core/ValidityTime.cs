/*
 * Holds a fixed start and expiration instant and counts the whole days left until expiration,
 * measured against the local clock.
 */
using System;

namespace LicenseManager.Core
{
    internal class ValidityTime
    {
        private readonly DateTime m_startDate;
        private readonly DateTime m_expirationDate;

        public DateTime StartDate { get => m_startDate; }
        public DateTime Expiration  { get => m_expirationDate; }
        public int RemainingDays
        {
            get
            {
                // TimeSpan.Days truncates toward zero: 30 hours left gives 1, and 5 hours past
                // expiration gives 0 rather than -1.
                return (m_expirationDate - DateTime.Now).Days;
            }
        }

        public ValidityTime(DateTime p_startDate, DateTime p_expirationDate)
        {
            m_expirationDate = p_expirationDate;
            m_startDate = p_startDate;
        }
    }
}

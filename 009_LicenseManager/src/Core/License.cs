using System;
using System.Collections.Generic;
using System.Linq;



namespace LicenseManager.Core
{
    /// <summary>
    /// Information about license
    /// </summary>
    internal class License
    {
        /// <summary>
        /// Information about customer
        /// </summary>
        private readonly Customer m_customer;

        /// <summary>
        /// Information about validity time
        /// </summary>
        private readonly ValidityTime m_validityTime;

        /// <summary>
        /// Array of tokens
        /// </summary>
        private readonly string[] m_tokens;

        /// <summary>
        /// Information about customer who purchased license
        /// </summary>
        public Customer Customer
        {
            get { return m_customer; }
        }

        /// <summary>
        /// Information about validity time
        /// </summary>
        public ValidityTime ValidityTime
        {
            get { return m_validityTime; }
        }

        /// <summary>
        /// Tokens
        /// </summary>
        public IEnumerable<string> Tokens
        {
            get { return m_tokens; }
        }

        /// <summary>
        /// Indicates if start date is valid
        /// </summary>
        public bool IsStartDateValid
        {
            // Compares by calendar day in local time, so a start date of today is already valid.
            get { return m_validityTime.StartDate.Date <= DateTime.Today; }
        }
        
        /// <summary>
        /// Indicates if remaining days is valid
        /// </summary>
        public bool IsRemainingDateValid
        {
            // Zero remaining days still counts as valid; only a negative count fails.
            get { return m_validityTime.RemainingDays >= 0; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="p_customer">Customer</param>
        /// <param name="p_validityTime">Validity time</param>
        internal License(Customer p_customer, ValidityTime p_validityTime, IEnumerable<string> p_tokens)
        {
            m_customer = p_customer;
            m_validityTime = p_validityTime;
            // An array passed in is kept without copying, so changes the caller makes to it show
            // through Tokens; any other sequence is copied once.
            m_tokens = p_tokens as string[] ?? p_tokens.ToArray();
        }

        /// <summary>
        /// Returns if license has mandatory tokens for requirement
        /// </summary>
        /// <param name="p_requirement">Requirement</param>
        /// <returns>Indicates if license has mandatory tokens for requirement</returns>
        internal bool HasMandatory(Requirement p_requirement)
        {
            // A requirement with no tokens is never met; with tokens but none mandatory, All over
            // the empty set makes this true.
            return p_requirement.Tokens.Any() &&
                   p_requirement.Tokens.Where(p_token => p_token.Mandatory)
                       .All(p_token => m_tokens.Contains(p_token.Name));
        }

        /// <summary>
        /// Returns if license has tokens for requirement
        /// </summary>
        /// <param name="p_requirement">Requirement</param>
        /// <returns>Indicates if license has tokens for requirement</returns>
        internal bool HasTokens(Requirement p_requirement)
        {
            // Every token, mandatory or not, must appear in the license; an empty requirement
            // returns false.
            return p_requirement.Tokens.Any() && p_requirement.Tokens.All(p_token => m_tokens.Contains(p_token.Name));
        }

        /// <summary>
        /// Returns if license has token
        /// </summary>
        /// <param name="p_name">Token name</param>
        /// <returns>Indicates if license has token</returns>
        internal bool HasToken(string p_name)
        {
            // Exact, case-sensitive ordinal comparison; a null token in the license would throw.
            return m_tokens.Any(p_token => p_token.Equals(p_name));
        }
    }
}

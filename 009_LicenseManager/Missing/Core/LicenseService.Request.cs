using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LicenseManager.Core
{
    /// <summary>
    /// What LicenseRequest (007) asks of the service: a requirement of mandatory tokens, the
    /// validity dates as text, a summary and a token check.
    /// </summary>
    internal partial class LicenseService
    {
        private readonly Requirement m_requirement;

        internal LicenseService(LicenseBase p_licenseBase, Requirement p_requirement) : this(p_licenseBase)
        {
            m_requirement = p_requirement;
        }

        /// <summary>
        /// Every mandatory token of the requirement is enabled in the licence (true without one).
        /// </summary>
        private bool HasMandatoryTokens =>
            m_requirement == null || m_requirement.Tokens.Where(p_token => p_token.Mandatory).All(p_token => IsTokenEnabled(p_token.Name));

        /// <summary>
        /// Dates as MM/dd/yyyy and the remaining days; false with empty strings while no licence is
        /// activated.
        /// </summary>
        public bool GetTimeValidityString(out string p_startDate, out string p_endDate, out string p_remainingDays)
        {
            p_startDate = p_endDate = p_remainingDays = string.Empty;
            if (!IsLicenseActivated) return false;
            ValidityTime l_validity = LicenseDefinition.GetValidityTime();
            p_startDate = l_validity.StartDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
            p_endDate = l_validity.Expiration.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
            p_remainingDays = l_validity.RemainingDays.ToString(CultureInfo.InvariantCulture);
            return true;
        }

        public string GetLicenseInfo()
        {
            StringBuilder l_sb = new StringBuilder($"{LicenseName} : {LicenseState} ({LicenseType}), valid : {IsLicenseValid}");
            if (IsLicenseActivated && GetTimeValidityString(out string l_start, out string l_end, out string l_days))
            {
                l_sb.Append($"\n - Customer : {LicenseDefinition.CustomerName} ({LicenseDefinition.CustomerCompany})");
                l_sb.Append($"\n - Validity : {l_start} - {l_end}, {l_days} days left");
                l_sb.Append($"\n - Tokens : {LogFile.TokenToString(LicenseDefinition.Tokens, LicenseDefinition.TokensNumber)}");
            }
            if (!string.IsNullOrEmpty(Error)) l_sb.Append($"\n - {Error}");
            return l_sb.ToString();
        }

        /// <summary>
        /// The licence is valid and enables the token.
        /// </summary>
        public bool CheckToken(string p_token)
        {
            return IsLicenseValid && IsTokenEnabled(p_token);
        }

        private bool IsTokenEnabled(string p_token)
        {
            return LicenseDefinition.Tokens != null &&
                   LicenseDefinition.Tokens.Any(p_rawToken => p_rawToken.Enabled && p_rawToken.Name == p_token);
        }
    }
}

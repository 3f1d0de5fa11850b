/*
 * License viewer that fills text fields with the customer's name, email and company, the
 * expiration date and the remaining days. Every field is blanked first, so values from a previous
 * license never linger, and the color theme is ignored.
 */
using System.Globalization;
using LicenseManager.Core;
using TMPro;
using UnityEngine;

namespace LicenseManager.View
{
    public class LicenseDetails : LicenseViewer
    {
        #region Component
        [SerializeField]
        private TMP_Text            m_name;
        [SerializeField]
        private TMP_Text            m_email;
        [SerializeField]
        private TMP_Text            m_company;
        [SerializeField]
        private TMP_Text            m_expirationDate;
        [SerializeField]
        private TMP_Text            m_remainingDays;
        #endregion

        internal override void UpdateLicenseInfo(LicenseBase.LicenseDefinition p_license, TokenLibrary p_tokens)
        {
            ClearFields();

            ValidityTime validityTime = p_license.GetValidityTime();

            // Custom day/month/year pattern; the '/' is replaced by the current culture's date
            // separator.
            m_expirationDate.text = validityTime.Expiration.ToString("dd/MM/yyyy");

            float remainingDays = validityTime.RemainingDays;
            // Negative remaining days show Expired; otherwise the number is printed with the
            // invariant culture, so 12.5 shows 12.5 and 0 shows 0.
            m_remainingDays.text = remainingDays < 0 ? "Expired" : remainingDays.ToString(CultureInfo.InvariantCulture);

            m_name.text = p_license.CustomerName;
            m_company.text = p_license.CustomerCompany;
            m_email.text = p_license.CustomerEmail;
        }

        public override void Init(ColorTheme p_colorTheme) { }

        private void ClearFields()
        {
            m_name.text = string.Empty;
            m_company.text = string.Empty;
            m_email.text = string.Empty;
            m_expirationDate.text = string.Empty;
            m_remainingDays.text = string.Empty;
        }

    }
}

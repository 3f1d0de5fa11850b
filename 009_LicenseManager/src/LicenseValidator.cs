/*
 * Holds one product's license state as a ScriptableObject asset. CreateService wraps the
 * LicenseBase from a subclass's InstantiateWrapper in a LicenseService and subscribes to its
 * StatusChanged event. Each notification recomputes Status through ComputeStatus, which ranks the
 * license checks, and then raises StateChanged. The read-only properties, GetDetails and HasToken
 * all go through m_service, so CreateService must have run since the last OnEnable before they are
 * used.
 */
using LicenseManager.Core;
using LicenseManager.Utilities;
using System;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LicenseManager
{
    public partial class LicenseValidator : ScriptableObject
    {
        #region Serialize Field

        [SerializeField] private string m_title;
        /// <summary>
        /// Warning threshold in days. A license that passes every error check and has this many
        /// days or fewer left is VALID with reason REMAINING_DAYS.
        /// </summary>
        [SerializeField] private int m_remainingDays;
        [SerializeField] private string m_supportMail;
        [SerializeField] private TokenLibrary m_tokens;

        #endregion

        #region Private Fields

        private ILicenseService m_service;

        #endregion

        #region Events

        public event Action<LicenseStatus> StateChanged;

        #endregion

        #region Public Properties

        public string Title => m_service.LicenseName;

        public string SupportMail => m_supportMail;

        public LicenseStatus Status { get; private set; }

        /// <summary>
        /// True for any mode other than Uninitialized. It reads the service, so it needs
        /// CreateService first.
        /// </summary>
        public bool IsInitialized { get => m_service.LicenseMode != LicenseBase.LicenseMode.Uninitialized; }

        public int RemainingDays => m_service.LicenseDefinition.GetValidityTime().RemainingDays;

        #endregion

        #region Internal Properties

        internal ILicenseService Service => m_service;

        internal TokenLibrary Tokens => m_tokens;

        #endregion

        #region MonoBehaviour

        /// <summary>
        /// Each enable starts with an ERROR/NONE status and no service. A new CreateService call is
        /// needed before the service-backed members work again.
        /// </summary>
        private void OnEnable()
        {
            Status = new LicenseStatus() { state = LicenseState.ERROR, reason = LicenseReason.NONE };
            m_service = null;
        }
        /// <summary>
        /// Detaches from the service so its status notifications stop reaching this asset after it
        /// is disabled.
        /// </summary>
        private void OnDisable()
        {
            if (m_service != null)
            {
                m_service.StatusChanged -= OnLicenseStatusChanged;
            }
        }

        #endregion

        #region Public Methods

        public string GetDetails()
        {
            return GetDetails(m_service.LicenseDefinition, m_tokens.Requirement);
        }

        /// <summary>
        /// Looks for an enabled token whose name matches exactly, including case. A token with the
        /// right name that is disabled still gives false.
        /// </summary>
        public bool HasToken(string p_tokenName)
        {
            foreach (LicenseBase.Token l_token in m_service.LicenseDefinition.Tokens)
            {
                if (l_token.Enabled && l_token.Name == p_tokenName)
                {
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region Internal Methods

        /// <summary>
        /// Replaces any previous service and subscribes to its notifications. LicenseChecker calls
        /// this for each validator and then registers the returned service with the manager.
        /// </summary>
        internal ILicenseService CreateService()
        {
            m_service = InstantiateService();
            m_service.StatusChanged += OnLicenseStatusChanged;
            return m_service;
        }

        /// <summary>
        /// Each concrete validator overrides this to return its product's LicenseBase. On the base
        /// class, CreateService throws NotImplementedException here.
        /// </summary>
        internal virtual LicenseBase InstantiateWrapper()
        {
            throw new NotImplementedException();
        }

        #endregion

        #region Private Methods

        private ILicenseService InstantiateService()
        {
            return new LicenseService(InstantiateWrapper());
        }

        /// <summary>
        /// Status is assigned before StateChanged fires, so handlers that read Status see the new
        /// value.
        /// </summary>
        private void RefreshStatus()
        {
            Status = ComputeStatus(m_service, m_tokens.Requirement);
            OnStateChanged(Status);
        }

        private string GetDetails(LicenseBase.LicenseDefinition p_license, Requirement p_requirement)
        {
            ValidityTime l_validity = p_license.GetValidityTime();
            string remainingDays = l_validity.RemainingDays.ToString();
            string expiration = l_validity.Expiration.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Remaining days below -10000 make both the remaining days and the end date print as
            // Unknown.
            if (l_validity.RemainingDays < -10000)
            {
                remainingDays = "Unknown";
                expiration = "Unknown";
            }

            StringBuilder l_sb = new StringBuilder($"{m_title} LICENSE DETAILS\n");
            l_sb.AppendLine($"\t- Is Valid : {Status.state == LicenseState.VALID}");
            l_sb.AppendLine($"\t- Is Remaining Date Valid : {p_license.IsRemainingDateValid()}");
            l_sb.AppendLine($"\t- Is Start Date Valid : {p_license.IsStartDateValid()}");
            l_sb.AppendLine($"\t- Has Mandatory Token : {p_license.HasMandatory(p_requirement)}");
            l_sb.AppendLine($"\t- Customer : {p_license.CustomerEmail}");
            l_sb.AppendLine($"\t- Company : {p_license.CustomerCompany}");
            l_sb.AppendLine($"\t- End date : {expiration}");
            l_sb.AppendLine($"\t- Remaining days :{remainingDays}");
            l_sb.AppendLine($"\t- Tokens : {LogFile.TokenToString(p_license.Tokens, p_license.TokensNumber)}");
            return l_sb.ToString();
        }
        /// <summary>
        /// Checks run in a fixed order and the first one that fails decides the result. Expiry,
        /// start date, untrusted activation and missing mandatory tokens give ERROR. The later
        /// unverified, near-expiry and missing-token cases still give VALID. A service that is not
        /// activated keeps ERROR with reason NONE.
        /// </summary>
        private LicenseStatus ComputeStatus(ILicenseService p_service, Requirement p_requirement)
        {
            LicenseStatus l_status = new LicenseStatus() { state = LicenseState.ERROR, reason = LicenseReason.NONE };
            if (p_service.IsLicenseActivated)
            {
                LicenseBase.LicenseDefinition l_license = p_service.LicenseDefinition;
                ValidityTime l_validity = l_license.GetValidityTime();
                if (!l_license.IsRemainingDateValid())
                {
                    l_status.state = LicenseState.ERROR;
                    l_status.reason = LicenseReason.EXPIRED;
                }
                else if (!l_license.IsStartDateValid())
                {
                    l_status.state = LicenseState.ERROR;
                    l_status.reason = LicenseReason.START_INVALID;
                }
                else if (p_service.LicenseState == LicenseBase.LicenseReturn.LicenseActivatedButInvalid)
                {
                    l_status.state = LicenseState.ERROR;
                    l_status.reason = LicenseReason.UNTRUSTED;
                }
                else if (!l_license.HasMandatory(p_requirement))
                {
                    l_status.state = LicenseState.ERROR;
                    l_status.reason = LicenseReason.MISSING_MANDATORY;
                }
                else if (p_service.LicenseState == LicenseBase.LicenseReturn.LicenseActivatedButWarning)
                {
                    l_status.state = LicenseState.VALID;
                    l_status.reason = LicenseReason.UNVERIFIED;
                }
                else if (l_validity.RemainingDays <= m_remainingDays)
                {
                    l_status.state = LicenseState.VALID;
                    l_status.reason = LicenseReason.REMAINING_DAYS;
                }
                else if (!l_license.HasTokens(p_requirement))
                {
                    l_status.state = LicenseState.VALID;
                    l_status.reason = LicenseReason.MISSING_TOKEN;
                }
                else
                {
                    l_status.state = LicenseState.VALID;
                    l_status.reason = LicenseReason.NONE;
                }
                // Details are logged only for activated licenses.
                Debug.Log($"{GetDetails(l_license, p_requirement) ?? ""}");
            }
            return l_status;
        }

        #endregion

        #region Event Callback

        private void OnStateChanged(LicenseStatus p_status)
        {
            StateChanged?.Invoke(p_status);
        }

        private void OnLicenseStatusChanged()
        {
            Debug.Log($"[{GetType().Name}::OnLicenseStatusChanged]\n\t- LicenseMode {m_service.LicenseMode}\n\t- License type {m_service.LicenseType}\n\t- License return {m_service.LicenseState}\n\t- License definition {m_service.LicenseDefinition}");
            RefreshStatus();
        }

        #endregion
    }
    
}

/*
 * Shows one product's license state in a small banner: the title and message labels come from a
 * LicenseValidator asset, and a StatusConfigurator switches the visual state. Start draws the
 * status once, and between OnEnable and OnDisable every StateChanged event from the validator
 * redraws it through OnStateChanged and UpdateStatus. Two public methods, meant for buttons,
 * either launch an external license manager located through the Windows registry or dispose the
 * validator's service and re-run activation or a license check from the saved XML settings.
 */
using LicenseManager.Core;
using TMPro;
using UnityEngine;

namespace LicenseManager.View
{
    public class LicenseBanner : MonoBehaviour
    {
        /// <summary>
        /// Must be assigned in the inspector; Start, OnEnable, OnDisable and both public methods
        /// dereference it without a null check.
        /// </summary>
        [TooltipAttribute("Specify License validator asset associated to wanted product (can be imported via package samples). Make sure this asset is referenced in a LicenseChecker object living in your scene as well.")]
        [HeaderAttribute("Configuration")]
        [SerializeField]
        private LicenseValidator            m_licenseValidator;

        [HeaderAttribute("UI References")]
        [SerializeField]
        protected TextMeshProUGUI           m_titleLabel;
        [SerializeField]
        private TextMeshProUGUI             m_messageLabel;
        [SerializeField]
        private StatusConfigurator          m_viewConfigurator;



        /// <summary>
        /// OnEnable only catches later changes, so Start pushes the status the validator already
        /// holds.
        /// </summary>
        private void Start()
        {
            OnStateChanged(m_licenseValidator.Status);
        }

        private void OnEnable()
        {
            m_licenseValidator.StateChanged += OnStateChanged;
        }

        private void OnDisable()
        {
            m_licenseValidator.StateChanged -= OnStateChanged;
        }

        /// <summary>
        /// Open the standalone license manager
        /// </summary>
        public void OpenLicenseManagerStandalone()
        {
            Debug.Log("[LicenseBanner - " + m_licenseValidator.Title + "] Opening License manager standalone");

            var subkey = "SOFTWARE\\ZenreNix\\VelsaDex";

            // Looks in the machine-wide hive first and falls back to the per-user hive; the using
            // block disposes whichever key was opened.
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subkey)
                          ?? Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subkey))
            {

                if (key != null)
                {
                    var path = key.GetValue("executable")?.ToString();

                    var workingdir = key.GetValue("directory")?.ToString();

                    // Both the executable path and the working directory must be present;
                    // otherwise nothing is launched and an error is logged.
                    if (!string.IsNullOrEmpty(path) && !string.IsNullOrEmpty(workingdir))
                    {
                        System.Diagnostics.Process p = new System.Diagnostics.Process();
                        p.StartInfo.UseShellExecute = true;
                        p.StartInfo.FileName = path;
                        p.StartInfo.WorkingDirectory = workingdir;
                        // The product title is the only command-line argument.
                        p.StartInfo.Arguments = m_licenseValidator.Title;

                        // Process.Start returns false when no new process was started, which is
                        // logged as a failure.
                        var result = p.Start();

                        if (result)
                        {
                            Debug.Log("[LicenseBanner - " + m_licenseValidator.Title + "] Standalone successfully opened");
                        }
                        else
                        {
                            Debug.LogError("[LicenseBanner - " + m_licenseValidator.Title + "] Failed to open standalone");
                        }
                    }
                    else
                    {
                        Debug.LogError("[LicenseBanner - " + m_licenseValidator.Title + "] OpenLicenseManagerStandalone - Missing paths in registry!");
                    }
                }
                else
                {
                    Debug.LogError("[LicenseBanner - " + m_licenseValidator.Title + "] OpenLicenseManagerStandalone - Not installed");
                }
            }
        }

        /// <summary>
        /// Refresh license information
        /// </summary>
        public void RefreshLicense()
        {
            Debug.Log($"[{GetType().Name}::RefreshLicense] Force refresh license");

            // Settings are read before DisposeLicense so the saved mode, server and port survive
            // the reset.
            var settings = m_licenseValidator.Service.GetXMLConfiguration();

            //Reset existing validator
            m_licenseValidator.Service.DisposeLicense();

            // Initialize new validator
            m_licenseValidator.Service.Init((LicenseType)settings.mode, null);

            // Mode 2 re-activates against the saved server and port; every other mode runs the
            // asynchronous license check. Neither call is awaited here.
            if (settings.mode == 2)
            {
                m_licenseValidator.Service.ActivateProductAsync(settings.server, settings.port.ToString());
            }
            else
            {
                m_licenseValidator.Service.CheckLicenseAsync();
            }
        }


        private void UpdateStatus(LicenseStatus p_status)
        {
            string message;
            StatusConfigurator.State state;
            // The five listed reasons use fixed text and fixed states; the local state is only
            // used by the default branch.
            switch (p_status.reason)
            {
                case LicenseReason.MISSING_MANDATORY:
                    message = "Your license is not valid";
                    m_viewConfigurator.ApplyState( StatusConfigurator.State.ERROR);
                    break;

                case LicenseReason.EXPIRED:
                    message = "Your license is expired. Please update your plan";
                    m_viewConfigurator.ApplyState( StatusConfigurator.State.ERROR);
                    break;

                case LicenseReason.START_INVALID:
                    message = "Your license start date is after the current date";
                    m_viewConfigurator.ApplyState( StatusConfigurator.State.ERROR);
                    break;
                case LicenseReason.UNTRUSTED:
                    message = "Your license required an internet connection";
                    m_viewConfigurator.ApplyState( StatusConfigurator.State.ERROR);
                    break;

                case LicenseReason.REMAINING_DAYS:
                    message = $"Your license will expire soon.";
                    m_viewConfigurator.ApplyState( StatusConfigurator.State.WARNING);
                    break;

                default:
                    // Default shows the service's error text. State is ERROR whenever the status
                    // state is ERROR, otherwise NORMAL for empty text and WARNING for any text;
                    // for example a VALID status with a non-empty error string shows WARNING.
                    message = m_licenseValidator.Service.Error;

                    state = p_status.state == LicenseState.ERROR ?
                                    StatusConfigurator.State.ERROR : string.IsNullOrEmpty(message) ?
                                    StatusConfigurator.State.NORMAL :
                                    StatusConfigurator.State.WARNING;
                    
                    m_viewConfigurator.ApplyState(state);
                    
                    break;
            }

            m_messageLabel.text = message;
        }

        private void OnStateChanged(LicenseStatus p_status)
        {
            // The title is rewritten on every change along with the message.
            m_titleLabel.text = m_licenseValidator.Title;
            UpdateStatus(p_status);
        }
    }
}

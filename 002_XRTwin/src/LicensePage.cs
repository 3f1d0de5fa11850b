/*
 * Launcher tab page that shows the licence status as an icon on its tab button. While the page is
 * enabled it hides the launcher's licence buttons. When it is disabled it shows them again and
 * makes them interactable only if the licence is valid. The licence StateChanged event is
 * subscribed in Awake and removed in OnDestroy.
 */
using Interact.Core;
using LicenseManager.View;
using LS.XRSuite.DesignSystem.Runtime;
using LS.XRSuite.UI;
using UnityEngine;
using UnityEngine.UI;
using XRTwin.Data;

namespace XRTwin
{
    public class LicensePage : TabViewPage
    {
        [SerializeField]
        private XRApplication m_application;

        [SerializeField]
        private Sprite m_warning;
        [SerializeField]
        private Sprite m_error;
        [SerializeField]
        private WizardFactory m_factory;


        private GARTATRO.XRSuite.UI.LauncherController m_launcher;

        private void Awake()
        {
            m_application.License.StateChanged += OnLicenseChanged;
            m_application.ApplyUiAppearance(this.transform);
            // The UI appearance is reapplied to the factory's hierarchy after each refresh, so
            // newly built content matches the rest.
            m_factory.Refreshed += () =>
            {
                m_application.ApplyUiAppearance(m_factory.transform);
            };

            // OnEnable and OnDisable depend on this parent launcher, and Unity runs Awake before
            // OnEnable on the same object.
            m_launcher = GetComponentInParent<GARTATRO.XRSuite.UI.LauncherController>();
        }

        private void OnEnable()
        {
           foreach(var button in m_launcher.ButtonLicenses)
            {
                button.button.gameObject.SetActive(false);
            }
        }

        private void OnDisable()
        {
            foreach (var button in m_launcher.ButtonLicenses)
            {
                button.button.gameObject.SetActive(true);
                // Buttons are interactable only when the licence state is Valid, whatever the
                // reason.
                var isEnable = m_application.License.Status.state == LicenseManager.LicenseState.Valid;
                m_launcher.SetInteractableButtonFromLicence(button, isEnable);
            }
        }

        private void OnDestroy()
        {
            m_application.License.StateChanged -= OnLicenseChanged;
        }

        /// <summary>
        /// Picks the tab icon from the licence status. A valid status with a normal, cached-key or
        /// missing-token reason clears the icon. An error shows the error sprite, and a
        /// grace-period validity shows the warning sprite. Any other combination leaves the current
        /// icon unchanged.
        /// </summary>
        private void InitLicenseStatus()
        {
            var license = m_application.License;

            // A missing optional token is treated like a fully valid licence and shows no icon.
            if (license.Status.state == LicenseManager.LicenseState.Valid && (license.Status.reason == LicenseManager.LicenseReason.isValid 
                                                                             || license.Status.reason == LicenseManager.LicenseReason.cachedKeyIsValid
                                                                             || license.Status.reason == LicenseManager.LicenseReason.MISSING_TOKEN))
            {
                TabButton.SetRightIcon(null);
            }
            else if (license.Status.state == LicenseManager.LicenseState.Error)
            {
                TabButton.SetRightIcon(m_error);
            }
            else if (license.Status.state == LicenseManager.LicenseState.Valid && license.Status.reason == LicenseManager.LicenseReason.gracePeriod)
            {
                TabButton.SetRightIcon(m_warning);
            }
        }

        /// <summary>
        /// The passed status is ignored; the icon is recomputed from the application's licence.
        /// </summary>
        private void OnLicenseChanged(LicenseManager.LicenseStatus p_state)
        {
            InitLicenseStatus();
        }
    }
}

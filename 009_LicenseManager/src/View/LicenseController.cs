/*
 * Panel that shows an activated license: a title, a status message, status and mode visuals, and
 * child LicenseViewer panels that receive the license details. A controller such as WizardBase
 * calls Init with a color theme, then drives it with SetLicense, SetStatus, SetMessage and the
 * Display methods. Four buttons are wired in OnEnable and unwired in OnDisable; each click only
 * invokes an Action property assigned from outside, so the panel does no licensing work itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LicenseManager.Core;
using LicenseManager.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LicenseManager.View
{
    public class LicenseController : MonoBehaviour
    {
        #region Internal

        [HeaderAttribute("Info")]
        [SerializeField]
        protected TMP_Text m_title;

        [SerializeField]
        protected TMP_Text m_statusMessage;
        #endregion

        #region Component
        [HeaderAttribute("Configuration")]
        [SerializeField]
        private StatusConfigurator      m_viewConfigurator      = default;
        [SerializeField]
        private StatusConfigurator      m_messageConfigurator   = default;
        [SerializeField]
        private ModeConfigurator        m_modeConfigurator      = default;

        [HeaderAttribute("Buttons")]
        [SerializeField]
        private Button                  m_uninstallNodelockButton       = default;
        [SerializeField]
        private Button                  m_updateNodelockLicenseButton   = default;
        [SerializeField]
        private Button                  m_offlineDeactivationButton     = default;
        [SerializeField]
        private Button                  m_releaseFloatingButton         = default;
        #endregion

        #region Fields

        private ColorTheme              m_colorTheme;
        /// <summary>
        /// Filled by Init and null until then, so SetLicense must not run before Init.
        /// </summary>
        private List<LicenseViewer>     m_viewers;

        #endregion


        #region Properties

        /// <summary>
        /// Write-only from outside; the click handlers invoke these with ?. so an unassigned action
        /// makes its button do nothing.
        /// </summary>
        public Action DesactivateFloatingLicense { private get; set; }
        public Action<string> DesactivateNodelockOffline { private get; set; }
        public Action DesactivateNodelockOnline { private get; set; }
        public Action ForceVerification { private get; set; }
        public string Title { get { return m_title.text; } set { m_title.text = value; } }

        #endregion


        #region LifeCycle

        /// <summary>
        /// Listeners are added on enable and removed on disable, so hiding the panel through
        /// Display(false) also detaches them and showing it again reattaches them without
        /// duplicates.
        /// </summary>
        private void OnEnable()
        {
            m_uninstallNodelockButton.onClick.AddListener(OnClickDesactivateNodelockOnline);
            m_updateNodelockLicenseButton.onClick.AddListener(OnClickForceVerification);
            m_offlineDeactivationButton.onClick.AddListener(OnClickDesactivateNodelockOffline);
            m_releaseFloatingButton.onClick.AddListener(OnClickDesactivateFloatingLicense);


        }

        private void OnDisable()
        {
            m_uninstallNodelockButton.onClick.RemoveListener(OnClickDesactivateNodelockOnline);
            m_updateNodelockLicenseButton.onClick.RemoveListener(OnClickForceVerification);
            m_offlineDeactivationButton.onClick.RemoveListener(OnClickDesactivateNodelockOffline);
            m_releaseFloatingButton.onClick.RemoveListener(OnClickDesactivateFloatingLicense);

        }

        #endregion


        #region Initialisation

        public virtual void Init(ColorTheme p_colorTheme)
        {
            // A null theme throws here rather than later when viewers color themselves.
            m_colorTheme = p_colorTheme != null ? p_colorTheme : throw new ArgumentNullException("[" + GetType().Name + "] Start, m_colorTheme is null");

            // Collects viewers on this object and its children at the time of the call, skipping
            // inactive ones by default; viewers added later are not seen until Init runs again.
            LicenseViewer[] views = GetComponentsInChildren<LicenseViewer>();
            if (views == null)
            {
                m_viewers = new List<LicenseViewer>();
            }
            else
            {
                m_viewers = views.ToList();
            }
        }

        #endregion

        #region Interface

        internal void SetLicense(LicenseBase.LicenseDefinition p_license, TokenLibrary p_tokens)
        {
            // Each viewer gets its data before its colors: LicenseTokens builds its holder list in
            // UpdateLicenseInfo and its Init reads that list.
            foreach (var view in m_viewers)
            {
                view.UpdateLicenseInfo(p_license, p_tokens);
                view.Init(m_colorTheme);
            }
        }

        public void Display(bool p_value)
        {
            gameObject.SetActive(p_value);
        }

        public void DisplayMachine()
        {
            m_modeConfigurator.ApplyState(ModeConfigurator.Mode.NODELOCK);
            // Forces the canvas to rebuild now so the layout reflects the new mode within the same
            // frame.
            Canvas.ForceUpdateCanvases();
        }

        public void DisplayFloating()
        {
            m_modeConfigurator.ApplyState(ModeConfigurator.Mode.SERVER);
            Canvas.ForceUpdateCanvases();
        }

        public void SetStatus(StatusConfigurator.State p_state)
        {
            m_viewConfigurator.ApplyState(p_state);
            Canvas.ForceUpdateCanvases();
        }

        public void SetMessage(string p_message, StatusConfigurator.State p_state)
        {
            m_statusMessage.text = p_message;
            // Unlike SetStatus, no canvas rebuild is forced here.
            m_messageConfigurator.ApplyState(p_state);
        }

        #endregion

        #region Internal

        protected virtual string OnMessageDisplay(string p_message)
        {
            return p_message;
        }

        #endregion

        #region Events

        private void OnClickForceVerification()
        {
            ForceVerification?.Invoke();
        }

        private void OnClickDesactivateFloatingLicense()
        {
            DesactivateFloatingLicense?.Invoke();
        }

        private void OnClickDesactivateNodelockOnline()
        {
            DesactivateNodelockOnline?.Invoke();
        }

        private void OnClickDesactivateNodelockOffline()
        {
            // The user first picks where to save the deactivation request, with
            // DeactivationRequest.xml as the default name, and the action then runs with that
            // path.
            var path = BrowserUtility.GetSavingPath("Save deactivation request file", string.Empty, "DeactivationRequest.xml", "XML file", "xml");
            DesactivateNodelockOffline?.Invoke(path);
        }

        #endregion
    }
}

using System;
using LicenseManager;
using GARTATRO.RuntimeEditor;
using LS.XRSuite.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;
using Toggle = UnityEngine.UI.Toggle;
using System.Windows.Forms;
using LS.XRSuite.DesignSystem.Runtime;
using GARTATRO.XRSuite.UI;

namespace XRTwin.Settings
{
    /// <summary>
    /// A page of the settings dialog holding the application settings.
    /// </summary>
    public class ApplicationSettingsPage: TabViewPage
    {
        [Header("Application settings")]
        /// <summary>
        /// The application instance.
        /// </summary>
        [SerializeField]
        private XRApplication m_application;

        [Header("References")]
        /// <summary>
        /// The button for opening FolderBrowserDialog
        /// </summary>
        [SerializeField] private XRButton m_openFolderBrowserDialog;

        /// <summary>
        /// The root project path where projects are created.
        /// </summary>
        [SerializeField] TextMeshProUGUI m_rootProjectPath;

        /// <summary>
        /// The toggle switch that indicates if the geometry mass properties is computed on import.
        /// </summary>
        [SerializeField] private Toggle m_computeShapeToggle;

        /// <summary>
        /// The toggle that indicates if the physics console is shown.
        /// </summary>
        [SerializeField] 
        private Toggle m_showConsoleToggle;

        /// <summary>
        /// NavigationSettings reference
        /// </summary>
        [SerializeField] private NavigationSettings m_navigationSettings;

        [Header("Company Logo")]
        /// <summary>
        /// The button which opens the dialog to select company logo file
        /// </summary>
        [SerializeField] private XRButton m_importLogoButton;

        /// <summary>
        /// The button which resets the company logo
        /// </summary>
        [SerializeField] private Button m_resetLogoButton;

        /// <summary>
        /// The label displaying the company logo path.
        /// </summary>
        [SerializeField] private TextMeshProUGUI m_logoPathLabel;

        [Header("Avatar Outfit Color")]
        [SerializeField] private ColorEditor m_outfitColorEditor;
        
        [SerializeField] private Button m_resetOutfitColorButton;

        /// <summary>
        /// The launcher controller.
        /// </summary>
        private LauncherController m_launcher;
        /// <summary>
        /// The main window of the RTE
        /// </summary>
        private MainWindow m_editor;

        /// <summary>
        /// Delegate for ApplicationSettings change
        /// </summary>
        public delegate void ApplicationSettingsChanged(ApplicationSettings p_applicationSettings);

        /// <summary>
        /// Called when the script instance is being loaded.
        /// </summary>
        void Awake()
        {
            // The launcher is looked up in the parents, so this page must sit under a
            // LauncherController, and OnEnable and OnDisable rely on it.
            m_application.ApplyUiAppearance(transform);
            m_launcher = GetComponentInParent<LauncherController>();
            if (m_outfitColorEditor != null)
                m_outfitColorEditor.Dialog = CreateColorDialog;
        }

        /// <summary>
        /// Called when the object become enabled and active
        /// </summary>
        private void OnEnable()
        {
            m_application.DebugModeEnabled += DebugModeChanged;
            // This is called once directly so the toggles start with the correct visibility before
            // any event arrives.
            DebugModeChanged(m_application.IsDebugModeEnabled);

            ApplicationSettings applicationSettings = m_application.SettingsController.ApplicationSettings;
            m_computeShapeToggle.isOn = applicationSettings.ComputeShapeOnImport;
            m_showConsoleToggle.isOn = applicationSettings.ShowPhysicsConsole;
            m_rootProjectPath.text = applicationSettings.RootProjectFolder;
            
            // Listeners are added after the initial values are set, so setting isOn above does not
            // write the settings back.
            m_openFolderBrowserDialog.onClick.AddListener(OpenFolderBrowserDialog);
            m_computeShapeToggle.onValueChanged.AddListener(SetComputeShapeOnImport);
            m_showConsoleToggle.onValueChanged.AddListener(SetShowConsole);
            m_navigationSettings.NavigationChanged += OnSettingsChange;
            m_importLogoButton.onClick.AddListener(OpenLogoFileDialog);
            m_resetLogoButton.onClick.AddListener(ResetLogo);
            // The logo path is shown only when the saved flag is set; for example, a logo file
            // left on disk with the flag off shows as empty.
            RefreshLogoUI(applicationSettings.UseCompanyLogo ? CompanyLogoService.LogoPath : null);

            m_outfitColorEditor.SetColorWithoutNotify(applicationSettings.AvatarOutfitColor);
            m_outfitColorEditor.ColorChanged += OnOutfitColorChanged;
            m_resetOutfitColorButton.onClick.AddListener(ResetOutfitColor);

            // Hide licensing buttons on settings
            foreach (var button in m_launcher.ButtonLicenses)
            {
                // The licence buttons are hidden while this page is shown, and OnDisable shows
                // them again and restores their state.
                button.button.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Called when the object becomes disabled or inactive
        /// </summary>
        private void OnDisable()
        {
            m_application.DebugModeEnabled -= DebugModeChanged;
            // RemoveAllListeners also removes any listener that other code added to these
            // controls.
            m_computeShapeToggle.onValueChanged.RemoveAllListeners();
            m_showConsoleToggle.onValueChanged.RemoveAllListeners();
            m_openFolderBrowserDialog.onClick.RemoveAllListeners();
            m_navigationSettings.NavigationChanged -= OnSettingsChange;
            m_importLogoButton.onClick.RemoveAllListeners();
            m_resetLogoButton.onClick.RemoveAllListeners();
            m_outfitColorEditor.ColorChanged -= OnOutfitColorChanged;
            m_resetOutfitColorButton.onClick.RemoveAllListeners();

            // Show licensing buttons again and restore their state from the license.
            foreach (var button in m_launcher.ButtonLicenses)
            {
                button.button.gameObject.SetActive(true);
                // Buttons are made interactable only when the licence state is Valid.
                m_launcher.SetInteractableButtonFromLicence(button, m_application.License.Status.state == LicenseState.Valid);
            }
        }

        /// <summary>
        /// Called by the application's DebugModeEnabled event
        /// </summary>
        private void DebugModeChanged(bool p_value)
        {
            // The parent object is toggled so the whole row, label included, is hidden outside
            // debug mode.
            m_computeShapeToggle.transform.parent.gameObject.SetActive(p_value);
            m_showConsoleToggle.transform.parent.gameObject.SetActive(p_value);
        }

        /// <summary>
        /// Open the forms.FolderBrowserDialog object to change the root project path.
        /// </summary>
        private void OpenFolderBrowserDialog()
        {
            var folderBrowserDialog = new FolderBrowserDialog
            {
                ShowNewFolderButton = true, 
                Description = "Choose Project Directory "
            };

            if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
            {
                string selectedPath = folderBrowserDialog.SelectedPath;
                m_rootProjectPath.text = selectedPath;
                ApplicationSettings settings = m_application.SettingsController.ApplicationSettings;
                // This changes the shared settings object in place before passing it on; see the
                // reference comparison in SetApplicationSettings.
                settings.RootProjectFolder = selectedPath;
                OnSettingsChange(settings);
            }
        }

        /// <summary>
        /// Resets the company logo to nothing
        /// </summary>
        private void ResetLogo()
        {
            ApplicationSettings applicationSettings = m_application.SettingsController.ApplicationSettings;
            applicationSettings.UseCompanyLogo = false;
            OnSettingsChange(applicationSettings);

            // The UI is cleared regardless of the result, since reset never fails at this level.
            RefreshLogoUI(null);
        }

        /// <summary>
        /// Resets the avatar outfit color to default
        /// </summary>
        private void ResetOutfitColor()
        {
            var settings = m_application.SettingsController.ApplicationSettings;
            settings.AvatarOutfitColor = ApplicationSettings.DefaultAvatarOutfitColor;
            m_application.SettingsController.SetApplicationSettings(settings);
            // SetColorWithoutNotify keeps the editor from raising ColorChanged and saving a second
            // time.
            m_outfitColorEditor.SetColorWithoutNotify(settings.AvatarOutfitColor);
        }

        /// <summary>
        /// Called when the avatar outfit color editor value changes
        /// </summary>
        /// <param name="p_color">The new color</param>
        private void OnOutfitColorChanged(Color p_color)
        {
            var settings = m_application.SettingsController.ApplicationSettings;
            settings.AvatarOutfitColor = p_color;
            m_application.SettingsController.SetApplicationSettings(settings);
        }

        /// <summary>
        /// Creates the color dialog (select color)
        /// </summary>
        /// <param name="p_content">Out reference, the dialog window content</param>
        /// <returns>The window</returns>
        private Dialog CreateColorDialog(out IColorDialog p_content)
        {
            // MainWindow is resolved lazily when first used, because the color dialog is only
            // needed on demand.
            if (m_editor == null)
                m_editor = Battlehub.RTCommon.IOC.Resolve<MainWindow>();

            var wnd = m_editor.CreateDialogWindow("selectcolor");
            wnd.HeaderText = "Select Color";
            p_content = wnd.Content.GetComponentInChildren<IColorDialog>();

            return wnd;
        }

        /// <summary>
        /// Opens file explorer dialog and loads selected image to the dialogue button
        /// </summary>
        private void OpenLogoFileDialog()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = "PNG Images|*.png", 
                Title = "Select Company Logo"
            };

            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                bool result = m_application.SettingsController.LogoService.ImportCompanyLogo(openFileDialog.FileName);
                // On a failed import the flag is left as it was, so the label keeps showing any
                // earlier logo.
                if (result)
                {
                    ApplicationSettings settings = m_application.SettingsController.ApplicationSettings;
                    settings.UseCompanyLogo = true;
                    OnSettingsChange(settings);
                }

                // The label is refreshed from the stored flag rather than from the import result.
                RefreshLogoUI(m_application.SettingsController.ApplicationSettings.UseCompanyLogo ? CompanyLogoService.LogoPath : null);
            }
        }

        private void RefreshLogoUI(string p_path)
        {
            // A null or empty path hides both the label and the reset button.
            var visible = !string.IsNullOrEmpty(p_path);
            
            if (m_logoPathLabel != null)
            {
                // update label
                m_logoPathLabel.text = p_path ?? string.Empty;
                m_logoPathLabel.gameObject.SetActive(visible);
            }
            
            if (m_resetLogoButton != null)
            {
                // update button
                m_resetLogoButton.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Triggered when ComputeShape Toggle value changes
        /// </summary>
        /// <param name="p_value">The new value setted to isOn</param>
        private void SetComputeShapeOnImport(bool p_value)
        {
            ApplicationSettings applicationSettings = m_application.SettingsController.ApplicationSettings;
            applicationSettings.ComputeShapeOnImport = p_value;
            OnSettingsChange(applicationSettings);
        }

        /// <summary>
        /// Triggered when ShowConsoleToggle switch changes
        /// </summary>
        /// <param name="p_value">The new value setted to isOn</param>
        private void SetShowConsole(bool p_value)
        {
            var applicationSettings = m_application.SettingsController.ApplicationSettings;
            applicationSettings.ShowPhysicsConsole = p_value;
            OnSettingsChange(applicationSettings);
        }

        /// <summary>
        /// Triggered when the value of any switch of ApplicationSettings object changed
        /// </summary>
        /// <param name="p_newSettings">The new value to set</param>
        private void OnSettingsChange(ApplicationSettings p_newSettings)
        {            
            m_application.SettingsController.SetApplicationSettings(p_newSettings);
        }
    }
}

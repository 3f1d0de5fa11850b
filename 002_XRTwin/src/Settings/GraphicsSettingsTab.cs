using GARTATRO.RuntimeEditor;
using UnityEngine;
using UnityEngine.UI;
using Battlehub.Utils;
using Battlehub.RTCommon;

namespace XRTwin.Settings
{
    /// <summary>
    /// Associate tab to settings panel.
    /// Handles settings graphic parameters.
    /// </summary>
    public class GraphicsSettingsTab : MonoBehaviour {

        #region Variables and constants declarations

        [SerializeField]
        private Toggle m_shadows;
        [SerializeField]
        private Toggle m_measureDetail;
        [SerializeField]
        private Toggle m_snapMeasure;
        [SerializeField]
        private Toggle m_fillCuttingPlane;

        [SerializeField]
        private RangeEditor m_lod;
        [SerializeField]
        private ColorEditor m_backgroundColorEditor;
        [SerializeField]
        private Button m_backgroundColorInfo;

        [SerializeField]
        private Button m_resetButton;

        /// <summary>
        /// The level of detail.
        /// </summary>
        public float LOD { get; set; }

        /// <summary>
        /// The main window of the RTE
        /// </summary>
        private MainWindow m_editor;

        /// <summary>
        /// The default settings used for reseting
        /// </summary>
        private ProjectSettings.GraphicsSettings m_defaultSettings;

        #endregion

        /// <summary>
        /// Getter for the current graphic settings.
        /// </summary>
        public ProjectSettings.GraphicsSettings CurrentValue
        {
            // Each read builds a new struct from the controls' current state; LOD comes from the
            // property the range editor writes to.
            get { return new ProjectSettings.GraphicsSettings
            {
                levelOfDetail = LOD,
                measureDetail = m_measureDetail.isOn,
                shadowsEnabled = m_shadows.isOn,
                snapMeasure = m_snapMeasure.isOn,
                backgroundColor = m_backgroundColorEditor.Color,
                fillCuttingPlane = m_fillCuttingPlane.isOn
            }; }
        }

        /// <summary>
        /// Initialization with settings values.
        /// </summary>
        /// <param name="p_current">The current settings used to show values.</param>
        /// <param name="p_default">The settings used for default values when reseting</param>
        public void Initialize(ProjectSettings.GraphicsSettings p_current, ProjectSettings.GraphicsSettings p_default)
        {
            // MainWindow is resolved here, so the color dialog works only after Initialize has
            // been called.
            m_editor = IOC.Resolve<MainWindow>();
            m_defaultSettings = p_default;

            // The range editor is bound to the LOD property of this tab, and that property holds
            // the value.
            m_lod.Init(this, this, 
                Strong.MemberInfo<GraphicsSettingsTab, float>(p_x => p_x.LOD), null, string.Empty,
                null, null, null, true
                );
            m_backgroundColorEditor.Dialog = CreateSelectColorDialog;
            m_backgroundColorInfo.onClick.AddListener(OnClickInfo);
            m_resetButton.onClick.AddListener(ResetSettings);

            // Values are applied after the editors are wired, so the range editor reflects the
            // initial LOD.
            ApplyValues(p_current);
        }

        /// <summary>
        /// Called when the object is destroyed
        /// </summary>
        private void OnDestroy()
        {
            m_backgroundColorEditor.Dialog = null;
            m_backgroundColorInfo.onClick.RemoveAllListeners();
            m_resetButton.onClick.RemoveAllListeners();
        }

        /// <summary>
        /// Applies the specified settings to input fields.
        /// </summary>
        /// <param name="p_settings">The settings to display.</param>
        private void ApplyValues(ProjectSettings.GraphicsSettings p_settings)
        {
            m_shadows.isOn = p_settings.shadowsEnabled;
            m_measureDetail.isOn = p_settings.measureDetail;
            m_snapMeasure.isOn = p_settings.snapMeasure;
            m_fillCuttingPlane.isOn = p_settings.fillCuttingPlane;
            LOD = p_settings.levelOfDetail;
            m_backgroundColorEditor.SetColor(p_settings.backgroundColor);
        }

        /// <summary>
        /// Generic dialog creation, select color
        /// </summary>
        /// <param name="p_content">The content of the dialog to set</param>
        /// <returns>The dialog window</returns>
        private Dialog CreateSelectColorDialog(out IColorDialog p_content)
        {
            var wnd = m_editor.CreateDialogWindow("selectcolor");
            wnd.HeaderText = "Select Color";
            p_content = wnd.Content.GetComponentInChildren<IColorDialog>();

            return wnd;
        }

        /// <summary>
        /// Invoked when the page details button is clicked.
        /// </summary>
        private void OnClickInfo()
        {
            Application.OpenURL("https://docs.product.example/xrtwin/");
        }

        /// <summary>
        /// Set the original values to the controls on the launcher
        /// </summary>
        private void ResetSettings()
        {
            // Reset only updates the controls; nothing is applied until the dialog reads
            // CurrentValue.
            ApplyValues(m_defaultSettings);
        }
    }
}

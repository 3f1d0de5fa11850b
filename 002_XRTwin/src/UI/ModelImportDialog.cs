/*
 * Shows the import options for one model file and writes each choice straight into the importer's
 * ModelExchangeSettings. Init must run with the importer before the user interacts with the
 * dialog. It hides the quality and poly controls for extensions in the mesh-only list. It then
 * seeds every control from the current settings and wires each control's change event to a
 * matching setter.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;

using Battlehub.RTEditor;
using Battlehub.Utils;

using GARTATRO.RuntimeEditor;

using TMPro;

using UnityEngine;
using UnityEngine.UI;

namespace XRTwin.UI
{
    public class ModelImportDialog : DialogContent
    {
        [SerializeField]
        private TextMeshProUGUI m_fileName;
        [SerializeField]
        private GameObject m_qualityDropDownRoot;
        [SerializeField]
        private TMP_Dropdown m_qualityDropdown;

        [SerializeField]
        private FloatEditor m_scaleFactorInput;

        [SerializeField]
        private Toggle m_zUpToggle;
        [SerializeField]
        private Toggle m_yUpToggle;

        [SerializeField]
        private Toggle m_mergeTriangleSets;

        [SerializeField]
        private GameObject m_usePoly;
        [SerializeField]
        private Toggle m_usePolyRepresentation;

        [SerializeField]
        private GameObject m_useAltImporter;
        [SerializeField]
        private Toggle m_useAlternativeImporter;

        private string[] m_meshOnlyFormats;

        private ModelImporter m_modelImporter;

        /// <summary>
        /// Configures the parent dialog's buttons: a visible OK button labelled "Add to scene" and
        /// a visible Cancel button.
        /// </summary>
        protected override void InitDialog()
        {
            m_parent.IsOkVisible = true;
            m_parent.OkText = "Add to scene";
            m_parent.IsCancelVisible = true;
        }


        /// <summary>
        /// Returning true opts this dialog into validation; Init calls ValidateContent once all
        /// controls are filled.
        /// </summary>
        protected override bool NeedValidation => true;


        public void Init(ModelImporter p_modelImporter)
        {
            m_modelImporter = p_modelImporter;

            // Entries carry the leading dot, so FileExtention only matches if it includes the dot
            // too.
            m_meshOnlyFormats = new string[]{ ".3dxml", ".3ds", ".3mf", ".x3d", ".fbx", ".glTF", ".obj", ".prc", ".stl", ".u3d", ".dae", ".pdf", ".wrl", ".xml", ".ply", ".glb" };
            // The comparison ignores case, so ".FBX" or ".gltf" still counts as mesh-only.
            bool isMeshOnlyFormat = m_meshOnlyFormats.Contains(p_modelImporter.FileExtention, StringComparer.OrdinalIgnoreCase);
            // The alternative-importer row is only shown when the importer supports it, but its
            // toggle is still seeded and wired below.
            m_useAltImporter.gameObject.SetActive(m_modelImporter.CanUseAlternativeImporter);

            if (isMeshOnlyFormat)
            {
                m_qualityDropDownRoot.SetActive(false);
                m_usePoly.SetActive(false);
            }
            else
            {
                m_qualityDropDownRoot.SetActive(true);

                m_qualityDropdown.ClearOptions();
                m_qualityDropdown.AddOptions(m_modelImporter.GetMeshQualityList().ToList());
                m_qualityDropdown.value = m_modelImporter.GetMeshQuality();
                // The listener is attached after the initial value is set, so seeding the dropdown
                // does not call SetQuality.
                m_qualityDropdown.onValueChanged.AddListener(SetQuality);

                m_usePoly.SetActive(true);
                m_usePolyRepresentation.isOn = m_modelImporter.ModelExchangeSettings.UsePolyRepresentation;
                m_usePolyRepresentation.onValueChanged.AddListener(SetPoly);
            }
            // SetIsOnWithoutNotify fills in the stored value without firing the setters.
            m_mergeTriangleSets.SetIsOnWithoutNotify(m_modelImporter.ModelExchangeSettings.MergeTriangleSets);
            m_mergeTriangleSets.onValueChanged.AddListener(SetMergeTriangleSets);

            m_zUpToggle.SetIsOnWithoutNotify(m_modelImporter.ModelExchangeSettings.IsZUp);
            // The Y-up toggle is shown as the inverse of IsZUp; only the Z-up toggle has a
            // listener that writes to the settings.
            m_yUpToggle.SetIsOnWithoutNotify(!m_modelImporter.ModelExchangeSettings.IsZUp);
            m_zUpToggle.onValueChanged.AddListener(SetZUp);

            m_useAlternativeImporter.SetIsOnWithoutNotify(m_modelImporter.ModelExchangeSettings.UseAlternativeLoader);
            m_useAlternativeImporter.onValueChanged.AddListener(SetUseAlternatifLoader);

            m_fileName.text = Path.GetFileName(m_modelImporter.FileFullName);

            // Binds the editor directly to the ScaleFactor member of the settings object, so edits
            // land there without SetScaleFactor.
            m_scaleFactorInput.Init(m_modelImporter.ModelExchangeSettings, Strong.MemberInfo<ModelExchangeSettings, float>(p_x => p_x.ScaleFactor));


            ValidateContent();
        }

        public void SetQuality(int p_value)
        {
            m_modelImporter.ModelExchangeSettings.Quality = p_value;
        }

        /// <summary>
        /// Parses with the invariant culture, so "2.5" gives 2.5. Text that fails to parse, such as
        /// "abc" or an empty string, resets the factor to 1.
        /// </summary>
        public void SetScaleFactor(string p_text)
        {
            try
            {
                m_modelImporter.ModelExchangeSettings.ScaleFactor = float.Parse(p_text, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                m_modelImporter.ModelExchangeSettings.ScaleFactor = 1;
            }
        }

        public void SetUseAlternatifLoader(bool p_value)
        {
            m_modelImporter.ModelExchangeSettings.UseAlternativeLoader = p_value;
        }

        public void SetZUp(bool p_value)
        {
            m_modelImporter.ModelExchangeSettings.IsZUp = p_value;
        }
        
        public void SetMergeTriangleSets(bool p_value)
        {
            m_modelImporter.ModelExchangeSettings.MergeTriangleSets = p_value;
        }

        public void SetPoly(bool p_value)
        {
            m_modelImporter.ModelExchangeSettings.UsePolyRepresentation = p_value;
        }
    }
}

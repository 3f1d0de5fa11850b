/*
 * Options dialog shown before a CadEx import. Init reads the importer's current settings into the
 * controls. For mesh-only formats it hides the quality and polygon options; otherwise it fills the
 * quality list from the importer. Its public properties then expose what the user picked, and
 * ScaleFactor is edited through a bound float editor.
 */
using GARTATRO.RuntimeEditor;
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XRTwin.Cad;
using Battlehub.Utils;

namespace XRTwin.UI
{
    public class CadImporterCadexDialog : DialogContent
    {
        [SerializeField]
        TextMeshProUGUI m_fileName;

        [SerializeField]
        private GameObject m_qualityDropDownRoot;
        [SerializeField]
        private TMP_Dropdown m_qualityDropdown;

        [SerializeField]
        FloatEditor m_scaleFactorInput;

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
        Toggle m_useAlternativeImporter;

        CadImporterCadEx m_cadImporter;

        string[] m_meshOnlyFormats;

        protected override void InitDialog()
        {
            m_parent.IsOkVisible = true;
            m_parent.OkText = "Add to scene";
            m_parent.IsCancelVisible = true;
        }

        /// <summary>
        /// Always requests validation, so ValidateContent in Init is what decides whether the OK
        /// button can be used.
        /// </summary>
        protected override bool NeedValidation
        {
            get
            {
                return true;
            }
        }

        public int Quality
        {
            // Returns the dropdown index itself. For mesh-only formats the dropdown is hidden but
            // still holds its last value.
            get { return m_qualityDropdown.value; }
        }

        /// <summary>
        /// Read and written by the scale-factor editor bound in Init.
        /// </summary>
        public float ScaleFactor { get; set; }

        public bool UseAlternativeLoader
        {
            get { return m_useAlternativeImporter.isOn; }
        }

        public bool IsZUp
        {
            get { return m_zUpToggle.isOn; }
        }

        public bool MergeTriangleSets
        {
            get { return m_mergeTriangleSets.isOn; }
        }

        public bool UsePolyRepresentation
        {
            get { return m_usePolyRepresentation.isOn; }
        }

        public void Init(CadImporterCadEx p_cadImporter)
        {
            m_cadImporter = p_cadImporter;

            var l_settings = p_cadImporter.Settings;

            ScaleFactor = l_settings.ScaleFactor;

            // These formats carry meshes only, so the tessellation quality and polygon options are
            // not offered for them.
            m_meshOnlyFormats = new string[] { ".3dxml", ".3ds", ".3mf", ".x3d", ".fbx", ".glTF", ".obj",
                ".prc", ".stl", ".u3d", ".dae", ".pdf", ".wrl", ".xml", ".ply", ".glb"};

            // The comparison ignores case, so ".GLTF" and ".gltf" both match ".glTF".
            bool l_isMeshOnly = m_meshOnlyFormats.Contains(p_cadImporter.FileExtention, StringComparer.OrdinalIgnoreCase);

            m_useAltImporter.gameObject.SetActive(m_cadImporter.CanUseAlternativeImporter);

            if (l_isMeshOnly)
            {
                m_qualityDropDownRoot.SetActive(false);
                m_usePoly.SetActive(false);
            }
            else
            {
                m_qualityDropDownRoot.SetActive(true);
                m_qualityDropdown.ClearOptions();
                // The options come from the importer, and the selection is set from its current
                // quality index afterward, because clearing the options would otherwise reset it.
                m_qualityDropdown.AddOptions(m_cadImporter.GetMeshQualityList().ToList<string>());
                m_qualityDropdown.value = m_cadImporter.GetMeshQuality();

                m_usePoly.SetActive(true);
                // SetIsOnWithoutNotify loads the stored values without firing the toggles' change
                // listeners.
                m_usePolyRepresentation.SetIsOnWithoutNotify(l_settings.UsePolyRepresentation);
            }

            m_mergeTriangleSets.SetIsOnWithoutNotify(l_settings.MergeTriangleSets);

            m_zUpToggle.SetIsOnWithoutNotify(l_settings.IsZUp);
            // The two toggles are set as opposites, and IsZUp reads only the Z-up one.
            m_yUpToggle.SetIsOnWithoutNotify(!l_settings.IsZUp);
            m_useAlternativeImporter.SetIsOnWithoutNotify(l_settings.UseAlternativeLoader);

            m_fileName.text = Path.GetFileName(m_cadImporter.FileFullName);

            // The editor reads and writes ScaleFactor on this dialog through the member-info
            // expression.
            m_scaleFactorInput.Init(this, Strong.MemberInfo<CadImporterCadexDialog, float>(p_x => p_x.ScaleFactor));

            ValidateContent();
        }
    }
}

using GARTATRO.RuntimeEditor;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Battlehub.Utils;
using System.Collections.Generic;

namespace XRTwin.UI
{
    /// <summary>
    /// Controller handling the interaction of the EvteTix exporter.
    /// </summary>
    public class CadExporterEvteTixDialog : DialogContent
    {
        // The parameters of MeshOptions as exposed in the UI
        /// <summary>
        /// Enable/disable MeshOpt optimization.
        /// </summary>
        [SerializeField]
        Toggle m_meshoptToggle;
        /// <summary>
        /// The UI control for MeshOpt level.
        /// </summary>
        [SerializeField]
        UIControl m_meshoptLevelControl;
        /// <summary>
        /// The select-box for MeshOpt level.
        /// </summary>
        [SerializeField]
        TMP_Dropdown m_meshoptLevelDropdown;
        /// <summary>
        /// Enable/disable instance optimization.
        /// </summary>
        [SerializeField]
        Toggle m_instanceToggle;
        /// <summary>
        /// Enable/disable deduplication optimization.
        /// </summary>
        [SerializeField]
        Toggle m_dedupToggle;
        /// <summary>
        /// Enable/disable merging by material optimization.
        /// </summary>
        [SerializeField]
        Toggle m_mergeByMaterialsToggle;
        /// <summary>
        /// Enable/disable scene flattening.
        /// </summary>
        [SerializeField]
        Toggle m_sceneFlattenerToggle;
        /// <summary>
        /// Enable/disable small mesh removal optimization.
        /// </summary>
        [SerializeField]
        Toggle m_smallMeshRemoverToggle;
        /// <summary>
        /// The UI control for small mesh removal value.
        /// </summary>
        [SerializeField]
        UIControl m_smallMeshRemoverControl;
        /// <summary>
        /// The numeric input for the minimum diagonal of small meshes to be removed.
        /// </summary>
        [SerializeField]
        FloatEditor m_smallMeshRemoverValueInput;

        /// <inheritdoc />
        protected override void InitDialog()
        {
            // The dialog owns only the button setup; the option values are read from the
            // properties once the dialog is accepted.
            m_parent.IsOkVisible = true;
            m_parent.OkText = "Export model";
            m_parent.IsCancelVisible = true;
        }
        /// <summary>
        /// Initializes the dialog controls with default values.
        /// </summary>
        public void Init()
        {
            // The Without Notify setters avoid firing listeners before they are attached and
            // before the dependent controls are set up.
            m_meshoptToggle.SetIsOnWithoutNotify(true);
            // The dropdown is filled before the toggle handler runs, so the level control is
            // enabled or disabled with its options already present.
            PopulateMeshoptLevelDropdown();
            // Applies the initial enabled state by hand, because no listener was attached when the
            // toggle was set.
            OnMeshOptValueChanged(m_meshoptToggle.isOn);
            // Attached last so that Init itself does not trigger the handler a second time.
            m_meshoptToggle.onValueChanged.AddListener(OnMeshOptValueChanged);

            m_instanceToggle.SetIsOnWithoutNotify(true);
            m_dedupToggle.SetIsOnWithoutNotify(true);
            m_mergeByMaterialsToggle.SetIsOnWithoutNotify(true);

            m_sceneFlattenerToggle.SetIsOnWithoutNotify(false);

            m_smallMeshRemoverToggle.SetIsOnWithoutNotify(false);
            // Binds the float editor to SmallMeshRemoverMinDiag, so edits write straight into that
            // property.
            m_smallMeshRemoverValueInput.Init(this, Strong.MemberInfo<CadExporterEvteTixDialog, float>(p_dialog => p_dialog.SmallMeshRemoverMinDiag));
            // Starts the minimum diagonal at 0.
            m_smallMeshRemoverValueInput.SetValue(0f, -1);

            // Disables the value input at the start, since the remover toggle begins off.
            OnSmallMeshRemoverChanged(m_smallMeshRemoverToggle.isOn);
            m_smallMeshRemoverToggle.onValueChanged.AddListener(OnSmallMeshRemoverChanged);

            ValidateContent();
        }

        /// <summary>
        /// Whether MeshOpt optimization should be applied.
        /// </summary>
        public bool MeshOpt
        {
            get { return m_meshoptToggle.isOn; }
        }
        /// <summary>
        /// The level of optimization when MeshOpt is in use.
        /// </summary>
        public int MeshOptLevel
        {
            // dropdown index corresponds to actual id: 0 -> 1
            get { return m_meshoptLevelDropdown.value + 1; }
        }
        /// <summary>
        /// Whether instance detection should be applied.
        /// </summary>
        public bool InstanceDetection
        {
            get { return m_instanceToggle.isOn; }
        }
        /// <summary>
        /// Whether to deduplicate meshes.
        /// </summary>
        public bool Dedup
        {
            get { return m_dedupToggle.isOn; }
        }
        /// <summary>
        /// Whether to merge based on material properties.
        /// </summary>
        public bool MergeByMaterials
        {
            get { return m_mergeByMaterialsToggle.isOn; }
        }
        /// <summary>
        /// Whether to remove the scene description hierarchy.
        /// </summary>
        public bool SceneFlattener
        {
            get { return m_sceneFlattenerToggle.isOn; }
        }
        /// <summary>
        /// Whether to remove meshes below a given diagonal size.
        /// </summary>
        public bool SmallMeshRemover
        {
            get { return m_smallMeshRemoverToggle.isOn; }
        }
        /// <summary>
        /// The minimum size of meshes when using SmallMeshRemove.
        /// </summary>
        public float SmallMeshRemoverMinDiag { get; private set; }

        /// <summary>
        /// Populates the dropdown in the UI with the possible values for MeshOpt levels.
        /// </summary>
        /// <remarks>
        /// This adds level names to the dropdown items, which aren't actually used in validating the input.
        /// </remarks>
        private void PopulateMeshoptLevelDropdown()
        {
            // Clearing first keeps repeated Init calls from appending duplicate options.
            m_meshoptLevelDropdown.ClearOptions();
            var options = new List<TMP_Dropdown.OptionData>()
            {
                new TMP_Dropdown.OptionData("LOW"),
                new TMP_Dropdown.OptionData("MEDIUM"),
                new TMP_Dropdown.OptionData("HIGH"),
            };
            // Order matters: indices 0, 1 and 2 become MeshOptLevel 1, 2 and 3 through the plus
            // one in MeshOptLevel.
            m_meshoptLevelDropdown.AddOptions(options);
            // Default to MeshOptLevel 2
            m_meshoptLevelDropdown.value = 1;
        }
        private void OnMeshOptValueChanged(bool p_value)
        {
            // Level settings only apply while MeshOpt is on, so both the control and the dropdown
            // follow the toggle.
            m_meshoptLevelControl.SetState(p_value);
            m_meshoptLevelDropdown.interactable = p_value;
        }
        private void OnSmallMeshRemoverChanged(bool p_value)
        {
            // The minimum diagonal is editable only while small mesh removal is enabled.
            m_smallMeshRemoverControl.SetState(p_value);
            m_smallMeshRemoverValueInput.SetState(p_value);
        }
    }
}

/*
 * Shows the key/value pairs of a selected entity's CAD properties behaviour as editable rows and
 * writes each edit back to that behaviour. On activation only the first entity is used, and rows
 * are rebuilt only when that entity differs from the current target. Rows are built from the
 * behaviour's map: up to five of them, or all of them when show-all is on, and the show-all toggle
 * is shown only when the map holds more than five entries. Changing that toggle destroys every row
 * and builds them again. When a row reports a change, the behaviour is looked up again and
 * SetValue is called with the row's key and value.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using XRTwin.Data;
using XRTwin.UI.Inspector;

namespace XRTwin
{
    /// <summary> An inspector component to edit the properties of a <see cref="CadPropertiesBehaviour"/> </summary>
    /// <remarks> Attach to a game object with lsxr_component_properties component </remarks>
    public class CadPropertiesComponent : InspectorEditor
    {
        /// <summary>
        /// Number of rows shown while show-all is off; a map of 8 properties shows 5 rows plus the
        /// show-all toggle.
        /// </summary>
        private const int PARTIAL_PROPERTIES_AMOUNT = 5;

        [Header("Configuration")]
        [SerializeField] private CadPropertiesEntry m_entryPrefab;
        [Header("References")]
        [SerializeField] private Transform m_contentRoot;
        [SerializeField] private Transform m_headerSeparator;
        [SerializeField] private Transform m_propertiesRoot;
        [SerializeField] private Toggle m_collapseToggle;
        [Header("Show more")]
        [SerializeField] private Toggle m_showAllToggle;
        [SerializeField] private GameObject m_showAllLabel;
        [SerializeField] private GameObject m_hideLabel;

        /// <summary>
        /// Rows built for the current target; ClearEntries destroys each one and empties the list,
        /// so the list must exist from Awake onward.
        /// </summary>
        private List<CadPropertiesEntry> m_entryInstances;

        /// <summary> Show all the properties? </summary>
        private bool m_showAll;

        /// <summary>
        /// Compared on activation so that reactivating with the same entity keeps the existing
        /// rows.
        /// </summary>
        private SceneEntity m_target;

        private void Awake()
        {
            m_entryInstances = new List<CadPropertiesEntry>();
            m_showAll = false;
        }

        private void Start()
        {
            // Applies the toggle's starting state before listening, so content visibility matches
            // it from the first frame.
            ToggleCollapse(m_collapseToggle.isOn);
            m_collapseToggle.onValueChanged.AddListener(ToggleCollapse);
            m_showAllToggle.onValueChanged.AddListener(ShowMoreToggle);
        }

        /// <summary> Callback at activation. </summary>
        /// <param name="p_entities"> Activated entities. </param>
        /// <param name="p_index"> Component index within the entity. </param>
        protected override void OnActivation(IEnumerable<SceneEntity> p_entities, int p_index = 0)
        {
            var targets = p_entities as SceneEntity[] ?? p_entities.ToArray();
            if (targets.Length <= 0)
            {
                return;
            }

            // Only the first entity is shown when several are activated together.
            var target = targets[0];
            if (target == m_target)
            {
                return; // Required as each reactivation will reset the entries
            }
            // Rows of the previous target are destroyed before switching, so rows from two
            // entities never mix.
            ClearEntries();
            m_target = target;
            CreateEntries();
        }

        /// <summary> Callback at deactivation. </summary>
        protected override void OnDeactivation()
        {
            ClearEntries();
            m_target = null;
        }

        private void ToggleCollapse(bool p_value)
        {
            m_contentRoot.gameObject.SetActive(p_value);
            m_headerSeparator.gameObject.SetActive(p_value);
        }

        private void ShowMoreToggle(bool p_value)
        {
            m_showAllLabel.SetActive(!p_value);
            m_hideLabel.SetActive(p_value);
            m_showAll = p_value;
            ClearEntries();
            CreateEntries();
        }

        private void CreateEntries()
        {
            if (!m_target.TryGetBehaviour<CadPropertiesBehaviour>(Feature.CAD_PROPERTIES, out var behaviour))
            {
                return;
            }

            var map = behaviour.BuildMap();
            // Row limit: a 3-entry map gives min(5, 3) = 3 rows; an 8-entry map gives 5 rows, or 8
            // when show-all is on.
            var entries = m_showAll ? map.Count : Mathf.Min(PARTIAL_PROPERTIES_AMOUNT, map.Count);
            // With exactly 5 properties the toggle stays hidden, because every row already fits.
            m_showAllToggle.gameObject.SetActive(PARTIAL_PROPERTIES_AMOUNT < map.Count);
            var i = 0;
            foreach (var property in map)
            {
                var entry = Instantiate(m_entryPrefab, m_propertiesRoot);
                entry.SetValues(property.Key, property.Value);
                entry.ValueChanged += OnEntryValueChanged;

                m_entryInstances.Add(entry);

                i++;
                // The map is enumerated in its own order, so the partial view shows its first five
                // entries.
                if (i >= entries)
                {
                    break;
                }
            }
        }

        private void ClearEntries()
        {
            foreach (var entry in m_entryInstances)
            {
                Destroy(entry.gameObject);
            }

            m_entryInstances.Clear();
        }

        private void OnEntryValueChanged(CadPropertiesEntry p_entry)
        {
            if (!m_target.TryGetBehaviour<CadPropertiesBehaviour>(Feature.CAD_PROPERTIES, out var behaviour))
            {
                return;
            }

            // A rejected value only logs a warning; the row keeps showing the edited value.
            if (!behaviour.SetValue(p_entry.Key, p_entry.Value))
            {
                Debug.LogWarning("CadPropertiesComponent::OnEntryValueChanged : Could not set value " + p_entry.Value +
                                 " for key " + p_entry.Key);
            }
        }
    }
}

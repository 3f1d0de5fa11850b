// XRTwin's own code, missing from the first commit: the inspector panel (the one
// CombinedMeshController's comment names XRInspectorComplex). It shows what the data model's
// selection holds: the header (name, visibility, icon) and one panel per feature the selected
// entities all have, each InspectorEditor activated for them and deactivated when the selection
// (or their features: a manager's update, or a selected entity's data changed with them) changes;
// outside DESIGN the panels are read-only (restricted).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using XRTwin.Data;

namespace XRTwin.UI.Inspector
{
    public class XRInspectorComplex : MonoBehaviour
    {
        /// <summary>A feature's panel, for the entity types it edits (a point cloud's appearance, not a model's).</summary>
        [Serializable]
        public class FeaturePanel
        {
            public Feature feature;
            public EntityType entityTypes = EntityType.ALL;
            public InspectorEditor editor;
        }

        [SerializeField] private XRApplication m_application;
        [SerializeField] private InspectorHeader m_header;
        [SerializeField] private List<FeaturePanel> m_panels = new List<FeaturePanel>();

        private readonly List<InspectorEditor> m_active = new List<InspectorEditor>();

        private void Start()
        {
            m_application.DataModel.Selection.SelectionChanged += Refresh;
            foreach (IEntityManager l_manager in m_application.DataModel.Managers.All)
            {
                l_manager.FeaturesUpdated += Refresh;
                l_manager.EntitiesDataUpdated += OnEntityDataUpdated;
            }
        }

        /// <summary>Shown (the inspector's panel opened), it shows the selection as it is now.</summary>
        private void OnEnable() => Refresh();

        private void OnDestroy()
        {
            m_application.DataModel.Selection.SelectionChanged -= Refresh;
            foreach (IEntityManager l_manager in m_application.DataModel.Managers.All)
            {
                l_manager.FeaturesUpdated -= Refresh;
                l_manager.EntitiesDataUpdated -= OnEntityDataUpdated;
            }
        }

        /// <summary>The panels of the features all p_entities have.</summary>
        private IEnumerable<InspectorEditor> Panels(SceneEntity[] p_entities) =>
            m_panels.Where(p_panel => p_entities.All(p_entity => p_entity.HasFeature(p_panel.feature) && (p_entity.EntityType & p_panel.entityTypes) != 0)).Select(p_panel => p_panel.editor);

        /// <summary>A selected entity's data changed: shown again if its features did (a feature added by a command).</summary>
        private void OnEntityDataUpdated(SceneEntity p_entity)
        {
            SceneEntity[] l_entities = m_application.DataModel.Selection.Entities.ToArray();
            if (l_entities.Contains(p_entity) && !Panels(l_entities).SequenceEqual(m_active.Skip(1)))
                Refresh();
        }

        /// <summary>The shown editors deactivated and hidden, then, while the inspector is shown, the selection's header and its features' panels shown and activated.</summary>
        private void Refresh()
        {
            foreach (InspectorEditor l_editor in m_active)
            {
                l_editor.DeactivateEditor();
                l_editor.gameObject.SetActive(false);
            }
            m_active.Clear();
            SceneEntity[] l_entities = m_application.DataModel.Selection.Entities.ToArray();
            if (l_entities.Length == 0 || !isActiveAndEnabled)
                return;
            m_active.Add(m_header);
            m_active.AddRange(Panels(l_entities));
            foreach (InspectorEditor l_editor in m_active)
            {
                l_editor.gameObject.SetActive(true);
                l_editor.ActivateEditor(l_entities);
                l_editor.SetRestrictedMode(m_application.CurrentMode != XRApplicationMode.DESIGN);
            }
        }
    }
}

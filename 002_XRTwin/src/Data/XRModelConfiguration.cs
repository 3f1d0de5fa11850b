/*
 * Asset that maps entity types to hierarchy and inspector permissions and falls back to the
 * Default() settings for unmapped types. Unity serializes the list m_entityConfigurations, while
 * lookups read the dictionary m_content. The serialization callbacks convert between the two:
 * before saving the list is rebuilt from the dictionary, and after loading the dictionary is
 * rebuilt from the list. Entries with a repeated type are dropped on load, keeping the first entry
 * for each type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace XRTwin.Data
{
    [CreateAssetMenu(fileName = "XRModelConfiguration", menuName = "XRTwin/XRModelConfiguration", order = 0)]
    public class XRModelConfiguration : ScriptableObject, IModelConfiguration, ISerializationCallbackReceiver
    {
        private readonly HierarchyConfiguration m_defaultHierarchyConfiguration;
        private readonly InspectorConfiguration m_defaultInspectorConfiguration;
        
        /// <summary>
        /// Lookup table keyed by type; only OnAfterDeserialize fills it, so it holds whatever the
        /// serialized list contained.
        /// </summary>
        private Dictionary<EntityType, EntityModelConfiguration> m_content;

        [SerializeField]
        private List<EntityModelConfiguration> m_entityConfigurations;

        [Serializable]
        private struct EntityModelConfiguration
        {
            public EntityType type;
            public HierarchyConfiguration hierarchyConfiguration;
            public InspectorConfiguration inspectorConfiguration;
        }

        /// <summary>
        /// Both collections start empty so either serialization callback can run before anything
        /// else fills them.
        /// </summary>
        private XRModelConfiguration()
        {
            m_content = new Dictionary<EntityType, EntityModelConfiguration>();
            m_entityConfigurations = new List<EntityModelConfiguration>();

            m_defaultHierarchyConfiguration = HierarchyConfiguration.Default();
            m_defaultInspectorConfiguration = InspectorConfiguration.Default();
        }

        public HierarchyConfiguration GetHierarchyConfiguration(EntityType p_type)
        {
            // A type with no entry falls back to the default, which allows everything.
            if (m_content.ContainsKey(p_type))
                return m_content[p_type].hierarchyConfiguration;

            return m_defaultHierarchyConfiguration;
        }

        public InspectorConfiguration GetInspectorConfiguration(EntityType p_type)
        {
            if (m_content.ContainsKey(p_type))
                return m_content[p_type].inspectorConfiguration;

            return m_defaultInspectorConfiguration;
        }

        public void OnBeforeSerialize()
        {
            m_entityConfigurations.Clear();
            m_entityConfigurations.AddRange(m_content.Values);
        }

        public void OnAfterDeserialize()
        {
            m_content.Clear();

            int count = m_entityConfigurations.Count;
            // Duplicates are decided by type alone. Example: entries typed A, B, A become A, B,
            // and the second A's settings are lost.
            m_entityConfigurations = m_entityConfigurations.Distinct(new EntityConfigurationComparer()).ToList();

            if(m_entityConfigurations.Count < count)
            {
                Debug.LogWarning("Redundant element has been found. The redundancy has been removed. " +
                    "Data might have been lost");

                // When duplicates were removed and no entry has type NONE, one
                // default(EntityModelConfiguration) entry, with every flag false, is appended.
                if (!m_entityConfigurations.Exists(p_config => p_config.type == EntityType.NONE))
                    m_entityConfigurations.Add(default(EntityModelConfiguration));
            }

            count = m_entityConfigurations.Count;
            for(int i = 0; i < count; i++)
            {
                // Dictionary.Add throws on a repeated key; the Distinct pass above removes repeats
                // from the loaded list before this loop.
                m_content.Add(m_entityConfigurations[i].type, m_entityConfigurations[i]);
            }
        }

        /// <summary>
        /// Treats two entries as equal when their types match. GetHashCode returns 0 for every
        /// entry, so Distinct falls back to Equals for each comparison.
        /// </summary>
        private sealed class EntityConfigurationComparer : IEqualityComparer<EntityModelConfiguration>
        {
            public bool Equals(EntityModelConfiguration p_first, EntityModelConfiguration p_second)
            {
                if (p_first.type == p_second.type)
                    return true;

                return false;
            }

            public int GetHashCode(EntityModelConfiguration p_obj)
            {
                return 0;
            }
        }
    }
}

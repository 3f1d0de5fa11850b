/*
 * Turns four inspector-edited lists of icon entries into lookup tables when the asset is enabled,
 * then serves those entries by key to UI code. Filter entries are keyed by their filter value and
 * the other three kinds by their name string. Each Fetch method returns null when a key is absent
 * instead of throwing, so callers must null-check the result. The dictionaries exist only after
 * OnEnable has run, so lookups depend on that Unity callback having fired for the loaded asset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using XRTwin.Data;

namespace XRTwin.UI
{
    [CreateAssetMenu(fileName = "IconLibrary", menuName = "XRTwin/Library/Icons", order = 2)]
    public class IconLibrary : ScriptableObject
    {
        [SerializeField] private List<EntityFilterSprite> m_filter;
        [SerializeField] private List<HierarchySprite> m_hierarchy;
        [SerializeField] private List<DialogSprite> m_dialog;
        [SerializeField] private List<InspectorSprite> m_inspector;

        private Dictionary<EntityFilter, EntityFilterSprite> m_filterSprites;
        private Dictionary<string, HierarchySprite> m_hSprites;
        private Dictionary<string, DialogSprite> m_dialogSprite;
        private Dictionary<string, InspectorSprite> m_inspectorSprite;

        /// <summary>
        /// ToDictionary throws ArgumentException when two entries in one list share a key, so each
        /// key may appear only once per list; if an earlier list throws, the lists after it are not
        /// built at all.
        /// </summary>
        private void OnEnable()
        {
            m_filterSprites = m_filter.ToDictionary(p_sprite => p_sprite.filter, p_sprite => p_sprite);
            m_hSprites = m_hierarchy.ToDictionary(p_sprite => p_sprite.name, p_sprite => p_sprite);
            m_dialogSprite = m_dialog.ToDictionary(p_sprite => p_sprite.name, p_sprite => p_sprite);
            m_inspectorSprite = m_inspector.ToDictionary(p_sprite => p_sprite.name, p_sprite => p_sprite);
        }

        public EntityFilterSprite FetchFilter(EntityFilter p_key)
        {
            if (!m_filterSprites.ContainsKey(p_key))
            {
                return null;
            }
            return m_filterSprites[p_key];
        }

        /// <summary>
        /// Names are matched exactly and case-sensitively with the default string comparer; a null
        /// key makes ContainsKey throw ArgumentNullException instead of returning null.
        /// </summary>
        public HierarchySprite FetchHierarchy(string p_key)
        {
            if (!m_hSprites.ContainsKey(p_key))
            {
                return null;
            }
            return m_hSprites[p_key];
        }

        public DialogSprite FetchDialog(string p_key)
        {
            if (!m_dialogSprite.ContainsKey(p_key))
            {
                return null;
            }
            return m_dialogSprite[p_key];
        }

        public InspectorSprite FetchInspector(string p_key)
        {
            if (!m_inspectorSprite.ContainsKey(p_key))
            {
                return null;
            }
            return m_inspectorSprite[p_key];
        }
    }

    [Serializable]
    public class HierarchySprite
    {
        public string name;
        public Sprite enabled;
        public Sprite disabled;
    }

    [Serializable]
    public class EntityFilterSprite
    {
        public EntityFilter filter;
        public string label;
        public Sprite icon;
    }

    [Serializable]
    public class DialogSprite
    {
        public string name;
        public Sprite icon;
    }

    [Serializable]
    public class InspectorSprite
    {
        public string name;
        public Sprite enabled;
        public Sprite disabled;
    }
}

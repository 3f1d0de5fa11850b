/*
 * An asset mapping each ActionType to its icon and warning sprites. The serialized list is turned
 * into a lookup when the asset is enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Serialization;

namespace XRTwin.Data
{
    [CreateAssetMenu(fileName = "Scenario Item", menuName = "XRTwin/ScenarioItem", order = 1)]
    public class ScenarioItem : ScriptableObject
    {
        [SerializeField] private List<ScenarioDataItem> m_items;

        private Dictionary<ActionType, ScenarioDataItem> m_filterSprites;
        
        public IEnumerable<ScenarioDataItem> Items => m_items;
        
        void OnEnable() 
        { 
            // ToDictionary throws if two items share an ActionType, so each action type may appear
            // only once in the list.
            m_filterSprites = m_items.ToDictionary(p_sprite => p_sprite.actionType, p_sprite => p_sprite);
        }
        
        public ScenarioDataItem FetchImage(ActionType p_key)
        {
            // Unknown action types return null instead of throwing.
            if (!m_filterSprites.ContainsKey(p_key)) return null;
            return m_filterSprites[p_key];
        }
    }

    [Serializable]
    public class ScenarioDataItem
    {
        public ActionType actionType;
        public Sprite icon;
        public Sprite warning;
    }
}

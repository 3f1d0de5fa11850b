/*
 * Switches a prefab between enum-keyed visual states, with each state's data supplied by a
 * subclass. Serialized lists pair string keys with GameObjects, Graphics and Selectables. After
 * Unity deserializes the object, those lists are copied into dictionaries and the subclass's
 * States are indexed by their enum value. ApplyState records the new value and calls Reset to hide
 * every part, whiten every graphic and disable every selectable. It then re-enables only what the
 * matching state names. Duplicate keys in any list, or two States sharing a value, make
 * Dictionary.Add throw during deserialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GARTATRO.Tools.Data;
using UnityEngine;
using UnityEngine.UI;

namespace GARTATRO.Tools
{
    public abstract class PrefabConfigurator<TEnum> : IConfigurator<TEnum>, ISerializationCallbackReceiver
        where TEnum : struct, IComparable, IFormattable, IConvertible
    {
        [SerializeField] private TEnum m_currentState;
        [SerializeField] private List<KeyGameObjectPair> m_parts;
        [SerializeField] private List<KeyGraphicPair> m_graphics;
        [SerializeField] private List<KeySelectablePair> m_selectables;

        /// <summary>
        /// Lookup copies of the serialized lists, filled only in OnAfterDeserialize, so they stay
        /// empty until Unity has deserialized this object.
        /// </summary>
        private readonly Dictionary<string, GameObject> m_partsCache;
        private readonly Dictionary<string, Graphic> m_graphicsCache;
        private readonly Dictionary<string, Selectable> m_selectablesCache;
        private readonly Dictionary<TEnum, IConfigurationState<TEnum>> m_states;

        public TEnum CurrentState => m_currentState;
        public abstract IEnumerable<IConfigurationState<TEnum>> States { get; }

        protected PrefabConfigurator()
        {
            m_partsCache = new Dictionary<string, GameObject>();
            m_graphicsCache = new Dictionary<string, Graphic>();
            m_selectablesCache = new Dictionary<string, Selectable>();
            m_states = new Dictionary<TEnum, IConfigurationState<TEnum>>();
        }

        public void OnBeforeSerialize()
        {
        }

        public void OnAfterDeserialize()
        {
            m_partsCache.Clear();
            m_graphicsCache.Clear();
            m_selectablesCache.Clear();
            m_states.Clear();

            foreach (KeyGameObjectPair el in m_parts)
            {
                m_partsCache.Add(el.key, el.value);
            }

            foreach (KeyGraphicPair el in m_graphics)
            {
                m_graphicsCache.Add(el.key, el.value);
            }

            foreach (KeySelectablePair el in m_selectables)
            {
                m_selectablesCache.Add(el.key, el.value);
            }

            // States is read here during deserialization, so the subclass must be able to build it
            // at that point.
            foreach (IConfigurationState<TEnum> el in States)
            {
                m_states.Add(el.State, el);
            }
        }

        public void ApplyState(TEnum p_value)
        {
            // The value is stored even when no state matches it.
            m_currentState = p_value;

            Reset();

            // An unknown value leaves the prefab in its fully reset look.
            if (!m_states.ContainsKey(m_currentState)) return;
            IConfigurationState<TEnum> state = m_states[m_currentState];
            // Keys missing from the cache map to null and are filtered out, so unknown names are
            // ignored.
            IEnumerable<GameObject> gameObjects = state.Visible.Select(p_key => m_partsCache.ContainsKey(p_key) ? m_partsCache[p_key] : null).Where(p_gameobject => p_gameobject != null);
            // A missing graphic key yields a placeholder with a null key, which the Where clause
            // then drops.
            IEnumerable<GraphicColorPair> graphicColorPairs = state.Color.Select(p_pair => m_graphicsCache.ContainsKey(p_pair.key) ? new GraphicColorPair { key = m_graphicsCache[p_pair.key], value = p_pair.value } : new GraphicColorPair { key = null, value = Color.magenta }).Where(p_graphic => p_graphic.key != null);
            IEnumerable<Selectable> selectables = state.Interactable.Select(p_key => m_selectablesCache.ContainsKey(p_key) ? m_selectablesCache[p_key] : null).Where(p_selectable => p_selectable != null);

            // The queries above are lazy and run here, after Reset, so their changes override the
            // defaults.
            foreach (GameObject go in gameObjects)
            {
                go.SetActive(true);
            }

            foreach (GraphicColorPair colorPair in graphicColorPairs)
            {
                colorPair.key.color = colorPair.value;
            }

            foreach (Selectable selectable in selectables)
            {
                selectable.interactable = true;
            }
        }

        public void Reset()
        {
            foreach (KeyGameObjectPair el in m_parts)
            {
                el.value.SetActive(false);
            }

            foreach (KeyGraphicPair graphicPair in m_graphics)
            {
                graphicPair.value.color = Color.white;
            }

            foreach (KeySelectablePair selectablePair in m_selectables)
            {
                selectablePair.value.interactable = false;
            }
        }
    }
}

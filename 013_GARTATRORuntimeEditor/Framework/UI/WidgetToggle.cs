using System;
using System.Collections.Generic;
using UnityEngine;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>
    /// A row of mutually exclusive ToggleItems (the viewport's transform-tool and point-of-view
    /// widgets). Exactly one item is current; ToggleItemChanged reports its index when it changes
    /// through a click or SetCurrentToggle.
    /// </summary>
    public class WidgetToggle : MonoBehaviour
    {
        [SerializeField] private List<ToggleItem> m_items = new List<ToggleItem>();

        private int m_current = -1;
        private bool m_initialized;

        public event Action<int> ToggleItemChanged;

        private void Awake() => Init();

        /// <summary>Items come from the inspector list, else from the children in order.</summary>
        private void Init()
        {
            if (m_initialized)
                return;
            m_initialized = true;
            if (m_items == null || m_items.Count == 0)
                m_items = new List<ToggleItem>(GetComponentsInChildren<ToggleItem>(true));
            foreach (ToggleItem item in m_items)
                item.Clicked += OnItemClicked;
            for (int i = 0; i < m_items.Count; i++)
                if (m_items[i].IsOn && m_current < 0)
                    m_current = i;
        }

        private void OnItemClicked(ToggleItem p_item) => SetCurrentToggle(m_items.IndexOf(p_item));

        public ToggleItem GetToggleItem(int p_index)
        {
            Init();
            return p_index >= 0 && p_index < m_items.Count ? m_items[p_index] : null;
        }

        public ToggleItem GetCurrentToggleItem() => GetToggleItem(m_current);

        /// <summary>Makes the item current and raises ToggleItemChanged if the index changed.</summary>
        public void SetCurrentToggle(int p_index)
        {
            if (Select(p_index))
                ToggleItemChanged?.Invoke(p_index);
        }

        public void SetCurrentToggleWhitoutNotify(int p_index) => Select(p_index);

        public void SetInteractableToggle(int p_index, bool p_interactable)
        {
            ToggleItem item = GetToggleItem(p_index);
            if (item != null)
                item.Interactable = p_interactable;
        }

        private bool Select(int p_index)
        {
            Init();
            if (p_index < 0 || p_index >= m_items.Count || p_index == m_current)
                return false;
            m_current = p_index;
            for (int i = 0; i < m_items.Count; i++)
                m_items[i].IsOn = i == p_index;
            return true;
        }
    }

    /// <summary>
    /// Maps a WidgetToggle's item indices to an enum and acts on a change (see POVModeBehaviour).
    /// </summary>
    public abstract class WidgetBehaviour<T> where T : Enum
    {
        public abstract int FromEnumToInt(T p_value);
        public abstract T FromIntToEnum(int p_index);
        public abstract void OnToggleChanged(int p_index);
    }
}

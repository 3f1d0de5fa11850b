// Stand-in for the maker's LS.XRSuite.UI library (the suite's UI widgets): the toggle and button
// with their extra calls, the scriptable library asset, the panel that closes on a click outside
// it, and the list of variable-height rows.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace LS.XRSuite.UI
{
    public class XRToggle : Toggle
    {
        public bool IsOn
        {
            get => isOn;
            set => isOn = value;
        }

        public void SetOnWithoutNotify(bool p_value)
        {
            SetIsOnWithoutNotify(p_value);
        }
    }

    public class XRButton : Button
    {
        public void SetInteractable(bool p_value)
        {
            interactable = p_value;
        }
    }

    /// <summary>An asset listing the items a library dialog offers.</summary>
    public class Library : ScriptableObject
    {
        [Serializable]
        public struct ItemInfo
        {
            public string m_title;
        }

        [SerializeField]
        private List<ItemInfo> m_libraryItem = new List<ItemInfo>();

        public IEnumerable<ItemInfo> LibraryItem => m_libraryItem;
    }

    /// <summary>A panel that hides itself on a click outside it and outside its dead zones.</summary>
    public class ClosablePanel : MonoBehaviour
    {
        private readonly List<RectTransform> m_deadZones = new List<RectTransform>();

        public event Action<ClosablePanel> PanelShowed;

        public event Action<ClosablePanel> PanelHidden;

        public void Show()
        {
            gameObject.SetActive(true);
            PanelShowed?.Invoke(this);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
            PanelHidden?.Invoke(this);
        }

        public void AddDeadZone(RectTransform p_zone)
        {
            m_deadZones.Add(p_zone);
        }

        public void RemoveDeadZone(RectTransform p_zone)
        {
            m_deadZones.Remove(p_zone);
        }

        private void Update()
        {
            if (!Input.GetMouseButtonDown(0))
            {
                return;
            }
            Vector2 l_point = Input.mousePosition;
            if (!Contains(transform as RectTransform, l_point) && !m_deadZones.Any(p_zone => Contains(p_zone, l_point)))
            {
                Hide();
            }
        }

        private static bool Contains(RectTransform p_rect, Vector2 p_point)
        {
            return p_rect != null && RectTransformUtility.RectangleContainsScreenPoint(p_rect, p_point, null);
        }
    }

    public struct ItemSize
    {
        public float width;
        public float height;
    }

    /// <summary>
    /// A vertical list whose rows have their own heights: each item gets a row cloned from the
    /// template, bound through ItemDataBinding and stacked with the sizes ComputeItemsSize gives.
    /// </summary>
    public class DynamicVirtualizingScrollRect : MonoBehaviour
    {
        [SerializeField]
        private RectTransform m_itemTemplate;

        [SerializeField]
        private RectTransform m_content;

        private readonly List<object> m_items = new List<object>();

        private readonly List<RectTransform> m_rows = new List<RectTransform>();

        public IReadOnlyList<object> Items => m_items;

        public event Action<RectTransform, object> ItemDataBinding;

        public Func<IReadOnlyList<object>, List<ItemSize>> ComputeItemsSize { get; set; }

        public void InsertItem(int p_index, object p_item)
        {
            m_items.Insert(p_index, p_item);
            RectTransform l_row = Instantiate(m_itemTemplate, m_content);
            l_row.gameObject.SetActive(true);
            l_row.SetSiblingIndex(p_index);
            m_rows.Insert(p_index, l_row);
            ItemDataBinding?.Invoke(l_row, p_item);
            Layout();
        }

        private void Layout()
        {
            List<ItemSize> l_sizes = ComputeItemsSize?.Invoke(m_items);
            float l_y = 0f;
            for (int l_i = 0; l_i < m_rows.Count; l_i++)
            {
                float l_height = l_sizes != null && l_i < l_sizes.Count ? l_sizes[l_i].height : m_rows[l_i].rect.height;
                m_rows[l_i].anchoredPosition = new Vector2(0f, -l_y);
                m_rows[l_i].sizeDelta = new Vector2(m_rows[l_i].sizeDelta.x, l_height);
                l_y += l_height;
            }
            m_content.sizeDelta = new Vector2(m_content.sizeDelta.x, l_y);
        }
    }
}

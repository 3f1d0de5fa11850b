using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>The items a grid view shows; setting Data tells the view to rebuild.</summary>
    public class BaseGridItemModel<T>
    {
        private IEnumerable<T> m_data;

        public event Action Changed;

        public virtual IEnumerable<T> Data
        {
            get => m_data;
            set
            {
                m_data = value;
                Changed?.Invoke();
            }
        }
    }

    /// <summary>One cell of a grid view, showing one item.</summary>
    public class GridViewItem<T> : MonoBehaviour
    {
        protected T m_item;

        public T Item => m_item;

        /// <summary>Called once when the cell is created for p_item.</summary>
        public virtual void Init(T p_item) => m_item = p_item;

        /// <summary>Shows p_itemData in the cell.</summary>
        public virtual void SetItemData(T p_itemData) => m_item = p_itemData;
    }

    /// <summary>
    /// A grid of cells, one GridViewItem (from m_itemPrefab) per item of its Model, rebuilt
    /// whenever the model's Data changes while the view is enabled.
    /// </summary>
    public class BaseGridViewController<T> : MonoBehaviour
    {
        [SerializeField] private GridViewItem<T> m_itemPrefab = null;
        [SerializeField] private Transform m_content = null;

        private readonly List<GridViewItem<T>> m_items = new List<GridViewItem<T>>();
        private BaseGridItemModel<T> m_model;

        public IReadOnlyList<GridViewItem<T>> Items => m_items;

        public BaseGridItemModel<T> Model
        {
            get => m_model;
            set
            {
                if (m_model != null)
                    m_model.Changed -= Rebuild;
                m_model = value;
                if (m_model != null && isActiveAndEnabled)
                    m_model.Changed += Rebuild;
            }
        }

        protected virtual void OnEnable()
        {
            if (m_model == null)
                return;
            m_model.Changed -= Rebuild;
            m_model.Changed += Rebuild;
            Rebuild();
        }

        protected virtual void OnDisable()
        {
            if (m_model != null)
                m_model.Changed -= Rebuild;
        }

        private void Rebuild()
        {
            foreach (GridViewItem<T> item in m_items)
                DestroyImmediate(item.gameObject);
            m_items.Clear();
            if (m_itemPrefab == null || m_model?.Data == null)
                return;
            foreach (T data in m_model.Data.ToList())
            {
                GridViewItem<T> item = Instantiate(m_itemPrefab, m_content != null ? m_content : transform);
                item.gameObject.SetActive(true);
                item.Init(data);
                item.SetItemData(data);
                m_items.Add(item);
            }
        }
    }
}

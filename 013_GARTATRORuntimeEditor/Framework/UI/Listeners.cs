using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>Reports pointer presses on a UI element (e.g. to refresh a dropdown before it opens).</summary>
    public class SelectableListener : MonoBehaviour, IPointerDownHandler
    {
        public event Action<PointerEventData> PointerDown;

        public void OnPointerDown(PointerEventData p_eventData) => PointerDown?.Invoke(p_eventData);
    }

    /// <summary>Reports its RectTransform whenever the size of that rect changes.</summary>
    public class ContentSizeEmitter : MonoBehaviour
    {
        private Vector2 m_lastSize;

        public event Action<RectTransform> DimensionsChanged;

        private void Update()
        {
            if (!(transform is RectTransform rect))
                return;
            Vector2 size = rect.rect.size;
            if (size == m_lastSize)
                return;
            m_lastSize = size;
            DimensionsChanged?.Invoke(rect);
        }
    }
}

// Stands in for UnityEngine.RectTransform, Canvas, CanvasGroup, CanvasRenderer, RectOffset and
// RectTransformUtility: anchored rectangles whose rect follows the parent rect, anchors and pivot.
using System;

namespace UnityEngine
{
    public sealed partial class RectTransform : Transform
    {
        public enum Edge { Left, Right, Top, Bottom }
        public enum Axis { Horizontal, Vertical }

        Vector2 m_AnchorMin { get => Native(new Vector2(0.5f, 0.5f)); set => SetNative(value); }
        Vector2 m_AnchorMax { get => Native(new Vector2(0.5f, 0.5f)); set => SetNative(value); }
        Vector2 m_SizeDelta { get => Native(new Vector2(100f, 100f)); set => SetNative(value); }
        Vector2 m_Pivot { get => Native(new Vector2(0.5f, 0.5f)); set => SetNative(value); }

        Rect ParentRect => parent is RectTransform p ? p.rect : default;
        // Point in the parent's space that anchoredPosition is measured from.
        Vector2 AnchorReference { get { Rect pr = ParentRect; return pr.min + Vector2.Scale(pr.size, m_AnchorMin + Vector2.Scale(m_AnchorMax - m_AnchorMin, m_Pivot)); } }

        public Vector2 anchorMin { get => m_AnchorMin; set { Vector2 ap = anchoredPosition; m_AnchorMin = value; anchoredPosition = ap; } }
        public Vector2 anchorMax { get => m_AnchorMax; set { Vector2 ap = anchoredPosition; m_AnchorMax = value; anchoredPosition = ap; } }
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
        public Vector2 pivot { get => m_Pivot; set { Vector2 ap = anchoredPosition; m_Pivot = value; anchoredPosition = ap; } }
        public Vector2 anchoredPosition
        {
            get => (Vector2)localPosition - AnchorReference;
            set { Vector2 p = value + AnchorReference; localPosition = new Vector3(p.x, p.y, localPosition.z); }
        }
        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(ParentRect.size, m_AnchorMax - m_AnchorMin) + m_SizeDelta;
                return new Rect(-Vector2.Scale(m_Pivot, size), size);
            }
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set { Vector2 d = value - offsetMin; m_SizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - m_Pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set { Vector2 d = value - offsetMax; m_SizeDelta += d; anchoredPosition += Vector2.Scale(d, m_Pivot); }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis; Vector2 s = m_SizeDelta;
            s[i] = size - ParentRect.size[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
            m_SizeDelta = s;
        }
        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            int axis = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            float a = end ? 1f : 0f;
            Vector2 min = m_AnchorMin, max = m_AnchorMax; min[axis] = a; max[axis] = a;
            m_AnchorMin = min; m_AnchorMax = max;
            Vector2 sd = m_SizeDelta; sd[axis] = size; m_SizeDelta = sd;
            Vector2 ap = anchoredPosition; ap[axis] = end ? -inset - size * (1f - m_Pivot[axis]) : inset + size * m_Pivot[axis];
            anchoredPosition = ap;
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    public sealed partial class Canvas : Behaviour
    {
        public RenderMode renderMode { get => Native<RenderMode>(default(RenderMode)); set => SetNative(value); }
        public Camera worldCamera { get => Native<Camera>(default(Camera)); set => SetNative(value); }
        /// <summary>
        /// Empty here, since rect is worked out on each read; Unity runs pending layout and canvas
        /// rebuilds in this call.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public sealed partial class CanvasGroup : Behaviour
    {
        public float alpha { get => Native<float>(1f); set => SetNative(value); }
        public bool interactable { get => Native<bool>(true); set => SetNative(value); }
        public bool ignoreParentGroups { get => Native<bool>(default(bool)); set => SetNative(value); }
    }

    public sealed partial class CanvasRenderer : Component
    {
        float m_Alpha { get => Native(1f); set => SetNative(value); }
        public bool cull { get => Native<bool>(default(bool)); set => SetNative(value); }
        public void SetAlpha(float alpha) => m_Alpha = alpha;
    }

    [Serializable]
    public partial class RectOffset
    {
        public RectOffset() { }
        public int left { get; set; }
        public int right { get; set; }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public sealed partial class Font : Object
    {
        public Font() { }
    }

    public static partial class RectTransformUtility
    {
        // Screen-space overlay canvases: screen pixels map to the rect's world plane directly.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // cam is ignored and the result is always true; given a camera, Unity casts a ray
            // through the point onto the rect's plane and returns false when the ray misses that
            // plane.
            localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            return true;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var lp);
            return rect.rect.Contains(lp);
        }
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam != null ? (Vector2)cam.WorldToScreenPoint(worldPoint) : new Vector2(worldPoint.x, worldPoint.y);
    }
}

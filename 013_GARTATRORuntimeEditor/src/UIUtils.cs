/*
 * Static helpers for Unity UI layout: re-anchoring a RectTransform while keeping its rectangle in
 * place, and forcing layout rebuilds across a hierarchy with children handled before parents, as a
 * parent's layout depends on child sizes.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace GARTATRO.RuntimeEditor
{
    public static class UIUtils
    {
        public static void ChangePivotAndAnchor(RectTransform p_rectTransform, Vector2 p_pivot, Vector2 p_anchorMin, Vector2 p_anchorMax)
        {
            Vector3 _currentPosition = p_rectTransform.position;
            Vector2 _pivotDifference = p_rectTransform.pivot - p_pivot;
            // Example: changing the pivot from (0.5,0.5) to (0,0) on a 200x100 rect gives an
            // offset of (100,50).
            Vector3 _pivotOffset = new Vector3(_pivotDifference.x * p_rectTransform.rect.size.x, _pivotDifference.y * p_rectTransform.rect.size.y, 0f);
            p_rectTransform.pivot = p_pivot;
            p_rectTransform.anchorMin = p_anchorMin;
            p_rectTransform.anchorMax = p_anchorMax;

            p_rectTransform.position = _currentPosition;
            // Restoring the old position and then subtracting the offset moves the pivot's point
            // so the rectangle stays put.
            p_rectTransform.localPosition -= _pivotOffset;
        }

        public static void ForceRebuildLayoutsRecursive(Transform p_parent)
        {
            var _list = p_parent.GetComponentsInChildren<LayoutGroup>(true).ToList();
            // Parents come before their descendants in that list, so reversing it rebuilds the
            // deepest layouts first.
            _list.Reverse();
            foreach (var _layout in _list)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(_layout.GetComponent<RectTransform>());
            }
        }

        //Rebuild layout due to change. Children's layout are built first
        public static void RefreshContentFitter(RectTransform p_transform)
        {
            // This checks only the object's own active flag, and inactive subtrees are skipped.
            if (p_transform == null || !p_transform.gameObject.activeSelf)
                return;

            foreach (RectTransform _childRecTransform in p_transform)
            {
                RefreshContentFitter(_childRecTransform);
            }

            LayoutGroup _layout = p_transform.GetComponent<LayoutGroup>();
            ContentSizeFitter _fitter = p_transform.GetComponent<ContentSizeFitter>();
            if (_layout != null)
            {
                // These run after the recursion, so child sizes are already final.
                _layout.SetLayoutHorizontal();
                _layout.SetLayoutVertical();
            }

            if (_fitter != null)
                LayoutRebuilder.ForceRebuildLayoutImmediate(p_transform);
        }
    }
}

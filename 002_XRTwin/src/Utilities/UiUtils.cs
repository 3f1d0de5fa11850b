/*
 * Forces a layout refresh depth-first, children before parents, so each parent's layout group and
 * size fitter work from child sizes that are already updated.
 */
using UnityEngine;
using UnityEngine.UI;

namespace XRTwin.Utilities
{
    /// <summary>
    /// UI helper methods.
    /// </summary>
    public static class UiUtils
    {
        /// <summary>
        /// Needed to update own widths of UI.
        /// </summary>
        /// <param name="p_transform">Panel containing UI elements</param>
        public static void RefreshContentFitter(RectTransform p_transform)
        {
            // activeSelf false ends the walk, so an inactive object's whole subtree is left
            // untouched.
            if (p_transform == null || !p_transform.gameObject.activeSelf)
            {
                return;
            }

            foreach (RectTransform l_child in p_transform)
            {
                RefreshContentFitter(l_child);
            }


            var l_group = p_transform.GetComponent<LayoutGroup>();
            var l_sizeFitter = p_transform.GetComponent<ContentSizeFitter>();

            if (l_group != null)
            {
                l_group.SetLayoutHorizontal();
                l_group.SetLayoutVertical();
            }

            if (l_sizeFitter != null)
            {
                // A full immediate rebuild happens only where a ContentSizeFitter is present;
                // layout groups alone just reapply their horizontal and vertical layout.
                LayoutRebuilder.ForceRebuildLayoutImmediate(p_transform);
            }
        }
    }
}

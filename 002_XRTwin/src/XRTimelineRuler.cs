/*
 * Lays out the ruler's text labels left to right: each label's x starts at 20 and grows by
 * ThickSize per label, then its text mesh is rebuilt.
 */
using GARTATRO.RuntimeEditor;
using UnityEngine;

namespace XRTwin
{
    /// <summary>
    /// Reposition timeline placeholders based on an offset
    /// </summary>
    public class XRTimelineRuler : TimelineRuler
    {
        protected override void LayoutChildren()
        {
            float l_offset = 20f;
            foreach (Battlehub.RTEditor.TimelineText l_timeline in m_textList)
            {
                RectTransform l_transform = l_timeline.transform as RectTransform;
                // Labels without a RectTransform are skipped and do not advance the offset.
                if (l_transform == null)
                {
                    continue;
                }

                Vector2 l_transformPos = l_transform.anchoredPosition;
                l_transformPos.x = l_offset;
                l_transform.anchoredPosition = l_transformPos;
                l_offset += ThickSize;
                l_timeline.ForceMeshUpdate();
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using GARTATRO.RuntimeEditor;
using GARTATRO.RuntimeEditor.Timeline;
using UnityEngine;
using UnityEngine.UI;

namespace XRTwin
{
    /// <summary>
    /// Handle background per-recordings that will display the log texts
    /// </summary>
    public class XRTimelineLabel : MonoBehaviour
    {
        [SerializeField] private ScrollRect m_scrollRect;
        [SerializeField] private TimelineLabel m_timelineLabel;
        private List<TimelineLabel> m_textList;
        private RectTransform m_viewTransform;

        private void Awake()
        {
            m_textList = new List<TimelineLabel>();
            m_viewTransform = m_scrollRect.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Instantiate or destroy labels to match activities amount,
        /// then redistribute texts and placeholders on the timeline
        /// </summary>
        /// <param name="p_activities"></param>
        /// <param name="p_recordToTimeline"></param>
        public void UpdateLabels(IEnumerable<TimelineActivity> p_activities, RecordToTimeline p_recordToTimeline)
        {
            // Materializes the sequence once, so the count in TrimOrCreateLabels and the indexing
            // in RedistributeFields read the same items.
            IEnumerable<TimelineActivity> l_activities = p_activities as TimelineActivity[] ?? p_activities.ToArray();
            // Fields are rewritten on every call, so changed activity data reaches the labels
            // even when the label count is unchanged.
            TrimOrCreateLabels(l_activities);
            RedistributeFields(l_activities, p_recordToTimeline);

            // Places every label from the start and duration just written.
            PlaceLabels();        
        }

        /// <summary>
        /// !! Has side effects !!
        /// Will create or remove labels. Notify if side effects took place by boolean return
        /// </summary>
        /// <param name="p_activities"></param>
        private bool TrimOrCreateLabels(IEnumerable<TimelineActivity> p_activities)
        {
            // Positive means labels must be created, negative means surplus labels must be
            // destroyed, zero means no change.
            int l_difference = p_activities.Count() - m_textList.Count;
            if (l_difference > 0)
            {
                for (int i = 0; i < l_difference; i++)
                {
                    TimelineLabel l_placeholder = Instantiate(m_timelineLabel, m_scrollRect.content);
                    m_textList.Add(l_placeholder);
                }
            }
            else
            {
                // Surplus labels are removed from the front of the list, indices l_difference-1
                // down to 0, walking backwards so RemoveAt does not shift the entries still to
                // visit.
                l_difference = Math.Abs(l_difference);
                for (int i = l_difference - 1; i >= 0; i--)
                {
                    TimelineLabel l_placeholder = m_textList[i];
                    m_textList.RemoveAt(i);
                    Destroy(l_placeholder.gameObject);
                }
            }

            // After the else branch l_difference holds the absolute value, so the result is true
            // whenever any label was added or removed.
            return l_difference != 0;
        }

        /// <summary>
        /// Position textview and color areas
        /// </summary>
        /// <param name="p_activities"></param>
        private void RedistributeFields(IEnumerable<TimelineActivity> p_activities, RecordToTimeline p_recordToTimeline)
        {
            TimelineActivity[] l_activities = p_activities as TimelineActivity[] ?? p_activities.ToArray();

            for (int i = 0; i < l_activities.Length; i++)
            {
                // Assumes m_textList has at least as many entries as activities, which
                // TrimOrCreateLabels ensures just before.
                TimelineLabel l_placeholder = m_textList[i];
                TimelineActivity l_activity = l_activities[i];
                l_placeholder.TextField.text = l_activity.Label;
                
                l_placeholder.m_Start = l_activity.OriginTime;
                l_placeholder.m_Duration = l_activity.Duration;
                
                // Clears listeners from earlier redistributions so one edit does not call
                // SetActivityLabel several times.
                l_placeholder.TextField.onEndEdit.RemoveAllListeners();
                // Copies the loop variable so each listener keeps its own activity index.
                int l_index = i;
                l_placeholder.TextField.onEndEdit.AddListener(p_text =>
                {
                    p_recordToTimeline.SetActivityLabel(l_index, p_text);
                });
            }
        }
        
        /// <summary>
        /// Place each label UI based on activity data
        /// </summary>
        private void PlaceLabels()
        {
            foreach (TimelineLabel l_timelineLabel in m_textList)
            {
                Vector2 l_sizeDelta = l_timelineLabel.Background.sizeDelta;
                // Duration and start are used directly as UI units for width and x position.
                l_sizeDelta.x = l_timelineLabel.m_Duration;
                l_timelineLabel.Background.sizeDelta = l_sizeDelta;
                
                Vector2 l_positionDelta = l_timelineLabel.Background.anchoredPosition;
                l_positionDelta.x = l_timelineLabel.m_Start;
                // Places the label three quarters of the view height below the top, e.g. a 200
                // high view gives y = -150.
                l_positionDelta.y = -(m_viewTransform.sizeDelta.y * .75f);
                l_timelineLabel.Background.anchoredPosition = l_positionDelta;
            }
        }
    }
}

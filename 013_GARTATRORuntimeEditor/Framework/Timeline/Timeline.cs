using System;
using System.Collections.Generic;
using Battlehub.RTEditor;
using TMPro;
using UnityEngine;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>One bar of the record timeline: start and length in timeline units, look, label.</summary>
    public class TimelineActivity
    {
        public TimelineActivity(float p_originTime, float p_duration, Mesh p_mesh, Material p_material, string p_label)
        {
            OriginTime = p_originTime;
            Duration = p_duration;
            Mesh = p_mesh;
            Material = p_material;
            Label = p_label;
        }

        public float OriginTime { get; }
        public float Duration { get; }
        public Mesh Mesh { get; }
        public Material Material { get; }
        public string Label { get; set; }
    }

    /// <summary>The editable label of a timeline activity, placed over its bar.</summary>
    public class TimelineLabel : MonoBehaviour
    {
        [SerializeField] private TMP_InputField m_textField = null;
        [SerializeField] private RectTransform m_background = null;

        public float m_Start;
        public float m_Duration;

        public TMP_InputField TextField => m_textField;

        public RectTransform Background => m_background;
    }

    /// <summary>The ruler of the timeline: time marks ThickSize units apart.</summary>
    public class TimelineRuler : MonoBehaviour
    {
        [SerializeField] protected List<TimelineText> m_textList = new List<TimelineText>();
        [SerializeField] private float m_thickSize = 100f;

        public float ThickSize
        {
            get => m_thickSize;
            set
            {
                m_thickSize = value;
                LayoutChildren();
            }
        }

        protected virtual void Start() => LayoutChildren();

        /// <summary>Places the marks; the base lays them out from 0, ThickSize apart.</summary>
        protected virtual void LayoutChildren()
        {
            float offset = 0f;
            foreach (TimelineText text in m_textList)
            {
                if (text.transform is RectTransform rect)
                {
                    Vector2 position = rect.anchoredPosition;
                    position.x = offset;
                    rect.anchoredPosition = position;
                }
                offset += m_thickSize;
            }
        }
    }
}

namespace GARTATRO.RuntimeEditor.Timeline
{
    /// <summary>The activities of a record shown on the timeline; their labels can be renamed.</summary>
    public class RecordToTimeline : MonoBehaviour
    {
        private readonly List<TimelineActivity> m_activities = new List<TimelineActivity>();

        public List<TimelineActivity> Activities => m_activities;

        public void SetActivityLabel(int p_index, string p_label)
        {
            m_activities[p_index].Label = p_label;
        }
    }
}

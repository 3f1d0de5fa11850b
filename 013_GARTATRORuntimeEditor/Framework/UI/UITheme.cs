using System;
using System.Collections.Generic;
using UnityEngine;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>States a control is drawn in.</summary>
    public enum State
    {
        Normal,
        Highlighted,
        Pressed,
        Disabled,
        NormalSelected,
    }

    /// <summary>The colours of one kind of control, one per state.</summary>
    [Serializable]
    public class UIStateColor
    {
        [Serializable]
        public class Entry
        {
            public State State;
            public Color Color = Color.white;
        }

        [SerializeField] private List<Entry> m_colors = new List<Entry>();

        public List<Entry> Colors => m_colors;

        /// <summary>The colour of p_state; the Normal colour when the state has none.</summary>
        public Color GetColor(State p_state)
        {
            Entry entry = m_colors.Find(e => e.State == p_state) ?? m_colors.Find(e => e.State == State.Normal);
            return entry != null ? entry.Color : Color.white;
        }
    }

    /// <summary>Named state colours of the application's controls ("custom_hover", ...).</summary>
    [CreateAssetMenu(fileName = "UITheme", menuName = "GARTATRO/UI Theme")]
    public class UITheme : ScriptableObject
    {
        [Serializable]
        public class ControlColor
        {
            public string Name;
            public UIStateColor Colors = new UIStateColor();
        }

        [SerializeField] private List<ControlColor> m_controls = new List<ControlColor>();

        public List<ControlColor> Controls => m_controls;

        /// <summary>The colours named p_name; an empty set (all white) when unknown.</summary>
        public UIStateColor GetControlColor(string p_name) => m_controls.Find(c => c.Name == p_name)?.Colors ?? new UIStateColor();
    }
}

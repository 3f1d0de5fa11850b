// Stand-in for Battlehub.RTEditor.EnumEditor and RangeOptions.Option (Battlehub Runtime Editor):
// an enum property editor over a dropdown, the text/value pairs of option editors, and the time
// marks of the timeline ruler.
using System;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;

namespace Battlehub.RTEditor
{
    /// <summary>Edits an enum member with a dropdown listing the enum's values.</summary>
    public class EnumEditor : PropertyEditor<Enum>
    {
        [SerializeField] private TMP_Dropdown m_input = null;

        private Array m_values = new object[0];

        private Type EnumType => m_memberInfo is PropertyInfo property ? property.PropertyType : ((FieldInfo)m_memberInfo).FieldType;

        private void Awake()
        {
            if (m_input != null)
                m_input.onValueChanged.AddListener(p_index => Edit((Enum)m_values.GetValue(p_index)));
        }

        protected override void OnInit()
        {
            m_values = Enum.GetValues(EnumType);
            if (m_input != null)
            {
                m_input.ClearOptions();
                m_input.AddOptions(m_values.Cast<object>().Select(v => v.ToString()).ToList());
            }
        }

        protected override void SetInputField(Enum p_value)
        {
            if (m_input != null)
                m_input.SetValueWithoutNotify(Array.IndexOf(m_values, p_value));
        }

        protected override void SetInteractable(bool p_isInteractable)
        {
            if (m_input != null)
                m_input.interactable = p_isInteractable;
        }
    }

    /// <summary>A time mark in the ruler of a timeline.</summary>
    public class TimelineText : TextMeshProUGUI { }
}

namespace Battlehub.RTEditor.RangeOptions
{
    /// <summary>One choice of an options editor: the text shown and the value it stands for.</summary>
    public class Option
    {
        public Option(string p_text, object p_value)
        {
            Text = p_text;
            Value = p_value;
        }

        public string Text { get; }
        public object Value { get; }
    }
}

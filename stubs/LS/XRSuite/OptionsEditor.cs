// Stand-in for the maker's LS.XRSuite.DesignSystem.Runtime.OptionsEditor<T>: an inspector editor
// that shows a value as the chosen entry of a dropdown of options (text, value).
using System.Linq;
using Battlehub.RTEditor;
using Battlehub.RTEditor.RangeOptions;
using TMPro;
using UnityEngine;

namespace LS.XRSuite.DesignSystem.Runtime
{
    public abstract class OptionsEditor<T> : PropertyEditor<T>
    {
        [SerializeField]
        protected TMP_Dropdown m_input;

        /// <summary>Shows the chosen entry's text, or "-" when the targets hold different values.</summary>
        [SerializeField]
        protected TMP_Text m_mixedValuesIndicator;

        private Option[] m_options = new Option[0];

        public Option[] Options
        {
            get => m_options;
            set
            {
                m_options = value;
                m_input.ClearOptions();
                m_input.AddOptions(value.Select(p_option => p_option.Text).ToList());
            }
        }

        protected override void OnInit()
        {
            m_input.onValueChanged.RemoveListener(OnValueChanged);
            m_input.onValueChanged.AddListener(OnValueChanged);
        }

        protected virtual void OnValueChanged(int p_index)
        {
            Edit(ToValue(p_index));
        }

        protected T ToValue(int p_index)
        {
            return (T)m_options[p_index].Value;
        }

        protected override void SetInteractable(bool p_isInteractable)
        {
            m_input.interactable = p_isInteractable;
        }
    }
}

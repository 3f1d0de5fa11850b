/*
 * Dropdown options editor for UnitType values that shows the chosen option's text, or a dash when
 * the edited objects hold different values.
 */
using Battlehub.RTCommon;
using Battlehub.RTEditor;
using GARTATRO.RuntimeEditor;
using LS.XRSuite.DesignSystem.Runtime;
using TMPro;
using XRTwin.Utilities;

namespace XRTwin
{
    public class OptionsEditorUnit : OptionsEditor<UnitType>
    {
        protected override void SetInputField(UnitType p_value)
        {
            if (HasMixedValues())
            {
                m_mixedValuesIndicator.text = "-";
            }
            else if (TryGetIndex(p_value, out int l_index))
            {
                m_input.value = l_index;
                m_mixedValuesIndicator.text = m_input.options[l_index].text;
            }
            else
            {
                // An unmatched value clears the indicator rather than leaving stale text.
                m_mixedValuesIndicator.text = "";
            }
        }
        /// <summary>
        /// Linear search over Options; returns false with index -1 when no option holds the value.
        /// </summary>
        protected bool TryGetIndex(UnitType p_value, out int p_index)
        {
            for (int i = 0; i < Options.Length; ++i)
            {
                if ((UnitType)Options[i].Value == p_value)
                {
                    p_index = i;
                    return true;
                }
            }
            p_index = -1;
            return false;
        }

        protected override void OnValueChanged(int p_index)
        {
            SetValue(ToValue(p_index), -1);
            SetInputField(ToValue(p_index));//To make all the objects selected by multi select with same value
            EndEdit(true);
        }
    }
    
}

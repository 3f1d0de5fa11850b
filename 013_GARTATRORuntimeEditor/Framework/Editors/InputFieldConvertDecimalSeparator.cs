using TMPro;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>
    /// Makes a number field accept ',' as decimal separator: each ',' typed becomes '.', the form
    /// an invariant-culture parse expects.
    /// </summary>
    public class InputFieldConvertDecimalSeparator
    {
        private readonly TMP_InputField m_input;

        public InputFieldConvertDecimalSeparator(TMP_InputField p_input)
        {
            m_input = p_input;
            m_input.onValueChanged.AddListener(OnValueChanged);
        }

        private void OnValueChanged(string p_text)
        {
            if (p_text != null && p_text.IndexOf(',') >= 0)
                m_input.SetTextWithoutNotify(p_text.Replace(',', '.'));
        }
    }
}

/*
 * Steps the numbers in three input fields, one per axis, up or down by a fixed increment, and
 * keeps the text at a fixed number of decimal places. Each Change method works on its own field
 * alone.
 */
using System;
using System.Globalization;
using TMPro;
using UnityEngine;

namespace XRTwin
{
    public class ValueHandler : MonoBehaviour
    {
        [SerializeField]
        private int m_decimals = 0;

        [SerializeField]
        private float m_incrementFactor = 0;

        public float IncrementFactor { get => m_incrementFactor; set => m_incrementFactor = value; }

        [SerializeField]
        private TMP_InputField m_xInput = null;

        [SerializeField]
        private TMP_InputField m_yInput = null;

        [SerializeField]
        private TMP_InputField m_zInput = null;

        public void ChangeXValue(int p_sign)
        {
            // Parsing uses the invariant culture, so '.' is the decimal separator; text that does
            // not parse is left unchanged. The value is rounded before and after adding p_sign
            // times the increment. Example: with 2 decimals and increment 0.1, "1.234" with sign 1
            // gives 1.23 + 0.1 = "1.33".
            if (float.TryParse(m_xInput.text, NumberStyles.Any, CultureInfo.InvariantCulture, out float result))
                m_xInput.text = Math.Round(Math.Round((double)result, m_decimals) + p_sign * m_incrementFactor, m_decimals).ToString(CultureInfo.InvariantCulture);
        }

        public void ChangeYValue(int p_sign)
        {
            if (float.TryParse(m_yInput.text, NumberStyles.Any, CultureInfo.InvariantCulture, out float result))
                m_yInput.text = Math.Round(Math.Round((double)result, m_decimals) + p_sign * m_incrementFactor, m_decimals).ToString(CultureInfo.InvariantCulture);
        }

        public void ChangeZValue(int p_sign)
        {
            if (float.TryParse(m_zInput.text, NumberStyles.Any, CultureInfo.InvariantCulture, out float result))
                m_zInput.text = Math.Round(Math.Round((double)result, m_decimals) + p_sign * m_incrementFactor, m_decimals).ToString(CultureInfo.InvariantCulture);
        }
    }
}

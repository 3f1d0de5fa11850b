/*
 * Steps a number shown in a UI Text label within minValue and maxValue, or replaces the label's
 * text outright.
 */
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace RalmeTor.Studio
{
    public class TextManager : MonoBehaviour
    {
        public Text text;
        public float minValue = 0f;
        public float maxValue = 1000f;

        public void IncreaseTextValue(float incr)
        {
            float res = 0f;
            // Parsing and output both use the invariant culture, so a dot is the decimal
            // separator. Text that fails to parse is left unchanged. Example: "999.5" plus 1
            // clamps to the default maximum of 1000.
            if(float.TryParse(text.text, NumberStyles.Number, CultureInfo.InvariantCulture.NumberFormat, out res))
                text.text = Mathf.Clamp(res +incr, minValue, maxValue).ToString(CultureInfo.InvariantCulture.NumberFormat);
        }

        public void SetTextValue(string newText)
        {
            text.text = newText;
        }
    }
}

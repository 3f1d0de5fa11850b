/*
 * Steps the number shown in a UI Text by a given amount, clamped to [minValue, maxValue], parsing
 * and formatting with the invariant culture.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Globalization;

namespace RalmeTor.Studio
{
    public class TextManager : MonoBehaviour
    {
        public Text text;
        public float maxValue = 1000;
        public float minValue = 0;

        /// <summary>
        /// Unparsable text is left as is; "995" plus 10 gives "1000" with the defaults.
        /// </summary>
        public void IncreaseTextValue(float incr)
        {
            float val = 0f;
            if (float.TryParse(text.text, NumberStyles.Number, CultureInfo.InvariantCulture.NumberFormat, out val))
                text.text = Mathf.Clamp(val + incr, minValue, maxValue).ToString(CultureInfo.InvariantCulture.NumberFormat);
        }

        public void SetTextValue(string newText)
        {
            text.text = newText;
        }
    }


}

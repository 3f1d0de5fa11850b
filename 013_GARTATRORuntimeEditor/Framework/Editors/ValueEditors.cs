/*
 * Text-field, slider, toggle and three-field editors built on PropertyEditor<T>. Each editor
 * subscribes to its UI control in Awake. A finished edit is parsed and passed to Edit, and text
 * that fails to parse calls Reload(true) instead. In the other direction, SetInputField writes a
 * value into the controls without raising their callbacks, so showing a value does not loop back
 * into an edit. All float fields parse and format through EditorText, so they accept the same
 * input.
 */
using System;
using System.Globalization;
using TMPro;
using Battlehub.RTEditor;
using UnityEngine;
using UnityEngine.UI;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>Number parsing shared by the text-field editors: '.' or ',' as decimal separator.</summary>
    internal static class EditorText
    {
        /// <summary>
        /// A ',' becomes '.' before parsing with the invariant culture, so "1,5" and "1.5" both
        /// give 1.5. "1,000.5" becomes "1.000.5" and fails, and null is treated as an empty string,
        /// which also fails.
        /// </summary>
        public static bool TryParseFloat(string p_text, out float p_value) =>
            float.TryParse((p_text ?? string.Empty).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out p_value);

        /// <summary>
        /// This always writes '.' as the separator, whatever the culture, so the text parses back
        /// through TryParseFloat.
        /// </summary>
        public static string Format(float p_value) => p_value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Text-field editor base: the field shows the value, ending an edit parses it back.</summary>
    public abstract class InputFieldEditor<T> : PropertyEditor<T>
    {
        [SerializeField] private TMP_InputField m_input = null;

        public TMP_InputField Input => m_input;

        protected virtual void Awake()
        {
            // The editor listens to onEndEdit, not to every change, so the text is parsed once
            // when editing ends rather than on each keystroke.
            if (m_input != null)
                m_input.onEndEdit.AddListener(OnEndEdit);
        }

        protected override void OnInit()
        {
            // The placeholder text is copied only when the field's placeholder graphic is a
            // TMP_Text and m_placeholder is set.
            if (m_input != null && m_input.placeholder is TMP_Text placeholder && m_placeholder != null)
                placeholder.text = m_placeholder;
        }

        private void OnEndEdit(string p_text)
        {
            if (TryParse(p_text, out T value))
                Edit(value);
            else
                Reload(true);
        }

        protected override void SetInputField(T p_value)
        {
            if (m_input != null)
                m_input.SetTextWithoutNotify(Format(p_value));
        }

        protected override void SetInteractable(bool p_isInteractable)
        {
            if (m_input != null)
                m_input.interactable = p_isInteractable;
        }

        protected abstract bool TryParse(string p_text, out T p_value);
        /// <summary>
        /// A null value shows as an empty field.
        /// </summary>
        protected virtual string Format(T p_value) => p_value?.ToString() ?? string.Empty;
    }

    public class FloatEditor : InputFieldEditor<float>
    {
        protected override bool TryParse(string p_text, out float p_value) => EditorText.TryParseFloat(p_text, out p_value);
        protected override string Format(float p_value) => EditorText.Format(p_value);
    }

    public class IntEditor : InputFieldEditor<int>
    {
        /// <summary>
        /// NumberStyles.Integer allows only surrounding whitespace and a leading sign, so "1.5" or
        /// "1,000" fail and lead to Reload(true).
        /// </summary>
        protected override bool TryParse(string p_text, out int p_value) =>
            int.TryParse(p_text, NumberStyles.Integer, CultureInfo.InvariantCulture, out p_value);
    }

    public class StringEditor : InputFieldEditor<string>
    {
        protected override bool TryParse(string p_text, out string p_value)
        {
            // Any text, null included, is accepted as it is, so a string edit never reloads.
            p_value = p_text;
            return true;
        }
    }

    /// <summary>A float with a slider between m_min and m_max beside its text field.</summary>
    public class RangeEditor : FloatEditor
    {
        public float m_min = 0f;
        public float m_max = 1f;
        [SerializeField] private Slider m_slider = null;

        protected override void Awake()
        {
            base.Awake();
            if (m_slider != null)
                m_slider.onValueChanged.AddListener(p_value => Edit(p_value));
        }

        protected override bool TryParse(string p_text, out float p_value)
        {
            // The value is clamped even when parsing failed, but OnEndEdit then reloads and
            // ignores it. With m_min 0 and m_max 1, typing "2,5" edits 1.
            bool parsed = base.TryParse(p_text, out p_value);
            p_value = Mathf.Clamp(p_value, m_min, m_max);
            return parsed;
        }

        protected override void SetInputField(float p_value)
        {
            base.SetInputField(p_value);
            if (m_slider != null)
            {
                // The bounds are copied to the slider on every refresh, so a change to m_min or
                // m_max shows the next time a value is displayed.
                m_slider.minValue = m_min;
                m_slider.maxValue = m_max;
                m_slider.SetValueWithoutNotify(p_value);
            }
        }

        protected override void SetInteractable(bool p_isInteractable)
        {
            base.SetInteractable(p_isInteractable);
            if (m_slider != null)
                m_slider.interactable = p_isInteractable;
        }
    }

    public class BoolEditor : PropertyEditor<bool>
    {
        [SerializeField] private Toggle m_toggle = null;

        private void Awake()
        {
            if (m_toggle != null)
                m_toggle.onValueChanged.AddListener(p_value => Edit(p_value));
        }

        protected override void SetInputField(bool p_value)
        {
            if (m_toggle != null)
                m_toggle.SetIsOnWithoutNotify(p_value);
        }

        protected override void SetInteractable(bool p_isInteractable)
        {
            if (m_toggle != null)
                m_toggle.interactable = p_isInteractable;
        }
    }

    public class Vector3Editor : PropertyEditor<Vector3>
    {
        [SerializeField] private TMP_InputField m_x = null;
        [SerializeField] private TMP_InputField m_y = null;
        [SerializeField] private TMP_InputField m_z = null;

        private void Awake()
        {
            foreach (TMP_InputField field in new[] { m_x, m_y, m_z })
                if (field != null)
                    field.onEndEdit.AddListener(_ => OnEndEdit());
        }

        private void OnEndEdit()
        {
            // Parsing starts from GetValue(), so an unassigned field keeps its component
            // unchanged.
            Vector3 value = GetValue();
            // The non-short-circuit & parses all three fields every time. The edit is applied only
            // when all of them parse; otherwise Reload(true) runs.
            if (Parse(m_x, ref value.x) & Parse(m_y, ref value.y) & Parse(m_z, ref value.z))
                Edit(value);
            else
                Reload(true);
        }

        private static bool Parse(TMP_InputField p_field, ref float p_component)
        {
            if (p_field == null)
                return true;
            if (!EditorText.TryParseFloat(p_field.text, out float value))
                return false;
            p_component = value;
            return true;
        }

        protected override void SetInputField(Vector3 p_value)
        {
            if (m_x != null) m_x.SetTextWithoutNotify(EditorText.Format(p_value.x));
            if (m_y != null) m_y.SetTextWithoutNotify(EditorText.Format(p_value.y));
            if (m_z != null) m_z.SetTextWithoutNotify(EditorText.Format(p_value.z));
        }

        protected override void SetInteractable(bool p_isInteractable)
        {
            foreach (TMP_InputField field in new[] { m_x, m_y, m_z })
                if (field != null)
                    field.interactable = p_isInteractable;
        }
    }
}

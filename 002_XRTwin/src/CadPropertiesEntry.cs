/*
 * Shows one key/value row for CAD properties, with a read-only key label and an editable value
 * field. Start binds the value editor to the Value property and hooks select/deselect, so the row
 * grows to fit its text while focused and shrinks back when focus leaves. Each real change of
 * Value raises ValueChanged with the row itself. After a resize, layouts are rebuilt up through
 * every ancestor.
 */
using System;
using Battlehub.RTEditor;
using Battlehub.Utils;
using GARTATRO.RuntimeEditor;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Battlehub.Utils.Strong;

namespace XRTwin
{
    public class CadPropertiesEntry : MonoBehaviour
    {
        [SerializeField]
        private TextMeshProUGUI m_keyLabel;
        [SerializeField]
        private StringEditor m_valueLabel;

        public string Key => m_keyLabel.text;
        private string m_value;
        /// <summary>
        /// Start binds the value editor to this property, and SetValues also sets it through the
        /// private setter.
        /// </summary>
        public string Value
        {
            get
            {
                return m_value;
            }

            private set
            {
                // Assigning the same string again, null included, raises no ValueChanged.
                if (m_value == value)
                    return;

                m_value = value;
                OnLabelValueChanged(m_value);
            }
        }

        /// <summary>
        /// Collapsed height, read from the RectTransform in Start, and the minimum height when
        /// expanded.
        /// </summary>
        private float m_baseHeight;
        private bool m_expanded;

        public event Action<CadPropertiesEntry> ValueChanged;

        private RectTransform RectTransform => this.transform as RectTransform;

        // ====================================

        private void Start()
        {
            m_valueLabel.Init(this, MemberInfo<CadPropertiesEntry, string>((p_entry) => p_entry.Value), string.Empty);
            m_valueLabel.Input.onSelect.AddListener(OnInputSelected);
            m_valueLabel.Input.onDeselect.AddListener(OnInputDeselected);
            m_valueLabel.Input.characterLimit = 1024;

            // This must be read before SetExpanded, which uses it for both states.
            m_baseHeight = RectTransform.sizeDelta.y;

            // Force is needed because m_expanded already starts false, so the early return would
            // otherwise skip the first layout pass.
            SetExpanded(false, true);
        }

        public void SetValues(string p_key, string p_value)
        {
            m_keyLabel.text = p_key;
            // The row raises ValueChanged only when p_value differs from the current value.
            Value = p_value;

            ResetInputCursor();
        }

        // ====================================

        private void OnLabelValueChanged(string p_newValue)
        {
            ValueChanged?.Invoke(this);
        }

        // ====================================

        private void OnInputSelected(string p_text)
        {
            SetExpanded(true);
        }

        private void OnInputDeselected(string p_text)
        {
            SetExpanded(false);
        }

        private void SetExpanded(bool p_value, bool p_force = false)
        {
            if ((m_expanded == p_value) && (p_force == false))
                return;

            m_expanded = p_value;

            float newHeight;

            if (m_expanded == true)
            {
                // Refreshes textInfo so lineCount matches the current text.
                m_valueLabel.Input.ForceLabelUpdate();
                int lineCount = m_valueLabel.Input.textComponent.textInfo.lineCount;
                float singleLineHeight = m_valueLabel.Input.textComponent.fontSize * (1.2f + m_valueLabel.Input.textComponent.lineSpacing);
                // For example, fontSize 20 and lineSpacing 0 give 24 per line, so 3 lines give 72;
                // a single line (24) against a base of 30 stays at 30.
                newHeight = Mathf.Max((lineCount * singleLineHeight), m_baseHeight);
            }
            else
            {
                newHeight = m_baseHeight;
            }

            RectTransform.sizeDelta = new Vector2(RectTransform.sizeDelta.x, newHeight);
            // Parent layout groups must recompute too, or siblings would overlap the resized row.
            ForceRebuildUpwards(RectTransform);

            ResetInputCursor();
        }

        private void ResetInputCursor()
        {
            m_valueLabel.Input.caretPosition = 0;
            m_valueLabel.Input.stringPosition = 0;
            m_valueLabel.Input.ForceLabelUpdate();
            // Moves the text back to its origin so long text shows from its start after scrolling.
            m_valueLabel.Input.textComponent.rectTransform.localPosition = Vector3.zero;
        }

        private static void ForceRebuildUpwards(RectTransform p_child)
        {
            // Stops at the first ancestor that is not a RectTransform, where the cast yields null.
            for (RectTransform parent = p_child; parent != null; parent = parent.parent as RectTransform)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(parent);
            }
        }
    }
}

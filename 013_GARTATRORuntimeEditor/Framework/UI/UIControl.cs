using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>
    /// Enables or greys out one piece of UI: SetState switches its selectables' interactable flag
    /// and gives its tints the enabled or disabled colour of the application's UIAppearance.
    /// </summary>
    public class UIControl : MonoBehaviour
    {
        [SerializeField] private Selectable[] m_selectables = new Selectable[0];
        [SerializeField] private UITint[] m_tints = new UITint[0];
        [SerializeField] private string m_enabledColor = "text_normal";
        [SerializeField] private string m_disabledColor = "text_disabled";
        [SerializeField] private bool m_state = true;

        public bool State => m_state;

        public void SetState(bool p_enabled)
        {
            m_state = p_enabled;
            if (m_selectables == null || m_selectables.Length == 0)
                m_selectables = GetComponentsInChildren<Selectable>(true);
            foreach (Selectable selectable in m_selectables)
                selectable.interactable = p_enabled;
            foreach (UITint tint in m_tints)
                tint.Name = p_enabled ? m_enabledColor : m_disabledColor;
        }

        /// <summary>Gives every control's tints the appearance, then reapplies its state.</summary>
        public static void InitControls(IEnumerable<UIControl> p_controls, UIAppearance p_appearance)
        {
            foreach (UIControl control in p_controls)
            {
                foreach (UITint tint in control.m_tints)
                    tint.Appearance = p_appearance;
                control.SetState(control.m_state);
            }
        }
    }
}

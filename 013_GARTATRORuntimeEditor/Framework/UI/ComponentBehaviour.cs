using System;
using System.Collections.Generic;
using UnityEngine;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>Colour sets an inspector panel can be shown in.</summary>
    public enum Theme
    {
        Default,
        Normal,
        /// <summary>The read-only look (DeviceComponent shows it as Normal).</summary>
        Disabled = Normal,
        Light,
        Dark,
        Light_White,
        Dark_White,
        DefaultTheme = Default,
        DarkTheme = Dark,
        Red,
        LIGHT = Light,
        DARK = Dark,
    }

    /// <summary>
    /// Puts an inspector panel in editable or read-only mode: SetMode sets every UIControl below
    /// it to p_interactable and tints its background with the theme's colour.
    /// </summary>
    public class ComponentBehaviour : MonoBehaviour
    {
        [Serializable]
        public class ThemeColor
        {
            public Theme Theme;
            public string ColorName;
        }

        [SerializeField] private UITint m_background = null;
        [SerializeField] private List<ThemeColor> m_themeColors = new List<ThemeColor>();

        public bool IsInteractable { get; private set; } = true;

        public void SetMode(bool p_interactable, Theme p_theme = Theme.Default)
        {
            IsInteractable = p_interactable;
            foreach (UIControl control in GetComponentsInChildren<UIControl>(true))
                control.SetState(p_interactable);
            ThemeColor color = m_themeColors.Find(c => c.Theme == p_theme);
            if (m_background != null && color != null)
                m_background.Name = color.ColorName;
        }
    }
}

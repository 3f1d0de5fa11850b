using System.Collections.Generic;
using UnityEngine;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>
    /// The application's named colour palette (ColorInfo entries such as "text_disabled" or
    /// "custom_accentuation"); UITint and UIControl look their colours up here by name.
    /// </summary>
    [CreateAssetMenu(fileName = "UIAppearance", menuName = "GARTATRO/UI Appearance")]
    public class UIAppearance : ScriptableObject
    {
        [SerializeField] private List<ColorInfo> m_colors = new List<ColorInfo>();

        public List<ColorInfo> Colors => m_colors;

        public bool TryGetColor(string p_name, out Color p_color)
        {
            foreach (ColorInfo info in m_colors)
            {
                if (info.Name == p_name || info.Ref == p_name)
                {
                    p_color = info.Value;
                    return true;
                }
            }
            p_color = Color.white;
            return false;
        }
    }
}

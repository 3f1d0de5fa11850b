/*
 * Keeps one Graphic coloured from a UIAppearance. Enabling the component, or changing Name or
 * Appearance, looks up the colour for the current name again and applies it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>
    /// Colours one Graphic with the UIAppearance colour whose name it holds; setting Name
    /// recolours it at once.
    /// </summary>
    public class UITint : MonoBehaviour
    {
        [SerializeField] private Graphic m_graphic = null;
        [SerializeField] private string m_name = null;
        [SerializeField] private UIAppearance m_appearance = null;

        public string Name
        {
            get => m_name;
            set
            {
                m_name = value;
                Apply();
            }
        }

        public UIAppearance Appearance
        {
            get => m_appearance;
            set
            {
                m_appearance = value;
                Apply();
            }
        }

        private void OnEnable() => Apply();

        private void Apply()
        {
            // Falls back to a Graphic on the same GameObject and caches it in the field.
            if (m_graphic == null)
                m_graphic = GetComponent<Graphic>();
            // With no Graphic, no appearance or no colour for the name, the current colour is left
            // as it is.
            if (m_graphic != null && m_appearance != null && m_appearance.TryGetColor(m_name, out Color color))
                m_graphic.color = color;
        }
    }
}

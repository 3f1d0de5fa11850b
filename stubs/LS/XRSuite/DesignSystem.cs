// Stand-in for the maker's LS.XRSuite.DesignSystem.Runtime library: a page of a tab view and the
// tab button that shows an icon beside its title.
using UnityEngine;
using UnityEngine.UI;

namespace LS.XRSuite.DesignSystem.Runtime
{
    public class TabViewPage : MonoBehaviour
    {
        [SerializeField]
        private TabButton m_tabButton;

        /// <summary>The button that opens this page.</summary>
        public TabButton TabButton => m_tabButton;
    }

    public class TabButton : MonoBehaviour
    {
        [SerializeField]
        private Image m_rightIcon;

        /// <summary>Shows the sprite at the right of the title, or hides the icon for null.</summary>
        public void SetRightIcon(Sprite p_sprite)
        {
            m_rightIcon.sprite = p_sprite;
            m_rightIcon.gameObject.SetActive(p_sprite != null);
        }
    }
}

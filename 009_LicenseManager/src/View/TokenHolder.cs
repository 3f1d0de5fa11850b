/*
 * UI element for one token: setters push the text, icon sprite and color into child components,
 * and Description and State are stored for other code to read. The pointer handlers show the
 * outline on hover or press and hide it when the pointer leaves. LicenseTokens sets State, and its
 * Init turns that State into a Color.
 */
using LicenseManager.Core;
using LicenseManager.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LicenseManager.View
{
    public class TokenHolder : MonoBehaviour, IPointerEnterHandler, IPointerDownHandler, IPointerExitHandler
    {
        #region Component

        [SerializeField]
        private TMP_Text            m_tokenName = default;
        [SerializeField]
        private Image               m_icon      = default;
        [SerializeField]
        private Image               m_outline    = default;

        #endregion

        #region Properties

        private bool Outline { set { m_outline.enabled = value; } }

        public string Text { set { m_tokenName.text = value; } }

        /// <summary>
        /// One color tints both the label, through an extension on its GameObject, and the icon.
        /// </summary>
        public Color Color { set { m_tokenName.gameObject.Color(value); m_icon.color = value; } }

        public Sprite Icon { set { m_icon.sprite = value; } }

        public virtual string Description { get { return m_description; } set { m_description = value; } }
        #endregion

        protected string m_description;
        /// <summary>
        /// Theme chosen by LicenseTokens from whether the token is enabled and mandatory; it is
        /// used as the lookup key into ColorTheme.
        /// </summary>
        public Theme State { get; set; }

        public void OnPointerEnter(PointerEventData p_eventData)
        {
            Outline = true;
        }

        public void OnPointerDown(PointerEventData p_eventData)
        {
            Outline = true;
        }

        public void OnPointerExit(PointerEventData p_eventData)
        {
            Outline = false;
        }
    }
}

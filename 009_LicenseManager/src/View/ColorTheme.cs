/*
 * Asset that maps Theme values to colors through an inspector-edited list of ColorItem entries. It
 * can be created from the LicenseManager/ColorTheme asset menu.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LicenseManager.View
{
    [CreateAssetMenu(fileName = "ColorTheme", menuName = "LicenseManager/ColorTheme", order = 1)]
    public class ColorTheme : ScriptableObject  
    {
        #region Serialized fields

        [SerializeField]
        private List<ColorItem> m_theme = new List<ColorItem>();

        #endregion

        #region Interface

        /// <summary>
        /// Returns the color of the first entry whose Name matches. A null list or a missing entry
        /// throws, so every Theme a caller asks for needs an entry, such as the Usual, Error and
        /// Disabled states set on token holders.
        /// </summary>
        public Color GetColor(Theme p_colorName)
        {
            if (m_theme != null && m_theme.Exists(x => x.Name == p_colorName))
            {
                ColorItem l_colorItem = m_theme.Find(x => x.Name == p_colorName);

                if (l_colorItem != null)
                {
                    return l_colorItem.Color;
                }
            }
            throw new System.Exception("No color named " + p_colorName);
        }

        #endregion

    }
}

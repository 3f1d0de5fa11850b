/*
 * Serializable pair of a Theme key and a Color, edited in the inspector and looked up by
 * ColorTheme; it defaults to Usual and black.
 */
using System;
using UnityEngine;

namespace LicenseManager.View
{
    [Serializable]
    public class ColorItem
    {
        #region Serialized fields

        [SerializeField]
        private Theme m_colorName = Theme.Usual;
        [SerializeField]
        private Color m_color = Color.black;

        #endregion

        #region Properties

        public Color Color => m_color;
        public Theme Name => m_colorName;
        #endregion
    }
}

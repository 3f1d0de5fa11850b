/*
 * Holds a color with a reference string and a name; Unity serializes the private fields, and
 * getters expose them read-only.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GARTATRO.RuntimeEditor
{
    [System.Serializable]
    public class ColorInfo
    {
        [SerializeField]
        private string m_ref;
        [SerializeField]
        private string m_name;
        [SerializeField]
        private Color m_value;

        /// <summary>
        /// No setters exist in this class, so these values come from serialized data.
        /// </summary>
        public Color Value => m_value;
        public string Ref => m_ref; 
        public string Name => m_name;
    }

}

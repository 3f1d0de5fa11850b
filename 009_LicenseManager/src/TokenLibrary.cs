/*
 * Stores designer-edited token display entries as an asset. On enable it builds a name lookup and
 * the Requirement that validators check licenses against, marking each token mandatory or not from
 * its entry.
 */
using LicenseManager.Core;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Serialization;

namespace LicenseManager
{
    [System.Serializable]
    public class TokenDisplay
    {
        public string Name;
        public bool Mandatory;
        public string DisplayedName;
        public string Description;
        public Sprite Icon;
        public bool Show;
    }
    [CreateAssetMenu(menuName = "GARTATRO/License/Token library", fileName = "LicenseTokenLibrary")]
    public class TokenLibrary : ScriptableObject
    {
        [SerializeField] private List<TokenDisplay> m_data;

        private Dictionary<string, TokenDisplay> m_library;

        private Requirement m_requirement;

        public IEnumerable<TokenDisplay> Tokens => m_data;

        /// <summary>
        /// Unknown names return null rather than throwing.
        /// </summary>
        public TokenDisplay this[string p_name] => m_library.ContainsKey(p_name) ? m_library[p_name] : null;

        internal Requirement Requirement => m_requirement;

        private void OnEnable()
        {
            if (m_data == null)
                m_data = new List<TokenDisplay>();
            // ToDictionary throws on a duplicate or null name, so every entry needs a distinct,
            // non-null Name.
            m_library = m_data.ToDictionary(p_token => p_token.Name);
            m_requirement = new Requirement(m_data.Select(p_token => new Token { Name = p_token.Name, Mandatory = p_token.Mandatory }));
        }
    }
}

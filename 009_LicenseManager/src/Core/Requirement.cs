using System.Collections.Generic;
using System.Linq;

namespace LicenseManager.Core
{
    /// <summary>
    /// Information about requirements
    /// </summary>
    internal class Requirement
    {
        /// <summary>
        /// Tokens
        /// </summary>
        private readonly List<Token> m_tokens;

        /// <summary>
        /// Tokens
        /// </summary>
        public IEnumerable<Token> Tokens
        {
            get { return m_tokens; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="p_tokens">Tokens</param>
        public Requirement(IEnumerable<Token> p_tokens)
        {
            // Copied into a new list, so later changes to the source do not affect the
            // requirement; null input throws.
            m_tokens = p_tokens.ToList();
        }
    }
}

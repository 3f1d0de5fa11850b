using System;
using System.Text.RegularExpressions;

namespace LicenseManager.Core
{
    /// <summary>
    /// Type of license activation based on product key
    /// </summary>
    internal class KeyActivation 
    {
        /// <summary>
        /// Pattern of key
        /// </summary>
        private static string m_keyPattern = "^([A-Z0-9]{4}-){6}([A-Z0-9]{4})$";

        /// <summary>
        /// Product key
        /// </summary>
        public string Key { get; }

        /// <summary>
        /// Indicates if activation information is valid
        /// </summary>
        public bool IsValid { get; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="p_key">Key</param>
        public KeyActivation(string p_key)
        {
            // Key is trimmed, but IsValid below tests the untrimmed input, so " ABCD-..." yields a
            // trimmed Key with IsValid false.
            Key = p_key == null ? string.Empty : p_key.Trim();

            // The pattern is seven groups of four uppercase letters or digits joined by six
            // dashes, 34 characters in all; lowercase input fails.
            IsValid = !string.IsNullOrEmpty(p_key) &&
                      Regex.IsMatch(p_key, m_keyPattern);
        }

        /// <summary>
        /// Unlike the constructor, this does no null check, and a null key makes Regex.IsMatch
        /// throw ArgumentNullException.
        /// </summary>
        public static bool IsKeyFormatValid(string p_key)
        {
            return Regex.IsMatch(p_key, m_keyPattern);
        }
    }
}

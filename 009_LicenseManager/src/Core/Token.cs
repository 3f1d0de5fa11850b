using System;

namespace LicenseManager.Core
{
    /// <summary>
    /// Represent a license token (product feature) that can be Mandatory 
    /// If the token is Mandatory but isn't enabled in the key, the complete license become invalid
    /// </summary>
    [Serializable]
    internal struct Token
    {
        public string Name;
        /// <summary>
        /// When Mandatory is set but the key does not enable the token, the whole license becomes
        /// invalid.
        /// </summary>
        public bool Mandatory;
    }
}

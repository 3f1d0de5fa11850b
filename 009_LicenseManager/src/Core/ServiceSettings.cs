/*
 * Per-module server settings, serialized to XML with the tag stored as a "name" attribute.
 */
using System;
using System.Xml.Serialization;

namespace LicenseManager.Core
{
    /// <summary>
    /// Store each module setting  
    /// </summary>
    public struct ServiceSettings
    {
        [XmlAttribute("name")]
        public string tag;
        public string server;
        public string port;
        public int    mode;

        public ServiceSettings(string p_tag)
        {
            tag = p_tag;
            server = String.Empty;
            port = String.Empty;
            mode = -1;
        }

        /// <summary>
        /// Compares only against the empty string, so null fields, as in default(ServiceSettings),
        /// pass.
        /// </summary>
        public bool isValid()
        {
            return server != String.Empty && port != String.Empty;
        }
    }
}

using System.Text.RegularExpressions;

namespace LicenseManager.Core
{
    /// <summary>
    /// Type of license activation based on license server
    /// </summary>
    internal class ServerActivation 
    {
        /// <summary>
        /// Address
        /// </summary>
        private readonly string m_address;

        /// <summary>
        /// Port
        /// </summary>
        private readonly ushort m_port;

        /// <summary>
        /// Address
        /// </summary>
        public string Address
        {
            get { return m_address; }
        }

        /// <summary>
        /// Port
        /// </summary>
        public ushort Port
        {
            get { return m_port; }
        }

        /// <summary>
        /// Indicates if activation information is valid
        /// </summary>
        public bool IsValid
        {
            get { return AddressIsValid && PortIsValid; }
        }

        /// <summary>
        /// Indicates if address is valid
        /// </summary>
        public bool AddressIsValid { get; }

        /// <summary>
        /// Indicates if port is valid
        /// </summary>
        public bool PortIsValid { get; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="p_address">Address of license server</param>
        /// <param name="p_port">Port of license server</param>
        public ServerActivation(string p_address, string p_port)
        {
            // The raw address is stored as given, even when it is null or empty.
            m_address = p_address;

            ushort port;
            // An unparsable, negative or over-65535 port becomes 0, while PortIsValid is judged
            // separately from the original text.
            m_port = ushort.TryParse(p_port, out port) ? port : (ushort)0;

            // Only a non-null, non-empty address is required; its format as host or IP is not
            // checked.
            AddressIsValid = ValidateAddress(p_address);
            PortIsValid = ValidatePort(p_port);
        }

        /// <summary>
        /// Determines if address is valid
        /// </summary>
        /// <param name="p_address">Address</param>
        /// <returns>Indicates if address is valid</returns>
        private bool ValidateAddress(string p_address)
        {
            return !string.IsNullOrEmpty(p_address);
        }

        /// <summary>
        /// Determines if port is valid
        /// </summary>
        /// <param name="p_port">Port</param>
        /// <returns>Indicates if port is valid</returns>
        private bool ValidatePort(string p_port)
        {
            // The regex is not anchored, so any string containing a digit matches, e.g. "abc1";
            // "99999" also matches although TryParse gave 0.
            return !string.IsNullOrEmpty(p_port) &&
                   Regex.IsMatch(p_port, @"\d{1,5}");
        }
    }
}

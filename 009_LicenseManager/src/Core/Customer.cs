/*
 * Holds read-only contact details for a customer: name, email, company, site and phone. The
 * three-argument constructor logs a warning when the email is empty and an error when it fails a
 * basic shape check, but it stores the email either way. The five-argument constructor chains to
 * it, then sets site and phone. The parameterless constructor sets every field to an empty string.
 */
using System;
using System.Text.RegularExpressions;



namespace LicenseManager.Core
{
    /// <summary>
    /// Information about customer who purchased license
    /// </summary>
    internal class Customer
    {
        /// <summary>
        /// Name
        /// </summary>
        private readonly string m_name;

        /// <summary>
        /// Company
        /// </summary>
        private readonly string m_company;

        /// <summary>
        /// Email
        /// </summary>
        private readonly string m_email;

        /// <summary>
        /// Site
        /// </summary>
        private readonly string m_site;

        /// <summary>
        /// Phone
        /// </summary>
        private readonly string m_phone;

        /// <summary>
        /// Name
        /// </summary>
        public string Name
        {
            get { return m_name; }
        }

        /// <summary>
        /// Company
        /// </summary>
        public string Company
        {
            get { return m_company; }
        }

        /// <summary>
        /// Email
        /// </summary>
        public string Email
        {
            get { return m_email; }
        }

        /// <summary>
        /// Site
        /// </summary>
        public string Site
        {
            get { return m_site; }
        }

        /// <summary>
        /// Phone
        /// </summary>
        public string Phone
        {
            get { return m_phone; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public Customer()
        {
            m_name = string.Empty;
            m_email = string.Empty;
            m_company = string.Empty;
            m_site = string.Empty;
            m_phone = string.Empty;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="p_name">Name</param>
        /// <param name="p_email">Email</param>
        /// <param name="p_company">Company</param>
        public Customer(string p_name, string p_email, string p_company)
        {
            string msg = "";
            m_name = p_name;

            // A null or empty email is logged and replaced with "". This keeps m_email non-null
            // and gives the regex check a non-null input, since Regex.IsMatch throws on null.
            if (string.IsNullOrEmpty(p_email))
            {
                msg = "Warning - [Customer] Constructor - Email is empty !";
                LogFile.Write(msg);
                p_email = "";
            }
            m_email = p_email;

            // An empty email also fails this pattern, so it logs both the warning and this error.
            // Validation never rejects input; the object is built regardless.
            if (!IsEmailSyntaxValid(p_email))
            {
                msg = "Warning - [Customer] Constructor - Email not valid ! : " + p_email;
                LogFile.WriteError(msg);
            }

            // Name and company are stored exactly as passed, including null.
            m_company = p_company;
            m_site = string.Empty;
            m_phone = string.Empty;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="p_name">Name</param>
        /// <param name="p_email">Email</param>
        /// <param name="p_company">Company</param>
        /// <param name="p_site">Site</param>
        /// <param name="p_phone">Phone</param>
        public Customer(string p_name, string p_email, string p_company, string p_site, string p_phone)
            : this(p_name, p_email, p_company)
        {
            // This overwrites the empty site and phone set by the chained constructor.
            m_site = p_site;
            m_phone = p_phone;
        }

        private bool IsEmailSyntaxValid(string p_email)
        {
            try
            {
                return Regex.IsMatch(p_email, "^[^@\\s]+@[^@\\s]+\\.[^@\\s]+$", RegexOptions.IgnoreCase,
                                     TimeSpan.FromMilliseconds(250));
            }
            catch (RegexMatchTimeoutException)
            {
                // A timeout counts as invalid instead of throwing.
                return false;
            }
        }
    }
}

using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using LicenseManager.Core;
using LicenseManager.Core.Attributes;
using UnityEngine;
namespace LicenseManager.Core
{
    /// <summary>
    /// Class to request license from license manager.
    /// </summary>
    public static class LicenseRequest
    {
        /// <summary>
        /// Field which contains the license implementation.
        /// </summary>
        private static LicenseBase m_license = null;
        /// <summary>
        /// Field which contains the service associated to license.
        /// </summary>
        private static ILicenseService m_service = null;

        /// <summary>
        /// Built from the mandatory tokens on every InitializeLicense call and handed to the
        /// service; a null token array gives an empty requirement.
        /// </summary>
        private static Requirement m_requirement = null;
        
        /// <summary>
        /// Stored before the name is validated, so an unknown or empty name still overwrites the
        /// previous one.
        /// </summary>
        private static string m_licenseName = "";

        /// <summary>
        /// Define the license status.
        /// </summary>
        public enum LicenseStatus
        {
            /// <summary>
            /// The license is working fine.
            /// </summary>
            Activated,

            /// <summary>
            /// The license is activated and has warnings.
            /// </summary>
            ActivatedButWarning,
            
            /// <summary>
            /// The license has inner error.
            /// </summary>
            Error = -1,

            /// <summary>
            /// The return value should not occur.
            /// </summary>
            ActivatedButInvalid = -2,

            /// <summary>
            /// The license is not initialised.
            /// </summary>
            NotActivated = -3
        }

        /// <summary>
        /// Initialize the log file.
        /// </summary>
        /// <param name="p_directoryName">Directory where the file should be located.</param>
        /// <param name="p_subDirectoryName">sub directory.</param>
        /// <param name="p_fileName">name of the file.</param>
        /// <example>
        ///  LicenseManager.Core.Runtime.LicenseRequest.InitializeLogFile("TestInterop", "Log", $@"LicenseCore_{dateString}.log");
        /// </example>
        public static void InitializeLogFile(string p_directoryName, string p_subDirectoryName, string p_fileName)
        {
            LogFile.Initialise(p_directoryName, p_subDirectoryName, p_fileName);
        }
        /// <summary>
        /// Init and verify the license.
        /// </summary>
        /// <param name="p_licenseStr">License name.</param>
        /// <param name="p_mandatoryTokens">Mandatory token for the license to work.</param>
        /// <returns><value>True</value> if license check well, otherwise it's not</returns>
        /// <exception cref="ArgumentException">Send if the licence name is wrong.</exception>
        public static bool InitializeLicense(string p_licenseStr, string[] p_mandatoryTokens = null)
        {
            // The name and requirement are replaced before any check, so a failed call leaves the
            // old license and service fields in place alongside the new name.
            m_licenseName = p_licenseStr;
            m_requirement = LicenseTools.CreateRequirement(p_mandatoryTokens);
            // This parse accepts any enum member name, ignoring case, but only names with a
            // registered LicenseBase type get past CreateLicense; the parsed value itself is not
            // used.
            if (!LicenseTools.TryGetLicenseName(m_licenseName, out var enumType))
            {
                return false;
            }
            
            // Create the license instance using the dedicated factory.
            m_license = LicenseTools.CreateLicense(m_licenseName);
            
            if (m_license == null)
            {
                // Reached when the name parses as an enum member but no concrete LicenseBase type
                // is mapped to it, or when the name is null or blank.
                throw new ArgumentException($"Unknown license name: '{m_licenseName}'", nameof(m_licenseName));
            }

            // Check the signature of the control library.
            if (m_license.ControlLibraryCheckSignature() == false)
            {
                // The service is not created when the signature fails, so m_service keeps whatever
                // an earlier call set.
                return false;
            }

            // Order matters: the service reads its XML settings first, and the mode found there
            // picks the LicenseType passed to Init before the check runs.
            m_service = new LicenseService(m_license,m_requirement);
            var settings = m_service.GetXMLConfiguration();
            m_service.Init((LicenseType)settings.mode);
            m_service.CheckLicense();
            return m_service.IsLicenseValid;
        }
        
        /// <summary>
        /// Get validity of license when initialise. The license is checked when initialize.
        /// </summary>
        /// <returns><value>True</value> if validity is ok otherwise false</returns>
        public static bool IsLicenseValid
        {
            get
            {
                // The control library signature is verified again on every read, not only at
                // initialisation, so each read of this property repeats that check.
                if (m_license == null || m_license.ControlLibraryCheckSignature() == false)
                {
                    return false;
                }
                if (m_service == null)
                {
                    return false;
                }

                return m_service.IsLicenseValid;
            }
        }

        /// <summary>
        /// Get license state. Check <see cref="LicenseStatus"/> for informations.
        /// </summary>
        /// <returns>One of the value of <see cref="LicenseStatus"/></returns>
        public static LicenseStatus LicenseState
        {
            get
            {
                if (m_service == null)
                {
                    return LicenseStatus.Error;
                }

                // Any LicenseReturn value not listed here falls through to Error.
                switch (m_service.LicenseState)
                {
                    case LicenseBase.LicenseReturn.LicenseActivated:
                        return LicenseStatus.Activated;

                    case LicenseBase.LicenseReturn.LicenseNotActivated:
                        return LicenseStatus.NotActivated;

                    case LicenseBase.LicenseReturn.LicenseActivatedButWarning:
                        return LicenseStatus.ActivatedButWarning;

                    case LicenseBase.LicenseReturn.LicenseActivatedButInvalid:
                        return LicenseStatus.ActivatedButInvalid;

                    case LicenseBase.LicenseReturn.Error:
                        return LicenseStatus.Error;
                        
                }

                // Also returned when no service exists, so Error here does not tell a missing
                // service apart from a failed one.
                return LicenseStatus.Error;
            }
        }

        /// <summary>
        /// Get validity date of license of time validity control.
        /// </summary>
        /// <param name="p_startDate">Start date e.g. : 01/31/2020</param>
        /// <param name="p_endDate">End date e.g. : 02/31/2020</param>
        /// <param name="p_remainindDays">Remaining days e.g. : 25</param>
        /// <returns>If the request succeded</returns>
        public static bool GetTimeValidityString(out string p_startDate, out string p_endDate, out string p_remainindDays)
        {
            // Without a service all three outputs are empty strings and the call returns false.
            if (m_service != null)
            {

                return m_service.GetTimeValidityString(out p_startDate, out p_endDate, out p_remainindDays);
            }

            p_startDate = "";
            p_endDate = "";
            p_remainindDays = "";

            return false;
        }

        /// <summary>
        /// Check whereas license is valid. This algorithm control the signature, and some important value according to license configuration.
        /// </summary>
        /// <remarks>
        /// e.g. : If the system time is wrong, or if addition or tampering on control time file, this method will invalide the license.
        /// </remarks>
        /// <returns>This method return True if the license is valid.</returns>
        public static bool CheckLicense()
        {
            if (m_service == null)
            {
                return false;
            }

            // Check signature of the reference library.
            if (m_license.ControlLibraryCheckSignature() == false)
            {
                return false;
            }

            var settings = m_service.GetXMLConfiguration();
            // The running license is disposed before Init so the re-check starts from fresh
            // settings rather than the previous state.
            m_service.DisposeLicense();
            m_service.Init((LicenseType)settings.mode);
            m_service.CheckLicense();

            return m_service.IsLicenseValid;
        }

        /// <summary>
        /// Release license at the closing of the App.
        /// </summary>
        public static void LicenseRelease()
        {
            // Releases through the shared manager and destroys it, then drops the service so
            // IsLicenseValid and LicenseState report failure afterwards; m_license is kept.
            LicenseServiceManager.Instance.ReleaseLicenses();
            LicenseServiceManager.Instance.DestroyManager(true);
            m_service = null;
        }

        /// <summary>
        /// Dispose license. Supress the control process of the license.
        /// </summary>
        public static void DisposeLicense()
        {
            // No null check: calling this before InitializeLicense succeeds, or after
            // LicenseRelease, throws NullReferenceException.
            m_service.DisposeLicense();
        }

        /// <summary>
        /// Get license Info from service.
        /// </summary>
        /// <returns></returns>
        public static string GetLicenseInfo()
        {
            // Throws NullReferenceException when no service exists.
            return m_service.GetLicenseInfo();
        }
        
        /// <summary>
        /// Checks if the specified token is available based on the current license configuration.
        /// </summary>
        /// <param name="p_token">The name of the token to check for validity.</param>
        /// <returns>True if the token is available; otherwise, false.</returns>
        public static bool CheckToken(string p_token)
        {
            // Throws NullReferenceException when no service exists.
            return m_service.CheckToken(p_token);
        }
    }
}

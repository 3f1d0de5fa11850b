/*
 * Declares the abstract contract a license backend implements, with the value types and delegates
 * passed across it. The contract covers initialization, license checks, trial requests, product
 * keys, online and file-based activation, floating-license server settings and signatures. The
 * structs and the internal delegates carry interop attributes, so their field order, fixed string
 * sizes and calling conventions form a binary layout shared with unmanaged code. The static
 * callback fields are shared by every subclass. CheckLicenseWork packages a finished check so its
 * callback can run later through Work. LicenseDefinition turns its day-level dates into a
 * ValidityTime for the extension checks.
 */
using System;
using System.Runtime.InteropServices;

// -- Internal Classes

namespace LicenseManager.Core
{

    internal abstract partial class LicenseBase
    {
        // -- Members

        protected static LicenseExpiredCallback m_licenseExpired;
        /// <summary>
        /// These fields are static, so one value is shared by every subclass and instance, and
        /// assigning a callback from one backend replaces it for all of them.
        /// </summary>
        protected static CheckLicenseCallback m_checkLicenseCallback;
        protected static TrialExpiredReason m_trialExpiredReason;
        protected static TrialLicenseExpiredCallback m_trialLicenseExpired;

        public abstract LicenseName License { get; }

        // -- 0. Launcher ------------------------------------------------------

        #region 0. Lancher

        public abstract int Init(LicenseMode p_licenseMode, LicenseExpiredCallback p_callback );
        public abstract int LoadConfiguration(out LicenseSettings p_settings);
        public abstract void Release();

        public abstract void LicenseErrorCodeToUserMessage(int p_errorCode, out string p_message);

        public abstract bool ControlLibraryChecksum();

        #endregion 0. Lancher

        // -- 1. Usage ---------------------------------------------------------

        #region 1. Usage

        public abstract LicenseMode GetLicenseMode();

        public abstract int CheckLicense(out LicenseReturn p_rc, out LicenseDefinition p_licenseDefinition );
        /// <summary>
        /// Delivers the same three results as CheckLicense (error code, LicenseReturn and
        /// LicenseDefinition) through a CheckLicenseCallback instead of out parameters;
        /// CheckLicenseWork holds exactly that triple.
        /// </summary>
        public abstract int CheckLicenseAsync( CheckLicenseCallback p_callback );

        public abstract int GetFeatureList(out string p_featureList);

        public abstract int VerifyGenuineOnline();

        #endregion 1. Usage

        // -- 2. Trial mode management -------------------------------------------

        #region 2. Trial mode management

        public abstract int AskTrialLicense(LicenseStorage p_storage, TrialLicenseExpiredCallback p_callback, out uint p_trialDays);

        #endregion 2. Trial mode management

        // -- 3. Product key management -------------------------------------------

        #region 3. Product key management

        public abstract int SaveProductKey(LicenseStorage p_storage, string p_productKey);
        public abstract int GetProductKey(out string p_productKey);
        public abstract int IsProductKeyValid();

        #endregion 3. Product key management

        // -- 4. Manage activation of the license --------------------------------

        #region 4. Manage activation of the license

        public abstract int ActivateLicense();
        public abstract int ActivationRequestToFile(string p_requestFile);

        public abstract int ActivateFromFile(string p_activationFile);
        public abstract int DeactivateLicense(bool p_eraseProductKey);
        public abstract int DeactivateLicenseRequestToFile(string p_requestFile, bool p_eraseProductKey);

        #endregion 4. Manage activation of the license

        // -- 5. Manage floating license -----------------------------------------

        #region 5. Manage floating license

        public abstract int GetExtraData(out LicenseInstallationMode p_installationMode, out string p_computerName, out string p_userName);

        public abstract int SetLicenseServer(LicenseStorage p_storage, string p_ipServer, ushort p_portServer);
        public abstract int DropLeaseToServer();

        #endregion 5. Manage floating license

        // -- 9. Miscellaneous --------------------------------------------------

        #region 9. Miscellaneous

        public abstract int GetTOTP(string p_service, out string p_signature);

        public abstract int GenerateModuleSignature(string p_module, out string p_signature);
        public abstract int CheckModuleSignature(string p_module, string p_signature);

        #endregion 9. Miscellaneous

        // -- Useful types -----------------------------------------------------

        #region Useful types

        public const int STRING_LENGTH = 256;

        /// <summary>
        /// Capacity of LicenseDefinition.Tokens in the unmanaged layout; TokensNumber is carried
        /// beside the array as a separate count.
        /// </summary>
        public const int MAX_TOKEN_NB = 20;

        /// <summary>
        /// Marshalled as a fixed 256-character Unicode buffer plus a one-byte bool; ByValTStr keeps
        /// room for the terminating null, so a Name longer than 255 characters is truncated when
        /// passed to unmanaged code.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct Token
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = STRING_LENGTH)]
            public string Name;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean Enabled;

            public Token(string p_name, Boolean p_enabled)
            {
                Name = p_name;
                Enabled = p_enabled;
            }
        }

        /// <summary>
        /// As a field of LicenseDefinition it is laid out in place, as Year, then Month, then Day.
        /// GetValidityTime passes the values straight to DateTime, so Month must be 1 to 12 and Day
        /// must fall within that month.
        /// </summary>
        public struct Date
        {
            public int Year;
            public int Month;
            public int Day;

            public Date(int p_y, int p_m, int p_d)
            {
                Year = p_y;
                Month = p_m;
                Day = p_d;
            }
        }

        /// <summary>
        /// Field order is the unmanaged layout: two Dates, eight 256-character strings, a one-byte
        /// bool, the token count and a fixed array of MAX_TOKEN_NB Token structs.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct LicenseDefinition
        {
            public Date StartDate;
            public Date EndDate;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = STRING_LENGTH)]
            public string CustomerCompany;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = STRING_LENGTH)]
            public string CustomerName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = STRING_LENGTH)]
            public string CustomerEmail;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = STRING_LENGTH)]
            public string CustomerPhone;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = STRING_LENGTH)]
            public string CustomerSite;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = STRING_LENGTH)]
            public string GeneratedBy;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = STRING_LENGTH)]
            public string Information;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = STRING_LENGTH)]
            public string Quotation;
            [MarshalAs(UnmanagedType.I1)]
            public bool soldLicense;

            // Tokens

            public int TokensNumber;

            /// <summary>
            /// Always marshalled inline as MAX_TOKEN_NB structs, whatever TokensNumber holds.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_TOKEN_NB, ArraySubType = UnmanagedType.Struct)]
            public Token[] Tokens;

            /// <summary>
            /// Widens the day-level dates to full days: the span starts at 00:00:00 on the start
            /// day and ends at 23:59:59 on the end day, so a license ending on day d stays valid
            /// throughout d. A Date outside DateTime's range, such as a default all-zero one, makes
            /// the DateTime constructor throw ArgumentOutOfRangeException.
            /// </summary>
            public ValidityTime GetValidityTime()
            {
                return new ValidityTime(new DateTime(StartDate.Year,
                    StartDate.Month,
                    StartDate.Day,
                    0,
                    0,
                    0),
                    new DateTime(EndDate.Year,
                    EndDate.Month,
                    EndDate.Day,
                    23,
                    59,
                    59));
            }
        }

        public enum LicenseName
        {
            HDCC = 0x0,

            Interact = 0x1,

            Mocap = 0x2,
            Overtools = 0x3,

            Stipple = 0x4,

            XRErgo = 0x5,
            XRKitting = 0x6,
            XRPaint = 0x7,
            XRTwin = 0x8
        }

        /// <summary>
        /// Because Uninitialized and UnknownLicense equal None, comparisons cannot tell the three
        /// apart, and a switch may carry only one of them as a case label.
        /// </summary>
        public enum LicenseMode
        {
            None = 0x0,

            Nodelock = 0x1,
            Server = 0x2,
            // Names of other versions for None: no mode yet (a new service, or a library that
            // holds no licence), and the mode Init is given for an undefined LicenseType.
            Uninitialized = None,
            UnknownLicense = None,
        }

        /// <summary>
        /// The activated outcomes are zero or positive and the others are negative, so the sign
        /// alone separates them.
        /// </summary>
        public enum LicenseReturn
        {
            LicenseActivated = 0x0,
            LicenseActivatedButWarning = 0x1,
            Error = -0x1,
            LicenseActivatedButInvalid = -0x2,
            LicenseNotActivated = -0x3
        }

        public enum LicenseInstallationMode
        {
            Online = 0x0,
            Offline = 0x1,
            /// <summary>
            /// Activation shares the value 0 with Online, so the two cannot be told apart once
            /// stored or returned.
            /// </summary>
            Activation = Online
        }

        public enum LicenseStorage
        {
            System = 0x0,
            User = 0x1
        }

        /// <summary>
        /// Public form of the async-check callback. The internal twin below has the same signature
        /// but is marked Cdecl with Unicode strings, so it can be handed to unmanaged code as a
        /// function pointer.
        /// </summary>
        public delegate void CheckLicenseCallback(int p_errorCode, LicenseReturn p_rc, LicenseDefinition p_licenseDefinition);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode, SetLastError = false)]
        protected delegate void CheckLicenseCallbackInternal(int p_errorCode, LicenseReturn p_rc, LicenseDefinition p_licenseDefinition);

        public delegate void LicenseExpiredCallback();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode, SetLastError = false)]
        protected delegate void LicenseExpiredCallbackInternal();

        /// <summary>
        /// Filled through LoadConfiguration's out parameter. Its layout is two 256-character
        /// strings, a 16-bit port, an int mode and a one-byte bool, in that order. The port is a
        /// signed short while SetLicenseServer takes a ushort, so a port above 32767 reads back
        /// negative here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct LicenseSettings
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = STRING_LENGTH)]
            public string name;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = STRING_LENGTH)]
            public string server;
            public short port;
            public int mode;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean adminOnly;
        }

        public enum TrialExpiredReason
        {
            Undefined = 0,
            TrialPeriodExpired = 1,
            TrialExpiredTimeFraud = 2,
        }

        public delegate void TrialLicenseExpiredCallback(TrialExpiredReason p_reason);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode, SetLastError = false)]
        private delegate void TrialLicenseExpiredCallbackInternal(TrialExpiredReason p_reason);

        public const int STRING_TOTP_LENGTH = 64;

        public const int STRING_SIGNATURE_LENGTH = 96;

        /// <summary>
        /// Captures one check result together with the callback that should receive it, so the call
        /// can be made later and apart from where the result was produced, through Work.
        /// </summary>
        protected class CheckLicenseWork
        {
            // -- Members

            public int m_errorCode;
            public LicenseReturn m_rc;
            public LicenseDefinition m_licenseDefinition;

            public CheckLicenseCallback m_callback = null;

            // -- Methods

            public CheckLicenseWork(int p_errorCode, LicenseReturn p_rc, LicenseDefinition p_licenseDefinition, CheckLicenseCallback p_callback)
            {
                m_errorCode = p_errorCode;

                m_rc = p_rc;
                m_licenseDefinition = p_licenseDefinition;

                m_callback = p_callback;
            }

            public void Work()
            {
                // With a null callback Work simply does nothing rather than throwing.
                if (m_callback != null)
                    m_callback(m_errorCode, m_rc, m_licenseDefinition);
            }
        }

        #endregion Useful types
    }
}

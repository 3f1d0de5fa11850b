/*
 * Integer result codes shared by LicenseService, LicenseServiceManager and ServiceError. Codes are
 * compared against S_OK, so zero means success and any other value goes to SetErrorMessage in
 * LicenseService to get a user text. Values fall into bands: small LS codes for this layer, TA
 * codes offset by 1024, TF codes offset by 2048, and a service band from 4096. The TF callback
 * codes reuse the TF band and overlap its error values.
 */
namespace LicenseManager.Core
{
    /// <summary>
    /// Store errors to depict what goes wrong
    /// </summary>
    static class LicenseError
    {
        /// <summary>
        /// ClearErrorMessage in LicenseService resets ErrorCode to 0, so an ErrorCode equal to S_OK
        /// means either the last call succeeded or nothing has failed since the last clear.
        /// </summary>
        public const int S_OK      = 0;
        public const int E_FAIL    = 1;

        /// <summary>
        /// Each band starts at least 1024 above the previous one, and the highest offset used in
        /// the TA and TF tables is 36, so the bands stay apart.
        /// </summary>
        private const int m_errorCodeShiftTA = 1024;
        private const int m_errorCodeShiftTF = 2048;
        /// <summary>
        /// Public because ServiceError builds its codes from it: 4096 + 1 gives LS_E_BAD_KEY_FORMAT
        /// = 4097.
        /// </summary>
        public const int m_errorCodeShiftCS = 4096;

        /// <summary>
        /// LS codes sit below 1024, from 2 to 36 with no value for 23 to 31, so they can't clash
        /// with the banded codes.
        /// </summary>
        public const int LS_E_TF_LIBRARY_CORRUPTED = 2;
        public const int LS_E_TA_LIBRARY_CORRUPTED = 3;
        public const int LS_E_TF_PRODUCT_GUID = 4;
        public const int LS_E_TA_PRODUCT_GUID = 5;
        public const int LS_E_LIBRARY_NOT_INITIALIZED = 6;
        public const int LS_E_LICENSE_MODE_NOT_SERVER = 7;
        public const int LS_E_LICENSE_MODE_NOT_NODELOCK = 8;
        public const int LS_E_TF_LIBRARY_NOT_INITIALIZED = 9;
        public const int LS_E_TA_LIBRARY_NOT_INITIALIZED = 10;
        public const int LS_E_START_DATE = 11;
        public const int LS_E_START_DATE_NOT_REACH = 12;
        public const int LS_E_END_DATE = 13;
        public const int LS_E_LICENSE_EXPIRED = 14;
        public const int LS_W_TA_FAILED_VERIFY_WITH_SERVER = 15;
        public const int LS_E_TA_FAILED_VERIFY_WITH_SERVER = 16;
        public const int LS_E_TA_LICENSE_NOT_ACTIVATED = 17;
        public const int LS_E_TA_EXTRA_DATA_NOT_DEFINED = 18;
        public const int LS_E_UNKNOWN_TOTP_SERVICE = 19;
        public const int LS_E_CHECK_SAVE_KEY = 20;
        public const int LS_E_PLUGIN_LOADING_FAILED = 21;
        public const int LS_E_LIBRARY_ALREADY_INITIALIZED = 22;
        public const int LS_E_WRONG_INIT_LICENSEMODE_PARAMETER = 32;
        public const int LS_E_LM_MULTIPLE_ASYNC_CALL = 33;
        public const int LS_E_LM_XML_SAVE_FAILED = 34;
        public const int LS_E_LM_LIBRARY_NOT_INITIALIZED = 35;
        public const int LS_E_LM_FAULTY = 36;

        /// <summary>
        /// Each TA code is 1024 plus its offset. For example, TA_E_INET = 1024 + 4 = 1028, which
        /// SetErrorMessage would show as "Error 1028: ...".
        /// </summary>
        public const int TA_E_PKEY = m_errorCodeShiftTA + 2;
        public const int TA_E_ACTIVATE = m_errorCodeShiftTA + 3;
        public const int TA_E_INET = m_errorCodeShiftTA + 4;
        public const int TA_E_INUSE = m_errorCodeShiftTA + 5;
        public const int TA_E_REVOKED = m_errorCodeShiftTA + 6;
        public const int TA_E_PDETS = m_errorCodeShiftTA + 8;
        public const int TA_E_TRIAL = m_errorCodeShiftTA + 9;
        public const int TA_E_TRIAL_EUSED = m_errorCodeShiftTA + 12;
        /// <summary>
        /// TA_E_EXPIRED and TA_E_TRIAL_EEXP are both 1037. A switch can't list both as cases, and
        /// the two can't be told apart by value.
        /// </summary>
        public const int TA_E_EXPIRED = m_errorCodeShiftTA + 13;
        public const int TA_E_TRIAL_EEXP = m_errorCodeShiftTA + 13;
        /// <summary>
        /// Offsets here are not in ascending order and skip 1, 7 and 10, so a new TA code must be
        /// checked against every existing offset, not only the last one.
        /// </summary>
        public const int TA_E_COM = m_errorCodeShiftTA + 11;
        public const int TA_E_INSUFFICIENT_BUFFER = m_errorCodeShiftTA + 14;
        public const int TA_E_PERMISSION = m_errorCodeShiftTA + 15;
        public const int TA_E_INVALID_FLAGS = m_errorCodeShiftTA + 16;
        public const int TA_E_IN_VM = m_errorCodeShiftTA + 17;
        public const int TA_E_EDATA_LONG = m_errorCodeShiftTA + 18;
        public const int TA_E_INVALID_ARGS = m_errorCodeShiftTA + 19;
        public const int TA_E_KEY_FOR_TURBOFLOAT = m_errorCodeShiftTA + 20;
        public const int TA_E_INET_DELAYED = m_errorCodeShiftTA + 21;
        public const int TA_E_FEATURES_CHANGED = m_errorCodeShiftTA + 22;
        public const int TA_E_ANDROID_NOT_INIT = m_errorCodeShiftTA + 23;
        public const int TA_E_NO_MORE_DEACTIVATIONS = m_errorCodeShiftTA + 24;
        public const int TA_E_ACCOUNT_CANCELED = m_errorCodeShiftTA + 25;
        public const int TA_E_ALREADY_ACTIVATED = m_errorCodeShiftTA + 26;
        public const int TA_E_INVALID_HANDLE = m_errorCodeShiftTA + 27;
        public const int TA_E_ENABLE_NETWORK_ADAPTERS = m_errorCodeShiftTA + 28;
        public const int TA_E_ALREADY_VERIFIED_TRIAL = m_errorCodeShiftTA + 29;
        public const int TA_E_TRIAL_EXPIRED = m_errorCodeShiftTA + 30;
        public const int TA_E_MUST_SPECIFY_TRIAL_TYPE = m_errorCodeShiftTA + 31;
        public const int TA_E_MUST_USE_TRIAL = m_errorCodeShiftTA + 32;
        public const int TA_E_NO_MORE_TRIALS_ALLOWED = m_errorCodeShiftTA + 33;
        public const int TA_E_BROKEN_WMI = m_errorCodeShiftTA + 34;
        public const int TA_E_INET_TIMEOUT = m_errorCodeShiftTA + 35;
        public const int TA_E_INET_TLS = m_errorCodeShiftTA + 36;

        /// <summary>
        /// TF codes are 2048 plus an offset. Some names share their offset with the TA table, such
        /// as BROKEN_WMI at 34 (1058 and 2082), so their absolute values still differ by 1024.
        /// </summary>
        public const int TF_E_SERVER = m_errorCodeShiftTF + 2;
        public const int TF_E_NO_CALLBACK = m_errorCodeShiftTF + 3;
        public const int TF_E_INET = m_errorCodeShiftTF + 4;
        public const int TF_E_NO_FREE_LEASES = m_errorCodeShiftTF + 5;
        public const int TF_E_LEASE_EXISTS = m_errorCodeShiftTF + 6;
        public const int TF_E_WRONG_TIME = m_errorCodeShiftTF + 7;
        public const int TF_E_PDETS = m_errorCodeShiftTF + 8;
        public const int TF_E_INVALID_HANDLE = m_errorCodeShiftTF + 9;
        public const int TF_E_NO_LEASE = m_errorCodeShiftTF + 10;
        public const int TF_E_COM = m_errorCodeShiftTF + 11;
        public const int TF_E_INSUFFICIENT_BUFFER = m_errorCodeShiftTF + 12;
        public const int TF_E_PERMISSION = m_errorCodeShiftTF + 13;
        public const int TF_E_INVALID_FLAGS = m_errorCodeShiftTF + 14;
        public const int TF_E_WRONG_SERVER_PRODUCT = m_errorCodeShiftTF + 15;
        public const int TF_E_INET_TIMEOUT = m_errorCodeShiftTF + 16;
        public const int TF_E_UPGRADE_LIBRARY = m_errorCodeShiftTF + 17;
        public const int TF_E_USERNAME_NOT_ALLOWED = m_errorCodeShiftTF + 18;
        public const int TF_E_BAD_HOST_ADDRESS = m_errorCodeShiftTF + 19;
        public const int TF_E_CLIENT_IPC = m_errorCodeShiftTF + 20;
        public const int TF_E_SERVER_UUID_MISMATCH = m_errorCodeShiftTF + 27;
        public const int TF_E_ENABLE_NETWORK_ADAPTERS = m_errorCodeShiftTF + 28;
        public const int TF_E_BROKEN_WMI = m_errorCodeShiftTF + 34;
        public const int TF_E_INET_TLS = m_errorCodeShiftTF + 36;

        /// <summary>
        /// Callback reasons reuse the TF band from offset 0. TF_CB_FEATURES_CHANGED equals
        /// TF_E_SERVER (2050), and TF_CB_LEASE_DROPPED equals TF_E_NO_CALLBACK (2051), and so on up
        /// to 2053. A value must be read as a reason or an error by where it came from.
        /// </summary>
        public const int TF_CB_EXPIRED = m_errorCodeShiftTF + 0;
        public const int TF_CB_EXPIRED_INET = m_errorCodeShiftTF + 1;
        public const int TF_CB_FEATURES_CHANGED = m_errorCodeShiftTF + 2;
        public const int TF_CB_LEASE_DROPPED = m_errorCodeShiftTF + 3;
        public const int TF_CB_LEASE_DROPPED_SLEEP = m_errorCodeShiftTF + 4;
        public const int TF_CB_LEASE_REGAINED = m_errorCodeShiftTF + 5;
    }
}

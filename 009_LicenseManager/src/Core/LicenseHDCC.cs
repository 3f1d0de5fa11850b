/*
 * Wraps the native LSLicenseHDCC library behind the LicenseBase overrides; most methods forward
 * straight to a Cdecl entry point and return its integer code unchanged. Text that the native side
 * writes is read through fixed-size unmanaged buffers, which each wrapper allocates, copies with
 * PtrToStringUni and frees before returning. Native callbacks for expiry, asynchronous checks and
 * trial expiry arrive in static handlers. Those handlers run the user callbacks on new threads.
 * Init, CheckLicenseAsync and AskTrialLicense store the user callbacks in static fields, so each
 * registration replaces the previous one for every instance.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace LicenseManager.Core
{
    /// <summary>
    /// Holds no instance state. The callback fields used here are static, because the static native
    /// handlers read them.
    /// </summary>
    class LicenseHDCC : LicenseBase
    {
        /// <summary>
        /// Identifies this implementation as the HDCC license to code that works through
        /// LicenseBase.
        /// </summary>
        public override LicenseName License => LicenseName.HDCC;
        /// <summary>
        /// Expected SHA-256 of the library file, written as 64 hex digits (256 bits).
        /// ControlLibraryChecksum passes it on.
        /// </summary>
        static readonly string m_KeySHA256 = "d117fda0df2b50c7c4686691d47101f0db737d9f1e6dc9927abaa0bb5d384407";
        /// <summary>
        /// Module name without an extension, shared by every DllImport below.
        /// ControlLibraryChecksum appends ".dll" to it to name the file.
        /// </summary>
        const string LIBRARY_FILE_NAME = "LSLicenseHDCC";

        #region dll imports
        /// <summary>
        /// Every import uses CharSet.Unicode, so string arguments go out as UTF-16, which matches
        /// the PtrToStringUni reads of the output buffers. Cdecl means the caller cleans the stack.
        /// </summary>
        [DllImport(LIBRARY_FILE_NAME, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LSLicenseHDCC_Init")]
        private static extern int InternalInit(LicenseMode licenseMode, LicenseExpiredCallbackInternal callback);

        [DllImport(LIBRARY_FILE_NAME, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LSLicenseHDCC_LoadConfiguration")]
        private static extern int InternalLoadConfiguration(out LicenseSettings p_settings);

        [DllImport(LIBRARY_FILE_NAME, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LSLicenseHDCC_Release")]
        private static extern void InternalRelease();

        [DllImport(LIBRARY_FILE_NAME, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LSLicenseHDCC_LicenseErrorCodeToUserMessage")]
        private static extern void InternalLicenseErrorCodeToUserMessage(int p_errorCode, IntPtr p_message);

        [DllImport(LIBRARY_FILE_NAME, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LSLicenseHDCC_GetLicenseMode")]
        private static extern LicenseMode InternalGetLicenseMode();

        [DllImport(LIBRARY_FILE_NAME, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LSLicenseHDCC_CheckLicense")]
        private static extern int InternalCheckLicense(out LicenseReturn p_rc, out LicenseDefinition p_licenseDefinition);

        [DllImport(LIBRARY_FILE_NAME, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LSLicenseHDCC_CheckLicenseAsync")]
        private static extern int InternalCheckLicenseAsync(CheckLicenseCallbackInternal callback);

        [DllImport(LIBRARY_FILE_NAME, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LSLicenseHDCC_GetFeatureList")]
        private static extern int InternalGetFeatureList(IntPtr featureList);

        [DllImport(LIBRARY_FILE_NAME, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LSLicenseHDCC_VerifyGenuineOnline")]
        private static extern int InternalVerifyGenuineOnline();

        [DllImport(LIBRARY_FILE_NAME, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LSLicenseHDCC_SaveProductKey")]
        private static extern int InternalSaveProductKey(LicenseStorage storage, String productKey);

        [DllImport(LIBRARY_FILE_NAME, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LSLicenseHDCC_GetProductKey")]
        private static extern int InternalGetProductKey(IntPtr productKey);

        [DllImport(LIBRARY_FILE_NAME, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LSLicenseHDCC_IsProductKeyValid")]
        private static extern int InternalIsProductKeyValid();

        [DllImport(LIBRARY_FILE_NAME, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LSLicenseHDCC_ActivateLicense")]
        private static extern int InternalActivateLicense();

        [DllImport(LIBRARY_FILE_NAME, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LSLicenseHDCC_ActivationRequestToFile")]
        private static extern int InternalActivationRequestToFile(String requestFile);

        [DllImport(LIBRARY_FILE_NAME, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LSLicenseHDCC_ActivateFromFile")]
        private static extern int InternalActivateFromFile(String activationFile);

        /// <summary>
        /// MarshalAs I1 sends the bool as a single byte instead of the default four-byte Win32
        /// BOOL.
        /// </summary>
        [DllImport(LIBRARY_FILE_NAME, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LSLicenseHDCC_DeactivateLicense")]
        private static extern int InternalDeactivateLicense([MarshalAs(UnmanagedType.I1)] bool eraseProductKey);

        [DllImport(LIBRARY_FILE_NAME, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LSLicenseHDCC_DeactivateLicenseRequestToFile")]
        private static extern int InternalDeactivateLicenseRequestToFile(String requestFile, [MarshalAs(UnmanagedType.I1)] bool eraseProductKey);

        [DllImport(LIBRARY_FILE_NAME, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LSLicenseHDCC_GetExtraData")]
        private static extern int InternalGetExtraData(out LicenseInstallationMode installationMode, IntPtr computerName, IntPtr userName);

        [DllImport(LIBRARY_FILE_NAME, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LSLicenseHDCC_AskTrialLicense")]
        private static extern int InternalAskTrialLicense(LicenseStorage p_storage, TrialLicenseExpiredCallback p_callback);

        [DllImport(LIBRARY_FILE_NAME, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LSLicenseHDCC_GetTrialDaysRemaining")]
        private static extern int InternalGetTrialDaysRemaining(LicenseStorage p_storage, out UInt32 p_trialDays);

        [DllImport(LIBRARY_FILE_NAME, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LSLicenseHDCC_SetLicenseServer")]
        private static extern int InternalSetLicenseServer(LicenseStorage storage, string ipServer, ushort portServer);

        [DllImport(LIBRARY_FILE_NAME, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LSLicenseHDCC_DropLeaseToServer")]
        private static extern int InternalDropLeaseToServer();

        [DllImport(LIBRARY_FILE_NAME, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LSLicenseHDCC_GetTOTP")]
        private static extern int InternalGetTOTP(string p_service, IntPtr p_signature);

        [DllImport(LIBRARY_FILE_NAME, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LSLicenseHDCC_GenerateModuleSignature")]
        private static extern int InternalGenerateModuleSignature(string p_module, IntPtr p_signature);

        [DllImport(LIBRARY_FILE_NAME, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LSLicenseHDCC_CheckModuleSignature")]
        private static extern int InternalCheckModuleSignature(string p_module, string p_signature);  

        #endregion dll imports

        #region license control
        /// <summary>
        /// The native library calls this on expiry. It starts a new thread for the user callback so
        /// the native call returns without waiting for it. With no callback registered it does
        /// nothing.
        /// </summary>
        static void LicenseExpired()
        {
            if (m_licenseExpired != null)
            {
                Thread licenseExpiredWork = null;
                // The method group binds to the delegate instance stored at this moment, so a
                // later Init does not change what this thread runs.
                licenseExpiredWork = new Thread(m_licenseExpired.Invoke);
                licenseExpiredWork.Start();
            }
        }
        public override int Init(LicenseMode p_licenseMode, LicenseExpiredCallback p_callback)
        {
            // Stored before InternalInit so that an expiry raised during initialisation already
            // finds the caller's callback.
            m_licenseExpired = p_callback;
            // LicenseExpired is converted here to the native callback delegate type.
            return InternalInit(p_licenseMode, LicenseExpired);
        }

        public override int LoadConfiguration(out LicenseSettings p_settings)
        {
            return InternalLoadConfiguration(out p_settings);
        }

        public override void Release()
        {
            InternalRelease();
        }

        public override void LicenseErrorCodeToUserMessage(int p_errorCode, out string p_message)
        {
            // 512 bytes hold 256 UTF-16 characters including the terminator. PtrToStringUni copies
            // up to the first null, and the buffer is freed right after that copy.
            IntPtr pMessage = Marshal.AllocHGlobal(512);
            InternalLicenseErrorCodeToUserMessage(p_errorCode, pMessage);
            p_message = Marshal.PtrToStringUni(pMessage);
            Marshal.FreeHGlobal(pMessage);
        }

        public override bool ControlLibraryChecksum()
        {
            // The result comes entirely from this call, given "LSLicenseHDCC.dll" and the stored
            // 64-digit value.
            return GARTATRO.CheckSum.ControlModuleChecksum(LIBRARY_FILE_NAME + ".dll", m_KeySHA256);
        }

        public override LicenseMode GetLicenseMode()
        {
            return InternalGetLicenseMode();
        }

        public override int CheckLicense(out LicenseReturn p_rc, out LicenseDefinition p_licenseDefinition)
        {
            // Both out structures are filled by the native side and passed back unchanged with its
            // return code.
            return InternalCheckLicense(out p_rc, out p_licenseDefinition);
        }
        /// <summary>
        /// Completion handler passed to the native asynchronous check. It packs the error code,
        /// result, definition and the callback stored at this moment into a CheckLicenseWork. If a
        /// callback is stored, it runs that object's Work on a new thread.
        /// </summary>
        static void CheckLicenseCallbackFunction(int p_errorCode, LicenseReturn p_rc, LicenseDefinition p_licenseDefinition)
        {
            CheckLicenseWork checkLicenseWork = new CheckLicenseWork(p_errorCode, p_rc, p_licenseDefinition, m_checkLicenseCallback);

            if (m_checkLicenseCallback != null)
            {
                // The worker gets a snapshot of the values, so the native thread can return at
                // once.
                Thread checkLicenseCallbackWork = new Thread(checkLicenseWork.Work);
                checkLicenseCallbackWork.Start();
            }
        }
        public override int CheckLicenseAsync(CheckLicenseCallback p_callback)
        {
            // Stored before the native call so that a completion arriving quickly still sees this
            // callback.
            m_checkLicenseCallback = p_callback;
            return InternalCheckLicenseAsync(CheckLicenseCallbackFunction);
        }

        public override int GetFeatureList(out string p_featureList)
        {
            // Same 256-character buffer pattern. The text is copied and the buffer freed before rv
            // is returned, whether or not rv signals success.
            IntPtr pFList = Marshal.AllocHGlobal(512);
            int rv = InternalGetFeatureList(pFList);
            p_featureList = Marshal.PtrToStringUni(pFList);
            Marshal.FreeHGlobal(pFList);
            return rv;
        }

        public override int VerifyGenuineOnline()
        {
            return InternalVerifyGenuineOnline();
        }

        public override int SaveProductKey(LicenseStorage p_storage, String p_productKey)
        {
            int rv = InternalSaveProductKey(p_storage, p_productKey);
            return rv;
        }

        public override int GetProductKey(out String p_productKey)
        {
            // The product key is read through a 512-byte (256-character) buffer and freed once it
            // has been copied into the managed string.
            IntPtr pProductKey = Marshal.AllocHGlobal(512);
            int rv = InternalGetProductKey(pProductKey);
            p_productKey = Marshal.PtrToStringUni(pProductKey);
            Marshal.FreeHGlobal(pProductKey);
            return rv;
        }

        public override int IsProductKeyValid()
        {
            return InternalIsProductKeyValid();
        }

        public override int ActivateLicense()
        {
            int rv = InternalActivateLicense();
            return rv;
        }

        public override int ActivationRequestToFile(String p_requestFile)
        {
            int rv = InternalActivationRequestToFile(p_requestFile);
            return rv;
        }

        public override int ActivateFromFile(String p_activationFile)
        {
            int rv = InternalActivateFromFile(p_activationFile);
            return rv;
        }

        public override int DeactivateLicense(bool p_eraseProductKey)
        {
            int rv = InternalDeactivateLicense(p_eraseProductKey);
            return rv;
        }

        public override int DeactivateLicenseRequestToFile(String p_requestFile, bool p_eraseProductKey)
        {
            IntPtr pComputerName = Marshal.AllocHGlobal(512);
            int rv = InternalDeactivateLicenseRequestToFile(p_requestFile, p_eraseProductKey);
            Marshal.FreeHGlobal(pComputerName);
            return rv;
        }

        public override int GetExtraData(out LicenseInstallationMode p_installationMode, out String p_computerName, out String p_userName)
        {
            // Two separate 512-byte buffers, one per name. Each is freed right after its own copy,
            // and the installation mode comes back directly through the out parameter.
            IntPtr pComputerName = Marshal.AllocHGlobal(512);
            IntPtr pUserName = Marshal.AllocHGlobal(512);
            int rv = InternalGetExtraData(out p_installationMode, pComputerName, pUserName);
            p_computerName = Marshal.PtrToStringUni(pComputerName);
            Marshal.FreeHGlobal(pComputerName);
            p_userName = Marshal.PtrToStringUni(pUserName);
            Marshal.FreeHGlobal(pUserName);
            return rv;
        }

        // Trial MANAGEMENT
        private static void CallTrialLicenseExpiredCallback()
        {
            // Reads the reason that TrialLicenseExpired stored in a static field, because a
            // ThreadStart target takes no arguments.
            if (m_trialLicenseExpired != null)
            {
                m_trialLicenseExpired(m_trialExpiredReason);
            }
        }

        /// <summary>
        /// Native trial-expiry entry. It saves the reason first so the thread started next can read
        /// it. That thread is started only when a callback is registered.
        /// </summary>
        private static void TrialLicenseExpired(TrialExpiredReason reason)
        {
            m_trialExpiredReason = reason;
            if (m_trialLicenseExpired != null)
            {
                Thread trialLicenseExpiredWork = new Thread(CallTrialLicenseExpiredCallback);
                trialLicenseExpiredWork.Start();
            }
        }

        public override int AskTrialLicense(LicenseStorage p_storage, TrialLicenseExpiredCallback p_callback, out UInt32 p_trialDays)
        {
            // Registered before the native request, so an expiry raised by that request reaches
            // this callback.
            m_trialLicenseExpired = p_callback;
            // Zeroed first so that every path returns a defined day count, including the early
            // return.
            p_trialDays = 0;
            int rv = InternalAskTrialLicense(p_storage, TrialLicenseExpired);
            // Only a result of 1 goes on to query the remaining days, and rv is then replaced by
            // the query's own result. For example, if the request returns 1 and the query returns
            // 1 with 14 days, the method returns 1 and p_trialDays is 14. If the request returns
            // 0, the method returns 0 and p_trialDays stays 0.
            if (rv == 1)
            {
                rv = InternalGetTrialDaysRemaining(p_storage, out p_trialDays);
            }
            else
            {
                return rv;
            }
            return rv;
        }

        public override int SetLicenseServer(LicenseStorage p_storage, string p_ipServer, ushort p_portServer)
        {
            // The server address goes out as a UTF-16 string and the port as an unsigned 16-bit
            // value, from 0 to 65535.
            return InternalSetLicenseServer(p_storage, p_ipServer, p_portServer);
        }

        public override int DropLeaseToServer()
        {
            // Pure pass-through. The native return code is the only result.
            return InternalDropLeaseToServer();
        }

        public override int GetTOTP(string p_service, out string p_signature)
        {
            // 128 bytes fit 64 UTF-16 characters including the terminator. That is a smaller limit
            // than the 512-byte buffers used elsewhere.
            IntPtr pTOTP = Marshal.AllocHGlobal(128);
            int rv = InternalGetTOTP(p_service, pTOTP);
            p_signature = Marshal.PtrToStringUni(pTOTP);
            Marshal.FreeHGlobal(pTOTP);
            return rv;
        }

        public override int GenerateModuleSignature(string p_module, out string p_signature)
        {
            // 192 bytes fit 96 UTF-16 characters including the terminator. The result is copied
            // before the buffer is freed.
            IntPtr pSignature = Marshal.AllocHGlobal(192);
            int rv = InternalGenerateModuleSignature(p_module, pSignature);
            p_signature = Marshal.PtrToStringUni(pSignature);
            Marshal.FreeHGlobal(pSignature);
            return rv;
        }

        public override int CheckModuleSignature(string p_module, string p_signature)
        {
            // Both strings are marshalled in as UTF-16, and the native code alone decides whether
            // the signature matches the module.
            return InternalCheckModuleSignature(p_module, p_signature);
        }
        #endregion license control
    }
}

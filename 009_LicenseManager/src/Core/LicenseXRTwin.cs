using System;
using System.Runtime.InteropServices;
using System.Threading;

using static LicenseManager.Core.LicenseBase;

namespace LicenseManager.Core
{
    /// <summary>
    /// LicenseXRTwin specific implementation
    /// </summary>
    internal class LicenseXRTwin : LicenseBase
    {
        /// <summary>
        /// Expected SHA-256 of the native library, compared in ControlLibraryChecksum; it must be
        /// updated whenever the library binary changes.
        /// </summary>
        private static readonly string m_KeySHA256 = "e3bddfeb2defcc8ca03318c9f856bb32eab85e03b27bf04ac6d8ec5db0bc4894";
        public override LicenseName License { get; } = LicenseName.XRTwin;

        #region Native functions

        /// <summary>
        /// Every import uses Cdecl and Unicode, so string arguments and the output buffers read
        /// back with PtrToStringUni are UTF-16.
        /// </summary>
        [DllImport("LSLicenseXRTwin", EntryPoint = "LSLicenseXRTwin_Init", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = false, PreserveSig = true)]
        private static extern int InternalInit(LicenseMode licenseMode, LicenseExpiredCallbackInternal callback);
        [DllImport("LSLicenseXRTwin", EntryPoint = "LSLicenseXRTwin_LoadConfiguration", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = false, PreserveSig = true)]
        private static extern int InternalLoadConfiguration(out LicenseSettings p_settings);
        [DllImport("LSLicenseXRTwin", EntryPoint = "LSLicenseXRTwin_Release", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = false, PreserveSig = true)]
        private static extern void InternalRelease();
        [DllImport("LSLicenseXRTwin", EntryPoint = "LSLicenseXRTwin_LicenseErrorCodeToUserMessage", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = false, PreserveSig = true)]
        private static extern void InternalLicenseErrorCodeToUserMessage(int p_errorCode, IntPtr p_message);
        [DllImport("LSLicenseXRTwin", EntryPoint = "LSLicenseXRTwin_GetLicenseMode", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = false, PreserveSig = true)]
        private static extern LicenseMode InternalGetLicenseMode();
        [DllImport("LSLicenseXRTwin", EntryPoint = "LSLicenseXRTwin_CheckLicense", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = false, PreserveSig = true)]
        private static extern int InternalCheckLicense(out LicenseReturn p_rc, out LicenseDefinition p_licenseDefinition);
        /// <summary>
        /// The async check passes a delegate to native code; the same delegate-lifetime rule as for
        /// Init applies.
        /// </summary>
        [DllImport("LSLicenseXRTwin", EntryPoint = "LSLicenseXRTwin_CheckLicenseAsync", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = false, PreserveSig = true)]
        private static extern int InternalCheckLicenseAsync(CheckLicenseCallbackInternal callback); [DllImport("LSLicenseXRTwin", EntryPoint = "LSLicenseXRTwin_GetFeatureList", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = false, PreserveSig = true)]
        private static extern int InternalGetFeatureList(IntPtr featureList);
        [DllImport("LSLicenseXRTwin", EntryPoint = "LSLicenseXRTwin_VerifyGenuineOnline", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = false, PreserveSig = true)]
        private static extern int InternalVerifyGenuineOnline();
        [DllImport("LSLicenseXRTwin", EntryPoint = "LSLicenseXRTwin_SaveProductKey", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = false, PreserveSig = true)]
        private static extern int InternalSaveProductKey(LicenseStorage storage, string productKey);
        [DllImport("LSLicenseXRTwin", EntryPoint = "LSLicenseXRTwin_GetProductKey", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = false, PreserveSig = true)]
        private static extern int InternalGetProductKey(IntPtr productKey);
        [DllImport("LSLicenseXRTwin", EntryPoint = "LSLicenseXRTwin_IsProductKeyValid", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = false, PreserveSig = true)]
        private static extern int InternalIsProductKeyValid();
        [DllImport("LSLicenseXRTwin", EntryPoint = "LSLicenseXRTwin_ActivateLicense", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = false, PreserveSig = true)]
        private static extern int InternalActivateLicense();
        [DllImport("LSLicenseXRTwin", EntryPoint = "LSLicenseXRTwin_ActivationRequestToFile", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = false, PreserveSig = true)]
        private static extern int InternalActivationRequestToFile(string requestFile);
        [DllImport("LSLicenseXRTwin", EntryPoint = "LSLicenseXRTwin_ActivateFromFile", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = false, PreserveSig = true)]
        private static extern int InternalActivateFromFile(string activationFile);
        /// <summary>
        /// The bool is marshalled as one byte to match a native one-byte bool; the default
        /// four-byte marshalling would not match.
        /// </summary>
        [DllImport("LSLicenseXRTwin", EntryPoint = "LSLicenseXRTwin_DeactivateLicense", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = false, PreserveSig = true)]
        private static extern int InternalDeactivateLicense([MarshalAs(UnmanagedType.I1)] bool eraseProductKey);
        [DllImport("LSLicenseXRTwin", EntryPoint = "LSLicenseXRTwin_DeactivateLicenseRequestToFile", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = false, PreserveSig = true)]
        private static extern int InternalDeactivateLicenseRequestToFile(string requestFile,
                                                [MarshalAs(UnmanagedType.I1)] bool eraseProductKey);
        /// <summary>
        /// Both name buffers are caller-allocated; the native side writes into them without being
        /// told their size.
        /// </summary>
        [DllImport("LSLicenseXRTwin", EntryPoint = "LSLicenseXRTwin_GetExtraData", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = false, PreserveSig = true)]
        private static extern int InternalGetExtraData(out LicenseInstallationMode installationMode, IntPtr computerName,
                                                       IntPtr userName);
        [DllImport("LSLicenseXRTwin", EntryPoint = "LSLicenseXRTwin_AskTrialLicense", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = false, PreserveSig = true)]
        private static extern int InternalAskTrialLicense(LicenseStorage p_storage, TrialLicenseExpiredCallback p_callback);
        [DllImport("LSLicenseXRTwin", EntryPoint = "LSLicenseXRTwin_GetTrialDaysRemaining", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = false, PreserveSig = true)]
        private static extern int InternalGetTrialDaysRemaining(LicenseStorage p_storage, out uint p_trialDays);
        [DllImport("LSLicenseXRTwin", EntryPoint = "LSLicenseXRTwin_SetLicenseServer", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = false, PreserveSig = true)]
        private static extern int InternalSetLicenseServer(LicenseStorage storage, string ipServer, ushort portServer);
        [DllImport("LSLicenseXRTwin", EntryPoint = "LSLicenseXRTwin_DropLeaseToServer", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = false, PreserveSig = true)]
        private static extern int InternalDropLeaseToServer();

        /// <summary>
        /// The signature buffer is only 128 bytes here, which holds at most 63 UTF-16 characters
        /// plus terminator.
        /// </summary>
        [DllImport("LSLicenseXRTwin", EntryPoint = "LSLicenseXRTwin_GetTOTP", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = false, PreserveSig = true)]
        private static extern int InternalGetTOTP(string p_service, IntPtr p_signature);

        [DllImport("LSLicenseXRTwin", EntryPoint = "LSLicenseXRTwin_GenerateModuleSignature", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = false, PreserveSig = true)]
        private static extern int InternalGenerateModuleSignature(string p_module, IntPtr p_signature);

        [DllImport("LSLicenseXRTwin", EntryPoint = "LSLicenseXRTwin_CheckModuleSignature", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, ExactSpelling = false, PreserveSig = true)]
        private static extern int InternalCheckModuleSignature(string p_module, string p_signature);
        #endregion Native functions

        #region Public

        /// <summary>
        /// Secured way to call expired ( because the license has expired ) callback
        /// </summary>
        private static void LicenseExpired()
        {
            // Runs on the native library's calling thread; the user callback is pushed to a new
            // thread so user code never blocks or throws into native code.
            if (m_licenseExpired != null)
            {
                Thread t = null;

                // Start a new thread to secure the call
                t = new Thread(m_licenseExpired.Invoke);
                t.Start();
            }
        }

        /// <summary>
        /// Performs product initialization
        /// </summary>
        /// <param name="p_licenseMode">License mode</param>
        /// <param name="p_callback">Callback will be called when grace period is exceeded ( only for server mode )</param>
        /// <returns>0 if a problem occurs when calling native method. Otherwise, the result of the function</returns>
        public override int Init(LicenseMode p_licenseMode, LicenseExpiredCallback p_callback)
        {
            // The callback is stored before native init so that an expiry raised during or right
            // after InternalInit finds it set.
            m_licenseExpired = p_callback;
            // The method group is turned into a delegate that is not stored, so the garbage
            // collector may collect it while native code still holds the pointer.
            return InternalInit(p_licenseMode, LicenseExpired);
        }

        /// <summary>
        /// Function to load some settings for this product
        /// </summary>
        /// <param name="p_settings">Read settings</param>
        /// <returns> An enum value into int. </returns>
        public override int LoadConfiguration(out LicenseSettings p_settings)
        {
            return InternalLoadConfiguration(out p_settings);
        }

        /// <summary>
        /// Release all produt objects
        /// </summary>
        public override void Release()
        {
            InternalRelease();
        }

        /// <summary>
        /// Gets the user's message associated with input error code
        /// </summary>
        /// <param name="p_errorCode">Error code</param>
        /// <param name="p_message">Output message</param>
        public override void LicenseErrorCodeToUserMessage(int p_errorCode, out string p_message)
        {
            // 512 bytes holds at most 255 UTF-16 characters plus terminator; the native call gets
            // no length, so a longer message would overrun the buffer.
            var nativeBuffer = Marshal.AllocHGlobal(512);
            InternalLicenseErrorCodeToUserMessage(p_errorCode, nativeBuffer);
            // The text is copied into a managed string before the buffer is freed; reversing these
            // two lines would read freed memory.
            p_message = Marshal.PtrToStringUni(nativeBuffer);
            Marshal.FreeHGlobal(nativeBuffer);
        }

        /// <summary>
        /// Checks the native library's Checksum
        /// </summary>
        public override bool ControlLibraryChecksum()
        {
            // Returns false if the library file on disk does not hash to m_KeySHA256.
            return GARTATRO.CheckSum.ControlModuleChecksum("LSLicenseXRTwin.dll", m_KeySHA256);
        }

        /// <summary>
        /// Gets the license mode
        /// </summary>
        /// <returns></returns>
        public override LicenseMode GetLicenseMode()
        {
            return InternalGetLicenseMode();
        }

        /// <summary>
        /// Check the license for this product
        /// </summary>
        /// <param name="p_rc">Result</param>
        /// <param name="p_licenseDefinition">Result</param>
        /// <returns> An enum value into int. </returns>
        public override int CheckLicense(out LicenseReturn p_rc, out LicenseDefinition p_licenseDefinition)
        {
            return InternalCheckLicense(out p_rc, out p_licenseDefinition);
        }

        /// <summary>
        /// Check license callback - only for server mode
        /// </summary>
        /// <param name="p_errorCode">Error code</param>
        /// <param name="p_rc">Result</param>
        private static void CheckLicenseCallbackFunction(int p_errorCode, LicenseReturn p_rc,
                                                  LicenseDefinition p_licenseDefinition)
        {
            // The work object captures the callback now, so a later CheckLicenseAsync that
            // replaces m_checkLicenseCallback does not affect this result.
            CheckLicenseWork th = new CheckLicenseWork(p_errorCode, p_rc, p_licenseDefinition, m_checkLicenseCallback);

            // With no callback registered, the result is dropped; the work object is built but
            // never run.
            if (m_checkLicenseCallback != null)
            {
                Thread t = new Thread(th.Work);
                t.Start();
            }
        }

        /// <summary>
        /// Check the license for this product - Only for server mode
        /// </summary>
        /// <param name="p_callback">Callback called with the result</param>
        /// <returns>0 if a problem occurs when calling native method. Otherwise, the result of the function</returns>
        public override int CheckLicenseAsync(CheckLicenseCallback p_callback)
        {
            // Only one callback is kept, so overlapping async checks all report to the most
            // recently registered one.
            m_checkLicenseCallback = p_callback;
            return InternalCheckLicenseAsync(CheckLicenseCallbackFunction);
        }

        /// <summary>
        /// Gets the module's feature list
        /// </summary>
        /// <param name="p_featureList">The list of modules</param>
        /// <returns></returns>
        public override int GetFeatureList(out string p_featureList)
        {
            // Same 512-byte limit as the error message: a feature list longer than 255 characters
            // does not fit.
            var nativeBuffer = Marshal.AllocHGlobal(512);
            int result = InternalGetFeatureList(nativeBuffer);
            // The buffer is read even when result signals failure, so p_featureList may be empty
            // or hold whatever was in the uninitialised buffer.
            p_featureList = Marshal.PtrToStringUni(nativeBuffer);

            Marshal.FreeHGlobal(nativeBuffer);
            return result;
        }

        /// <summary>
        /// Verify product is genuine by company servers - This function is mandatory for GenuineLand experience
        /// </summary>
        /// <returns>An enum value into int. </returns>
        public override int VerifyGenuineOnline()
        {
            return InternalVerifyGenuineOnline();
        }

        /// <summary>
        /// Save product's key to input storage
        /// </summary>
        /// <param name="p_storage">Storage</param>
        /// <param name="p_productKey">Product key</param>
        /// <returns>An enum value into int. </returns>
        public override int SaveProductKey(LicenseStorage p_storage, string p_productKey)
        {
            int result = InternalSaveProductKey(p_storage, p_productKey);

            return result;
        }

        /// <summary>
        /// gets product's key to input storage
        /// </summary>
        /// <param name="p_productKey">Product key</param>
        /// <returns>An enum value into int. </returns>
        public override int GetProductKey(out string p_productKey)
        {
            // Same 512-byte buffer convention; the output is read regardless of the result code.
            var nativeBuffer = Marshal.AllocHGlobal(512);
            int result = InternalGetProductKey(nativeBuffer);

            p_productKey = Marshal.PtrToStringUni(nativeBuffer);

            Marshal.FreeHGlobal(nativeBuffer);
            return result;
        }

        /// <summary>
        /// Gets if product key is valid (without activating)
        /// </summary>
        /// <returns>An enum value into int. </returns>
        public override int IsProductKeyValid()
        {
            return InternalIsProductKeyValid();
        }

        /// <summary>
        /// Legacy activation based on product key request
        /// </summary>
        /// <returns>An enum value into int. </returns>
        public override int ActivateLicense()
        {
            int result = InternalActivateLicense();

            return result;
        }

        /// <summary>
        /// Creates a request for license servers (ask for a full license based on hardware or user)
        /// </summary>
        /// <param name="p_requestFile">File with request</param>
        /// <returns>An enum value into int. </returns>
        public override int ActivationRequestToFile(string p_requestFile)
        {
            int result = InternalActivationRequestToFile(p_requestFile);

            return result;
        }

        /// <summary>
        /// Activate license from activation file sent by license servers
        /// </summary>
        /// <param name="p_activationFile">Activation file sent by license servers</param>
        /// <returns>An enum value into int. </returns>
        public override int ActivateFromFile(string p_activationFile)
        {
            int result = InternalActivateFromFile(p_activationFile);

            return result;
        }

        /// <summary>
        /// Legacy feature. Deativate the license on license servers
        /// </summary>
        /// <param name="p_eraseProductKey">Indicates if the product key has to be erased after deactivation</param>
        /// <returns>An enum value into int. </returns>
        public override int DeactivateLicense(bool p_eraseProductKey)
        {
            int result = InternalDeactivateLicense(p_eraseProductKey);

            return result;
        }

        /// <summary>
        /// Creates a request for license servers (ask to deactivate a full license)
        /// </summary>
        /// <param name="p_requestFile">File with request</param>
        /// <param name="p_eraseProductKey">Indicates if the product key has to be erased after deactivation</param>
        /// <returns>An enum value into int. </returns>
        public override int DeactivateLicenseRequestToFile(string p_requestFile, bool p_eraseProductKey)
        {
            // This buffer is never passed to the native call; it is only allocated and freed.
            var nativeBuffer = Marshal.AllocHGlobal(512);

            int result = InternalDeactivateLicenseRequestToFile(p_requestFile, p_eraseProductKey);

            Marshal.FreeHGlobal(nativeBuffer);

            return result;
        }

        /// <summary>
        /// Gets some extra information about license
        /// </summary>
        /// <param name="p_installationMode">Installation for license</param>
        /// <param name="p_computerName">Name of computer for license</param>
        /// <param name="p_userName">Name of user for license</param>
        /// <returns>An enum value into int. </returns>
        public override int GetExtraData(out LicenseInstallationMode p_installationMode, out string p_computerName,
                                         out string p_userName)
        {
            // Each buffer holds at most 255 UTF-16 characters plus terminator.
            IntPtr computerNameBuffer = Marshal.AllocHGlobal(512);
            IntPtr userNameBuffer = Marshal.AllocHGlobal(512);

            int result = InternalGetExtraData(out p_installationMode, computerNameBuffer, userNameBuffer);

            // Each string is copied out before its own buffer is freed.
            p_computerName = Marshal.PtrToStringUni(computerNameBuffer);
            Marshal.FreeHGlobal(computerNameBuffer);

            p_userName = Marshal.PtrToStringUni(userNameBuffer);
            Marshal.FreeHGlobal(userNameBuffer);

            return result;
        }

        /// <summary>
        /// Secured way to call callback for trial license expired
        /// </summary>
        private static void CallTrialLicenseExpiredCallback()
        {
            // The reason comes from a static field set by TrialLicenseExpired, so two quick
            // expiries can both report the later reason.
            if (m_trialLicenseExpired != null)
                m_trialLicenseExpired(m_trialExpiredReason);
        }

        /// <summary>
        /// Callback internal for trial license expired
        /// </summary>
        private static void TrialLicenseExpired(TrialExpiredReason reason)
        {
            // Stored in a static field because a Thread start delegate takes no argument.
            m_trialExpiredReason = reason;
            if (m_trialLicenseExpired != null)
            {
                Thread t = null;
                t = new Thread(CallTrialLicenseExpiredCallback);
                t.Start();
            }
        }

        /// <summary>
        /// Enable trial mode
        /// </summary>
        /// <param name="p_storage">Storage</param>
        /// <param name="p_callback">Callback after remaing days &lt; 0</param>
        /// <param name="p_trialDays">Returns days remaing for trial</param>
        /// <returns>An enum value into int. </returns>
        public override int AskTrialLicense(LicenseStorage p_storage, TrialLicenseExpiredCallback p_callback, out uint p_trialDays)
        {
            // As with Init, the callback must be set before the native call that may fire it.
            m_trialLicenseExpired = p_callback;
            // Assigned first so the out parameter is defined on the early-return path.
            p_trialDays = 0;

            // The internal callback delegate is created only for this call and not stored, like
            // the one passed in Init.
            int result = InternalAskTrialLicense(p_storage, TrialLicenseExpired);

            // Only a result of 1 counts as success here; the remaining days are then read, and
            // that call's code becomes the return value.
            if (result == 1)
                result = InternalGetTrialDaysRemaining(p_storage, out p_trialDays);
            else
                return result;
            return result;
        }
        public override int SetLicenseServer(LicenseStorage p_storage, string p_ipServer, ushort p_portServer)
        {
            return InternalSetLicenseServer(p_storage, p_ipServer, p_portServer);
        }

        public override int DropLeaseToServer()
        {
            return InternalDropLeaseToServer();
        }

        public override int GetTOTP(string p_service, out string p_signature)
        {
            // 128 bytes: at most 63 UTF-16 characters plus terminator.
            IntPtr nativeSignature = Marshal.AllocHGlobal(128);
            int result = InternalGetTOTP(p_service, nativeSignature);
            p_signature = Marshal.PtrToStringUni(nativeSignature);
            Marshal.FreeHGlobal(nativeSignature);
            return result;
        }

        public override int GenerateModuleSignature(string p_module, out string p_signature)
        {
            // 192 bytes: at most 95 UTF-16 characters plus terminator.
            IntPtr nativeSignature = Marshal.AllocHGlobal(192);
            int result = InternalGenerateModuleSignature(p_module, nativeSignature);
            p_signature = Marshal.PtrToStringUni(nativeSignature);
            Marshal.FreeHGlobal(nativeSignature);
            return result;
        }

        public override int CheckModuleSignature(string p_module, string p_signature)
        {
            return InternalCheckModuleSignature(p_module, p_signature);
        }
        #endregion Public
    }
}

/*
 * Exposes the Mocap product's licensing operations by forwarding each call to a matching export of
 * the native LSLicenseMocap library through P/Invoke, using Cdecl calls and UTF-16 strings. Most
 * public overrides pass their arguments straight through and return the native integer code
 * unchanged. Those that return text allocate an unmanaged buffer, let the native side fill it,
 * copy it into a managed string and free it. Native callbacks land on private static methods,
 * which hand the event to the delegate stored by Init, CheckLicenseAsync or AskTrialLicense and
 * run it on a new thread. Because those stored delegates are static, a later registration replaces
 * the earlier one for every instance.
 */
using System;
using System.Runtime.InteropServices;

namespace LicenseManager.Core
{
    /// <summary>
    /// Binds the LicenseBase contract to the native library; every extern below names
    /// LSLicenseMocap and an entry point prefixed with LSLicenseMocap_.
    /// </summary>
    internal class LicenseMocap : LicenseBase
    {
        /// <summary>
        /// Reports this implementation as the Mocap license; the value is fixed at construction and
        /// has no setter.
        /// </summary>
        public override LicenseName License { get; } = LicenseName.Mocap;
        /// <summary>
        /// Hex string handed to the checksum routine in ControlLibraryChecksum together with the
        /// DLL file name; that method is the only reader of this field.
        /// </summary>
        private static readonly string m_KeySHA256 =
           "2a45e28ad5d14e4c7a9a2fa0376baa1d97cf3b9a766a003970485e803f674f52";

        #region LSLicenseMocap DLL
        //*********************************************************************************************
        // Unity Access
        //*********************************************************************************************

        //-------------------------------------------------------------------------------------
        // Init the license manager
        [DllImport("LSLicenseMocap", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "LSLicenseMocap_Init")]
        private static extern int InternalInit(LicenseMode licenseMode,
                                                               LicenseExpiredCallbackInternal callback);
        /// <summary>
        /// The out struct is passed as a pointer that the native side writes through, so
        /// LicenseSettings has to keep the field layout the library expects.
        /// </summary>
        [DllImport("LSLicenseMocap", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "LSLicenseMocap_LoadConfiguration")]
        private static extern int InternalLoadConfiguration(out LicenseSettings p_settings);

        // Release the license manager
        [DllImport("LSLicenseMocap", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "LSLicenseMocap_Release")]
        private static extern void InternalRelease();

        // Give a user message depending on the license error code
        [DllImport("LSLicenseMocap", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "LSLicenseMocap_LicenseErrorCodeToUserMessage")]
        private static extern void InternalLicenseErrorCodeToUserMessage(int p_errorCode, System.IntPtr p_message);

        //-------------------------------------------------------------------------------------
        // Get the detected license mode
        [DllImport("LSLicenseMocap", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "LSLicenseMocap_GetLicenseMode")]
        private static extern LicenseMode InternalGetLicenseMode();

        // Request the license process
        [DllImport("LSLicenseMocap", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "LSLicenseMocap_CheckLicense")]
        private static extern int InternalCheckLicense(out LicenseReturn p_rc,
                                                                     out LicenseDefinition p_licenseDefinition);

        // Request the license process (Asynchronous)
        [DllImport("LSLicenseMocap", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "LSLicenseMocap_CheckLicenseAsync")]
        private static extern int InternalCheckLicenseAsync(CheckLicenseCallbackInternal p_callback);

        //-------------------------------------------------------------------------------------
        // Get the feature list
        [DllImport("LSLicenseMocap", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "LSLicenseMocap_GetFeatureList")]
        private static extern int InternalGetFeatureList(IntPtr featureList);

        //-------------------------------------------------------------------------------------
        // Genuine verification
        [DllImport("LSLicenseMocap", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode,
         EntryPoint = "LSLicenseMocap_VerifyGenuineOnline")]
        private static extern int InternalVerifyGenuineOnline();

        //-------------------------------------------------------------------------------------
        // Save a license key to registry
        [DllImport("LSLicenseMocap", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode,
         EntryPoint = "LSLicenseMocap_SaveProductKey")]
        private static extern int InternalSaveProductKey(LicenseStorage storage, string productKey);

        // Get the license key from registry
        [DllImport("LSLicenseMocap", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode,
         EntryPoint = "LSLicenseMocap_GetProductKey")]
        private static extern int InternalGetProductKey(IntPtr productKey);

        // Is product key valid
        [DllImport("LSLicenseMocap", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode,
         EntryPoint = "LSLicenseMocap_IsProductKeyValid")]
        private static extern int InternalIsProductKeyValid();

        //-------------------------------------------------------------------------------------
        // Activate a license online via an Internet connection
        [DllImport("LSLicenseMocap", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode,
         EntryPoint = "LSLicenseMocap_ActivateLicense")]
        private static extern int InternalActivateLicense();

        // Generate an activation request file (for a computer without an Internet connection)
        [DllImport("LSLicenseMocap", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode,
         EntryPoint = "LSLicenseMocap_ActivationRequestToFile")]
        private static extern int InternalActivationRequestToFile(string requestFile);

        // Generate an activation file from an activation request file (for a computer without an Internet connection)
        [DllImport("LSLicenseMocap", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode,
         EntryPoint = "LSLicenseMocap_ActivateFromFile")]
        private static extern int InternalActivateFromFile(string activationFile);

        // Deactivate the product key from the current computer
        [DllImport("LSLicenseMocap", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode,
         EntryPoint = "LSLicenseMocap_DeactivateLicense")]
        private static extern int InternalDeactivateLicense([MarshalAs(UnmanagedType.I1)] bool eraseProductKey);

        // Generate a deactivation file (for a computer without an Internet connection)
        [DllImport("LSLicenseMocap", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode,
         EntryPoint = "LSLicenseMocap_DeactivateLicenseRequestToFile")]
        private static extern int InternalDeactivateLicenseRequestToFile(string requestFile,
            [MarshalAs(UnmanagedType.I1)] bool eraseProductKey);

        //-------------------------------------------------------------------------------------
        // Get the last installation mode and the last computer name
        [DllImport("LSLicenseMocap", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode,
         EntryPoint = "LSLicenseMocap_GetExtraData")]
        private static extern int InternalGetExtraData(out LicenseInstallationMode installationMode,
                                                                   IntPtr computerName,
                                                                   IntPtr userName);

        //-------------------------------------------------------------------------------------
        // Demo feature

        // Demo license
        private static void LicenseExpired()
        {
            // Native code calls this relay when the license expires; if Init stored no delegate,
            // the notification is dropped.
            if (m_licenseExpired != null)
            {
                System.Threading.Thread thread = null;
                // The stored delegate runs on a fresh thread, so the native caller returns at once
                // instead of waiting on user code; the handler must not assume it runs on the
                // thread that called Init.
                thread = new System.Threading.Thread(m_licenseExpired.Invoke);
                thread.Start();
            }
        }

        // Initialise the license manager
        public override int Init(LicenseMode p_licenseMode, LicenseExpiredCallback p_callback)
        {
            // The field is set before the native Init receives the LicenseExpired relay, which
            // reads it.
            m_licenseExpired = p_callback;
            // The native side receives the private static relay, not the caller's delegate; the
            // native return code is passed back as is.
            return InternalInit(p_licenseMode, LicenseExpired);
        }

        public override int LoadConfiguration(out LicenseSettings p_settings)
        {
            // p_settings holds whatever the native call wrote, and the code is returned without
            // interpretation.
            int rc = InternalLoadConfiguration(out p_settings);

            return (rc);
        }

        // Release the license manager (free memory, ...)
        public override void Release()
        {
            // Nothing is returned, so a failure inside the native release is not reported to the
            // caller.
            InternalRelease();
        }

        // Give a user message depending on the license error code
        public override void LicenseErrorCodeToUserMessage(int p_errorCode, out string p_message)
        {
            // 512 bytes hold 256 UTF-16 code units, so the message can be at most 255 characters
            // plus its terminating null.
            IntPtr messagePtr = Marshal.AllocHGlobal(512);
            InternalLicenseErrorCodeToUserMessage(p_errorCode, messagePtr);

            // Reads UTF-16 up to the first null; the copy has to happen before the buffer is freed
            // on the next line.
            p_message = Marshal.PtrToStringUni(messagePtr);
            Marshal.FreeHGlobal(messagePtr);
        }
        // Control the library checksum
        public override bool ControlLibraryChecksum()
        {
            // Returns the result of GARTATRO.CheckSum.ControlModuleChecksum for the DLL file name
            // and m_KeySHA256.
            return GARTATRO.CheckSum.ControlModuleChecksum("LSLicenseMocap.dll", m_KeySHA256);
        }
        //-------------------------------------------------------------------------------------
        // Get the detected license mode
        public override LicenseMode GetLicenseMode()
        {
            // Returns the mode the native library reports; nothing is cached on the managed side.
            return (InternalGetLicenseMode());
        }

        // Request the license process
        public override int CheckLicense(out LicenseReturn p_rc, out LicenseDefinition p_licenseDefinition)
        {
            // Synchronous check: both out structs are filled by the native call before it returns,
            // and its code is returned unchanged.
            return (InternalCheckLicense(out p_rc, out p_licenseDefinition));
        }

        /// <summary>
        /// Native completion handler for CheckLicenseAsync; it packages the error code, result and
        /// definition with the callback stored at the moment the result arrives.
        /// </summary>
        private static void CheckLicenseCallbackFunction(int p_errorCode, LicenseReturn p_rc,
                                                                            LicenseDefinition p_licenseDefinition)
        {
            // The work object is built even when no callback is stored, but it is only run when
            // one is.
            CheckLicenseWork work = new CheckLicenseWork(p_errorCode, p_rc, p_licenseDefinition, m_checkLicenseCallback);

            if (m_checkLicenseCallback != null)
            {
                // Running work.Work on a new thread lets the native completion return at once; the
                // user callback then runs on a thread created here, not on the caller's.
                System.Threading.Thread thread = new System.Threading.Thread(work.Work);
                thread.Start();
            }
        }


        // Request the license process (Asynchronous)
        public override int CheckLicenseAsync(CheckLicenseCallback p_callback)
        {
            // Set before the async check starts so the completion handler finds it; a second call
            // replaces it for any check still pending.
            m_checkLicenseCallback = p_callback;
            // This integer is only the native code for starting the request; the actual result
            // arrives later through CheckLicenseCallbackFunction.
            return (InternalCheckLicenseAsync(CheckLicenseCallbackFunction));
        }

        // Get the feature list
        public override int GetFeatureList(out string p_featureList)
        {
            // Same 512-byte pattern: room for up to 255 UTF-16 characters of feature list plus the
            // terminator.
            IntPtr featureListPtr = Marshal.AllocHGlobal(512);
            int rc = InternalGetFeatureList(featureListPtr);

            // The buffer is read whatever rc holds, so callers should check rc before relying on
            // p_featureList.
            p_featureList = Marshal.PtrToStringUni(featureListPtr);
            Marshal.FreeHGlobal(featureListPtr);

            return (rc);
        }

        //-------------------------------------------------------------------------------------
        // Genuine verification

        public override int VerifyGenuineOnline()
        {
            // The native code is passed through unchanged; no meaning is attached to it on the
            // managed side.
            int rc = InternalVerifyGenuineOnline();
            return (rc);
        }
        //-------------------------------------------------------------------------------------
        // Save a license key to registry
        public override int SaveProductKey(LicenseStorage p_storage, string p_productKey)
        {
            // With CharSet.Unicode the key string is marshalled as a null-terminated UTF-16
            // string.
            int rc = InternalSaveProductKey(p_storage, p_productKey);
            return (rc);
        }

        // Get the license key from registry
        public override int GetProductKey(out string p_productKey)
        {
            // 512 bytes give room for a key of up to 255 UTF-16 characters plus the terminator.
            IntPtr productKeyPtr = Marshal.AllocHGlobal(512);
            int rc = InternalGetProductKey(productKeyPtr);

            // Copied into a managed string before the buffer is released.
            p_productKey = Marshal.PtrToStringUni(productKeyPtr);
            Marshal.FreeHGlobal(productKeyPtr);

            return (rc);
        }

        // Is product key valid
        public override int IsProductKeyValid()
        {
            // The validity result is the raw native code; its meaning is defined by the library.
            int rc = InternalIsProductKeyValid();
            return (rc);
        }

        //-------------------------------------------------------------------------------------
        // Activate a license online via an Internet connection
        public override int ActivateLicense()
        {
            // The call takes no arguments, so it works only from state already held in the native
            // library.
            int rc = InternalActivateLicense();
            return (rc);
        }

        // Generate an activation request file (for a computer without an Internet connection)
        public override int ActivationRequestToFile(string p_requestFile)
        {
            // The path is marshalled as a UTF-16 string and the native code is returned as is.
            int rc = InternalActivationRequestToFile(p_requestFile);
            return (rc);
        }

        // Generate an activation file from an activation request file (for a computer without an Internet connection)
        public override int ActivateFromFile(string p_activationFile)
        {
            // Same pattern as ActivationRequestToFile: the path goes in as UTF-16 and the code
            // comes back unchanged.
            int rc = InternalActivateFromFile(p_activationFile);
            return (rc);
        }

        // Deactivate the product key from the current computer
        public override int DeactivateLicense(bool p_eraseProductKey)
        {
            // The flag is marshalled as one byte because of UnmanagedType.I1, 1 for true and 0 for
            // false.
            int rc = InternalDeactivateLicense(p_eraseProductKey);
            return (rc);
        }

        // Generate a deactivation file (for a computer without an Internet connection)
        public override int DeactivateLicenseRequestToFile(string p_requestFile, bool p_eraseProductKey)
        {
            IntPtr productKeyPtr = Marshal.AllocHGlobal(512);
            // Forwards the path and the one-byte flag, as in DeactivateLicense, and returns the
            // native code.
            int rc = InternalDeactivateLicenseRequestToFile(p_requestFile, p_eraseProductKey);

            Marshal.FreeHGlobal(productKeyPtr);
            return (rc);
        }

        //-------------------------------------------------------------------------------------
        // Get the last installation mode and the last computer name

        public override int GetExtraData(out LicenseInstallationMode p_installationMode, out string p_computerName, out string p_userName)
        {
            // Two separate 512-byte buffers, one per name, each holding up to 255 UTF-16
            // characters plus the terminator.
            IntPtr computerNamePtr = Marshal.AllocHGlobal(512);
            IntPtr userNamePtr = Marshal.AllocHGlobal(512);
            // The installation mode is written straight into the out parameter, while the two
            // names go into the buffers.
            int rc = InternalGetExtraData(out p_installationMode, computerNamePtr, userNamePtr);

            // Each buffer is copied and then freed on its own, so both strings are read before
            // either memory block is released.
            p_computerName = Marshal.PtrToStringUni(computerNamePtr);
            Marshal.FreeHGlobal(computerNamePtr);

            p_userName = Marshal.PtrToStringUni(userNamePtr);
            Marshal.FreeHGlobal(userNamePtr);

            return (rc);
        }

        //-------------------------------------------------------------------------------------
        // Trial License
        private static void CallTrialLicenseExpiredCallback()
        {
            // The field is checked again here because this runs later on the new thread, after
            // TrialLicenseExpired made its own check.
            if (m_trialLicenseExpired != null)
            {
                // The reason comes from the static field because a ThreadStart target takes no
                // arguments.
                m_trialLicenseExpired(m_trialExpiredReason);
            }
        }

        /// <summary>
        /// Native trial-expiry relay handed to the library by AskTrialLicense.
        /// </summary>
        private static void TrialLicenseExpired(TrialExpiredReason p_reason)
        {
            // The reason is stored first so that CallTrialLicenseExpiredCallback can read it on
            // the new thread.
            m_trialExpiredReason = p_reason;
            if (m_trialLicenseExpired != null)
            {
                // The new thread keeps the user callback off the native caller's thread, as in the
                // other relays.
                System.Threading.Thread thread = new System.Threading.Thread(CallTrialLicenseExpiredCallback);
                thread.Start();
            }
        }

        // Activate trial license
        [DllImport("LSLicenseMocap", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode,
         EntryPoint = "LSLicenseMocap_AskTrialLicense")]
        private static extern int InternalAskTrialLicense(LicenseStorage p_storage,
                                                                      TrialLicenseExpiredCallback p_callback);

        // Get trial remaining days
        [DllImport("LSLicenseMocap", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode,
         EntryPoint = "LSLicenseMocap_GetTrialDaysRemaining")]
        private static extern int InternalGetTrialDaysRemaining(LicenseStorage p_storage, out uint p_trialDays);

        public override int AskTrialLicense(LicenseStorage p_storage, TrialLicenseExpiredCallback p_callback,
                                                                           out uint p_trialDays)
        {
            // Stored before the native request so that TrialLicenseExpired can find it.
            m_trialLicenseExpired = p_callback;
            // An out parameter must be assigned on every path; when the request fails it stays 0.
            p_trialDays = 0;
            int rc = InternalAskTrialLicense(p_storage, TrialLicenseExpired);
            // Here 1 is the only code treated as success. Example: if the request returns 1 and
            // the days query writes 14, the caller gets the query's code and 14 days; if the
            // request returns 0, the caller gets 0 and 0 days.
            if (rc == 1)
            {
                // rc is overwritten, so on this path the caller sees the days query's code, not
                // the trial request's.
                rc = InternalGetTrialDaysRemaining(p_storage, out p_trialDays);
            }
            else
            {
                // Early return with p_trialDays still 0 and the request's own code.
                return rc;
            }

            return (rc);
        }

        //-------------------------------------------------------------------------------------
        // Set PortAble License
        // Set the Network License server to use
        [DllImport("LSLicenseMocap", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode,
         EntryPoint = "LSLicenseMocap_SetLicenseServer")]
        private static extern int InternalSetLicenseServer(LicenseStorage storage, string ipServer,
                                                                       ushort portServer);

        // Drop the license when it is shared to a network
        [DllImport("LSLicenseMocap", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode,
         EntryPoint = "LSLicenseMocap_DropLeaseToServer")]
        private static extern int InternalDropLeaseToServer();


        public override int SetLicenseServer(LicenseStorage p_storage, string p_ipServer, ushort p_portServer)
        {
            // The server address goes as a UTF-16 string and the port as a ushort, so only 0 to
            // 65535 can be passed.
            return (InternalSetLicenseServer(p_storage, p_ipServer, p_portServer));
        }

        public override int DropLeaseToServer()
        {
            // Passes the native code through unchanged.
            return (InternalDropLeaseToServer());
        }

        //-------------------------------------------------------------------------------------
        // Get Signature
        // Get a TOTP
        [DllImport("LSLicenseMocap", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode,
         EntryPoint = "LSLicenseMocap_GetTOTP")]
        private static extern int InternalGetTOTP(string p_service, IntPtr p_signature);

        public override int GetTOTP(string p_service, out string p_signature)
        {
            // 128 bytes are 64 UTF-16 code units, so the signature can be at most 63 characters
            // plus the terminator.
            IntPtr signaturePtr = Marshal.AllocHGlobal(128);
            int rc = InternalGetTOTP(p_service, signaturePtr);

            // Copied before the buffer is freed; the string is read whatever rc holds.
            p_signature = Marshal.PtrToStringUni(signaturePtr);
            Marshal.FreeHGlobal(signaturePtr);

            return (rc);
        }

        // Generate a module signature using a key
        // The module must be 16 characters only
        [DllImport("LSLicenseMocap", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode,
         EntryPoint = "LSLicenseMocap_GenerateModuleSignature")]
        private static extern int InternalGenerateModuleSignature(string p_module,
                                                                      IntPtr p_signature);

        // Check a module signature
        // The module must be 16 characters only
        // The signature is 128 characters
        [DllImport("LSLicenseMocap", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode,
         EntryPoint = "LSLicenseMocap_CheckModuleSignature")]
        private static extern int InternalCheckModuleSignature(string p_module,
                                                                      string p_signature);

        public override int GenerateModuleSignature(string p_module, out string p_signature)
        {
            // 192 bytes are 96 UTF-16 code units, including the terminating null.
            IntPtr signaturePtr = Marshal.AllocHGlobal(192);
            int rc = InternalGenerateModuleSignature(p_module, signaturePtr);

            // The managed copy is taken before the buffer is released on the next line.
            p_signature = Marshal.PtrToStringUni(signaturePtr);
            Marshal.FreeHGlobal(signaturePtr);

            return (rc);
        }

        public override int CheckModuleSignature(string p_module, string p_signature)
        {
            // Both strings are marshalled as UTF-16 and the native result code is returned as is.
            return (InternalCheckModuleSignature(p_module, p_signature));
        }
        #endregion
    }
}

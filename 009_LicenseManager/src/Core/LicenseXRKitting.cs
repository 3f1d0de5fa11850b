/*
 * Wraps the native LSLicenseXRKitting library behind the LicenseBase API for the XRKitting
 * license. Most overrides forward to one P/Invoke entry point and return its integer result as is;
 * AskTrialLicense may chain a second native call. Methods that return text allocate an unmanaged
 * buffer, let the native call write into it, copy it out as a UTF-16 string and free it. Native
 * callbacks land in static handlers that read user delegates from static LicenseBase fields and
 * run them on a new thread. Init, CheckLicenseAsync and AskTrialLicense store those delegates
 * before calling native code, so every instance shares them.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace LicenseManager.Core
{
    /// <summary>
    /// Besides the License property, the class keeps only a static constant; all callback state
    /// lives in static fields, so a second instance overwrites the delegates stored by the first.
    /// </summary>
    internal class LicenseXRKitting : LicenseBase
    {
        /// <summary>
        /// Every import uses Cdecl and CharSet.Unicode, so string arguments go out as
        /// null-terminated UTF-16; a missing DLL or entry point shows up only when that method is
        /// first called, as DllNotFoundException or EntryPointNotFoundException.
        /// </summary>
        [DllImport("LSLicenseXRKitting", EntryPoint = "LSLicenseXRKitting_Init", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern int InternalInit(LicenseBase.LicenseMode licenseMode, LicenseBase.LicenseExpiredCallbackInternal callback);
        [DllImport("LSLicenseXRKitting", EntryPoint = "LSLicenseXRKitting_LoadConfiguration", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern int InternalLoadConfiguration(out LicenseBase.LicenseSettings p_settings);
        [DllImport("LSLicenseXRKitting", EntryPoint = "LSLicenseXRKitting_Release", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern void InternalRelease();
        /// <summary>
        /// Text outputs are typed as a raw IntPtr, so the managed wrapper chooses the buffer size
        /// and frees the buffer itself.
        /// </summary>
        [DllImport("LSLicenseXRKitting", EntryPoint = "LSLicenseXRKitting_LicenseErrorCodeToUserMessage", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern void InternalLicenseErrorCodeToUserMessage(int p_errorCode, IntPtr p_message);
        [DllImport("LSLicenseXRKitting", EntryPoint = "LSLicenseXRKitting_GetLicenseMode", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern LicenseBase.LicenseMode InternalGetLicenseMode();
        [DllImport("LSLicenseXRKitting", EntryPoint = "LSLicenseXRKitting_CheckLicense", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern int InternalCheckLicense(out LicenseBase.LicenseReturn p_rc, out LicenseBase.LicenseDefinition p_licenseDefinition);
        [DllImport("LSLicenseXRKitting", EntryPoint = "LSLicenseXRKitting_CheckLicenseAsync", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern int InternalCheckLicenseAsync(LicenseBase.CheckLicenseCallbackInternal callback);
        [DllImport("LSLicenseXRKitting", EntryPoint = "LSLicenseXRKitting_GetFeatureList", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern int InternalGetFeatureList(IntPtr featureList);
        [DllImport("LSLicenseXRKitting", EntryPoint = "LSLicenseXRKitting_VerifyGenuineOnline", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern int InternalVerifyGenuineOnline();
        [DllImport("LSLicenseXRKitting", EntryPoint = "LSLicenseXRKitting_SaveProductKey", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern int InternalSaveProductKey(LicenseBase.LicenseStorage storage, string productKey);
        [DllImport("LSLicenseXRKitting", EntryPoint = "LSLicenseXRKitting_GetProductKey", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern int InternalGetProductKey(IntPtr productKey);
        [DllImport("LSLicenseXRKitting", EntryPoint = "LSLicenseXRKitting_IsProductKeyValid", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern int InternalIsProductKeyValid();
        [DllImport("LSLicenseXRKitting", EntryPoint = "LSLicenseXRKitting_ActivateLicense", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern int InternalActivateLicense();
        [DllImport("LSLicenseXRKitting", EntryPoint = "LSLicenseXRKitting_ActivationRequestToFile", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern int InternalActivationRequestToFile(string requestFile);
        [DllImport("LSLicenseXRKitting", EntryPoint = "LSLicenseXRKitting_ActivateFromFile", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern int InternalActivateFromFile(string activationFile);
        /// <summary>
        /// MarshalAs I1 sends the flag as a single byte instead of the default four-byte Win32
        /// BOOL.
        /// </summary>
        [DllImport("LSLicenseXRKitting", EntryPoint = "LSLicenseXRKitting_DeactivateLicense", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern int InternalDeactivateLicense([MarshalAs(UnmanagedType.I1)] bool eraseProductKey);
        [DllImport("LSLicenseXRKitting", EntryPoint = "LSLicenseXRKitting_DeactivateLicenseRequestToFile", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern int InternalDeactivateLicenseRequestToFile(string requestFile, [MarshalAs(UnmanagedType.I1)] bool eraseProductKey);
        /// <summary>
        /// The installation mode comes back through the out parameter, while both names are written
        /// into caller-supplied buffers.
        /// </summary>
        [DllImport("LSLicenseXRKitting", EntryPoint = "LSLicenseXRKitting_GetExtraData", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern int InternalGetExtraData(out LicenseBase.LicenseInstallationMode installationMode, IntPtr computerName, IntPtr userName);
        // Trial Licenses 
        [DllImport("LSLicenseXRKitting", EntryPoint = "LSLicenseXRKitting_AskTrialLicense", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern int InternalAskTrialLicense(LicenseBase.LicenseStorage p_storage, LicenseBase.TrialLicenseExpiredCallback p_callback);
        /// <summary>
        /// The remaining trial days come back through an out uint, so the count cannot be negative.
        /// </summary>
        [DllImport("LSLicenseXRKitting", EntryPoint = "LSLicenseXRKitting_GetTrialDaysRemaining", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern int InternalGetTrialDaysRemaining(LicenseBase.LicenseStorage p_storage, out uint p_trialDays);
        /// <summary>
        /// The port is a ushort, which limits it to 0 through 65535 before the native call.
        /// </summary>
        [DllImport("LSLicenseXRKitting", EntryPoint = "LSLicenseXRKitting_SetLicenseServer", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern int InternalSetLicenseServer(LicenseBase.LicenseStorage storage, string ipServer, ushort portServer);
        [DllImport("LSLicenseXRKitting", EntryPoint = "LSLicenseXRKitting_DropLeaseToServer", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern int InternalDropLeaseToServer();
        [DllImport("LSLicenseXRKitting", EntryPoint = "LSLicenseXRKitting_GetTOTP", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern int InternalGetTOTP(string p_service, IntPtr p_signature);
        [DllImport("LSLicenseXRKitting", EntryPoint = "LSLicenseXRKitting_GenerateModuleSignature", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern int InternalGenerateModuleSignature(string p_module, IntPtr p_signature);
        [DllImport("LSLicenseXRKitting", EntryPoint = "LSLicenseXRKitting_CheckModuleSignature", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern int InternalCheckModuleSignature(string p_module, string p_signature);

        /// <summary>
        /// Passed with the DLL file name to ControlLibraryChecksum; changing it changes what that
        /// check compares against.
        /// </summary>
        static readonly string m_KeySHA256 = "f46577d9cee90998384866c66f855bf4c100a02ff762e9f1696bf667193bc1e5";

        /// <summary>
        /// Identifies which license this implementation handles.
        /// </summary>
        public override LicenseBase.LicenseName License { get; } = LicenseBase.LicenseName.XRKitting;

        /// <summary>
        /// Native side calls this on its own thread when the license expires; if no user delegate
        /// was registered, the event is dropped.
        /// </summary>
        static void LicenseExpired()
        {
            if (LicenseBase.m_licenseExpired != null)
            {
                Thread worker = null;
                // Create worker to invoke user delegate and return the LS licensing thread
                worker = new Thread(LicenseBase.m_licenseExpired.Invoke);
                worker.Start();
            }
        }

        /// <summary>
        /// Stores the user delegate in the shared static field and registers LicenseExpired as the
        /// native callback instead of the user delegate itself.
        /// </summary>
        public override int Init(LicenseBase.LicenseMode p_licenseMode, LicenseBase.LicenseExpiredCallback p_callback)
        {
            // Assigned before InternalInit, so an expiry reported during or right after init finds
            // the delegate already set.
            LicenseBase.m_licenseExpired = p_callback;

            return LicenseXRKitting.InternalInit(p_licenseMode, LicenseXRKitting.LicenseExpired);
        }

        public override int LoadConfiguration(out LicenseBase.LicenseSettings p_settings)
        {
            return LicenseXRKitting.InternalLoadConfiguration(out p_settings);
        }

        public override void Release()
        {
            LicenseXRKitting.InternalRelease();
        }

        public override void LicenseErrorCodeToUserMessage(int p_errorCode, out string p_message)
        {
            // 512 bytes hold 256 UTF-16 code units, so the message can be at most 255 characters
            // plus its terminating null.
            IntPtr l_string = Marshal.AllocHGlobal(512);
            LicenseXRKitting.InternalLicenseErrorCodeToUserMessage(p_errorCode, l_string);
            // Copies characters up to the first null into a managed string, which stays valid
            // after the buffer is freed.
            p_message = Marshal.PtrToStringUni(l_string);
            Marshal.FreeHGlobal(l_string);
        }

        /// <summary>
        /// Delegates the check to GARTATRO.CheckSum with the DLL file name and the constant above,
        /// returning its result unchanged.
        /// </summary>
        public override bool ControlLibraryChecksum()
        {
            return GARTATRO.CheckSum.ControlModuleChecksum("LSLicenseXRKitting.dll", LicenseXRKitting.m_KeySHA256);
        }

        public override LicenseBase.LicenseMode GetLicenseMode()
        {
            return LicenseXRKitting.InternalGetLicenseMode();
        }

        public override int CheckLicense(out LicenseBase.LicenseReturn p_rc, out LicenseBase.LicenseDefinition p_licenseDefinition)
        {
            return LicenseXRKitting.InternalCheckLicense(out p_rc, out p_licenseDefinition);
        }

        /// <summary>
        /// Native completion handler for CheckLicenseAsync; it packages the error code, return
        /// value and definition into a CheckLicenseWork.
        /// </summary>
        static void CheckLicenseCallbackFunction(int p_errorCode, LicenseBase.LicenseReturn p_rc, LicenseBase.LicenseDefinition p_licenseDefinition)
        {
            // The work object is built before the null check and receives the callback value read
            // at this moment, together with the native results.
            LicenseBase.CheckLicenseWork worker = new LicenseBase.CheckLicenseWork(p_errorCode, p_rc, p_licenseDefinition, LicenseBase.m_checkLicenseCallback);

            // With no registered callback, the results are discarded and no thread is started.
            if (LicenseBase.m_checkLicenseCallback != null)
            {
                // Create worker to invoke user delegate and return the LS licensing thread
                Thread handler = new Thread(worker.Work);
                handler.Start();
            }
        }

        /// <summary>
        /// Stores the user callback first, because CheckLicenseCallbackFunction reads it from the
        /// static field when the native result arrives.
        /// </summary>
        public override int CheckLicenseAsync(LicenseBase.CheckLicenseCallback p_callback)
        {
            LicenseBase.m_checkLicenseCallback = p_callback;
            // The return value is only the status of starting the asynchronous check; the actual
            // result arrives later through the callback.
            return LicenseXRKitting.InternalCheckLicenseAsync(CheckLicenseCallbackFunction);
        }

        public override int GetFeatureList(out string p_featureList)
        {
            // Same buffer pattern as the error message: 512 bytes, read as UTF-16 up to the first
            // null, then freed before returning the native code.
            IntPtr l_ptr = Marshal.AllocHGlobal(512);

            int l_result = LicenseXRKitting.InternalGetFeatureList(l_ptr);

            p_featureList = Marshal.PtrToStringUni(l_ptr);
            Marshal.FreeHGlobal(l_ptr);

            return l_result;
        }

        public override int VerifyGenuineOnline()
        {
            return LicenseXRKitting.InternalVerifyGenuineOnline();
        }

        public override int SaveProductKey(LicenseBase.LicenseStorage p_storage, string p_productKey)
        {
            int l_result = LicenseXRKitting.InternalSaveProductKey(p_storage, p_productKey);

            return l_result;
        }

        /// <summary>
        /// Reads the stored product key through a 512-byte buffer, so at most 255 characters come
        /// back.
        /// </summary>
        public override int GetProductKey(out string p_productKey)
        {
            IntPtr l_ptr = Marshal.AllocHGlobal(512);

            int l_result = LicenseXRKitting.InternalGetProductKey(l_ptr);

            p_productKey = Marshal.PtrToStringUni(l_ptr);
            Marshal.FreeHGlobal(l_ptr);

            return l_result;
        }

        public override int IsProductKeyValid()
        {
            return LicenseXRKitting.InternalIsProductKeyValid();
        }

        public override int ActivateLicense()
        {
            int l_result = LicenseXRKitting.InternalActivateLicense();

            return l_result;
        }

        public override int ActivationRequestToFile(string p_requestFile)
        {
            int l_result = LicenseXRKitting.InternalActivationRequestToFile(p_requestFile);

            return l_result;
        }

        public override int ActivateFromFile(string p_activationFile)
        {
            int l_result = LicenseXRKitting.InternalActivateFromFile(p_activationFile);

            return l_result;
        }

        public override int DeactivateLicense(bool p_eraseProductKey)
        {
            int l_result = LicenseXRKitting.InternalDeactivateLicense(p_eraseProductKey);

            return l_result;
        }

        public override int DeactivateLicenseRequestToFile(string p_requestFile, bool p_eraseProductKey)
        {
            // Only the request file path and the erase flag are passed to the native call.
            IntPtr l_ptr = Marshal.AllocHGlobal(512);

            int l_result = LicenseXRKitting.InternalDeactivateLicenseRequestToFile(p_requestFile, p_eraseProductKey);

            Marshal.FreeHGlobal(l_ptr);

            return l_result;
        }

        /// <summary>
        /// Two separate 512-byte buffers are allocated, one per name, each copied and freed on its
        /// own after the single native call.
        /// </summary>
        public override int GetExtraData(out LicenseBase.LicenseInstallationMode p_installationMode, out string p_computerName, out string p_userName)
        {
            IntPtr l_computerNamePtr = Marshal.AllocHGlobal(512);
            IntPtr l_userNamePtr = Marshal.AllocHGlobal(512);

            int l_result = LicenseXRKitting.InternalGetExtraData(out p_installationMode, l_computerNamePtr, l_userNamePtr);

            // Both names are read whatever l_result is, so on failure they hold whatever the
            // buffers contained.
            p_computerName = Marshal.PtrToStringUni(l_computerNamePtr);
            Marshal.FreeHGlobal(l_computerNamePtr);

            p_userName = Marshal.PtrToStringUni(l_userNamePtr);
            Marshal.FreeHGlobal(l_userNamePtr);

            return l_result;
        }

        /// <summary>
        /// Runs on the worker thread and checks the delegate again, since it may have been replaced
        /// after the thread was started.
        /// </summary>
        private static void CallTrialLicenseExpiredCallback()
        {
            if (m_trialLicenseExpired != null)
            {
                m_trialLicenseExpired(m_trialExpiredReason);
            }
        }
        /// <summary>
        /// Native trial-expiry handler; it stashes the reason in a static field because the worker
        /// thread's entry point takes no arguments.
        /// </summary>
        private static void TrialLicenseExpired(LicenseBase.TrialExpiredReason reason)
        {
            // Stored before the null check, so the reason is kept even when no delegate is
            // registered.
            m_trialExpiredReason = reason;
            if (m_trialLicenseExpired != null)
            {
                Thread worker = new Thread(CallTrialLicenseExpiredCallback);
                // Create worker to invoke user delegate and return to the LS licensing thread
                worker.Start();
            }
        }

        /// <summary>
        /// Registers TrialLicenseExpired with native code and, only if the request returns 1, fills
        /// p_trialDays with a second native call.
        /// </summary>
        public override int AskTrialLicense(LicenseBase.LicenseStorage p_storage, LicenseBase.TrialLicenseExpiredCallback p_callback, out uint p_trialDays)
        {
            m_trialLicenseExpired = p_callback;
            // Set to 0 first so the out parameter has a value on every path, including a failed
            // request.
            p_trialDays = 0;

            int l_result = LicenseXRKitting.InternalAskTrialLicense(p_storage, LicenseXRKitting.TrialLicenseExpired);

            // Only 1 counts as success: for example, a request returning 0 leaves p_trialDays at 0
            // and returns 0, while a request returning 1 leads to the days query.
            if (l_result == 1)
            {
                // The days query replaces l_result, so after a successful request the caller sees
                // that query's status, not the request's.
                l_result = InternalGetTrialDaysRemaining(p_storage, out p_trialDays);
            }
            else
            {
                return l_result;
            }
                
            return l_result;
        }

        /// <summary>
        /// Stores the server address and port in the given storage; the address goes across as a
        /// UTF-16 string.
        /// </summary>
        public override int SetLicenseServer(LicenseBase.LicenseStorage p_storage, string p_ipServer, ushort p_portServer)
        {
            return LicenseXRKitting.InternalSetLicenseServer(p_storage, p_ipServer, p_portServer);
        }

        /// <summary>
        /// Forwards directly and returns the native status code.
        /// </summary>
        public override int DropLeaseToServer()
        {
            return LicenseXRKitting.InternalDropLeaseToServer();
        }

        public override int GetTOTP(string p_service, out string p_signature)
        {
            // 128 bytes hold 64 UTF-16 code units, so the returned value is at most 63 characters
            // plus the null.
            IntPtr l_ptr = Marshal.AllocHGlobal(128);

            int l_result = LicenseXRKitting.InternalGetTOTP(p_service, l_ptr);

            p_signature = Marshal.PtrToStringUni(l_ptr);
            Marshal.FreeHGlobal(l_ptr);

            return l_result;
        }

        public override int GenerateModuleSignature(string p_module, out string p_signature)
        {
            // 192 bytes hold 96 UTF-16 code units, so the generated signature is at most 95
            // characters plus the null.
            IntPtr l_ptr = Marshal.AllocHGlobal(192);

            int l_result = LicenseXRKitting.InternalGenerateModuleSignature(p_module, l_ptr);

            p_signature = Marshal.PtrToStringUni(l_ptr);
            Marshal.FreeHGlobal(l_ptr);

            return l_result;
        }

        /// <summary>
        /// Both module and signature go to native code as UTF-16 strings, and its status code is
        /// returned unchanged.
        /// </summary>
        public override int CheckModuleSignature(string p_module, string p_signature)
        {
            return LicenseXRKitting.InternalCheckModuleSignature(p_module, p_signature);
        }
    }
}

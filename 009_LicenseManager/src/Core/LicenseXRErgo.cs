/*
 * Wraps the LSLicenseXRErgo native library behind the LicenseBase overrides, so each licensing
 * operation becomes a P/Invoke call whose integer code is passed back unchanged. Text coming back
 * from native code follows one pattern: the wrapper allocates an unmanaged buffer, the native
 * function fills it, and the wrapper reads it as a null-terminated UTF-16 string and then frees
 * it. Callbacks registered through Init, CheckLicenseAsync and AskTrialLicense are kept in static
 * fields. The native library is given private static relays, and each relay starts a new thread to
 * invoke the stored user callback. Because those fields are static, registering a callback again
 * replaces the earlier one for every instance.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;

namespace LicenseManager.Core
{
    internal class LicenseXRErgo : LicenseBase
    {
        /// <summary>
        /// Expected 64-character hex value, handed together with the library's file name to the
        /// checksum routine in ControlLibraryChecksum.
        /// </summary>
        private static readonly string m_KeySHA256 = "5ca8b4981a910337bfc459e2d7b327f1bd30d11f4453bb1dd3712f9d6e19213c";

        /// <summary>
        /// Identifies this implementation as the XRErgo license; the value is fixed when the object
        /// is built and has no setter.
        /// </summary>
        public override LicenseName License { get; } = LicenseName.XRErgo;

        // Libreria nativa que se va a cargar en tiempo de ejecución //
        // =========================================================//
        [DllImport("LSLicenseXRErgo", EntryPoint = "LSLicenseXRErgo_Init", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int InternalInit(LicenseMode licenseMode, LicenseExpiredCallbackInternal callback);

        /// <summary>
        /// Like the Init import, each import below uses Cdecl and CharSet.Unicode, so string
        /// arguments go out as UTF-16, which matches the PtrToStringUni reads done on the output
        /// buffers.
        /// </summary>
        [DllImport("LSLicenseXRErgo", EntryPoint = "LSLicenseXRErgo_LoadConfiguration", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int InternalLoadConfiguration(out LicenseSettings p_settings);

        [DllImport("LSLicenseXRErgo", EntryPoint = "LSLicenseXRErgo_Release", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern void InternalRelease();

        /// <summary>
        /// The message pointer is a caller-owned buffer and no size goes with it, so the capacity
        /// is whatever LicenseErrorCodeToUserMessage allocated.
        /// </summary>
        [DllImport("LSLicenseXRErgo", EntryPoint = "LSLicenseXRErgo_LicenseErrorCodeToUserMessage", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern void InternalLicenseErrorCodeToUserMessage(int p_errorCode, System.IntPtr p_message);

        [DllImport("LSLicenseXRErgo", EntryPoint = "LSLicenseXRErgo_GetLicenseMode", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern LicenseMode InternalGetLicenseMode();

        /// <summary>
        /// Both results come back through out structs filled by the native call, alongside the
        /// integer return code.
        /// </summary>
        [DllImport("LSLicenseXRErgo", EntryPoint = "LSLicenseXRErgo_CheckLicense", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int InternalCheckLicense(out LicenseReturn p_rc, out LicenseDefinition p_licenseDefinition);

        /// <summary>
        /// The delegate passed here is how the native library calls back into managed code with the
        /// outcome of the check.
        /// </summary>
        [DllImport("LSLicenseXRErgo", EntryPoint = "LSLicenseXRErgo_CheckLicenseAsync", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int InternalCheckLicenseAsync(CheckLicenseCallbackInternal callback);

        [DllImport("LSLicenseXRErgo", EntryPoint = "LSLicenseXRErgo_GetFeatureList", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int InternalGetFeatureList(System.IntPtr featureList);

        [DllImport("LSLicenseXRErgo", EntryPoint = "LSLicenseXRErgo_VerifyGenuineOnline", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int InternalVerifyGenuineOnline();

        [DllImport("LSLicenseXRErgo", EntryPoint = "LSLicenseXRErgo_SaveProductKey", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int InternalSaveProductKey(LicenseStorage storage, string productKey);

        [DllImport("LSLicenseXRErgo", EntryPoint = "LSLicenseXRErgo_GetProductKey", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int InternalGetProductKey(System.IntPtr productKey);

        [DllImport("LSLicenseXRErgo", EntryPoint = "LSLicenseXRErgo_IsProductKeyValid", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int InternalIsProductKeyValid();

        [DllImport("LSLicenseXRErgo", EntryPoint = "LSLicenseXRErgo_ActivateLicense", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int InternalActivateLicense();

        [DllImport("LSLicenseXRErgo", EntryPoint = "LSLicenseXRErgo_ActivationRequestToFile", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int InternalActivationRequestToFile(string requestFile);

        [DllImport("LSLicenseXRErgo", EntryPoint = "LSLicenseXRErgo_ActivateFromFile", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int InternalActivateFromFile(string activationFile);

        /// <summary>
        /// The flag is marshaled as a single byte (I1) instead of the default four-byte boolean.
        /// </summary>
        [DllImport("LSLicenseXRErgo", EntryPoint = "LSLicenseXRErgo_DeactivateLicense", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int InternalDeactivateLicense([MarshalAs(UnmanagedType.I1)] bool eraseProductKey);

        [DllImport("LSLicenseXRErgo", EntryPoint = "LSLicenseXRErgo_DeactivateLicenseRequestToFile", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int InternalDeactivateLicenseRequestToFile(string requestFile, [MarshalAs(UnmanagedType.I1)] bool eraseProductKey);

        /// <summary>
        /// The installation mode comes back as an out value, while the computer and user names are
        /// written into two separate caller-allocated buffers.
        /// </summary>
        [DllImport("LSLicenseXRErgo", EntryPoint = "LSLicenseXRErgo_GetExtraData", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int InternalGetExtraData(out LicenseInstallationMode installationMode, System.IntPtr computerName, System.IntPtr userName);

        [DllImport("LSLicenseXRErgo", EntryPoint = "LSLicenseXRErgo_AskTrialLicense", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int InternalAskTrialLicense(LicenseStorage p_storage, TrialLicenseExpiredCallback p_callback);

        [DllImport("LSLicenseXRErgo", EntryPoint = "LSLicenseXRErgo_GetTrialDaysRemaining", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int InternalGetTrialDaysRemaining(LicenseStorage p_storage, out uint p_trialDays);

        /// <summary>
        /// The server port is an unsigned 16-bit value, so it covers 0 through 65535.
        /// </summary>
        [DllImport("LSLicenseXRErgo", EntryPoint = "LSLicenseXRErgo_SetLicenseServer", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int InternalSetLicenseServer(LicenseStorage storage, string ipServer, ushort portServer);

        [DllImport("LSLicenseXRErgo", EntryPoint = "LSLicenseXRErgo_DropLeaseToServer", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int InternalDropLeaseToServer();

        [DllImport("LSLicenseXRErgo", EntryPoint = "LSLicenseXRErgo_GetTOTP", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int InternalGetTOTP(string p_service, System.IntPtr p_signature);

        [DllImport("LSLicenseXRErgo", EntryPoint = "LSLicenseXRErgo_GenerateModuleSignature", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int InternalGenerateModuleSignature(string p_module, System.IntPtr p_signature);

        [DllImport("LSLicenseXRErgo", EntryPoint = "LSLicenseXRErgo_CheckModuleSignature", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int InternalCheckModuleSignature(string p_module, string p_signature);

        /// <summary>
        /// Relay handed to the native library in Init. It runs the stored expiry callback on a new
        /// thread and returns at once, so the native caller never waits for user code. When no
        /// callback is stored it does nothing.
        /// </summary>
        private static void LicenseExpired()
        {
            if (m_licenseExpired != null)
            {
                Thread t = null;
                t = new Thread(m_licenseExpired.Invoke);
                t.Start();
            }
        }

        /// <summary>
        /// The managed callback is stored before the native init call, so LicenseExpired can
        /// already find it once the native library holds the relay. The init code is returned as
        /// is.
        /// </summary>
        public override int Init(LicenseMode p_licenseMode, LicenseExpiredCallback p_callback)
        {
            m_licenseExpired = p_callback;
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

        /// <summary>
        /// A 512-byte buffer holds up to 255 UTF-16 characters plus the null terminator. The string
        /// is copied out with PtrToStringUni before FreeHGlobal, because the memory is no longer
        /// valid once freed. Unlike the other buffer-based methods, this one reports no return
        /// code.
        /// </summary>
        public override void LicenseErrorCodeToUserMessage(int p_errorCode, out string p_message)
        {
            IntPtr ptrMessage = Marshal.AllocHGlobal(512);
            InternalLicenseErrorCodeToUserMessage(p_errorCode, ptrMessage);
            p_message = Marshal.PtrToStringUni(ptrMessage);
            Marshal.FreeHGlobal(ptrMessage);
        }

        /// <summary>
        /// Passes the library file name and m_KeySHA256 to GARTATRO.CheckSum.ControlModuleChecksum
        /// and returns its result unchanged.
        /// </summary>
        public override bool ControlLibraryChecksum()
        {
            return GARTATRO.CheckSum.ControlModuleChecksum("LSLicenseXRErgo.dll", m_KeySHA256);
        }

        public override LicenseMode GetLicenseMode()
        {
            return InternalGetLicenseMode();
        }

        public override int CheckLicense(out LicenseReturn p_rc, out LicenseDefinition p_licenseDefinition)
        {
            return InternalCheckLicense(out p_rc, out p_licenseDefinition);
        }

        /// <summary>
        /// Relay given to the native library by CheckLicenseAsync. It packs the error code, the
        /// return struct and the license definition, together with the currently stored callback,
        /// into a CheckLicenseWork. It then runs that object's Work method on a new thread. If no
        /// callback is stored, the object is still built but no thread starts.
        /// </summary>
        private static void CheckLicenseCallbackFunction(int p_errorCode, LicenseReturn p_rc, LicenseDefinition p_licenseDefinition)
        {
            CheckLicenseWork work = new CheckLicenseWork(p_errorCode, p_rc, p_licenseDefinition, m_checkLicenseCallback);

            if (m_checkLicenseCallback != null)
            {
                Thread t = new Thread(work.Work);
                t.Start();
            }
        }

        /// <summary>
        /// Follows the same order as Init: the callback is stored first, and then the native check
        /// is started with the static relay. The code returned here comes from starting the check,
        /// and the license outcome is delivered through CheckLicenseCallbackFunction.
        /// </summary>
        public override int CheckLicenseAsync(CheckLicenseCallback p_callback)
        {
            m_checkLicenseCallback = p_callback;
            return InternalCheckLicenseAsync(CheckLicenseCallbackFunction);
        }

        /// <summary>
        /// Uses the same 512-byte buffer pattern as LicenseErrorCodeToUserMessage but returns the
        /// native code. The list is read from the buffer whatever that code is.
        /// </summary>
        public override int GetFeatureList(out string p_featureList)
        {
            IntPtr ptrFeatureList = Marshal.AllocHGlobal(512);
            int result = InternalGetFeatureList(ptrFeatureList);
            p_featureList = Marshal.PtrToStringUni(ptrFeatureList);
            Marshal.FreeHGlobal(ptrFeatureList);
            return result;
        }

        public override int VerifyGenuineOnline()
        {
            return InternalVerifyGenuineOnline();
        }

        public override int SaveProductKey(LicenseStorage p_storage, string p_productKey)
        {
            int result = InternalSaveProductKey(p_storage, p_productKey);
            return result;
        }

        /// <summary>
        /// The product key is read back through a 512-byte buffer, so at most 255 UTF-16 characters
        /// fit before the terminator.
        /// </summary>
        public override int GetProductKey(out string p_productKey)
        {
            IntPtr ptrProductKey = Marshal.AllocHGlobal(512);
            int result = InternalGetProductKey(ptrProductKey);
            p_productKey = Marshal.PtrToStringUni(ptrProductKey);
            Marshal.FreeHGlobal(ptrProductKey);
            return result;
        }

        public override int IsProductKeyValid()
        {
            return InternalIsProductKeyValid();
        }

        public override int ActivateLicense()
        {
            int result = InternalActivateLicense();
            return result;
        }

        public override int ActivationRequestToFile(string p_requestFile)
        {
            int result = InternalActivationRequestToFile(p_requestFile);
            return result;
        }

        public override int ActivateFromFile(string p_activationFile)
        {
            int result = InternalActivateFromFile(p_activationFile);
            return result;
        }

        public override int DeactivateLicense(bool p_eraseProductKey)
        {
            int result = InternalDeactivateLicense(p_eraseProductKey);
            return result;
        }

        /// <summary>
        /// Forwards the request path and the erase flag to the native call and returns its code.
        /// </summary>
        public override int DeactivateLicenseRequestToFile(string p_requestFile, bool p_eraseProductKey)
        {
            IntPtr ptrHostID = Marshal.AllocHGlobal(512);
            int result = InternalDeactivateLicenseRequestToFile(p_requestFile, p_eraseProductKey);
            Marshal.FreeHGlobal(ptrHostID);
            return result;
        }

        /// <summary>
        /// Two 512-byte buffers are allocated up front. Each one is converted to a string and then
        /// freed, in that order, so neither string is read from freed memory.
        /// </summary>
        public override int GetExtraData(out LicenseInstallationMode p_installationMode, out string p_computerName, out string p_userName)
        {
            IntPtr ptrComputerName = Marshal.AllocHGlobal(512);
            IntPtr ptrUserName = Marshal.AllocHGlobal(512);
            int result = InternalGetExtraData(out p_installationMode, ptrComputerName, ptrUserName);
            p_computerName = Marshal.PtrToStringUni(ptrComputerName);
            Marshal.FreeHGlobal(ptrComputerName);
            p_userName = Marshal.PtrToStringUni(ptrUserName);
            Marshal.FreeHGlobal(ptrUserName);
            return result;
        }

        /// <summary>
        /// Thread entry for TrialLicenseExpired. It takes no arguments, so the reason is read from
        /// the static m_trialExpiredReason field.
        /// </summary>
        private static void CallTrialLicenseExpiredCallback()
        {
            if (m_trialLicenseExpired != null)
            {
                m_trialLicenseExpired(m_trialExpiredReason);
            }
        }

        /// <summary>
        /// Relay given to the native library by AskTrialLicense. The reason is saved first so that
        /// the thread started next can read it, and the user callback then runs off the native
        /// caller's thread.
        /// </summary>
        private static void TrialLicenseExpired(TrialExpiredReason reason)
        {
            m_trialExpiredReason = reason;

            if (m_trialLicenseExpired != null)
            {
                Thread t = new Thread(CallTrialLicenseExpiredCallback);
                t.Start();
            }
        }

        /// <summary>
        /// p_trialDays starts at 0 so it is assigned on every path. The method queries the
        /// remaining days only when the trial request returns 1, and that second code becomes the
        /// result. For example, request 1 then query 0 returns 0 with the days from the query,
        /// while request 5 returns 5 with the days left at 0.
        /// </summary>
        public override int AskTrialLicense(LicenseStorage p_storage, TrialLicenseExpiredCallback p_callback, out uint p_trialDays)
        {
            m_trialLicenseExpired = p_callback;
            p_trialDays = 0;
            int result = InternalAskTrialLicense(p_storage, TrialLicenseExpired);
            if (result == 1)
            {
                result = InternalGetTrialDaysRemaining(p_storage, out p_trialDays);
            }
            else
            {
                return result;
            }
            return result;
        }

        /// <summary>
        /// Passes the storage choice, server address and port straight to the native library and
        /// returns its code.
        /// </summary>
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
            // A 128-byte buffer leaves room for 63 UTF-16 characters plus the terminator.
            IntPtr ptrSignature = Marshal.AllocHGlobal(128);
            int result = InternalGetTOTP(p_service, ptrSignature);
            p_signature = Marshal.PtrToStringUni(ptrSignature);
            Marshal.FreeHGlobal(ptrSignature);
            return result;
        }

        public override int GenerateModuleSignature(string p_module, out string p_signature)
        {
            // A 192-byte buffer leaves room for 95 UTF-16 characters plus the terminator.
            IntPtr ptrSignature = Marshal.AllocHGlobal(192);
            int result = InternalGenerateModuleSignature(p_module, ptrSignature);
            p_signature = Marshal.PtrToStringUni(ptrSignature);
            Marshal.FreeHGlobal(ptrSignature);
            return result;
        }

        /// <summary>
        /// Forwards both strings as UTF-16 and returns the native code. No buffer is needed because
        /// nothing is read back.
        /// </summary>
        public override int CheckModuleSignature(string p_module, string p_signature)
        {
            return InternalCheckModuleSignature(p_module, p_signature);
        }
    }
}

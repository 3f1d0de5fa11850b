/*
 * Wraps the native LSLicenseXRPaint library for the XRPaint license, so that most LicenseBase
 * overrides here are a single P/Invoke call to the matching exported entry point. Most methods
 * pass their arguments through and return the native int status unchanged. Methods that return
 * text allocate an unmanaged buffer, let the native side fill it with a null-terminated UTF-16
 * string, copy that into a managed string and then free the buffer. Native callbacks for license
 * expiry, async checks and trial expiry go to static handlers. Those handlers read the user
 * callback saved in a static field before the native call and run it on a new thread.
 * ControlLibraryChecksum compares the DLL on disk against a fixed SHA-256 digest.
 */
using System;
using GARTATRO;
using System.Runtime.InteropServices;
using System.Threading;

namespace LicenseManager.Core
{
	internal class LicenseXRPaint : LicenseBase
	{
		/// <summary>
		/// Expected SHA-256 digest of LSLicenseXRPaint.dll, written as 64 hex characters and handed
		/// to CheckSum.ControlModuleChecksum by ControlLibraryChecksum.
		/// </summary>
		private readonly static string m_KeySHA256 = "c067b9d2dc650c2983e291216a50d655c9e00d445489978eb9b4a41e609456e1";
		#region Native functions.
		/// <summary>
		/// Every import uses Cdecl with CharSet.Unicode, so string arguments reach the native side
		/// as UTF-16 pointers. The library name has no extension, and the runtime adds the
		/// platform's one when it loads it.
		/// </summary>
		[DllImport("LSLicenseXRPaint", EntryPoint = "LSLicenseXRPaint_Init", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		static extern int InternalInit(LicenseMode licenseMode, LicenseExpiredCallbackInternal callback);
		[DllImport("LSLicenseXRPaint", EntryPoint = "LSLicenseXRPaint_LoadConfiguration", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		static extern int InternalLoadConfiguration(out LicenseSettings p_settings);
		[DllImport("LSLicenseXRPaint", EntryPoint = "LSLicenseXRPaint_Release", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		static extern void InternalRelease();
		/// <summary>
		/// IntPtr parameters in these imports are output buffers. The wrapper methods below
		/// allocate them, the native side fills them, and the wrapper reads and frees them
		/// afterwards.
		/// </summary>
		[DllImport("LSLicenseXRPaint", EntryPoint = "LSLicenseXRPaint_LicenseErrorCodeToUserMessage", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		static extern void InternalLicenseErrorCodeToUserMessage(int p_errorCode, IntPtr p_message);
        [DllImport("LSLicenseXRPaint", EntryPoint = "LSLicenseXRPaint_GetLicenseMode", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static extern LicenseMode InternalGetLicenseMode();
        [DllImport("LSLicenseXRPaint", EntryPoint = "LSLicenseXRPaint_CheckLicense", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		static extern int InternalCheckLicense(out LicenseReturn p_rc, out LicenseDefinition p_licenseDefinition);
		[DllImport("LSLicenseXRPaint", EntryPoint = "LSLicenseXRPaint_CheckLicenseAsync", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		static extern int InternalCheckLicenseAsync(CheckLicenseCallbackInternal callback);
		[DllImport("LSLicenseXRPaint", EntryPoint = "LSLicenseXRPaint_GetFeatureList", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		static extern int InternalGetFeatureList(IntPtr featureList);
		[DllImport("LSLicenseXRPaint", EntryPoint = "LSLicenseXRPaint_VerifyGenuineOnline", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		static extern int InternalVerifyGenuineOnline();
		[DllImport("LSLicenseXRPaint", EntryPoint = "LSLicenseXRPaint_SaveProductKey", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		static extern int InternalSaveProductKey(LicenseStorage storage, string productKey);
		[DllImport("LSLicenseXRPaint", EntryPoint = "LSLicenseXRPaint_GetProductKey", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		static extern int InternalGetProductKey(IntPtr productKey);
		[DllImport("LSLicenseXRPaint", EntryPoint = "LSLicenseXRPaint_IsProductKeyValid", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		static extern int InternalIsProductKeyValid();
		[DllImport("LSLicenseXRPaint", EntryPoint = "LSLicenseXRPaint_ActivateLicense", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		static extern int InternalActivateLicense();
		[DllImport("LSLicenseXRPaint", EntryPoint = "LSLicenseXRPaint_ActivationRequestToFile", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		static extern int InternalActivationRequestToFile(string requestFile);
		[DllImport("LSLicenseXRPaint", EntryPoint = "LSLicenseXRPaint_ActivateFromFile", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		static extern int InternalActivateFromFile(string activationFile);
		/// <summary>
		/// MarshalAs I1 sends the bool as one byte instead of the default four-byte Win32 BOOL, so
		/// the native side must take a one-byte bool.
		/// </summary>
		[DllImport("LSLicenseXRPaint", EntryPoint = "LSLicenseXRPaint_DeactivateLicense", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		static extern int InternalDeactivateLicense([MarshalAs(UnmanagedType.I1)]bool eraseProductKey);
		[DllImport("LSLicenseXRPaint", EntryPoint = "LSLicenseXRPaint_DeactivateLicenseRequestToFile", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		static extern int InternalDeactivateLicenseRequestToFile(string requestFile, [MarshalAs(UnmanagedType.I1)]bool eraseProductKey);
		[DllImport("LSLicenseXRPaint", EntryPoint = "LSLicenseXRPaint_GetExtraData", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		static extern int InternalGetExtraData(out LicenseInstallationMode installationMode, IntPtr computerName, IntPtr userName);
		/// <summary>
		/// The native side keeps this callback and calls TrialLicenseExpired with the reason when
		/// the trial ends.
		/// </summary>
		[DllImport("LSLicenseXRPaint", EntryPoint = "LSLicenseXRPaint_AskTrialLicense", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		static extern int InternalAskTrialLicense(LicenseStorage p_storage, TrialLicenseExpiredCallback p_callback);
		[DllImport("LSLicenseXRPaint", EntryPoint = "LSLicenseXRPaint_GetTrialDaysRemaining", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		static extern int InternalGetTrialDaysRemaining(LicenseStorage p_storage, out uint p_trialDays);
		[DllImport("LSLicenseXRPaint", EntryPoint = "LSLicenseXRPaint_SetLicenseServer", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		static extern int InternalSetLicenseServer(LicenseStorage storage, string ipServer, ushort portServer);
		[DllImport("LSLicenseXRPaint", EntryPoint = "LSLicenseXRPaint_DropLeaseToServer", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		static extern int InternalDropLeaseToServer();
		[DllImport("LSLicenseXRPaint", EntryPoint = "LSLicenseXRPaint_GetTOTP", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		static extern int InternalGetTOTP(string p_service, IntPtr p_signature);
		[DllImport("LSLicenseXRPaint", EntryPoint = "LSLicenseXRPaint_GenerateModuleSignature", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		static extern int InternalGenerateModuleSignature(string p_module, IntPtr p_signature);
		[DllImport("LSLicenseXRPaint", EntryPoint = "LSLicenseXRPaint_CheckModuleSignature", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		static extern int InternalCheckModuleSignature(string p_module, string p_signature);
		#endregion Native functions.

		public override LicenseName License { get; } = LicenseName.XRPaint;

		/// <summary>
		/// Static handler that the native library calls on expiry. It starts a new thread for the
		/// user callback stored in m_licenseExpired, so the native call returns without waiting for
		/// user code; if no callback was given, nothing runs.
		/// </summary>
		static void LicenseExpired()
		{
			if (m_licenseExpired != null) {
				Thread callbackThread = null;
				callbackThread = new Thread(m_licenseExpired.Invoke);
				callbackThread.Start();
			}
		}
		
		/// <summary>
		/// The user callback is stored before InternalInit runs, so it is already set if the native
		/// side reports expiry during or right after initialisation.
		/// </summary>
		public override int Init(LicenseMode p_licenseMode, LicenseExpiredCallback p_callback)
		{
			m_licenseExpired = p_callback;
			return InternalInit(p_licenseMode, new LicenseExpiredCallbackInternal(LicenseExpired));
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
			// 512 bytes hold 256 UTF-16 characters including the terminator. PtrToStringUni reads
			// up to the first null, and the buffer is freed only after the string has been copied
			// out.
			IntPtr messagePtr = Marshal.AllocHGlobal(512);
			InternalLicenseErrorCodeToUserMessage(p_errorCode, messagePtr);
			p_message = Marshal.PtrToStringUni(messagePtr);
			Marshal.FreeHGlobal(messagePtr);
		}

		public override bool ControlLibraryChecksum()
		{
			// The file name is relative, so the check looks at LSLicenseXRPaint.dll as resolved
			// from the current working directory.
			return CheckSum.ControlModuleChecksum(@"LSLicenseXRPaint.dll", m_KeySHA256);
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
		/// Native completion handler for CheckLicenseAsync. CheckLicenseWork captures the error
		/// code, result, definition and user callback, and its Work method runs on a new thread so
		/// the native thread is not held by user code.
		/// </summary>
		static void CheckLicenseCallbackFunction(int p_errorCode, LicenseReturn p_rc, LicenseDefinition p_licenseDefinition)
		{
			CheckLicenseWork work = new CheckLicenseWork(p_errorCode, p_rc, p_licenseDefinition, m_checkLicenseCallback);
			if (m_checkLicenseCallback != null) {
				Thread asyncThread = new Thread(work.Work);
				asyncThread.Start();
			}
		}

		/// <summary>
		/// The callback is saved before the native call starts, because the static handler reads
		/// m_checkLicenseCallback when the native side completes. A later call replaces the
		/// callback that an earlier pending check will use.
		/// </summary>
		public override int CheckLicenseAsync(CheckLicenseCallback p_callback)
		{
			m_checkLicenseCallback = p_callback;
			return InternalCheckLicenseAsync(CheckLicenseCallbackFunction);
		}

		public override int GetFeatureList(out string p_featureList)
		{
			// Same buffer pattern as LicenseErrorCodeToUserMessage: 512 bytes, at most 255
			// characters plus the terminator. The string is read even when the native result is a
			// failure.
			IntPtr featureListPtr = Marshal.AllocHGlobal(512);
			int result = InternalGetFeatureList(featureListPtr);
			p_featureList = Marshal.PtrToStringUni(featureListPtr);
			Marshal.FreeHGlobal(featureListPtr);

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

		public override int GetProductKey(out string p_productKey)
		{
			// The product key comes back through a 512-byte UTF-16 buffer that is copied to a
			// managed string and then freed.
			IntPtr productKeyPtr = Marshal.AllocHGlobal(512);
			int result = InternalGetProductKey(productKeyPtr);
			p_productKey = Marshal.PtrToStringUni(productKeyPtr);
			Marshal.FreeHGlobal(productKeyPtr);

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
            // The bool is passed as a single byte, as the import declares. Whether the stored
            // product key is erased is decided on the native side.
            int result = InternalDeactivateLicense(p_eraseProductKey);
            return result;
		}

		public override int DeactivateLicenseRequestToFile(string p_requestFile, bool p_eraseProductKey)
		{
			IntPtr requestFilePtr = Marshal.AllocHGlobal(512);
			int result = InternalDeactivateLicenseRequestToFile(p_requestFile, p_eraseProductKey);
			Marshal.FreeHGlobal(requestFilePtr);
			return result;
		}

		public override int GetExtraData(out LicenseInstallationMode p_installationMode, out string p_computerName, out string p_userName)
		{
			// Two separate 512-byte buffers for computer name and user name. Each is copied and
			// freed on its own, and both are read whatever result the native call returns.
			IntPtr computerNamePtr = Marshal.AllocHGlobal(512);
			IntPtr userNamePtr = Marshal.AllocHGlobal(512);

			int result = InternalGetExtraData(out p_installationMode, computerNamePtr, userNamePtr);

			p_computerName = Marshal.PtrToStringUni(computerNamePtr);
			Marshal.FreeHGlobal(computerNamePtr);

            p_userName = Marshal.PtrToStringUni(userNamePtr);
			Marshal.FreeHGlobal(userNamePtr);

			return result;
		}

		/// <summary>
		/// Thread entry point with no parameters. It reads the reason that TrialLicenseExpired
		/// stored in m_trialExpiredReason, because ThreadStart cannot carry an argument.
		/// </summary>
		static void CallTrialLicenseExpiredCallback()
		{
			if (m_trialLicenseExpired != null) {
				m_trialLicenseExpired(m_trialExpiredReason);
			}
		}

		/// <summary>
		/// Native trial-expiry handler. It records the reason in a static field first, then starts
		/// a thread only if a user callback is registered, so the native caller returns at once.
		/// </summary>
		static void TrialLicenseExpired(TrialExpiredReason reason)
		{
			m_trialExpiredReason = reason;
			if (m_trialLicenseExpired != null) {
				Thread callbackThread = new Thread(CallTrialLicenseExpiredCallback);
				callbackThread.Start();
			}
		}

		/// <summary>
		/// The callback is stored before InternalAskTrialLicense so that TrialLicenseExpired finds
		/// it if the native side fires.
		/// </summary>
		public override int AskTrialLicense(LicenseStorage p_storage, TrialLicenseExpiredCallback p_callback, out uint p_trialDays)
		{
			m_trialLicenseExpired = p_callback;
			// The out parameter has to be assigned on every path. On failure the caller sees 0
			// days alongside the native error code.
			p_trialDays = 0;
            int result = InternalAskTrialLicense(p_storage, TrialLicenseExpired);
            // The remaining days are queried only when the trial request returns 1, and the status
            // of that query then becomes the method's result. For example, a request returning 1
            // followed by a query returning 1 with 14 days gives 1 and 14; a request returning 0
            // gives 0 and 0.
            if (result == 1) {
                result = InternalGetTrialDaysRemaining(p_storage, out p_trialDays);
			} else {
                return result;
            }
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
			// 128 bytes hold up to 63 UTF-16 characters plus the terminator for the TOTP string.
			IntPtr signaturePtr = Marshal.AllocHGlobal(128);
			int result = InternalGetTOTP(p_service, signaturePtr);
			p_signature = Marshal.PtrToStringUni(signaturePtr);
			Marshal.FreeHGlobal(signaturePtr);
			
			return result;
		}

		public override int GenerateModuleSignature(string p_module, out string p_signature)
		{
			// 192 bytes hold up to 95 UTF-16 characters plus the terminator for the generated
			// signature.
			IntPtr signaturePtr = Marshal.AllocHGlobal(192);
			int result = InternalGenerateModuleSignature(p_module, signaturePtr);
			p_signature = Marshal.PtrToStringUni(signaturePtr);
			Marshal.FreeHGlobal(signaturePtr);
			return result;
		}

		/// <summary>
		/// The module path and the signature are both passed as UTF-16 strings. The native int
		/// status is returned unchanged.
		/// </summary>
		public override int CheckModuleSignature(string p_module, string p_signature)
		{
			return InternalCheckModuleSignature(p_module, p_signature);
		}
    }
}

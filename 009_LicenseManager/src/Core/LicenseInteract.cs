using GARTATRO;
using System;
using System.IO;
using System.Xml.Serialization;
using System.Runtime.InteropServices;

namespace LicenseManager.Core
{
    /// <summary>
    /// Class used to interact with Interact licenses.
    /// </summary>
    internal class LicenseInteract : LicenseBase
	{
		#region TOTP service

		/// <summary>
		/// List of services requesting TOTP-.
		/// </summary>
		public enum TotpService
		{
			/// <summary>
			/// LS-Interact server.
			/// </summary>
			run_server
		}

		#endregion

		#region Internal methods

		/// <summary>
		/// Every import uses Cdecl and Unicode, so strings are marshalled as UTF-16. Changing
		/// either setting must match the native exports.
		/// </summary>
		[DllImport("LSLicenseInteract", EntryPoint = "LSLicenseInteract_Init", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern Int32 InternalInit(LicenseBase.LicenseMode licenseMode, LicenseBase.LicenseExpiredCallbackInternal callback);
		[DllImport("LSLicenseInteract", EntryPoint = "LSLicenseInteract_LoadConfiguration", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern Int32 InternalLoadConfiguration(out LicenseBase.LicenseSettings p_settings);
		[DllImport("LSLicenseInteract", EntryPoint = "LSLicenseInteract_Release", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern void InternalRelease();
		[DllImport("LSLicenseInteract", EntryPoint = "LSLicenseInteract_LicenseErrorCodeToUserMessage", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern void InternalLicenseErrorCodeToUserMessage(Int32 p_errorCode, IntPtr p_message);

		[DllImport("LSLicenseInteract", EntryPoint = "LSLicenseInteract_GetLicenseMode", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern LicenseBase.LicenseMode InternalGetLicenseMode();
		[DllImport("LSLicenseInteract", EntryPoint = "LSLicenseInteract_CheckLicense", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern Int32 InternalCheckLicense(out LicenseBase.LicenseReturn p_rc, out LicenseBase.LicenseDefinition p_licenseDefinition);
		[DllImport("LSLicenseInteract", EntryPoint = "LSLicenseInteract_CheckLicenseAsync", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern Int32 InternalCheckLicenseAsync(LicenseBase.CheckLicenseCallbackInternal callback);
		[DllImport("LSLicenseInteract", EntryPoint = "LSLicenseInteract_GetFeatureList", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern Int32 InternalGetFeatureList(IntPtr featureList);
		[DllImport("LSLicenseInteract", EntryPoint = "LSLicenseInteract_VerifyGenuineOnline", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern Int32 InternalVerifyGenuineOnline();

		[DllImport("LSLicenseInteract", EntryPoint = "LSLicenseInteract_SaveProductKey", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern Int32 InternalSaveProductKey(LicenseBase.LicenseStorage storage, String productKey);
		[DllImport("LSLicenseInteract", EntryPoint = "LSLicenseInteract_GetProductKey", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern Int32 InternalGetProductKey(IntPtr productKey);
		[DllImport("LSLicenseInteract", EntryPoint = "LSLicenseInteract_IsProductKeyValid", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern Int32 InternalIsProductKeyValid();
		[DllImport("LSLicenseInteract", EntryPoint = "LSLicenseInteract_ActivateLicense", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern Int32 InternalActivateLicense();
		[DllImport("LSLicenseInteract", EntryPoint = "LSLicenseInteract_ActivationRequestToFile", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern Int32 InternalActivationRequestToFile(String requestFile);
		[DllImport("LSLicenseInteract", EntryPoint = "LSLicenseInteract_ActivateFromFile", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern Int32 InternalActivateFromFile(String activationFile);
		[DllImport("LSLicenseInteract", EntryPoint = "LSLicenseInteract_DeactivateLicense", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern Int32 InternalDeactivateLicense([MarshalAs(UnmanagedType.I1)] Boolean eraseProductKey);
		[DllImport("LSLicenseInteract", EntryPoint = "LSLicenseInteract_DeactivateLicenseRequestToFile", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern Int32 InternalDeactivateLicenseRequestToFile(String requestFile, [MarshalAs(UnmanagedType.I1)]Boolean eraseProductKey);
		[DllImport("LSLicenseInteract", EntryPoint = "LSLicenseInteract_GetExtraData", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern Int32 InternalGetExtraData(out LicenseBase.LicenseInstallationMode installationMode, IntPtr computerName, IntPtr userName);
		[DllImport("LSLicenseInteract", EntryPoint = "LSLicenseInteract_AskTrialLicense", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern Int32 InternalAskTrialLicense(LicenseBase.LicenseStorage p_storage, LicenseBase.TrialLicenseExpiredCallback p_callback);
		[DllImport("LSLicenseInteract", EntryPoint = "LSLicenseInteract_GetTrialDaysRemaining", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern Int32 InternalGetTrialDaysRemaining(LicenseBase.LicenseStorage p_storage, out UInt32 p_trialDays);

		[DllImport("LSLicenseInteract", EntryPoint = "LSLicenseInteract_SetLicenseServer", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern Int32 InternalSetLicenseServer(LicenseBase.LicenseStorage storage, String ipServer, UInt16 portServer);
		[DllImport("LSLicenseInteract", EntryPoint = "LSLicenseInteract_DropLeaseToServer", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern Int32 InternalDropLeaseToServer();

		[DllImport("LSLicenseInteract", EntryPoint = "LSLicenseInteract_GetTOTP", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern Int32 InternalGetTOTP(String p_service, IntPtr p_signature);

		[DllImport("LSLicenseInteract", EntryPoint = "LSLicenseInteract_GenerateModuleSignature", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern Int32 InternalGenerateModuleSignature(String p_module, IntPtr p_signature);

		[DllImport("LSLicenseInteract", EntryPoint = "LSLicenseInteract_CheckModuleSignature", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern Int32 InternalCheckModuleSignature(String p_module, String p_signature);

		/// <summary>
		/// Call the expired callback in a new thread.
		/// </summary>
		private static void LicenseExpired()
		{
			// Passing a null callback to Init turns expiry notifications off. The native event
			// still arrives but is dropped.
			if (m_licenseExpired != null)
			{
				System.Threading.Thread thread = null;
				// Invoke is bound to the delegate held at this moment, so a later Init that
				// changes m_licenseExpired does not affect this thread.
				thread = new System.Threading.Thread(m_licenseExpired.Invoke);
				thread.Start();
			}
		}
		#endregion

		#region Library depencency hashes

		/// <summary>
		/// Expected SHA-256 of LSLicenseInteract.dll, compared by ControlLibraryChecksum. It must
		/// be updated whenever that DLL is replaced, or the check fails.
		/// </summary>
		static readonly String m_KeySHA256 = "144a87b01b293f3f450c4072429bbd152f6a6b52ac04cee909db99ad9165881a";

		#endregion

		#region LicenseBase methods

		/// <summary>
		/// Initialize Interact library.
		/// </summary>
		/// <param name="p_licenseMode">License mode.</param>
		/// <param name="p_callback">Callback function.</param>
		/// <returns>Library return code.</returns>
		public override Int32 Init(LicenseBase.LicenseMode p_licenseMode, LicenseBase.LicenseExpiredCallback p_callback)
		{
			// Must be stored before InternalInit, because the library may report expiry as soon as
			// it is initialised. LicenseExpired reads this field.
			m_licenseExpired = p_callback;
			// The caller's delegate is not passed to native code. The static LicenseExpired
			// adapter is passed instead, and it relays the event on a new thread.
			return LicenseInteract.InternalInit(p_licenseMode, LicenseExpired);
		}

		/// <summary>
		/// Load configuration previously written by "License configurator" tool.
		/// </summary>
		/// <param name="p_settings">Configuration data.</param>
		/// <returns>Library return code.</returns>
		public override Int32 LoadConfiguration(out LicenseBase.LicenseSettings p_settings)
		{
			return LicenseInteract.InternalLoadConfiguration(out p_settings);
		}

		/// <summary>
		/// Release ressources used by Interact library.
		/// </summary>
		public override void Release()
		{
			LicenseInteract.InternalRelease();
		}

		/// <summary>
		/// Convert an error code to an user message.
		/// </summary>
		/// <param name="p_errorCode">Error code.</param>
		/// <param name="p_message">Message.</param>
		public override void LicenseErrorCodeToUserMessage(Int32 p_errorCode, out String p_message)
		{
			// The native function writes a UTF-16 string into this 512-byte buffer, which holds at
			// most 255 characters plus the terminator. The buffer is freed right after copying, so
			// nothing keeps the pointer.
			IntPtr message = Marshal.AllocHGlobal(512);

			LicenseInteract.InternalLicenseErrorCodeToUserMessage(p_errorCode, message);
			// PtrToStringUni reads up to the first null character, so the native side must
			// terminate the string inside the buffer.
			p_message = Marshal.PtrToStringUni(message);
			Marshal.FreeHGlobal(message);
		}

		/// <summary>
		/// Validation of the LSLicenseInteract.dll library by hashing
		/// against its expected SHA-256 checksum.
		/// </summary>
		/// <returns>True if the library checksum is valid.</returns>
		public override Boolean ControlLibraryChecksum()
		{
			// Only the module name is passed, so which file is hashed depends on how CheckSum
			// resolves that name, not on the DLL actually loaded by DllImport.
			return GARTATRO.CheckSum.ControlModuleChecksum("LSLicenseInteract.dll", m_KeySHA256);
		}

		/// <summary>
		/// Get license mode.
		/// </summary>
		/// <returns>License mode.</returns>
		public override LicenseBase.LicenseMode GetLicenseMode()
		{
			return LicenseInteract.InternalGetLicenseMode();
		}

		/// <summary>
		/// Check current license.
		/// </summary>
		/// <param name="p_rc">License status.</param>
		/// <param name="p_licenseDefinition">License definition.</param>
		/// <returns>Library return code.</returns>
		public override Int32 CheckLicense(out LicenseBase.LicenseReturn p_rc, out LicenseBase.LicenseDefinition p_licenseDefinition)
		{
			return LicenseInteract.InternalCheckLicense(out p_rc, out p_licenseDefinition);
		}

		/// <summary>
		/// Callback.
		/// </summary>
		/// <param name="p_errorCode">Library return code.</param>
		/// <param name="p_rc">License status.</param>
		/// <param name="p_licenseDefinition">License definition.</param>
		private static void CheckLicenseCallbackFunction(Int32 p_errorCode, LicenseBase.LicenseReturn p_rc, LicenseBase.LicenseDefinition p_licenseDefinition)
		{
			// Captures the status, the definition and the callback at this moment, so a later
			// CheckLicenseAsync that swaps m_checkLicenseCallback does not change where this
			// result goes.
			CheckLicenseWork work = new CheckLicenseWork(p_errorCode, p_rc, p_licenseDefinition, m_checkLicenseCallback);
			if (m_checkLicenseCallback != null)
			{
				// Runs the user callback on its own thread so the native library's callback thread
				// is released immediately. The callback therefore must not assume it runs on the
				// UI or Unity main thread.
				System.Threading.Thread thread = new System.Threading.Thread(work.Work);
				thread.Start();
			}
		}

		/// <summary>
		/// Check current license asynchronously.
		/// </summary>
		/// <param name="p_callback">Callback.</param>
		/// <returns>Library return code.</returns>
		public override Int32 CheckLicenseAsync(LicenseBase.CheckLicenseCallback p_callback)
		{
			// Set before starting the check so that a result arriving quickly already sees the
			// caller's delegate.
			m_checkLicenseCallback = p_callback;
			// The native side always receives the static CheckLicenseCallbackFunction. The
			// caller's delegate is reached only through m_checkLicenseCallback, so there is one
			// pending async callback per process.
			return LicenseInteract.InternalCheckLicenseAsync(new LicenseBase.CheckLicenseCallbackInternal(LicenseInteract.CheckLicenseCallbackFunction));
		}

		/// <summary>
		/// Get license feature list.
		/// </summary>
		/// <param name="p_featureList">Feature list.</param>
		/// <returns>Library return code.</returns>
		public override Int32 GetFeatureList(out String p_featureList)
		{
			// The same 512-byte, 255-character limit applies here. The string is copied even when
			// rc reports failure, so on error the content depends on what the library wrote.
			IntPtr featureList = Marshal.AllocHGlobal(512);
			Int32 rc = LicenseInteract.InternalGetFeatureList(featureList);
			p_featureList = Marshal.PtrToStringUni(featureList);
			Marshal.FreeHGlobal(featureList);
			return rc;
		}

		/// <summary>
		/// Verify genuine online.
		/// </summary>
		/// <returns>Library return code.</returns>
		public override Int32 VerifyGenuineOnline()
		{
			return LicenseInteract.InternalVerifyGenuineOnline();
		}

		/// <summary>
		/// Save product key in "startup", as a file in program directory or as a file in user directory.
		/// </summary>
		/// <param name="p_productKey">Product key.</param>
		/// <returns>Library return code.</returns>
		public override Int32 SaveProductKey(LicenseBase.LicenseStorage p_storage, String p_productKey)
		{
			Int32 rc = LicenseInteract.InternalSaveProductKey(p_storage, p_productKey);
			return rc;
		}

		/// <summary>
		/// Get product key.
		/// </summary>
		/// <param name="p_productKey">Product key.</param>
		/// <returns>Library return code.</returns>
		public override Int32 GetProductKey(out String p_productKey)
		{
			// The product key uses the same 512-byte UTF-16 buffer. The copy happens whatever rc
			// says, so callers should check rc before using the key.
			IntPtr productKey = Marshal.AllocHGlobal(512);
			Int32 rc = LicenseInteract.InternalGetProductKey(productKey);
			p_productKey = Marshal.PtrToStringUni(productKey);
			Marshal.FreeHGlobal(productKey);
			return rc;
		}

		/// <summary>
		/// Check if current product key is valid
		/// </summary> 
		/// <returns>Library return code.</returns>
		public override Int32 IsProductKeyValid()
		{
			return LicenseInteract.InternalIsProductKeyValid();
		}

		/// <summary>
		/// Activate licence.
		/// </summary>
		/// <returns>Library return code.</returns>
		public override Int32 ActivateLicense()
		{
			Int32 rc = LicenseInteract.InternalActivateLicense();
			return rc;
		}

		/// <summary>
		/// Write an activation request to a file for manual activation.
		/// </summary>
		/// <param name="p_requestFile">File path to write request.</param>
		/// <returns>Library return code.</returns>
		public override Int32 ActivationRequestToFile(String p_requestFile)
		{
			Int32 rc = LicenseInteract.InternalActivationRequestToFile(p_requestFile);
			return rc;
		}

		/// <summary>
		/// Activate licence from file.
		/// </summary>
		/// <param name="p_activationFile">Activation file path.</param>
		/// <returns>Library return code.</returns>
		public override Int32 ActivateFromFile(String p_activationFile)
		{
			Int32 rc = LicenseInteract.InternalActivateFromFile(p_activationFile);
			return rc;
		}

		/// <summary>
		/// Deactivate license.
		/// </summary>
		/// <param name="p_eraseProductKey">Erase license from computer (startup, program or user directory).</param>
		/// <returns>Library return code.</returns>
		public override Int32 DeactivateLicense(Boolean p_eraseProductKey)
		{
			Int32 rc = LicenseInteract.InternalDeactivateLicense(p_eraseProductKey);
			return rc;
		}

		/// <summary>
		/// Write a deactivate license request to a file for manual deactivation.
		/// </summary>
		/// <param name="p_requestFile">File path to write the request.</param>
		/// <param name="p_eraseProductKey">Erase license from computer (startup, program or user directory).</param>
		/// <returns>Library return code.</returns>
		public override Int32 DeactivateLicenseRequestToFile(String p_requestFile, Boolean p_eraseProductKey)
		{
			var computerName = Marshal.AllocHGlobal(512);

			Int32 rc = LicenseInteract.InternalDeactivateLicenseRequestToFile(p_requestFile, p_eraseProductKey);

			Marshal.FreeHGlobal(computerName);
			return rc;
		}

		/// <summary>
		/// Get computer and user name of attached activation (if computer deactivation has been set).
		/// </summary>
		/// <param name="p_installationMode">Installation mode (Startup, Root or User directory).</param>
		/// <param name="p_computerName">Computer name.</param>
		/// <param name="p_userName">User name.</param>
		/// <returns>Library return code.</returns>
		public override Int32 GetExtraData(out LicenseBase.LicenseInstallationMode p_installationMode, out String p_computerName, out String p_userName)
		{
			// Two separate 512-byte buffers, one per name. Both are read after the call whatever
			// the return code, and each is freed once it has been copied.
			var computerName = Marshal.AllocHGlobal(512);
			var userName = Marshal.AllocHGlobal(512);
			var rc = LicenseInteract.InternalGetExtraData(out p_installationMode, computerName, userName);
			p_computerName = Marshal.PtrToStringUni(computerName);
			Marshal.FreeHGlobal(computerName);
			p_userName = Marshal.PtrToStringUni(userName);
			Marshal.FreeHGlobal(userName);
			return rc;
		}

		/// <summary>
		/// Thread entry point with no parameters. It forwards the reason saved by
		/// TrialLicenseExpired.
		/// </summary>
		static void CallTrialLicenseExpiredCallback()
		{
			// Checked again on the new thread because m_trialLicenseExpired may have been replaced
			// by a later AskTrialLicense since the expiry was reported.
			if (m_trialLicenseExpired != null)
			{
				m_trialLicenseExpired(LicenseBase.m_trialExpiredReason);
			}
		}
		static void TrialLicenseExpired(LicenseBase.TrialExpiredReason reason)
		{
			// The reason goes into a shared static field instead of onto the thread.
			// CallTrialLicenseExpiredCallback reads that field when its thread runs, so a second
			// expiry arriving first overwrites the reason the earlier thread reports.
			m_trialExpiredReason = reason;
			if (m_trialLicenseExpired != null)
			{
				// The caller's callback runs on a new thread so the native thread that reported
				// the expiry returns at once and never runs user code.
				System.Threading.Thread thread = null;
				thread = new System.Threading.Thread(LicenseInteract.CallTrialLicenseExpiredCallback);
				thread.Start();
			}
		}
		/// <summary>
		/// Ask trial license to free computer.
		/// </summary>
		/// <param name="p_storage">Delay trial computation on DurationTrial storage type.</param>
		/// <param name="p_callback">Callback</param>
		/// <param name="p_trialDays">Trial period in days.</param>
		/// <returns>Library return code.</returns>
		public override Int32 AskTrialLicense(LicenseBase.LicenseStorage p_storage, LicenseBase.TrialLicenseExpiredCallback p_callback, out UInt32 p_trialDays)
		{
			// Stored before the native call so that an expiry reported during or right after the
			// request finds the caller's delegate already in place. A later call replaces it for
			// every pending expiry.
			m_trialLicenseExpired = p_callback;

			p_trialDays = 0;
			// TrialLicenseExpired is a static method, so the native library calls back into this
			// class rather than into the caller's delegate. That static method then hands the
			// event to the caller on a separate thread.
			Int32 rc = LicenseInteract.InternalAskTrialLicense(p_storage, TrialLicenseExpired);

			// Trial days are queried only when the trial request returns 1. Any other code is
			// returned as is, and p_trialDays stays 0.
			if (rc == 1)
				rc = LicenseInteract.InternalGetTrialDaysRemaining(p_storage, out p_trialDays);
			else
				return rc;

			return rc;
		}

		/// <summary>
		/// Set license server settings.
		/// </summary>
		/// <param name="p_ipServer">IP address of the License server.</param>
		/// <param name="p_portServer">Port used to connect to the License server.</param>
		/// <returns>Library return code.</returns>
		public override Int32 SetLicenseServer(LicenseBase.LicenseStorage p_storage, String p_ipServer, UInt16 p_portServer)
		{
			return LicenseInteract.InternalSetLicenseServer(p_storage, p_ipServer, p_portServer);
		}

		/// <summary>
		/// Drop license acquired from LSLicenseServer cloud cluster.
		/// </summary>
		/// <returns>Library return code.</returns>
		public override Int32 DropLeaseToServer()
		{
			return LicenseInteract.InternalDropLeaseToServer();
		}

		/// <summary>
		/// Get TOTP signature for LSLicenseServer run_service.
		/// </summary>
		/// <param name="p_service">Service.</param>
		/// <param name="p_signature">Signature.</param>
		/// <returns>Library return code.</returns>
		public override Int32 GetTOTP(String p_service, out String p_signature)
		{
			// The TOTP buffer is 128 bytes, which is 63 UTF-16 characters plus the terminator.
			var signature = Marshal.AllocHGlobal(128);
			var rc = LicenseInteract.InternalGetTOTP(p_service, signature);
			p_signature = Marshal.PtrToStringUni(signature);
			Marshal.FreeHGlobal(signature);
			return rc;
		}

		/// <summary>
		/// Generate module signature.
		/// </summary>
		/// <param name="p_module">Module name.</param>
		/// <param name="p_signature">Module signature.</param>
		/// <returns>Library return code.</returns>
		public override Int32 GenerateModuleSignature(String p_module, out String p_signature)
		{
			// The signature buffer is 192 bytes, which is 95 UTF-16 characters plus the
			// terminator.
			IntPtr signature = Marshal.AllocHGlobal(192);

			Int32 rc = LicenseInteract.InternalGenerateModuleSignature(p_module, signature);

			p_signature = Marshal.PtrToStringUni(signature);
			Marshal.FreeHGlobal(signature);
			return rc;
		}

		/// <summary>
		/// Check module signature.
		/// Don't forget to control the license is tampering free before using this function
		/// by using ControlLibraryChecksum() function.
		/// </summary>
		/// <param name="p_module">Module path.</param>
		/// <param name="p_signature">Module signature.</param>
		/// <returns>Library return code.</returns>
		public override Int32 CheckModuleSignature(String p_module, String p_signature)
		{
			// The result can be relied on only after ControlLibraryChecksum has passed, because
			// the native library itself performs the comparison.
			return LicenseInteract.InternalCheckModuleSignature(p_module, p_signature);
		}

		/// <summary>
		/// License name (here Interact version).
		/// </summary>
		public override LicenseBase.LicenseName License { get; } = LicenseBase.LicenseName.Interact;

		/// <summary>
		/// Constructor (default).
		/// </summary>
		public LicenseInteract()
		{ }
		#endregion
	}
}

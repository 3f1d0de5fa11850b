using System;
using System.Runtime.InteropServices;
using GARTATRO;

namespace LicenseManager.Core
{
	/// <summary>
	/// Implementation for Stipple license management for .Net.
	/// </summary>
	class LicenseStipple : LicenseBase
	{
		#region Private constants

		/// <summary>
		/// Expected SHA-256 of the native library file, as 64 hex characters (32 bytes). It must be
		/// replaced whenever the shipped native library changes, or ControlLibraryChecksum will
		/// return false.
		/// </summary>
		private static readonly string m_KeySHA256 = "90be61a4af853205449896dde43b2d9fce07d5890d9d8a86404d5084c41db011";

		#endregion
				
		/// <summary>
		/// To check if the license is valid and activated, or to ask for a trial license
		/// </summary>
		/// <param name="licenseMode">The license mode: CheckLicense or TrialLicense</param>
		/// <param name="callback">The function pointer to be called if the license expire</param>
		/// <returns></returns>
		[DllImport("LSLicenseStipple", EntryPoint = "LSLicenseStipple_Init", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int InternalInit(LicenseMode licenseMode, LicenseExpiredCallbackInternal callback);

		/// <summary>
		/// To load license and server settings contained in the license storage.
		/// </summary>
		/// <param name="p_settings">A <see ref="LicenseSettings"> object that is filled with the settings found.</param>
		/// <returns></returns>
		[DllImport("LSLicenseStipple", EntryPoint = "LSLicenseStipple_LoadConfiguration", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int InternalLoadConfiguration(out LicenseSettings p_settings);

		/// <summary>
		/// To release the Stipple license manager API
		/// </summary>
		[DllImport("LSLicenseStipple", EntryPoint = "LSLicenseStipple_Release", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern void InternalRelease();

		/// <summary>
		/// To get the error message of the license engine.
		/// </summary>
		/// <param name="errorCode"></param>
		/// <returns></returns>
		[DllImport("LSLicenseStipple", EntryPoint = "LSLicenseStipple_LicenseErrorCodeToUserMessage", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern void InternalLicenseErrorCodeToUserMessage(int p_errorCode, IntPtr p_message);

		/// <summary>
		/// To get the current license mode used at initialization.
		/// </summary>
		/// <returns></returns>
		[DllImport("LSLicenseStipple", EntryPoint = "LSLicenseStipple_GetLicenseMode", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern LicenseMode InternalGetLicenseMode();

		/// <summary>
		/// To check if the license is valid.
		/// </summary>
		/// <param name="rc">A reference to a LicenseReturn enumerable, which will receive the reason for a return different from "RC_LICENSE_VALID".</param>
		/// <returns>RC_LICENSE_VALID on success otherwise the reason of the failure.</returns>
		[DllImport("LSLicenseStipple", EntryPoint = "LSLicenseStipple_CheckLicense", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int InternalCheckLicense(out LicenseReturn p_rc, out LicenseDefinition p_licenseDefinition);

		/// <summary>
		/// To check if the license is valid asynchronously.
		/// </summary>
		/// <param name="callbackFunction">The function to be called where the return code is available.</param>
		/// <returns>RC_OK on success, otherwise the reason of the failure.</returns>
		[DllImport("LSLicenseStipple", EntryPoint = "LSLicenseStipple_CheckLicenseAsync", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int InternalCheckLicenseAsync(CheckLicenseCallbackInternal callback);

		/// <summary>
		/// Retrieve the features list available for the current license
		/// </summary>
		/// <param name="featureList">The feature list (an empty list if no license is valid)</param>
		/// <returns></returns>
		[DllImport("LSLicenseStipple", EntryPoint = "LSLicenseStipple_GetFeatureList", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int InternalGetFeatureList(IntPtr featureList);

		/// <summary>
		/// Verify that the product is genuine even if there is no license available
		/// </summary>
		/// <returns></returns>
		[DllImport("LSLicenseStipple", EntryPoint = "LSLicenseStipple_VerifyGenuineOnline", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int InternalVerifyGenuineOnline();

		/// <summary>
		/// To save an application license product key in storage.
		/// </summary>
		/// <param name="p_storage">The license storage: disk file or Windows registry.</param>
		/// <param name="p_productKey">The product key string.</param>
		/// <returns>RC_OK on success, otherwise the reason of the failure.</returns>
		[DllImport("LSLicenseStipple", EntryPoint = "LSLicenseStipple_SaveProductKey", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int InternalSaveProductKey(LicenseStorage storage, string productKey);

		/// <summary>
		/// To retrieve the current product key.
		/// </summary>
		/// <param name="p_productKey">A string that receives the product key.</param>
		/// <returns></returns>
		[DllImport("LSLicenseStipple", EntryPoint = "LSLicenseStipple_GetProductKey", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int InternalGetProductKey(IntPtr productKey);

		/// <summary>
		/// To verify that the stored product key is valid.
		/// </summary>
		/// <returns>RC_OK on success, otherwise the reason of the failure.</returns>
		[DllImport("LSLicenseStipple", EntryPoint = "LSLicenseStipple_IsProductKeyValid", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int InternalIsProductKeyValid();

		/// <summary>
		/// To send an online activation request.
		/// </summary>
		/// <returns>On success return RC_OK, otherwise the reason of the failure.</returns>
		[DllImport("LSLicenseStipple", EntryPoint = "LSLicenseStipple_ActivateLicense", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int InternalActivateLicense();

		/// <summary>
		/// Export an activation request into a file
		/// </summary>
		/// <param name = "requestFile">The activation file to be saved</param>
		/// <returns></returns>
		[DllImport("LSLicenseStipple", EntryPoint = "LSLicenseStipple_ActivationRequestToFile", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int InternalActivationRequestToFile(string requestFile);

		/// <summary>
		/// Activate from a license file
		/// </summary>
		/// <param name = "activationFile">The activation file to be loaded</param>
		/// <returns></returns>
		[DllImport("LSLicenseStipple", EntryPoint = "LSLicenseStipple_ActivateFromFile", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int InternalActivateFromFile(string activationFile);

		/// <summary>
		/// To deactivate a license online.
		/// </summary>
		/// <param name="p_eraseProductKey"> If true, erase the local license parameters, thus removing the product key.</param>
		/// <returns>On success return RC_OK, otherwise the reason of the failure.</returns>
		[DllImport("LSLicenseStipple", EntryPoint = "LSLicenseStipple_DeactivateLicense", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int InternalDeactivateLicense([MarshalAs(UnmanagedType.I1)] bool eraseProductKey);

		/// <summary>
		/// To create a deactivation request file.
		/// </summary>
		/// <param name="p_requestFile">The deactivation file to be created, full path or current directory.</param>
		/// <param name="p_eraseProductKey"> If true, erase the local license parameters, thus removing the product key.</param>
		/// <returns></returns>
		[DllImport("LSLicenseStipple", EntryPoint = "LSLicenseStipple_DeactivateLicenseRequestToFile", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int InternalDeactivateLicenseRequestToFile(string requestFile, [MarshalAs(UnmanagedType.I1)] bool eraseProductKey);

		/// <summary>
		/// To get additional information stored into a license.
		/// </summary>
		/// <param name="installationMode">The installation mode of the license: this could be stand alone for a regular PC or terminal server for server installation.</param>
		/// <param name="computerName">The name of the machine, in case of terminal server installation.</param>
		/// <param name="userName">The name of the user, in case of terminal server installation.</param>
		/// <returns>RC_OK on success, otherwise an error code.</returns>
		[DllImport("LSLicenseStipple", EntryPoint = "LSLicenseStipple_GetExtraData", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int InternalGetExtraData(out LicenseInstallationMode installationMode, IntPtr computerName, IntPtr userName);

		/// <summary>
		/// To request a trial license.
		/// </summary>
		/// <param name="p_storage">The license storage: disk file or Windows registry.</param>
		/// <param name="p_callback">The function pointer to be called when the trial license expire</param>
		/// <returns>RC_OK on success, otherwise the reason of the failure.</returns>
		[DllImport("LSLicenseStipple", EntryPoint = "LSLicenseStipple_AskTrialLicense", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int InternalAskTrialLicense(LicenseStorage p_storage, TrialLicenseExpiredCallback p_callback);

		/// <summary>
		/// Retrieve the remaining days of the trial license.
		/// </summary>
		/// <param name = "p_storage">The license storage: disk file or Windows registry.</param>
		/// <param name="p_trialDays">The number of remaining days.</param>
		/// <returns></returns>
		[DllImport("LSLicenseStipple", EntryPoint = "LSLicenseStipple_GetTrialDaysRemaining", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int InternalGetTrialDaysRemaining(LicenseStorage p_storage, out uint p_trialDays);

		/// <summary>
		/// To set a license server, or to remove it in client mode.
		/// </summary>
		/// <param name="storage">The license storage: disk file or Windows registry.</param>
		/// <param name="ipServer">License server ip address or name: "localhost" if the license server is on the local host, null to remove configuration.</param>
		/// <param name="portServer">IP port used to communicate with the license server (only necessary if the license server ip address is specified)</param>
		/// <returns>RC_OK on success, otherwise the reason of the failure.</returns>
		[DllImport("LSLicenseStipple", EntryPoint = "LSLicenseStipple_SetLicenseServer", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int InternalSetLicenseServer(LicenseStorage storage, string ipServer, ushort portServer);

		/// <summary>
		/// This call release the underlying license engine lease to the license server.
		/// </summary>
		/// <returns>RC_OK on success, otherwise an error code.</returns>
		[DllImport("LSLicenseStipple", EntryPoint = "LSLicenseStipple_DropLeaseToServer", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int InternalDropLeaseToServer();

		/// <summary>
		/// To get a Time Based One Time Password to valid authenticate and grant service access.
		/// </summary>
		/// <param name="p_service">The service name.</param>
		/// <param name="p_signature">A string that receives the OTP.</param>
		/// <returns>RC_OK on success, otherwise an error code.</returns>
		[DllImport("LSLicenseStipple", EntryPoint = "LSLicenseStipple_GetTOTP", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int InternalGetTOTP(string p_service, IntPtr p_signature);               

        /// <summary>
        /// To generate a signature of some external code, which can be checked later by calling CheckModuleSignature.
        /// </summary>
        /// <param name="p_module">The code block to sign</param>
        /// <param name="p_signature">The generated module signature</param>
        /// <returns>RC_OK on success, otherwise an error code.</returns>
        [DllImport("LSLicenseStipple", EntryPoint = "LSLicenseStipple_GenerateModuleSignature", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern int InternalGenerateModuleSignature(string p_module, IntPtr p_signature);

        /// <summary>
        /// To check that the code block given in argument is authorized.
        /// </summary>
        /// <param name="p_module">The code block that has been signed</param>
        /// <param name="p_signature">The module signature</param>
        /// <returns>RC_LICENSE_VALID on success, otherwise an error code.</returns>
        [DllImport("LSLicenseStipple", EntryPoint = "LSLicenseStipple_CheckModuleSignature", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern int InternalCheckModuleSignature(string p_module, string p_signature);

		#region Callbacks with or without client callback
		/// <summary>
		/// Internal function pointer reference to user license expired callback.
		/// </summary>
		private static void LicenseExpired()
		{
			// Called by the native engine through the delegate passed to InternalInit. Nothing is
			// done when no user callback was given at Init.
			if (m_licenseExpired != null)
			{
				System.Threading.Thread thread = null;
				// The user callback runs on a new thread rather than inside the native call, so
				// the engine's callback returns at once whatever the user code does or throws.
				thread = new System.Threading.Thread(m_licenseExpired.Invoke);
				thread.Start();
			}
		}
		#endregion

		#region Implementation of the interface ILicense

		/// <summary>
		/// Gets the Stipple license implementation
		/// </summary>
		/// <returns>Returns LicenseName.Stipple.</returns>
		public override LicenseName License
		{
			get
			{
				return LicenseName.Stipple;
			}
		}

		/// <summary>
		/// To check if the license is valid and activated, or to ask for a trial license
		/// </summary>
		/// <param name="licenseMode">The license mode: CheckLicense or TrialLicense</param>
		/// <param name="callback">The function pointer to be called if the license expire</param>
		/// <returns></returns>
		public override int Init(LicenseMode p_licenseMode, LicenseExpiredCallback p_callback)
		{
			// Stored before InternalInit so that an expiry reported during or just after
			// initialization already finds the user callback.
			m_licenseExpired = p_callback;
			// The static method LicenseExpired is handed to the engine instead of the user
			// delegate, so the user callback is always moved off the native thread.
			return InternalInit(p_licenseMode, LicenseExpired);
		}

		/// <summary>
		/// To load license and server settings contained in the license storage.
		/// </summary>
		/// <param name="p_settings">The settings found.</param>
		/// <returns></returns>
		public override int LoadConfiguration(out LicenseSettings p_settings)
		{
			return InternalLoadConfiguration(out p_settings);
		}

		/// <summary>
		/// To release the Stipple license manager API
		/// </summary>
		public override void Release()
		{
			InternalRelease();
		}

		/// <summary>
		/// To get a user message associated to a license error code.
		/// </summary>
		/// <param name="p_errorCode">The license error code.</param>
		/// <param name="p_message">The user message.</param>
		public override void LicenseErrorCodeToUserMessage(int p_errorCode, out string p_message)
		{
			// 512 bytes hold 256 UTF-16 characters including the terminating null, since
			// CharSet.Unicode makes the engine write wide characters. The engine must not write
			// more than that.
			IntPtr message = Marshal.AllocHGlobal(512);
			InternalLicenseErrorCodeToUserMessage(p_errorCode, message);
			// Reads up to the first null character and copies it into a managed string, so the
			// buffer can be freed on the next line.
			p_message = Marshal.PtrToStringUni(message);
			Marshal.FreeHGlobal(message);
		}

        /// <summary>
        /// To check that the library file has not been altered
        /// </summary>
        /// <returns>True if checksum valid, otherwise returns False otherwise.</returns>
        public override bool ControlLibraryChecksum()
        {
            // The file name carries the ".dll" extension while the DllImport entries use the bare
            // name. The file checked here must be the same one the runtime loads, or the check
            // proves nothing about the code in use.
            return CheckSum.ControlModuleChecksum("LSLicenseStipple.dll", m_KeySHA256);
        }

		/// <summary>
		/// To get the current license mode used at initialization.
		/// </summary>
		/// <returns></returns>
		public override LicenseMode GetLicenseMode()
		{
			return InternalGetLicenseMode();
		}

		/// <summary>
		/// To check if the license is valid.
		/// </summary>
		/// <param name="rc">A reference to a LicenseReturn enumerable, which will receive the reason for a return different from "RC_LICENSE_VALID".</param>
		/// <returns>The return code of the license engine.</returns>
		public override int CheckLicense(out LicenseReturn p_rc, out LicenseDefinition p_licenseDefinition)
		{
			// p_rc carries the reason only when the return is not RC_LICENSE_VALID.
			return InternalCheckLicense(out p_rc, out p_licenseDefinition);
		}

		/// <summary>
		/// Called by the license engine when the asynchronous license check is done; forwards the result to the user callback.
		/// </summary>
		private static void CheckLicenseCallbackFunction(int p_errorCode, LicenseReturn p_rc, LicenseDefinition p_licenseDefinition)
        {
            // The work item takes the callback as it is at this moment, so a later
            // CheckLicenseAsync that replaces m_checkLicenseCallback does not change which
            // callback this result goes to.
            CheckLicenseWork work = new CheckLicenseWork(p_errorCode, p_rc, p_licenseDefinition, m_checkLicenseCallback);

            // With no user callback the result is dropped. The work item is still built but never
            // run.
            if (m_checkLicenseCallback != null)
            {
                // The user callback runs on its own thread so the engine's completion call returns
                // without waiting for user code.
                System.Threading.Thread thread = new System.Threading.Thread(work.Work);
                thread.Start();
            }
        }

		/// <summary>
		/// To check if the license is valid asynchronously.
		/// </summary>
		/// <returns>RC_OK on success, otherwise the reason of the failure.</returns>
		public override int CheckLicenseAsync(CheckLicenseCallback p_callback)
		{
			// Stored before the native call because the engine may finish and call back before
			// InternalCheckLicenseAsync returns. A second call before the first completes replaces
			// the callback for both.
			m_checkLicenseCallback = p_callback;
			return InternalCheckLicenseAsync(CheckLicenseCallbackFunction);
		}

		/// <summary>
		/// Retrieve the features list available for the current license
		/// </summary>
		/// <param name="p_featureList">The feature list (an empty list if no license is valid)</param>
		/// <returns></returns>
		public override int GetFeatureList(out string p_featureList)
		{
			// Same 512-byte buffer as the error message, so the feature list is at most 255
			// characters plus the null.
			IntPtr featureList = Marshal.AllocHGlobal(512);
			int rc = InternalGetFeatureList(featureList);
			// Converted whatever rc is. The caller should read p_featureList only when rc reports
			// success.
			p_featureList = Marshal.PtrToStringUni(featureList);
			Marshal.FreeHGlobal(featureList);
			return rc;
		}

		/// <summary>
		/// Verify that the product is genuine even if there is no license available
		/// </summary>
		/// <returns>Return RC_OK or an error code.</returns>
		public override int VerifyGenuineOnline()
		{
			return InternalVerifyGenuineOnline();
		}

		/// <summary>
		/// To save an application license product key in storage.
		/// </summary>
		/// <param name="p_storage">The license storage: disk file or Windows registry.</param>
		/// <param name="p_productKey">The product key string.</param>
		/// <returns>RC_OK on success, otherwise the reason of the failure.</returns>
		public override int SaveProductKey(LicenseStorage p_storage, string p_productKey)
		{
			int rc = InternalSaveProductKey(p_storage, p_productKey);
			return rc;
		}

		/// <summary>
		/// To retrieve the current product key.
		/// </summary>
		/// <param name="p_productKey">A string that receives the product key.</param>
		/// <returns>RC_OK on success, otherwise an error code.</returns>
		public override int GetProductKey(out string p_productKey)
		{
			// 512 bytes, so the product key is at most 255 UTF-16 characters plus the null.
			IntPtr key = Marshal.AllocHGlobal(512);
			int rc = InternalGetProductKey(key);
			p_productKey = Marshal.PtrToStringUni(key);
			Marshal.FreeHGlobal(key);
			return rc;
		}

		/// <summary>
		/// To verify that the stored product key is valid.
		/// </summary>
		/// <returns>RC_OK on success, otherwise the reason of the failure.</returns>
		public override int IsProductKeyValid()
		{
			return InternalIsProductKeyValid();
		}

		/// <summary>
		/// To send an online activation request.
		/// </summary>
		/// <returns>On success return RC_OK, otherwise the reason of the failure.</returns>
		public override int ActivateLicense()
		{
			int rc = InternalActivateLicense();
			return rc;
		}

		/// <summary>
		/// Export an activation request into a file
		/// </summary>
		/// <param name = "requestFile">The activation file to be saved</param>
		/// <returns></returns>
		public override int ActivationRequestToFile(string p_requestFile)
		{
			int rc = InternalActivationRequestToFile(p_requestFile);
			return rc;
		}

		/// <summary>
		/// Activate from a license file
		/// </summary>
		/// <param name = "p_activationFile">The activation file to be loaded</param>
		/// <returns></returns>
		public override int ActivateFromFile(string p_activationFile)
		{
            int rc = InternalActivateFromFile(p_activationFile);
			return rc;
		}

		/// <summary>
		/// To deactivate a license online.
		/// </summary>
		/// <param name="p_eraseProductKey"> If true, erase the local license parameters, thus removing the product key.</param>
		/// <returns>On success return RC_OK, otherwise the reason of the failure.</returns>
		public override int DeactivateLicense(bool p_eraseProductKey)
		{
			int rc = InternalDeactivateLicense(p_eraseProductKey);
			return rc;
		}

		/// <summary>
		/// To create a deactivation request file.
		/// </summary>
		/// <param name="p_requestFile">The deactivation file to be created, full path or current directory.</param>
		/// <param name="p_eraseProductKey"> If true, erase the local license parameters, thus removing the product key.</param>
		/// <returns></returns>
		public override int DeactivateLicenseRequestToFile(string p_requestFile, bool p_eraseProductKey)
		{
			IntPtr request = Marshal.AllocHGlobal(512);
			int rc = InternalDeactivateLicenseRequestToFile(p_requestFile, p_eraseProductKey);
			Marshal.FreeHGlobal(request);
			return rc;
		}

		/// <summary>
		/// To get additional information stored into a license.
		/// </summary>
		/// <param name="p_installationMode">The installation mode of the license: this could be stand alone for a regular PC or terminal server for server installation.</param>
		/// <param name="p_computerName">The name of the machine in case of terminal server installation.</param>
		/// <param name="p_userName">The name of the user in case of terminal server installation.</param>
		/// <returns>RC_OK on success, otherwise an error code.</returns>
		public override int GetExtraData(out LicenseInstallationMode p_installationMode, out string p_computerName, out string p_userName)
		{
			// Each name gets its own 512-byte buffer, so each is limited to 255 characters plus
			// the null.
			IntPtr computerName = Marshal.AllocHGlobal(512);
			IntPtr userName = Marshal.AllocHGlobal(512);
			int rc = InternalGetExtraData(out p_installationMode, computerName, userName);
			// Both strings are copied before their buffers are freed. Once freed, the pointers
			// must not be read again.
			p_computerName = Marshal.PtrToStringUni(computerName);
			Marshal.FreeHGlobal(computerName);
			p_userName = Marshal.PtrToStringUni(userName);
			Marshal.FreeHGlobal(userName);
			return rc;
		}

		#region Trial callback
		/// <summary>
		/// Calls the user trial license expired callback with the stored reason.
		/// </summary>
		private static void CallTrialLicenseExpiredCallback()
		{
			// Read again on the worker thread. If the callback was cleared in between, nothing is
			// called.
			if (m_trialLicenseExpired != null)
			{
				m_trialLicenseExpired(m_trialExpiredReason);
			}
		}

		/// <summary>
		/// Callback function passed to the core engine
		/// </summary>
		private static void TrialLicenseExpired(TrialExpiredReason reason)
		{
            // ThreadStart takes no argument, so the reason is passed to
            // CallTrialLicenseExpiredCallback through this static field.
            m_trialExpiredReason = reason;

			if (m_trialLicenseExpired != null)
			{
				// The user callback runs on a new thread so the native engine's call returns
				// immediately.
				System.Threading.Thread thread = new System.Threading.Thread(CallTrialLicenseExpiredCallback);
				thread.Start();
			}
		}
		#endregion

		/// <summary>
		/// To request a trial license.
		/// </summary>
		/// <param name="p_storage">The license storage: disk file or Windows registry.</param>
		/// <param name="p_callback">The function pointer to be called when the trial license expire</param>
		/// <param name="p_trialDays">The number of remaining days of the trial license.</param>
		/// <returns>RC_OK on success, otherwise the reason of the failure.</returns>
		public override int AskTrialLicense(LicenseStorage p_storage, TrialLicenseExpiredCallback p_callback, out uint p_trialDays)
		{
            // Stored before the native request, because the engine may report expiry while
            // InternalAskTrialLicense is running.
            m_trialLicenseExpired = p_callback;
			// Out parameters must be assigned on every path. The value stays 0 when the trial
			// request does not return 1.
			p_trialDays = 0;
			// The static TrialLicenseExpired is handed to the engine so the user callback is
			// always moved off the native thread.
			int rc = InternalAskTrialLicense(p_storage, TrialLicenseExpired);

			// Only a return code of 1 leads to the remaining-days query. Any other code is
			// returned unchanged with p_trialDays left at 0.
			if (rc == 1)
			{
				// The caller then receives this query's code rather than the trial request's code.
				// A successful trial with a failed query is therefore reported as that failure.
				rc = InternalGetTrialDaysRemaining(p_storage, out p_trialDays);
			}
			else
			{
				return rc;
			}

			return rc;
		}

		/// <summary>
		/// To set a license server, or to remove it in client mode.
		/// </summary>
		/// <param name="storage">The license storage: disk file or Windows registry.</param>
		/// <param name="ipServer">License server ip address or name: "localhost" if the license server is on the local host, null to remove configuration.</param>
		/// <param name="portServer">IP port used to communicate with the license server (only necessary if the license server ip address is specified)</param>
		/// <returns>RC_OK on success, otherwise the reason of the failure.</returns>
		public override int SetLicenseServer(LicenseStorage p_storage, string p_ipServer, ushort p_portServer)
		{
			// A null p_ipServer is passed through to the engine to remove the server
			// configuration. In that case the port is not needed.
			return InternalSetLicenseServer(p_storage, p_ipServer, p_portServer);
		}

		/// <summary>
		/// This call release the underlying license engine lease to the license server.
		/// </summary>
		/// <returns>RC_OK on success, otherwise an error code.</returns>
		public override int DropLeaseToServer()
		{
			// Gives back the lease taken from the license server, so another client can use it.
			return InternalDropLeaseToServer();
		}

		/// <summary>
		/// To get a Time Based One Time Password to valid authenticate and grant service access.
		/// </summary>
		/// <param name="p_service">The service name.</param>
		/// <param name="p_signature">A string that receives the OTP.</param>
		/// <returns>RC_OK on success, otherwise an error code.</returns>
		public override int GetTOTP(string p_service, out string p_signature)
		{
			// 128 bytes hold 64 UTF-16 characters including the null, so the one-time password
			// must be at most 63 characters.
			IntPtr signature = Marshal.AllocHGlobal(128);
			int rc = InternalGetTOTP(p_service, signature);
			p_signature = Marshal.PtrToStringUni(signature);
			Marshal.FreeHGlobal(signature);
			return rc;
		}           

        /// <summary>
        /// To generate a signature of some external code, which can be checked later by a call CheckModuleSignature.       
        /// </summary>
        /// <param name="p_module">The code block to sign</param>
        /// <param name="p_signature">The generated module signature.</param>
        /// <returns>RC_OK on success, otherwise an error code.</returns>
        public override int GenerateModuleSignature(string p_module, out string p_signature)
        {
            // 192 bytes hold 96 UTF-16 characters including the null, so a module signature is at
            // most 95 characters. CheckModuleSignature accepts the same string back.
            IntPtr signature = Marshal.AllocHGlobal(192);
            int rc = InternalGenerateModuleSignature(p_module, signature);
            p_signature = Marshal.PtrToStringUni(signature);
            Marshal.FreeHGlobal(signature);
            return rc;
        }

        /// <summary>
        /// To check that the module given in argument is authorized.
        /// </summary>
        /// <param name="p_module">The code to control</param>
        /// <param name="p_signature">The module signature</param>
        /// <returns>RC_OK on success, otherwise an error code.</returns>
        public override int CheckModuleSignature(string p_module, string p_signature)
        {
            // The module text and signature must be exactly those used with
            // GenerateModuleSignature. Success is reported with RC_LICENSE_VALID, not RC_OK.
            return InternalCheckModuleSignature(p_module, p_signature);
        }

		#endregion
	}
}

using System;
using System.Runtime.InteropServices;
using System.Threading;
using GARTATRO;
using UnityEngine;

namespace LicenseManager.Core
{
	internal class LicenseOvertools : LicenseBase
	{
		#region DLL

#if UNITY_64 || UNITY_EDITOR_64
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_Init(LicenseMode licenseMode, LicenseExpiredCallbackInternal callback);
#else
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_Init(LicenseMode licenseMode, LicenseExpiredCallbackInternal callback);
#endif

#if UNITY_64 || UNITY_EDITOR_64
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_LoadConfiguration(out LicenseSettings p_settings);
#else
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_LoadConfiguration(out LicenseSettings p_settings);
#endif

#if UNITY_64 || UNITY_EDITOR_64
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern void LSLicenseOvertools_Release();
#else
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern void LSLicenseOvertools_Release();
#endif

#if UNITY_64 || UNITY_EDITOR_64
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern void LSLicenseOvertools_LicenseErrorCodeToUserMessage(int p_errorCode, IntPtr p_message);
#else
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern void LSLicenseOvertools_LicenseErrorCodeToUserMessage(int p_errorCode, IntPtr p_message);
#endif

#if UNITY_64 || UNITY_EDITOR_64
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern LicenseMode LSLicenseOvertools_GetLicenseMode();
#else
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern LicenseMode LSLicenseOvertools_GetLicenseMode();
#endif

#if UNITY_64 || UNITY_EDITOR_64
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_CheckLicense(out LicenseReturn rc, out LicenseDefinition p_licenseDefinition);
#else
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_CheckLicense(out LicenseReturn rc, out LicenseDefinition p_licenseDefinition);
#endif

#if UNITY_64 || UNITY_EDITOR_64
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_CheckLicenseAsync(CheckLicenseCallbackInternal callback);
#else
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_CheckLicenseAsync(CheckLicenseCallbackInternal callback);
#endif

#if UNITY_64 || UNITY_EDITOR_64
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_GetFeatureList(IntPtr featureList);
#else
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_GetFeatureList(IntPtr featureList);
#endif

#if UNITY_64 || UNITY_EDITOR_64
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_VerifyGenuineOnline();
#else
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_VerifyGenuineOnline();
#endif

#if UNITY_64 || UNITY_EDITOR_64
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_SaveProductKey(LicenseStorage storage, string productKey);
#else
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_SaveProductKey(LicenseStorage storage, string productKey);
#endif

#if UNITY_64 || UNITY_EDITOR_64
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_GetProductKey(IntPtr productKey);
#else
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_GetProductKey(IntPtr productKey);
#endif

#if UNITY_64 || UNITY_EDITOR_64
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_IsProductKeyValid();
#else
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_IsProductKeyValid();
#endif

#if UNITY_64 || UNITY_EDITOR_64
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_ActivateLicense();
#else
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_ActivateLicense();
#endif

#if UNITY_64 || UNITY_EDITOR_64
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_ActivationRequestToFile(string requestFile);
#else
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_ActivationRequestToFile(string requestFile);
#endif

#if UNITY_64 || UNITY_EDITOR_64
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_ActivateFromFile(string activationFile);
#else
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_ActivateFromFile(string activationFile);
#endif

#if UNITY_64 || UNITY_EDITOR_64
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_DeactivateLicense([MarshalAs(UnmanagedType.I1)] bool eraseProductKey);
#else
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_DeactivateLicense([MarshalAs(UnmanagedType.I1)] bool eraseProductKey);
#endif

#if UNITY_64 || UNITY_EDITOR_64
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_DeactivateLicenseRequestToFile(string requestFile, [MarshalAs(UnmanagedType.I1)] bool eraseProductKey);
#else
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_DeactivateLicenseRequestToFile(string requestFile, [MarshalAs(UnmanagedType.I1)] bool eraseProductKey);
#endif

#if UNITY_64 || UNITY_EDITOR_64
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_GetExtraData(out LicenseInstallationMode installationMode, IntPtr computerName, IntPtr userName);
#else
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_GetExtraData(out LicenseInstallationMode installationMode, IntPtr computerName, IntPtr userName);
#endif

#if UNITY_64 || UNITY_EDITOR_64
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_AskTrialLicense(LicenseStorage p_storage, TrialLicenseExpiredCallback p_callback);
#else
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_AskTrialLicense(LicenseStorage p_storage, TrialLicenseExpiredCallback p_callback);
#endif

#if UNITY_64 || UNITY_EDITOR_64
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_GetTrialDaysRemaining(LicenseStorage p_storage, out uint p_trialDays);
#else
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_GetTrialDaysRemaining(LicenseStorage p_storage, out uint p_trialDays);
#endif

#if UNITY_64 || UNITY_EDITOR_64
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_SetLicenseServer(LicenseStorage storage, string ipServer, ushort portServer);
#else
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_SetLicenseServer(LicenseStorage storage, string ipServer, ushort portServer);
#endif

#if UNITY_64 || UNITY_EDITOR_64
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_DropLeaseToServer();
#else
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_DropLeaseToServer();
#endif

#if UNITY_64 || UNITY_EDITOR_64
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_GetTOTP(string p_service, IntPtr p_signature);
#else
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_GetTOTP(string p_service, IntPtr p_signature);
#endif

#if UNITY_64 || UNITY_EDITOR_64
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_GenerateModuleSignature(string p_module, IntPtr p_signature);
#else
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_GenerateModuleSignature(string p_module, IntPtr p_signature);
#endif

#if UNITY_64 || UNITY_EDITOR_64
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_CheckModuleSignature(string p_module, string p_signature);
#else
		[DllImport("LSLicenseOvertools", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern int LSLicenseOvertools_CheckModuleSignature(string p_module, string p_signature);
#endif


		#endregion

        static readonly string m_KeySHA256 = "0ef22782727b091f5c7af98e3250d807bf18f31b045a85a3c0d4f87ec51ca66a";

        static void LicenseExpired()
		{
			if (LicenseBase.m_licenseExpired != null)
			{
				Thread thread = null;
				thread = new Thread( LicenseBase.m_licenseExpired.Invoke );
				thread.Start();
			}
		}

        public override int Init(LicenseMode p_licenseMode, LicenseExpiredCallback p_callback)
		{
			m_licenseExpired = p_callback;
			return LSLicenseOvertools_Init(p_licenseMode, LicenseExpired);
		}

        public override int LoadConfiguration(out LicenseSettings p_settings)
        {
            return LSLicenseOvertools_LoadConfiguration(out p_settings);
        }

        public override void Release()
        {
            LSLicenseOvertools_Release();
        }

        public override void LicenseErrorCodeToUserMessage(int p_errorCode, out string p_message)
        {
            IntPtr pointer = Marshal.AllocHGlobal(512);
            LSLicenseOvertools_LicenseErrorCodeToUserMessage(p_errorCode, pointer);
			p_message = Marshal.PtrToStringUni(pointer);
			Marshal.FreeHGlobal(pointer);
		}

        public override bool ControlLibraryChecksum()
        {
            return CheckSum.ControlModuleChecksum("LSLicenseOvertools.dll", m_KeySHA256);
        }

        public override LicenseMode GetLicenseMode()
        {
            return LSLicenseOvertools_GetLicenseMode();
        }

        public override int CheckLicense(out LicenseReturn p_rc, out LicenseDefinition p_licenseDefinition)
        {
            return LSLicenseOvertools_CheckLicense(out p_rc, out p_licenseDefinition);
        }

		static void CheckLicenseCallbackFunction(int p_errorCode, LicenseReturn p_rc, LicenseDefinition p_licenseDefinition)
		{
			CheckLicenseWork w = new CheckLicenseWork(p_errorCode, p_rc, p_licenseDefinition, m_checkLicenseCallback);
			if (LicenseBase.m_checkLicenseCallback != null)
			{
				Thread thread = new Thread( w.Work );
				thread.Start();
			}
		}

        public override int CheckLicenseAsync(CheckLicenseCallback p_callback)
        {
			m_checkLicenseCallback = p_callback;
            return LSLicenseOvertools_CheckLicenseAsync(CheckLicenseCallbackFunction);
        }

        public override int GetFeatureList(out string p_featureList)
        {
            IntPtr pointer = Marshal.AllocHGlobal(512);
            int rc = LSLicenseOvertools_GetFeatureList(pointer);
            p_featureList = Marshal.PtrToStringUni(pointer);
            Marshal.FreeHGlobal(pointer);
            return rc;
        }

        public override int VerifyGenuineOnline()
        {
            return LSLicenseOvertools_VerifyGenuineOnline();
        }

        public override int SaveProductKey(LicenseStorage p_storage, string p_productKey)
        {
            int ret = LSLicenseOvertools_SaveProductKey(p_storage, p_productKey);
            return ret;
        }

        public override int GetProductKey(out string p_productKey)
        {
            IntPtr pointer = Marshal.AllocHGlobal(512);
            int rc = LSLicenseOvertools_GetProductKey(pointer);
            p_productKey = Marshal.PtrToStringUni(pointer);
            Marshal.FreeHGlobal(pointer);
            return rc;
        }

        public override int IsProductKeyValid()
        {
            return LSLicenseOvertools_IsProductKeyValid();
        }

        public override int ActivateLicense()
        {
            int ret = LSLicenseOvertools_ActivateLicense();
            return ret;
        }

        public override int ActivationRequestToFile(string p_requestFile)
        {
            int ret = LSLicenseOvertools_ActivationRequestToFile(p_requestFile);
            return ret;
        }

        public override int ActivateFromFile(string p_activationFile)
        {
            int ret = LSLicenseOvertools_ActivateFromFile(p_activationFile);
            return ret;
        }

        public override int DeactivateLicense(bool p_eraseProductKey)
        {
            int ret = LSLicenseOvertools_DeactivateLicense(p_eraseProductKey);
            return ret;
        }

        public override int DeactivateLicenseRequestToFile(string p_requestFile, bool p_eraseProductKey)
		{
            IntPtr pointer = Marshal.AllocHGlobal(512);
            int rc = LSLicenseOvertools_DeactivateLicenseRequestToFile(p_requestFile, p_eraseProductKey);
            Marshal.FreeHGlobal(pointer);
            return rc;
		}

        public override int GetExtraData(out LicenseInstallationMode p_installationMode, out string p_computerName, out string p_userName)
        {
            IntPtr pointerComputerName = Marshal.AllocHGlobal(512);
            IntPtr pointerUserName = Marshal.AllocHGlobal(512);
            int rc = LSLicenseOvertools_GetExtraData(out p_installationMode, pointerComputerName, pointerUserName);
            p_computerName = Marshal.PtrToStringUni(pointerComputerName);
            Marshal.FreeHGlobal(pointerComputerName);
            p_userName = Marshal.PtrToStringUni(pointerUserName);
            Marshal.FreeHGlobal(pointerUserName);
            return rc;
        }

		static void CallTrialLicenseExpiredCallback()
		{
			if (m_trialLicenseExpired != null)
				m_trialLicenseExpired.Invoke(m_trialExpiredReason);
		}

		static void TrialLicenseExpired(TrialExpiredReason reason)
		{
			m_trialExpiredReason = reason;
			if (m_trialLicenseExpired != null)
			{
				Thread thread = new Thread(CallTrialLicenseExpiredCallback);
				thread.Start();
			}
		}

		public override int AskTrialLicense(LicenseStorage p_storage, TrialLicenseExpiredCallback p_callback, out uint p_trialDays)
		{
			m_trialLicenseExpired = p_callback;
			p_trialDays = 0;
            int rc = LSLicenseOvertools_AskTrialLicense(p_storage, TrialLicenseExpired);
			if (rc == 1)
			{
                rc = LSLicenseOvertools_GetTrialDaysRemaining(p_storage, out p_trialDays);
			}
			return rc;
		}

        public override int SetLicenseServer(LicenseStorage p_storage, string p_ipServer, ushort p_portServer)
        {
            return LSLicenseOvertools_SetLicenseServer(p_storage, p_ipServer, p_portServer);
        }

        public override int DropLeaseToServer()
        {
            return LSLicenseOvertools_DropLeaseToServer();
        }

        public override int GetTOTP(string p_service, out string p_signature)
        {
            IntPtr intPtr = Marshal.AllocHGlobal(128);
            int rc = LSLicenseOvertools_GetTOTP(p_service, intPtr);
            p_signature = Marshal.PtrToStringUni(intPtr);
            Marshal.FreeHGlobal(intPtr);
            return rc;
        }

        public override int GenerateModuleSignature(string p_module, out string p_signature)
        {
            IntPtr intPtr = Marshal.AllocHGlobal(192);
            int rc = LSLicenseOvertools_GenerateModuleSignature(p_module, intPtr);
            p_signature = Marshal.PtrToStringUni(intPtr);
            Marshal.FreeHGlobal(intPtr);
            return rc;
        }

        public override int CheckModuleSignature(string p_module, string p_signature)
        {
            return LSLicenseOvertools_CheckModuleSignature(p_module, p_signature);
        }

        public override LicenseName License { get; } = LicenseName.Overtools;
    }
}

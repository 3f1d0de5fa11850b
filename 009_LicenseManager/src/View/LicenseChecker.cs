/*
 * Starts license checking when its object wakes. It initialises the log file and the
 * LicenseServiceManager singleton and points the manager at the native plugin folder. It then
 * creates and registers one service per configured LicenseValidator and runs the asynchronous
 * license check. A failure to set the plugin path or to register a service logs an error and stops
 * the sequence, leaving later validators unregistered. On application quit each validator's
 * license is released by its title.
 */
using LicenseManager.Core;
using System;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Events;

namespace LicenseManager.View
{
    public class LicenseChecker : MonoBehaviour
    {
        #region events
        [Serializable]
        public class LicenseEvent : UnityEvent<bool> { }

        public LicenseEvent LicenseValidated => m_licenseValidated;

        #endregion

        [Header("Licenses Data")]
        [SerializeField] private LicenseValidator[] m_licenses;

        [Header("Events")]
        [SerializeField] private LicenseEvent m_licenseValidated;

        private bool m_sceneHaveBeenLoaded;

        [Header("TestDev")]
        [SerializeField] private string m_relativeDLLPath = "Packages/com.dalralix.licensemanager/Runtime/Scripts/license-manager-core/Dependencies";

        #region MonoBehaviour

        private void Awake()
        {
            InitializeLicenseAPI();
        }

        /// <summary>
        /// The method is async void, so Awake returns before the license check finishes and nothing
        /// awaits the result.
        /// </summary>
        private async void InitializeLicenseAPI()
        {
            Debug.Log($"[{GetType().Name}::InitializeLicenseAPI] Start to initialize LicenseManager");
            // The log file is reset on every launch under <data
            // root>/ZENRENIX/Logs/<productName>.txt.
            LogFile.Initialise("ZENRENIX", "Logs", Application.productName + ".txt");
            LicenseServiceManager.Instance.InitializeManager();
            string l_dllPath = Application.isEditor ? Path.GetFullPath(m_relativeDLLPath) : Path.Combine(Application.dataPath, "Plugins/x86_64");
            bool l_result = LicenseServiceManager.Instance.SetLicensePluginsPath(l_dllPath);
            if (!l_result)
            {
                Debug.LogError($"[{GetType().Name}::InitializeLicenseAPI] {LicenseServiceManager.Instance.ErrorCode} Failed to specify DLL Path {l_dllPath}. Initialization failed");
                return;
            }
            // Register license
            foreach (var l_license in m_licenses)
            {
                // The manager must receive the same service object that CreateService subscribed
                // the validator to, so status changes reach that validator.
                ILicenseService l_service = l_license.CreateService();
                l_result = LicenseServiceManager.Instance.RegisterAndInitLicense(l_service);
                if (!l_result)
                {
                    Debug.LogError($"[{GetType().Name}::InitializeLicenseAPI] {LicenseServiceManager.Instance.ErrorCode} Failed to register service {l_service.LicenseName}. Initialization failed");
                    return;
                }
            }
            //Print the configuration directly in the console
            foreach (var l_license in m_licenses)
            {
                // Settings are read only after every registration succeeded, because Service is
                // set by CreateService in the loop above.
                LicenseBase.LicenseSettings l_settings = l_license.Service.GetXMLConfiguration();
                Debug.Log($"[{GetType().Name}::InitializeLicenseAPI] License XML : [Name : {l_settings.name} | Mode : {l_settings.mode} | Server : {l_settings.server} | Port : {l_settings.port} | AdminOnly : {l_settings.adminOnly}]");
            }
            l_result = await LicenseServiceManager.Instance.CheckLicensesAsync();
            Debug.Log($"[{GetType().Name}::InitializeLicenseAPI] Initialization ended, CheckLicenses returned {l_result} {LicenseServiceManager.Instance.ErrorCode}");
            foreach (var l_license in m_licenses)
            {
                Debug.Log($"[{GetType().Name}::InitializeLicenseAPI] License {l_license.name} : {l_license.Service.Error}");
            }
            
        }

        private void OnApplicationQuit()
        {
            CleanLicenses();
        }

        private void CleanLicenses()
        {
            var l_sb = new StringBuilder($"[{GetType().Name}::CleanLicenses] Release individual services\n");
            foreach (var l_license in m_licenses)
            {
                l_sb.AppendLine($"\t- Release {l_license.Title}");
                // Release goes by Title, which reads the service's LicenseName, so each validator
                // must have had CreateService run.
                LicenseServiceManager.Instance.ReleaseLicense(l_license.Title);
            }
            Debug.Log(l_sb.ToString());
        }

        #endregion
    }

}

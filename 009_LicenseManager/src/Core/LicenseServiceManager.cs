/*
 * Keeps a registry of license services keyed by LicenseName and forwards manager-wide calls to a
 * LicenseManagerWrapper, storing each returned code in ErrorCode. A service is added only after
 * the wrapper accepts its name, and CheckLicensesAsync then checks every registered service.
 * Instance gives a shared manager created on first use. The public constructor also allows
 * separate managers, each with its own wrapper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LicenseManager.Core
{    
    /// <summary>
    /// Use this factory to generate the corresponding service in terms of module name
    /// </summary>
    internal class LicenseServiceManager
    {
        public int ErrorCode { get; private set; }
        public event Action<ILicenseService, bool> ServiceChecked;

        private static readonly Lazy<LicenseServiceManager> LAZY = new Lazy<LicenseServiceManager>(() => new LicenseServiceManager());
        public static LicenseServiceManager Instance => LAZY.Value;
        
        private LicenseManagerWrapper m_wrapper = null;
        private Dictionary<string, ILicenseService> m_services = new Dictionary<string, ILicenseService>();

        public LicenseServiceManager()
        {
            ErrorCode = LicenseError.S_OK;
            m_wrapper = new LicenseManagerWrapper();
        }

        public void InitializeManager()
        {
            // The wrapper's result isn't kept, so ErrorCode doesn't reflect this call.
            m_wrapper.InitLicenseManager();
        }

        public bool SetLicensePluginsPath(string p_path)
        {
            ErrorCode = m_wrapper.SetPluginsPath(p_path);
            return ErrorCode == LicenseError.S_OK;
        }

        public bool RegisterLicense(ILicenseService p_licenseService)
        {
            ErrorCode = m_wrapper.RegisterLicense(p_licenseService.LicenseName);
            if (ErrorCode == LicenseError.S_OK)
                m_services.Add(p_licenseService.LicenseName, p_licenseService);
            return ErrorCode == LicenseError.S_OK;
        }

        public bool RegisterAndInitLicense(ILicenseService p_licenseService)
        {
            ErrorCode = m_wrapper.RegisterAndInitLicense(p_licenseService.LicenseName);
            if (ErrorCode == LicenseError.S_OK)
                m_services.Add(p_licenseService.LicenseName, p_licenseService);
            return ErrorCode == LicenseError.S_OK;
        }

        public bool InitLicenses()
        {
            ErrorCode = m_wrapper.InitLicenses();
            return ErrorCode == LicenseError.S_OK;
        }

        public async Task<bool> CheckLicensesAsync()
        {
            List<bool> l_results = new List<bool>();
            // Services are checked one after another in dictionary order, and a failure doesn't
            // stop the loop. ServiceChecked fires after each check.
            foreach (var l_service in m_services.Values)
            {
                var l_result = await l_service.CheckLicenseAsync();
                l_results.Add(l_result);
                ServiceChecked?.Invoke(l_service, l_result);
            }

            // All returns true when no service is registered.
            return l_results.All(l_result => l_result);
        }

        public bool SaveXMLSettings(LicenseBase.LicenseSettings p_settings)
        {
            ErrorCode = m_wrapper.SaveLicenseSettings(p_settings, false);
            return ErrorCode == LicenseError.S_OK;
        }

        public bool ReleaseLicense(string p_identifier)
        {
            ErrorCode = m_wrapper.ReleaseLicense(p_identifier);
            return ErrorCode == LicenseError.S_OK;
        }

        public bool ReleaseLicenses()
        {
            ErrorCode = m_wrapper.ReleaseLicenses();
            return ErrorCode == LicenseError.S_OK;
        }

        public void DestroyManager(bool p_releaseLicensesFirst = false)
        {
            // The release result is stored in ErrorCode, and the manager is destroyed even if the
            // release failed.
            if(p_releaseLicensesFirst) ReleaseLicenses();
            m_wrapper.DestroyManager();
        }

        public bool HasService(string p_identifier)
        {
            return m_services.ContainsKey(p_identifier);
        }

        /// <summary>
        /// Returns null for an unknown name instead of throwing.
        /// </summary>
        internal ILicenseService this[string p_serviceName] =>
            m_services.GetValueOrDefault(p_serviceName);
    }
}

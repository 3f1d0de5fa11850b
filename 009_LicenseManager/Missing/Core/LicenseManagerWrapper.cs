/*
 * Keeps the registered products' licences in memory and their saved modes in an XML settings file,
 * returning LicenseError codes. InitLicenseManager must run first. Until it does, and again after
 * DestroyManager, every public method except DestroyManager returns
 * LS_E_LM_LIBRARY_NOT_INITIALIZED. The usual order is SetPluginsPath, then RegisterLicense or
 * RegisterAndInitLicense, then InitLicenses, which reads each product's saved mode through
 * LoadSettings; SaveLicenseSettings rewrites that file. The release methods leave products
 * registered, so they can be initialised again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LicenseManager.Data;

namespace LicenseManager.Core
{
    /// <summary>
    /// The licence manager behind LicenseServiceManager, in managed code: it checks the plugin
    /// folder and each product's library, keeps the registered products, initialises and releases
    /// their native libraries and keeps the licence settings as XML. Methods return LicenseError
    /// codes.
    /// </summary>
    internal class LicenseManagerWrapper
    {
        private readonly DataAccess m_dataAccess = new DataAccess();
        /// <summary>
        /// Keyed by the name exactly as passed to RegisterLicense. A name is added once and removed
        /// only by DestroyManager.
        /// </summary>
        private readonly Dictionary<string, LicenseBase> m_licenses = new Dictionary<string, LicenseBase>();
        private bool m_initialized;
        /// <summary>
        /// Null until SetPluginsPath accepts a folder, and RegisterLicense fails while it is null.
        /// </summary>
        private string m_pluginsPath;

        /// <summary>
        /// Settings of every product (ServiceSettings), beside the licence logs.
        /// </summary>
        internal static string SettingsPath => Path.Combine(LogFile.GetDirectoryRoot(), "ZENRENIX", "LicenseSettings.xml");

        public void InitLicenseManager()
        {
            m_initialized = true;
        }

        public int SetPluginsPath(string p_path)
        {
            if (!m_initialized) return LicenseError.LS_E_LM_LIBRARY_NOT_INITIALIZED;
            // A rejected path leaves the previously accepted one in place.
            if (string.IsNullOrEmpty(p_path) || !Directory.Exists(p_path)) return LicenseError.LS_E_PLUGIN_LOADING_FAILED;
            m_pluginsPath = p_path;
            return LicenseError.S_OK;
        }

        /// <summary>
        /// The product's library (LSLicense&lt;name&gt;.dll, or libLSLicense&lt;name&gt;.so) must be
        /// in the plugin folder.
        /// </summary>
        public int RegisterLicense(string p_name)
        {
            if (!m_initialized) return LicenseError.LS_E_LM_LIBRARY_NOT_INITIALIZED;
            // A name already registered succeeds without checking the files again or creating a
            // second licence object.
            if (m_licenses.ContainsKey(p_name)) return LicenseError.S_OK;
            // The name must parse as a LicenseName, and either its .dll or its lib-prefixed .so
            // must exist in the plugin folder. For a name N, LSLicenseN.dll alone is enough.
            if (m_pluginsPath == null || !Enum.TryParse(p_name, out LicenseBase.LicenseName l_name) ||
                !(File.Exists(Path.Combine(m_pluginsPath, "LSLicense" + p_name + ".dll")) ||
                  File.Exists(Path.Combine(m_pluginsPath, "libLSLicense" + p_name + ".so"))))
                return LicenseError.LS_E_PLUGIN_LOADING_FAILED;
            m_licenses[p_name] = LicenseRegistry.CreateLicense(l_name);
            return LicenseError.S_OK;
        }

        public int RegisterAndInitLicense(string p_name)
        {
            int l_errCode = RegisterLicense(p_name);
            // Initialisation runs only after a successful registration; otherwise the
            // registration's error code is returned.
            return l_errCode == LicenseError.S_OK ? InitLicense(p_name) : l_errCode;
        }

        public int InitLicenses()
        {
            if (!m_initialized) return LicenseError.LS_E_LM_LIBRARY_NOT_INITIALIZED;
            foreach (string l_name in m_licenses.Keys)
            {
                // The first failing product stops the loop and its code is returned, so products
                // enumerated after it stay uninitialised.
                int l_errCode = InitLicense(l_name);
                if (l_errCode != LicenseError.S_OK) return l_errCode;
            }
            return LicenseError.S_OK;
        }

        /// <summary>
        /// Saves the product's entry (found by p_settings.name) in the settings file. There is one
        /// store, the user's; p_system is false for every caller.
        /// </summary>
        public int SaveLicenseSettings(LicenseBase.LicenseSettings p_settings, bool p_system)
        {
            if (!m_initialized) return LicenseError.LS_E_LM_LIBRARY_NOT_INITIALIZED;
            try
            {
                List<ServiceSettings> l_all = LoadSettings();
                // Removing every entry with this name before adding keeps one entry per product. A
                // null server is stored as an empty string.
                l_all.RemoveAll(p_entry => p_entry.tag == p_settings.name);
                l_all.Add(new ServiceSettings(p_settings.name)
                    { server = p_settings.server ?? string.Empty, port = p_settings.port.ToString(), mode = p_settings.mode });
                // Creating the folder first lets the very first save succeed.
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
                m_dataAccess.SaveXml(l_all, SettingsPath);
                return LicenseError.S_OK;
            }
            catch (Exception e)
            {
                LogFile.WriteException(nameof(LicenseManagerWrapper), e);
                // Any exception while saving maps to this single code, after being logged.
                return LicenseError.LS_E_LM_XML_SAVE_FAILED;
            }
        }

        public int ReleaseLicense(string p_name)
        {
            if (!m_initialized) return LicenseError.LS_E_LM_LIBRARY_NOT_INITIALIZED;
            // An unknown or null name gets the per-library error code, not the manager one.
            if (p_name == null || !m_licenses.TryGetValue(p_name, out LicenseBase l_license)) return LicenseError.LS_E_LIBRARY_NOT_INITIALIZED;
            l_license.Release();
            return LicenseError.S_OK;
        }

        public int ReleaseLicenses()
        {
            if (!m_initialized) return LicenseError.LS_E_LM_LIBRARY_NOT_INITIALIZED;
            foreach (LicenseBase l_license in m_licenses.Values) l_license.Release();
            return LicenseError.S_OK;
        }

        public void DestroyManager()
        {
            // Drops the registrations and the plugin path, so InitLicenseManager, SetPluginsPath
            // and registration must all run again before use.
            m_licenses.Clear();
            m_pluginsPath = null;
            m_initialized = false;
        }

        /// <summary>
        /// Starts the product's library in the saved mode (a LicenseType), mapped as
        /// LicenseService.Init maps it.
        /// </summary>
        private int InitLicense(string p_name)
        {
            // The settings file is read again for each product initialised, so InitLicenses reads
            // it once per registered product.
            ServiceSettings l_saved = LoadSettings().Find(p_entry => p_entry.tag == p_name);
            // An entry with a null tag, as when none matches, reads as Undefined. The type then
            // maps Floating to Server, Undefined to UnknownLicense and any other type to Nodelock.
            LicenseType l_type = l_saved.tag == null ? LicenseType.Undefined : (LicenseType)l_saved.mode;
            return m_licenses[p_name].Init(
                l_type == LicenseType.Floating ? LicenseBase.LicenseMode.Server :
                l_type == LicenseType.Undefined ? LicenseBase.LicenseMode.UnknownLicense : LicenseBase.LicenseMode.Nodelock, null);
        }

        private List<ServiceSettings> LoadSettings()
        {
            if (!File.Exists(SettingsPath)) return new List<ServiceSettings>();
            try
            {
                return m_dataAccess.LoadXml<List<ServiceSettings>>(SettingsPath);
            }
            catch (Exception e)
            {
                LogFile.WriteException(nameof(LicenseManagerWrapper), e);
                // A missing or unreadable file reads as no entries, so a later SaveLicenseSettings
                // writes a file holding only the entry being saved.
                return new List<ServiceSettings>();
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace LicenseManager.Core
{
    /// <summary>
    /// Resolves the full path of a DLL currently loaded in the process (managed or native),
    /// refreshing the in-memory cache when it's missing or stale
    /// </summary>
    public static class DllPathResolver
    {
        // Guards _dllFullPathByFileName: C# reads/writes can race even with dictionary lookups.
        private static readonly object _cacheLock = new object();

        /// <summary>
        /// Keyed by file name only, ignoring case, and rebuilt wholesale by RefreshCache. It stays
        /// null until first use.
        /// </summary>
        private static Dictionary<string, string> _dllFullPathByFileName;

        [DllImport("psapi.dll")]
        private static extern bool EnumProcessModules(IntPtr hProcess, [Out] IntPtr[] lphModule, int cb, out int lpcbNeeded);

        [DllImport("psapi.dll", CharSet = CharSet.Auto)]
        private static extern int GetModuleFileNameEx(IntPtr hProcess, IntPtr hModule, StringBuilder lpFilename, int nSize);

        /// <summary>
        /// Returns the full on-disk path of a DLL already loaded in the current process.
        /// If the DLL is loaded in-process, its path is returned from the cache.
        /// When the module isn't yet loaded, we attempt to load it from the provided directory.
        /// </summary>
        public static string GetDllFullPath(string p_dllName, string p_directory = "")
        {
            // Returns null for empty names and for anything not ending in ".dll", without touching
            // the cache.
            if (String.IsNullOrWhiteSpace(p_dllName))
                return null;

            string dllFileName = Path.GetFileName(p_dllName);
            if (String.IsNullOrEmpty(dllFileName) || !dllFileName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                return null;

            // Ensures a prior cache miss caused by startup timing can't persist for the whole session.
            EnsureCacheInitialized();

            // The dictionary already ignores case, so lowercasing only normalizes the key.
            var cacheKey = dllFileName.ToLowerInvariant();

            lock (_cacheLock)
            {
                string cachedPath = _dllFullPathByFileName.TryGetValue(cacheKey, out var existingPath) ? existingPath : null;
                string osPath = null;

                // If the DLL is not in cache
                // we try to load it first
                if (cachedPath == null)
                {
                    // Uses the name as given; Path.Combine ignores p_directory when p_dllName is
                    // rooted, which lets absolute names pass straight through.
                    osPath = Path.Combine(p_directory, p_dllName);
                    if (File.Exists(osPath))
                    {
                        NativeDllLoader.LoadNativeDll(osPath);
                        // After loading, the cache is rebuilt so that later lookups find the
                        // module there. This call returns the combined path rather than the path
                        // the OS reports.
                        RefreshCache();
                        return osPath;
                    }
                    // On a miss with no file present this returns null, and the DLL is not retried
                    // until a later call.
                    LogFile.WriteError("File not found: " + osPath);
                    return null;
                }
                return cachedPath;
            }
        }

        /// <summary>
        /// Discards the current lookup cache and rebuilds it from the live process state.
        /// Call this after loading new DLLs or plugins so subsequent queries see the new paths.
        /// </summary>
        public static void RefreshCache()
        {
            // Replaces the whole dictionary rather than mutating it, so no reader sees a partial
            // state while the lock is held.
            lock (_cacheLock)
            {
                _dllFullPathByFileName = BuildLoadedDllCache();
            }
        }

        /// <summary>
        /// Writes every managed (.NET) AppDomain assembly with Name and Location to the license log.
        /// </summary>
        public static void LogManagedDlls()
        {
            LogFile.Write("=== Managed DLLs (Assemblies) ===");

            Assembly[] assemblies;
            try
            {
                assemblies = AppDomain.CurrentDomain.GetAssemblies();
            }
            catch (Exception enumEx)
            {
                LogFile.WriteError("Failed to get managed assemblies: " + enumEx.Message);
                return;
            }

            foreach (Assembly assembly in assemblies)
            {
                if (assembly == null)
                    continue;

                string assemblyName = "<unknown>";
                try
                {
                    assemblyName = assembly.GetName().Name;
                }
                catch
                {
                    // Leave placeholder name and still try Location.
                }

                if (assembly.IsDynamic)
                {
                    LogFile.Write(assemblyName + " \n" + " <dynamic assembly>");
                    continue;
                }

                try
                {
                    string location = assembly.Location;
                    if (string.IsNullOrEmpty(location))
                        location = "<no location>";

                    LogFile.Write(assemblyName + " \n " + location);
                }
                catch (NotSupportedException)
                {
                    LogFile.Write(assemblyName + " \n " + "<location not supported>");
                }
                catch (Exception locationEx)
                {
                    LogFile.Write(assemblyName + " \n " + "<error: " + locationEx.GetType().Name + ">");
                }
            }
        }

        /// <summary>
        /// Writes every non-managed (native Windows) DLL module loaded in this process to the license log.
        /// </summary>
        public static void LogNativeDlls()
        {
            LogFile.Write("=== Native DLLs (Windows process modules) ===");
            foreach (string path in EnumerateNativeModulePaths())
            {
                LogFile.Write(path);
            }
        }

        /// <summary>
        /// Logs all managed and native DLLs currently loaded.
        /// </summary>
        public static void LogAllLoadedDlls()
        {
            LogManagedDlls();
            LogNativeDlls();
        }

        private static void EnsureCacheInitialized()
        {
            lock (_cacheLock)
            {
                if (_dllFullPathByFileName != null && _dllFullPathByFileName.Count > 0)
                    return;

                _dllFullPathByFileName = BuildLoadedDllCache();
            }
        }

        /// <summary>
        /// Builds the lookup table from both OS-loaded native module paths and
        /// CLR-loaded managed assembly locations.
        /// </summary>
        private static Dictionary<string, string> BuildLoadedDllCache()
        {
            var cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (string modulePath in EnumerateNativeModulePaths())
            {
                if (String.IsNullOrWhiteSpace(modulePath))
                    continue;

                var fileName = Path.GetFileName(modulePath);
                if (String.IsNullOrEmpty(fileName))
                    continue;

                // When a file name appears more than once, the first module path found is kept.
                // Native modules are added before managed assemblies, so they take precedence.
                if (!cache.ContainsKey(fileName))
                    cache[fileName] = modulePath;
            }

            try
            {
                var assemblies = AppDomain.CurrentDomain.GetAssemblies();
                foreach (var assembly in assemblies)
                {
                    if (assembly == null || assembly.IsDynamic)
                        continue;

                    string location;
                    try
                    {
                        location = assembly.Location;
                    }
                    catch
                    {
                        continue;
                    }

                    if (String.IsNullOrEmpty(location))
                        continue;

                    var fileName = Path.GetFileName(location);
                    if (String.IsNullOrEmpty(fileName))
                        continue;

                    // Managed entries are limited to .dll files, which keeps executables out of
                    // the table.
                    if (!fileName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (!cache.ContainsKey(fileName))
                        cache[fileName] = Path.GetFullPath(location);
                }
            }
            catch
            {
                // Best-effort only. Native module cache is still valid.
            }

            return cache;
        }

        private static IEnumerable<string> EnumerateNativeModulePaths()
        {
            Process currentProcess;
            try
            {
                currentProcess = Process.GetCurrentProcess();
            }
            catch
            {
                yield break;
            }

            var hProcess = currentProcess.Handle;
            // At most 4096 module handles are read; the loop bound also caps reading at the array
            // length if the process has more.
            var modules = new IntPtr[4096];
            int moduleArraySizeInBytes = modules.Length * IntPtr.Size;

            if (!EnumProcessModules(hProcess, modules, moduleArraySizeInBytes, out int moduleCountInBytes))
                yield break;

            int moduleHandleCount = moduleCountInBytes / IntPtr.Size;
            // A module path longer than 2048 characters is truncated by GetModuleFileNameEx.
            var sb = new StringBuilder(2048);

            for (int i = 0; i < moduleHandleCount && i < modules.Length; i++)
            {
                sb.Clear();
                int length = GetModuleFileNameEx(hProcess, modules[i], sb, sb.Capacity);
                if (length <= 0)
                    continue;

                yield return sb.ToString();
            }
        }
    }
}

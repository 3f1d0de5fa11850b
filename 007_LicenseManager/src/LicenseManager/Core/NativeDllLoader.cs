using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using LicenseManager.Core;

namespace LicenseManager.Core
{
    /// <summary>
    /// Provides helper methods for managing native DLL paths and loading.
    /// </summary>
    /// <remarks>This class includes utilities to configure the search path for plugin DLLs and to load
    /// native libraries using extended search flags. It is intended for scenarios where interop with native code is
    /// required and precise control over DLL resolution is necessary.</remarks>
    public static class NativeDllLoader
    {
        
        [DllImport("kernel32.dll", EntryPoint = "SetDllDirectory", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDllDirectory(string lpPathName);

        [DllImport("kernel32.dll", EntryPoint = "LoadLibraryEx", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hFile, uint dwFlags);

        /// <summary>
        /// With a full path, Windows searches the DLL's own folder for its dependencies instead of
        /// the application folder.
        /// </summary>
        private const uint LOAD_WITH_ALTERED_SEARCH_PATH = 0x00000008;

        /// <summary>
        /// Sets the search path for plugin DLLs to the specified directory.
        /// </summary>
        /// <remarks>Use this method to configure where the application looks for plugin DLLs at runtime.
        /// This can affect the loading of native libraries and extensions, so consider the order and scope of calls to
        /// this method in your application's initialization process.</remarks>
        /// <param name="directory">The path to the directory containing plugin DLLs. Cannot be null, empty, or consist only of white
        /// space.</param>
        public static void SetPluginsPath(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory))
                throw new ArgumentException("Le répertoire est vide.", nameof(directory));

            // Resolved against the current working directory, so a relative path depends on where
            // the process was started.
            string full = Path.GetFullPath(directory);
            if (!Directory.Exists(full))
                throw new DirectoryNotFoundException("Répertoire introuvable: " + full);

            // SetDllDirectory replaces any directory set before rather than adding one, so only
            // the last call takes effect.
            if (!SetDllDirectory(full))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "SetDllDirectory a échoué: " + full);
            
            LogFile.Write("Répertoire de recherche DLL ajouté: " + full);
            // Cache refreshed after the search path changes so later path lookups see the new
            // folder.
            DllPathResolver.RefreshCache();
        }


        /// <summary>
        /// Loads a native DLL from the specified file path using extended search paths.
        /// </summary>
        /// <remarks>This method uses platform-specific APIs to load the DLL and supports searching for
        /// dependent DLLs in the same directory. The caller is responsible for managing the lifetime of the loaded
        /// library handle. If the file does not exist at the given path, the method attempts to load it using the
        /// original file name.</remarks>
        /// <param name="p_fullPath">The full path to the native DLL to load. Cannot be null, empty, or consist only of white-space
        /// characters.</param>
        /// <returns>A handle to the loaded DLL if the operation succeeds.</returns>
        /// <exception cref="ArgumentException">Thrown if <paramref name="p_fullPath"/> is null, empty, or contains only white-space characters.</exception>
        /// <exception cref="Win32Exception">Thrown if the DLL cannot be loaded.</exception>
        public static IntPtr LoadNativeDll(string p_fullPath)
        {
            if (string.IsNullOrWhiteSpace(p_fullPath))
                throw new ArgumentException("fullPath est vide", nameof(p_fullPath));

            string full = Path.GetFullPath(p_fullPath);
            // When no file exists at the path the raw string is passed through unchanged, so a
            // bare name is resolved by the system search order, not the working directory.
            if (!File.Exists(p_fullPath))
                full = p_fullPath;

            // The handle is never freed here; the library stays loaded for the life of the process
            // unless the caller frees it.
            var handle = LoadLibraryEx(full, IntPtr.Zero, LOAD_WITH_ALTERED_SEARCH_PATH);
            if (handle == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "LoadLibrary a échoué: " + full);

            LogFile.Write($"DLL chargée: {full} \n handle=0x{handle.ToInt64():X}");
            DllPathResolver.RefreshCache();
            
            return handle;
        }
    }
}

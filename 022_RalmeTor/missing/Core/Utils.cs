using System;
using System.IO;
using UnityEngine;

namespace RalmeTor.Core.Utils
{
    /// <summary>The XDE folder of the application's data folder (Assets/XDE in the editor).</summary>
    public static class Root
    {
        public static string Path => System.IO.Path.Combine(Application.dataPath, "XDE");
    }

    /// <summary>Where the engine's native plugins and server executables are, ending with a separator.</summary>
    public static class Plugins
    {
        public static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        public static string ExecutableExtension => IsWindows ? ".exe" : "";

        public static string Path => System.IO.Path.Combine(Root.Path, "Plugins", IsWindows ? "x86_64" : "linux") + System.IO.Path.DirectorySeparatorChar;
    }
}

using System;
using System.IO;
using UnityEngine;

namespace RalmeTor.Core.Utils
{
    /// <summary>
    /// The XDE folder: Assets/XDE in the editor, StreamingAssets/XDE in a player (where a build ships
    /// the engine's content and executables). Either way it lies under a folder ending in "Assets",
    /// which the callers cut the path at (the stereo shaders' path, the editor's server path).
    /// </summary>
    public static class Root
    {
        public static string Path => System.IO.Path.Combine(Application.isEditor ? Application.dataPath : Application.streamingAssetsPath, "XDE");
    }

    /// <summary>Where the engine's native plugins and server executables are, ending with a separator.</summary>
    public static class Plugins
    {
        public static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        public static string ExecutableExtension => IsWindows ? ".exe" : "";

        public static string Path => System.IO.Path.Combine(Root.Path, "Plugins", IsWindows ? "x86_64" : "linux") + System.IO.Path.DirectorySeparatorChar;
    }
}

/*
 * Declares P/Invoke bindings into the native controlscanner library: create_scan3D returns an
 * opaque handle that each other binding takes first, and delete_scan3D releases it.
 */
using System;
using UnityEngine;
using System.Runtime.InteropServices;

namespace cysario.unity.controlscanner.bindings
{
    public class ControlScanner
    {
        [DllImport("controlscanner", EntryPoint="create_scan_3D")]
        public static extern IntPtr create_scan3D();

        [DllImport("controlscanner", EntryPoint = "delete_scan_3D")]
        public static extern void delete_scan3D(IntPtr scan3D);

        /// <summary>
        /// Binds to the native entry point launch_acquisition; the bool result uses default
        /// marshalling as a 4-byte Win32 BOOL.
        /// </summary>
        [DllImport("controlscanner", EntryPoint = "launch_acquisition")]
        public static extern bool start_acquisition(IntPtr scan3D, float startAngle, float endAngle, float stepAngle);

        [DllImport("controlscanner", EntryPoint = "stop_acquisition")]
        public static extern void stop_acquisition(IntPtr scan3D);

        /// <summary>
        /// Returns a raw native pointer, not a string, so callers must marshal the path text
        /// themselves.
        /// </summary>
        [DllImport("controlscanner", EntryPoint = "get_scan_file_path")]
        public static extern IntPtr get_scan_file_path(IntPtr scan3D);

        [DllImport("controlscanner", EntryPoint = "clean_scan_files")]
        public static extern void clean_scan_files(IntPtr scan3D);
    }
}

// Polyfill: .NET Framework 4.8 (which the suite compiles against) lacks
// Marshal.PtrToStringUTF8, which SDK.cs calls; inside GARTATRO.FbxImporter this class stands in
// front of System.Runtime.InteropServices.Marshal and forwards the rest.
using System;
using System.Text;
using Interop = System.Runtime.InteropServices.Marshal;

namespace GARTATRO.FbxImporter
{
    internal static class Marshal
    {
        public static string PtrToStringUTF8(IntPtr p_ptr)
        {
            if (p_ptr == IntPtr.Zero) return null;
            int l_length = 0;
            while (Interop.ReadByte(p_ptr, l_length) != 0) l_length++;
            var l_bytes = new byte[l_length];
            Interop.Copy(p_ptr, l_bytes, 0, l_length);
            return Encoding.UTF8.GetString(l_bytes);
        }

        public static string PtrToStringAnsi(IntPtr p_ptr) => Interop.PtrToStringAnsi(p_ptr);

        public static void Copy(IntPtr p_source, int[] p_destination, int p_start, int p_length) => Interop.Copy(p_source, p_destination, p_start, p_length);
    }
}

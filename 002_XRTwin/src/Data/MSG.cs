/*
 * Sequential layout keeps the declared field order in marshaled memory, so reordering the fields
 * changes the layout.
 */
using System;
using System.Runtime.InteropServices;


namespace XRTwin.Data {
[StructLayout(LayoutKind.Sequential)]
public struct MSG
{
    public IntPtr           hwnd;
    public WM               message;
    public IntPtr           wParam;
    public IntPtr           lParam;
    public ushort           time;
    public POINT            pt;
}


}

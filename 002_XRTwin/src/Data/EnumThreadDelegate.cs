/*
 * A callback signature that takes a window handle and a caller value and returns bool.
 */
using System;

namespace XRTwin.Data
{
  public delegate bool EnumThreadDelegate(IntPtr Hwnd, IntPtr lParam);

 
}

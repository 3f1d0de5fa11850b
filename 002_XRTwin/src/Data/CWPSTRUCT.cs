/*
 * C# structs default to sequential layout, so the field order here sets the marshaled layout.
 */
using System;


namespace XRTwin.Data
{
 

  public struct CWPSTRUCT
  {
  
       public IntPtr lParam;

    
        public IntPtr wParam;

       
        public WM message;
 
        public IntPtr hwnd;

  
  }
}

using UnityEngine;

namespace XRTwin.Data {
using System;

/// <summary>
/// The HookProc delegate type
/// 
/// An application-defined or library-defined callback function used with the SetWindowsHookEx function. 
/// The system calls this function every time a new mouse or keyboard event is about to be posted into a 
/// thread input queue. 
/// 
/// http://msdn.microsoft.com/library/default.asp?
/// url=/library/en-us/winui/winui/windowsuserinterface/windowing/hooks/hookreference/hookfunctions/keyboardproc.asp
/// </summary>
/// <param name="code">
/// [in] Specifies whether the hook procedure must process the message. 
/// If code is HC_ACTION, the hook procedure must process the message.
/// If code is less than zero, the hook procedure must pass the message 
/// to the CallNextHookEx function without further processing 
/// and must return the value returned by CallNextHookEx.
/// </param>
/// <param name="wParam">
/// [in] Specifies whether the message has been removed from the message queue. 
/// This parameter can be one of the following values.
/// </param>
/// <param name="lParam">
/// [in] Pointer to a MSG structure that contains the message.
/// </param>
/// <returns></returns>
public delegate IntPtr HookProc(int code, IntPtr wParam, ref MSG lParam);

}

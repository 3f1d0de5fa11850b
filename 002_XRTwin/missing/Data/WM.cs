// XRTwin's own code, missing from the first commit: the Windows message id carried by the hook
// structures MSG and CWPSTRUCT (a 32-bit value in the native layout). No code names a message.
namespace XRTwin.Data
{
    public enum WM : uint
    {
    }
}

// Stand-in for the maker's LS.Utility.Log library: XRTwin names LogLevel only as a `using` alias
// target, so the enum holds no members.
namespace LS.Utility.Log
{
    public enum LogLevel
    {
    }
}

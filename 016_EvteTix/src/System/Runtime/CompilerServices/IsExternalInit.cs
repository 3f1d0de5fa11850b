namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// net48 lacks this marker type; the compiler needs it for init-only setters and records.
    /// </summary>
    internal static class IsExternalInit { }
}

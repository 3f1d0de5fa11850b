// .NET Standard 2.1 string members the XRTwin files use and net48 lacks (string.Contains(char)).
namespace XRTwin
{
    internal static class StringPolyfills
    {
        public static bool Contains(this string p_text, char p_value) => p_text.IndexOf(p_value) >= 0;
    }
}

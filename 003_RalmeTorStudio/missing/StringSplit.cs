namespace RalmeTor.Studio
{
    /// <summary>string.Split(string[, options]), which the Studio calls and .NET Framework 4.8 lacks.</summary>
    internal static class StringSplit
    {
        public static string[] Split(this string s, string separator) => s.Split(new[] { separator }, System.StringSplitOptions.None);
        public static string[] Split(this string s, string separator, System.StringSplitOptions options) => s.Split(new[] { separator }, options);
    }
}

// Stand-in for the maker's LS.String library: the string helpers the launcher calls.
using System.Globalization;

namespace LS.String
{
    public static class StringManager
    {
        private static readonly string[] s_units = { "B", "KB", "MB", "GB", "TB" };

        /// <summary>A byte count as text in the largest unit that keeps it at 1 or more, e.g. "1.5 MB".</summary>
        public static string ConvertToByteSize(long p_bytes)
        {
            double l_size = p_bytes;
            int l_unit = 0;
            while (l_size >= 1024 && l_unit < s_units.Length - 1)
            {
                l_size /= 1024;
                l_unit++;
            }
            string l_format = l_unit == 0 ? "0" : "0.#";
            return l_size.ToString(l_format, CultureInfo.InvariantCulture) + " " + s_units[l_unit];
        }
    }
}

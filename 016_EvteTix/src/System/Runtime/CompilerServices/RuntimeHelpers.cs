using System.Reflection;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// net48's RuntimeHelpers lacks GetSubArray, which the compiler calls for array slices
    /// (<c>array[a..b]</c>). This internal copy shadows the framework type inside EvteTix, so the
    /// framework members EvteTix uses are forwarded to it.
    /// </summary>
    internal static class RuntimeHelpers
    {
        private static readonly Func<object, int> s_frameworkGetHashCode =
            (Func<object, int>)Delegate.CreateDelegate(typeof(Func<object, int>),
                typeof(object).Assembly.GetType("System.Runtime.CompilerServices.RuntimeHelpers")!
                    .GetMethod("GetHashCode", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(object) }, null)!);

        /// <summary>Identity hash code, ignoring any GetHashCode override.</summary>
        public static int GetHashCode(object o) => s_frameworkGetHashCode(o);

        /// <summary>Copies the range of an array into a new array.</summary>
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (l_offset, l_length) = range.GetOffsetAndLength(array.Length);
            var l_result = new T[l_length];
            Array.Copy(array, l_offset, l_result, 0, l_length);
            return l_result;
        }
    }
}

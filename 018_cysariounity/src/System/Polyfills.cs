// The few .NET Standard 2.1 APIs the combined mesh (cysario 001) uses that .NET Framework 4.8
// lacks, as internal polyfills: System.Index (for `list[^1]`), Dictionary.GetValueOrDefault,
// KeyValuePair deconstruction and BitConverter.SingleToInt32Bits.
namespace System
{
    internal readonly struct Index
    {
        private readonly int m_value;

        public Index(int value, bool fromEnd = false)
        {
            if (value < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }
            // The bitwise complement stores from-end indexes as negatives and maps 0 to -1, so
            // even ^0 stays distinct from 0. For example, ^1 is stored as -2.
            m_value = fromEnd ? ~value : value;
        }

        /// <summary>
        /// Undoes the complement, so a stored -2 gives a Value of 1.
        /// </summary>
        public int Value => m_value < 0 ? ~m_value : m_value;

        public bool IsFromEnd => m_value < 0;

        /// <summary>
        /// A from-end index counts back from length: ^1 on length 5 gives offset 4, and ^0 gives 5.
        /// </summary>
        public int GetOffset(int length) => IsFromEnd ? length - Value : Value;

        public static implicit operator Index(int value) => new Index(value);
    }
}

namespace System.Collections.Generic
{
    internal static class CollectionPolyfills
    {
        public static TValue GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default)
        {
            // Unlike the indexer, a missing key returns defaultValue instead of throwing.
            return dictionary.TryGetValue(key, out TValue value) ? value : defaultValue;
        }

        public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
        {
            key = pair.Key;
            value = pair.Value;
        }
    }
}

namespace System
{
    internal static class BitConverterPolyfills
    {
        extension(BitConverter)
        {
            // The float's bytes go out and back in the same machine byte order, so the int holds
            // its exact IEEE 754 bit pattern; 1.0f gives 0x3F800000.
            public static int SingleToInt32Bits(float value) => BitConverter.ToInt32(BitConverter.GetBytes(value), 0);
        }
    }
}

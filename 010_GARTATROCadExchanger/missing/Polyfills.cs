// Polyfills: members of newer .NET that 010 uses and .NET Framework 4.8 (which the suite
// compiles against) lacks: KeyValuePair deconstruction in foreach and Dictionary.TryAdd.
namespace System.Collections.Generic
{
    internal static class CollectionPolyfills
    {
        public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> p_pair, out TKey p_key, out TValue p_value)
        {
            p_key = p_pair.Key;
            p_value = p_pair.Value;
        }

        public static bool TryAdd<TKey, TValue>(this Dictionary<TKey, TValue> p_dictionary, TKey p_key, TValue p_value)
        {
            if (p_dictionary.ContainsKey(p_key)) return false;
            p_dictionary.Add(p_key, p_value);
            return true;
        }
    }
}

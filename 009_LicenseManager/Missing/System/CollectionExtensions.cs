namespace System.Collections.Generic
{
    /// <summary>
    /// GetValueOrDefault of newer frameworks, which the net48 reference assemblies lack.
    /// </summary>
    internal static class CollectionExtensions
    {
        public static TValue GetValueOrDefault<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> p_dictionary, TKey p_key)
        {
            return p_dictionary.TryGetValue(p_key, out TValue l_value) ? l_value : default(TValue);
        }
    }
}

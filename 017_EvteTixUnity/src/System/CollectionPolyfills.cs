// net48 lacks Dictionary.TryAdd (netstandard2.1), and EvteTix's polyfill is internal to EvteTix;
// this internal copy serves EvteTix.Unity's callers.

namespace System.Collections.Generic
{
    internal static class CollectionPolyfills
    {
        /// <summary>Dictionary.TryAdd: adds unless the key is present.</summary>
        public static bool TryAdd<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            if (dictionary.ContainsKey(key)) return false;
            dictionary.Add(key, value);
            return true;
        }
    }
}

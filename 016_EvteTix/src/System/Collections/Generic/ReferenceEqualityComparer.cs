/*
 * Compares objects by identity and hashes them with the runtime's identity hash. Overridden Equals
 * and GetHashCode on the compared objects are ignored, and a single shared instance is exposed.
 */
namespace System.Collections.Generic
{
    /// <summary>Equality comparer that uses reference equality and RuntimeHelpers.GetHashCode.</summary>
    internal sealed class ReferenceEqualityComparer : IEqualityComparer<object>
    {
        /// <summary>Instance singleton.</summary>
        public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();

        private ReferenceEqualityComparer() { }

        public bool Equals(object? x, object? y) => x == y;

        public int GetHashCode(object? obj)
        {
            // Null hashes to 0, and since Equals uses ==, two nulls compare equal.
            return obj is null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }
    }
}

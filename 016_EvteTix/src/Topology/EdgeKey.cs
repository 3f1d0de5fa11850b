using System;

namespace EvteTix.Topology
{
    /// <summary>Undirected edge between two vertex indices, stored with v1 &lt;= v2.</summary>
    internal readonly struct EdgeKey : IEquatable<EdgeKey>
    {
        public readonly int v1;
        public readonly int v2;

        public EdgeKey(int a, int b)
        {
            if (a <= b) { v1 = a; v2 = b; }
            else { v1 = b; v2 = a; }
        }

        public bool Equals(EdgeKey other) => v1 == other.v1 && v2 == other.v2;

        public override bool Equals(object? obj) => obj is EdgeKey other && Equals(other);

        public override int GetHashCode() => unchecked(v1 * 73856093 ^ v2 * 19349663);
    }

    /// <summary>One slot of EdgeHashMap; Value 0 marks an empty slot.</summary>
    internal struct EdgeHashMapEntry
    {
        public EdgeKey Key;
        public int Value;
    }
}

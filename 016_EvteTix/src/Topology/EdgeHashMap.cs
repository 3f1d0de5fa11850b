namespace EvteTix.Topology
{
    /// <summary>
    /// An open-address / closed-table hash map with a fixed capacity and no resizing functionality.
    /// Maps edge keys to their use count.
    /// </summary>
    internal class EdgeHashMap
    {
        private EdgeHashMapEntry[] m_table;
        private int m_count;    // how many entries does the hashmap contain
        private int m_bucketMask;

        public EdgeHashMap(int capacity)
        {
            // Rounds up to a power of two of at least capacity*1.25, so masking can replace
            // modulo; a capacity of 0 gives 1 bucket.
            int buckets = CalculateBuckets(capacity);
            m_table = new EdgeHashMapEntry[buckets];
            m_count = 0;
            m_bucketMask = buckets - 1;
        }

        public int Count => m_count;
        public EdgeHashMapEntry[] Table => m_table;
        public int Capacity => m_table.Length;

        private static int CalculateBuckets(int count)
        {
            int result = 1;
            while (result < count + (count / 4))  // load factor
            {
                result <<= 1; // powers of 2
            }
            return result;
        }

        public void Increment(EdgeKey key)
        {
            // Masking keeps the index in range even for negative hash codes.
            int index = key.GetHashCode() & m_bucketMask;

            for (int step = 0; step <= m_bucketMask; ++step)
            {
                ref EdgeHashMapEntry entry = ref m_table[index];
                
                // Value 0 marks an empty slot, which is why stored values start at 2 and never
                // drop back to 0.
                if (entry.Value == 0)   // not found, create new entry
                {
                    entry.Key = key;
                    entry.Value = 2;    // counts both sides
                    ++m_count;
                    return;
                }
                else if (entry.Key.Equals(key))   // found
                {
                    ++entry.Value;   // other side is now checked
                    return;
                }

                // probe the next bucket
                index = (index + step + 1) & m_bucketMask;
            }
            // the table is full, the key is not added
        }

        public bool TryGetValue(EdgeKey key, out int value)
        {
            int index = key.GetHashCode() & m_bucketMask;

            for (int step = 0; step <= m_bucketMask; ++step)
            {
                ref EdgeHashMapEntry entry = ref m_table[index];

                if (entry.Value == 0)   // not found, empty entry
                {
                    value = 0;
                    return false;
                }
                else if (entry.Key.Equals(key))   // found
                {
                    // The first sighting stores 2, so a key seen n times reports n.
                    value = entry.Value - 1;    // value counted both sides previously
                    return true;
                }

                // probe the next bucket
                index = (index + step + 1) & m_bucketMask;
            }
            // Reached only when the table is full and the key is absent.
            value = 0;
            return false;
        }

        public void PrintStats()
        {
        }
    }
}

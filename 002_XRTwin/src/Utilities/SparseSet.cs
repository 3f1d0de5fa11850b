using System.Collections;
using System.Collections.Generic;
using ModestTree;

namespace XRTwin.Utilities
{
    /// <summary>
    /// A handle used to identify a value in a SparseSet.
    /// Becarefull when manipulating Handle that represent an inner value and not the beginning of a set.
    /// </summary>
    public struct SparseHandle
    {
        /// <summary>
        /// An index used to access to the corresponding value.
        /// </summary>
        public readonly int proxyIndex;

        /// <summary>
        /// A reuse counter to avoid outdated handle usage.
        /// </summary>
        public readonly int generation;

        /// <summary>
        /// Constructor
        /// </summary>
        public SparseHandle(int p_index, int p_generation)
        {
            // A handle is stale once its proxy generation moves on.
            proxyIndex = p_index;
            generation = p_generation;
        }
    }

    /// <summary>
    /// A set that associate a handle to a value of a specific type. This connection stays
    /// valid even through memory allocations and moves that may happen on holder array.
    /// We should expect maximum of memory space equal to proxy capacity.
    /// </summary>
    /// <typeparam name="T">The value type.</typeparam>
    public class SparseSet<T> : IEnumerable<T>
    {
        /// <summary>
        /// Proxy struct use to identify a values.
        /// </summary>
        struct Proxy
        {
            /// <summary>
            /// The index in the holder array.
            /// </summary>
            public int holderIndex;

            /// <summary>
            /// Increment counter to make sure proxyholder match is valid.
            /// </summary>
            public int generation;

            /// <summary>
            /// Constructor
            /// </summary>
            public Proxy(int p_index, int p_generation)
            {
                holderIndex = p_index;
                generation = p_generation;
            }
        }
        
        /// <summary>
        /// Holder struct use to store a value.
        /// </summary>
        struct Holder
        {
            /// <summary>
            /// The proxy index in the proxy array
            /// </summary>
            public readonly int proxyIndex;

            /// <summary>
            /// The actual stored data
            /// </summary>
            public readonly T data;

            /// <summary>
            /// Constructor
            /// </summary>
            public Holder(int p_index, T p_data)
            {
                proxyIndex = p_index;
                data = p_data;
            }
        }

        /// <summary>
        /// Return the number of values in the set
        /// </summary>
        public int Count => m_holders.Count;
        
        /// <summary>
        /// Return true if all values id removed from set, false otherwise
        /// </summary>
        public bool IsEmpty => m_holders.Count == 0;
        
        /// <summary>
        /// Get the value associated with the passed handle
        /// </summary>
        /// <param name="p_handle">The handle.</param>
        /// <returns>Return the value</returns>
        public T this[SparseHandle p_handle]
        {
            get
            {
                // Not checked; a stale handle can return another value or throw. Use IsValid
                // first.
                int l_holderIndex = m_proxies[p_handle.proxyIndex].holderIndex;
                return m_holders[l_holderIndex].data;
            }
        }

        /// <summary>
        /// The proxy holders array.
        /// </summary>
        private readonly List<Proxy> m_proxies;

        /// <summary>
        /// The holder array containing values
        /// </summary>
        private readonly List<Holder> m_holders;

        /// <summary>
        /// Saved proxies to reuse
        /// </summary>
        private readonly Queue<int> m_freeProxies;

        /// <summary>
        /// The number of proxy to instantiate at start
        /// </summary>
        private readonly int m_initialProxyCapacity;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="p_initialProxyCapacity">The number of proxy to instantiate at start.</param>
        public SparseSet(int p_initialProxyCapacity)
        {
            m_initialProxyCapacity = p_initialProxyCapacity;
            m_proxies = new List<Proxy>(m_initialProxyCapacity);
            m_holders = new List<Holder>();
            m_freeProxies = new Queue<int>();
            
            InitProxies();
        }

        /// <summary>
        /// Check if the handle is valid for this set.
        /// </summary>
        /// <param name="p_handle">The handle to check.</param>
        /// <returns>Return true if valid, false otherwise.</returns>
        public bool IsValid(SparseHandle p_handle)
        {
            if (p_handle.proxyIndex < 0 || p_handle.proxyIndex >= m_proxies.Count)
            {
                return false;
            }
            
            Proxy l_proxy = m_proxies[p_handle.proxyIndex];
            if (l_proxy.holderIndex < 0 || l_proxy.holderIndex >= m_holders.Count)
            {
                return false;
            }

            if (l_proxy.generation != p_handle.generation)
            {
                return false;
            }
            
            // Last check guards against a proxy reused for another holder.
            return m_holders[l_proxy.holderIndex].proxyIndex == p_handle.proxyIndex;
        }
        
        /// <summary>
        /// Add an item to the set.
        /// </summary>
        /// <param name="p_item">The item to add.</param>
        /// <returns>Return an handle of the added value.</returns>
        public SparseHandle Add(T p_item)
        {
            // save the holder index to use in the proxy 
            int l_holderIndex = m_holders.Count;

            // Get an unused proxy and update indexes
            int l_proxyIndex = GetFreeProxyIndex();
            Proxy l_proxy = m_proxies[l_proxyIndex];
            l_proxy.holderIndex = l_holderIndex;
            // Bumping the generation on every reuse invalidates older handles to this proxy.
            l_proxy.generation++;
            m_proxies[l_proxyIndex] = l_proxy;
            
            // Add holder with proxy index to retrieve proxy a delete time
            m_holders.Add(new Holder(l_proxyIndex, p_item));
            
            // return handle
            return new SparseHandle(l_proxyIndex, m_proxies[l_proxyIndex].generation);
        }

        /// <summary>
        /// Remove a value associated to a handle.
        /// </summary>
        /// <param name="p_handle">The handle to remove.</param>
        /// <returns>Return true if value has been removed, false otherwise</returns>
        public bool Remove(SparseHandle p_handle)
        {
            if (!IsValid(p_handle))
            {
                return false;
            }

            Proxy l_proxy = m_proxies[p_handle.proxyIndex];
            int l_holderIndex = l_proxy.holderIndex;
            // Swap-and-pop: the last value fills the hole, keeping removal O(1) but changing
            // enumeration order.
            int l_lastIndex = m_holders.Count - 1;

            // move last item in deleted spot.
            if (l_holderIndex != l_lastIndex)
            {
                Holder l_lastHolder = m_holders[l_lastIndex];
                m_holders[l_holderIndex] = l_lastHolder;
                // The moved value's proxy is repointed, so its handle still finds it.
                Proxy l_lastProxy = m_proxies[l_lastHolder.proxyIndex];
                l_lastProxy.holderIndex = l_holderIndex;
                m_proxies[l_lastHolder.proxyIndex] = l_lastProxy;
            }
            m_holders.RemoveAt(l_lastIndex);

            // reset the proxy index and queue it for reuse
            l_proxy.holderIndex = -1;
            m_proxies[p_handle.proxyIndex] = l_proxy;
            m_freeProxies.Enqueue(p_handle.proxyIndex);

            return true;
        }

        /// <summary>
        /// Clear the items from the set and reset the proxies
        /// </summary>
        public void Clear()
        {
            m_holders.Clear();
            ResetProxies();
        }
        
        /// <summary>
        /// Get the enumerator of this set. Time complexity: O(N size of set).
        /// </summary>
        /// <returns>return the enumerator of set.</returns>
        public IEnumerator<T> GetEnumerator()
        {
            for (int l_i = 0; l_i < m_holders.Count; l_i++)
            {
                yield return m_holders[l_i].data;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Get a free proxy, if there is non freshly created one .
        /// </summary>
        private int GetFreeProxyIndex()
        {
            if (!m_freeProxies.IsEmpty())
            {
                return m_freeProxies.Dequeue();
            }
            
            int l_proxyIndex = m_proxies.Count;
            m_proxies.Add(new Proxy(-1, 0));
            return l_proxyIndex;
        }

        /// <summary>
        /// Remove created added proxies and reset free ones
        /// </summary>
        private void ResetProxies()
        {
            // remove added proxies
            if (m_proxies.Count > m_initialProxyCapacity)
            {
                m_proxies.RemoveRange(m_initialProxyCapacity, m_proxies.Count - m_initialProxyCapacity);
            }
            
            // reset existing proxies
            m_freeProxies.Clear();
            for (int i = 0; i < m_proxies.Count; i++)
            {
                Proxy l_proxy = m_proxies[i];
                l_proxy.holderIndex = -1;
                l_proxy.generation++;
                m_proxies[i] = l_proxy;
                m_freeProxies.Enqueue(i);
            }
        }

        /// <summary>
        /// Init proxies queue
        /// </summary>
        private void InitProxies()
        {
            for (int i = 0; i < m_initialProxyCapacity; i++)
            {
                m_proxies.Add(new Proxy(-1, 0));
                m_freeProxies.Enqueue(i);
            }
        }
    }
}

using System.Collections.Generic;

namespace XRTwin.Utilities
{
    /// <summary>
    /// A map between two values were the the keys on both sides are unique.
    /// </summary>
    public class BidirectionalMap<T1, T2>
    {
        /// <summary>
        /// The map in the direction first to second.
        /// </summary>
        public IReadOnlyDictionary<T1, T2> Forward { get; private set; }

        /// <summary>
        /// The map in the direction second to first.
        /// </summary>
        public IReadOnlyDictionary<T2, T1> Reverse { get; private set; }

        private Dictionary<T1, T2> m_forward;
        private Dictionary<T2, T1> m_reverse;

        /// <summary>
        /// Constructor
        /// </summary>
        public BidirectionalMap()
        {
            m_forward = new Dictionary<T1, T2>();
            m_reverse = new Dictionary<T2, T1>();

            Forward     = m_forward;
            Reverse     = m_reverse;
        }

        /// <summary>
        /// Add a value in the map.
        /// </summary>
        /// <param name="p_firstValue">value of the first type that will be used as the key for the value on the second type.</param>
        /// <param name="p_secondValue">value of the second type that will be used as the key for the value on the first type.</param>
        public void Add(T1 p_firstValue, T2 p_secondValue)
        {
            m_forward.Add(p_firstValue, p_secondValue);
            m_reverse.Add(p_secondValue, p_firstValue);
        }

        /// <summary>
        /// Remove a value in the direction first ot second.
        /// </summary>
        /// <param name="p_key">key to remove.</param>
        public void RemoveForward(T1 p_key)
        {
            if (!m_forward.ContainsKey(p_key))
            {
                return;
            }

            T2 l_valueToKey = m_forward[p_key];
            m_forward.Remove(p_key);
            m_reverse.Remove(l_valueToKey);
        }

        /// <summary>
        /// Remove a value in the direction second ot first.
        /// </summary>
        /// <param name="p_key">key to remove.</param>
        public void RemoveReverse(T2 p_key)
        {
            if (!m_reverse.ContainsKey(p_key))
            {
                return;
            }

            T1 l_valueToKey = m_reverse[p_key];
            m_reverse.Remove(p_key);
            m_forward.Remove(l_valueToKey);
        }
 
        /// <summary>
        /// Check if the map contains a key in the first ot second direction.
        /// </summary>
        /// <param name="p_key">key to test.</param>
        /// <returns>true if the key exists in the map, false otherwise</returns>
        public bool ContainsForward(T1 p_key)
        {
            return m_forward.ContainsKey(p_key);
        }

        /// <summary>
        /// Check if the map contains a key in the second ot first direction.
        /// </summary>
        /// <param name="p_key">key to test.</param>
        /// <returns>true if the key exists in the map, false otherwise</returns>
        public bool ContainsReverse(T2 p_key)
        {
            return m_reverse.ContainsKey(p_key);
        }

        /// <summary>
        /// Clear the content of the map.
        /// </summary>
        public void Clear()
        {
            m_reverse.Clear();
            m_forward.Clear();
        }
    }
}

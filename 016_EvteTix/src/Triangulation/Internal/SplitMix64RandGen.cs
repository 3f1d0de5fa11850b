/*
 * Each Next call advances the 64-bit state by a fixed constant and scrambles a copy with shifts,
 * xors and multiplies, so equal seeds repeat sequences.
 */
namespace EvteTix.Triangulation.Internal
{
    internal struct SplitMix64RandGen
    {
        private ulong m_state;

        public SplitMix64RandGen(ulong p_state = 0)
            => m_state = p_state;

        /// <summary> Returns a pseudo-random 64-bit value. </summary>
        public ulong Next()
        {
            // As a struct, each copy advances its own state.
            m_state += 0x9e3779b97f4a7c15;
            ulong z = m_state;
            z = (z ^ (z >> 30)) * 0xbf58476d1ce4e5b9;
            z = (z ^ (z >> 27)) * 0x94d049bb133111eb;
            return z ^ (z >> 31);
        }
    }
}

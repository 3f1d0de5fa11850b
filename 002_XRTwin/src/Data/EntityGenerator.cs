/*
 * Process-wide lazy singleton handing out sequential integer ids. GetId returns the current value
 * and then increments it, so after Reset(10) it yields 10, then 11. Plain Reset restarts the count
 * at 1.
 */
using System;

namespace XRTwin.Data
{
    public sealed class EntityGenerator
    {
        private static readonly Lazy<EntityGenerator> LAZY = new(() => new EntityGenerator());

        public static EntityGenerator Instance => LAZY.Value;

        int m_startingIndex;

        public int GetId() => m_startingIndex++;

        public void Reset(int p_forceId)
        {
            m_startingIndex = p_forceId;
        }

        public void Reset()
        {
            m_startingIndex = 1;
        }

        private EntityGenerator()
        {
            m_startingIndex = 1;
        }
    }
}

/*
 * Preallocates arrays in FrameArrayPool<Type, Context> from a table that maps capacities to
 * counts. The table is marked DtdSerializeField so it can come from serialized data. Initialize
 * requests every array and then resets the pool instance, if there is one.
 */
using System.Collections.Generic;
using Drasario.Serialization;

namespace Drasario.Common
{
    public class FrameArrayInitializer<Type, Context> : IFramePoolInitializer where Context : class
    {
        /// <summary>
        /// The key is the capacity passed to NewFixed and the value is how many times it is called;
        /// for example {16: 4, 64: 2} gives four NewFixed(16) calls and two NewFixed(64) calls.
        /// </summary>
        [DtdSerializeField]
        private Dictionary<int, int> m_sizePerCapacity;

        public FrameArrayInitializer()
        {
            m_sizePerCapacity = new Dictionary<int, int>();
        }

        public FrameArrayInitializer(Dictionary<int, int> sizePerCapacity)
        {
            // Keeps a reference to the caller's dictionary, not a copy, so later changes to it
            // affect Initialize.
            m_sizePerCapacity = sizePerCapacity;
        }

        public void Initialize()
        {
            foreach (var capacity in m_sizePerCapacity.Keys)
            {
                for(int i = 0; i < m_sizePerCapacity[capacity]; i++)
                {
                    FrameArrayPool<Type, Context>.NewFixed(capacity);
                }
            }

            // Reset runs only after all NewFixed calls, and is skipped when the pool has no
            // Instance.
            if (FrameArrayPool<Type, Context>.Instance == null) return;

            FrameArrayPool<Type, Context>.Instance.Reset();
        }
    }
}

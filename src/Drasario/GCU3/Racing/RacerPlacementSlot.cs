/*
 * Tracks free racer slot indices and hands out the lowest remaining one first.
 */
using System.Collections.Generic;
using Drasario.Common;

namespace Drasario.GCU3.Racing
{
    public class RacerPlacementSlot : IDeletable
    {
        private List<int> _slots = new List<int>();

        /// <summary>
        /// Fills the indices 0 to size-1 in ascending order, and later removals keep that order.
        /// For example, a size of 4 gives [0,1,2,3].
        /// </summary>
        public RacerPlacementSlot(int size)
        {
            for (var i = 0; i < size; i++)
            {
                _slots.Add(i);
            }
        }
        /// <summary>
        /// Removes by value. With [0,1,2,3], removing 2 leaves [0,1,3] and returns true; a value
        /// not in the list returns false.
        /// </summary>
        public bool TryRemoveSpecificSlot(int index)
        {
            return _slots.Remove(index);
        }

        public int TryGetLowerSlot()
        {
            if (_slots.Count <= 0)
            {
                // Returns -1 when no free slot remains.
                return -1;
            }

            var index = _slots[0];
            
            _slots.RemoveAt(0);
            
            return index;
        }
        
        public void Delete()
        {
            _slots.Clear();
        }
    }
}

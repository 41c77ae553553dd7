using System;
using System.Collections;
using System.Collections.Generic;

namespace Drasario.RoadGraph
{
	/// <summary>
	/// Stores values in a list and heaps their list indexes. The index returned by Add's position
	/// (Count - 1 before the add) is the handle for the indexer and RemoveAt.
	/// </summary>
	public class IndexedPriorityQueue<Type> : IEnumerable<Type> where Type : IComparable<Type>
	{
		private IndexedPriorityQueue _heap;
        private List<Type> _values;

		public IndexedPriorityQueue(int maxSize)
		{
            _heap = new IndexedPriorityQueue(maxSize, Compare);
            _values = new List<Type>();
		}

        public IndexedPriorityQueue(IndexedPriorityQueue<Type> source)
        {
            _heap = new IndexedPriorityQueue(source._heap, Compare);
            _values = new List<Type>(source._values);
        }

		#region Public Members
        public int Count
        {
            get { return _heap.Count; }
        }

		public Type Min
        {
            get { return _values[_heap.Min]; }
        }

		/// <summary>
		/// Add the object and stores it at the 'key' index where later we can call Update(int key).
		/// </summary>
		public void Add(Type value)
		{
            _values.Add(value);
            // The handle is the list position of the new value.
            _heap.Add(_values.Count - 1);
		}

		public void RemoveAt(int index)
        {
			_heap.RemoveAt(index);
            // Removing from the list would shift later values down, so the value is dropped only
            // when it is the last one and no other handle can move.
            if (index == _values.Count - 1)
                _values.RemoveAt(index);
		}

		public Type this[int index]
		{
			get { return _values[index]; }
			set
			{
				// A change to a later priority must sink and an earlier one must swim; setting an
				// equal value takes the Decrease path and does not move it.
				if (value.CompareTo(_values[index]) > 0)
				{
                    _values[index] = value;
                    _heap.Increase(index);
					return;
				}
				_values[index] = value;
                _heap.Decrease(index);
            }
		}

		/// <summary>
		/// The extracted value stays in _values, so handles remain stable.
		/// </summary>
		public void ExtractMin()
        {
			_heap.ExtractMin();
        }

		public void Clear()
		{
			// Values are kept after Clear, so later Add calls continue numbering from the old list
			// length.
			_heap.Clear();
		}
		#endregion

		#region Private Functions

		private int Compare(int a, int b)
		{
			return _values[a].CompareTo(_values[b]);
		}

		#endregion

		#region IEnumerable<T> Implementation
		/// <summary>
		/// Enumerates in priority order by draining a copy, so the queue itself is unchanged. The
		/// loop bound reads this queue's Count, not the copy's.
		/// </summary>
		public IEnumerator<Type> GetEnumerator()
		{
			IndexedPriorityQueue<Type> copy = new IndexedPriorityQueue<Type>(this);
			for(int i = 0; i < Count; ++i)
			{
				yield return copy.Min;
				copy.ExtractMin();
			}
		}
		#endregion

		#region IEnumerable Implementation
		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
		#endregion
	}
}

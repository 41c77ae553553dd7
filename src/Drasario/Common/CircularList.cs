/*
 * Fixed-capacity ring buffer: items live in an array whose logical position 0 sits at _startIndex,
 * and each logical index is mapped through (_startIndex + index) % capacity. Adding to a full list
 * overwrites the oldest item and advances the start, so the list keeps the most recent Capacity
 * items. Insert, Remove and RemoveAt shift items one slot at a time through the same mapping, so
 * their cost grows with the count. The array must be allocated by the capacity constructor or by
 * Init before any use; the parameterless constructor leaves it null.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Drasario.Common
{
    /// <summary>
    /// Optimized ring buffer for fast insertion / removal of elements and constant capacity.
    /// </summary>
    /// <remarks>
    /// Removing elements in middle of list with the Remove method is O(n), so use it only on very small lists (&lt; 10 elements).
    /// </remarks>
    public class CircularList<T> : ICollection<T>, IList<T>
    {
        /// <summary>
        /// Backing storage; its length is the capacity, which only Init changes.
        /// </summary>
        private T[] _items;
        private int _count;
        /// <summary>
        /// Array slot holding logical index 0; it moves only when Add overwrites on a full list,
        /// and Clear resets it to 0.
        /// </summary>
        private int _startIndex;

        public int Count
        {
            get { return _count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public int Capacity { get { return _items.Length; } }

        protected T[] Items { get { return _items; } set { _items = value; } }
        protected int StartIndex { get { return _startIndex; } set { _startIndex = value; } }

        public CircularList() { }

        public CircularList(int capacity)
        {
            _items = new T[capacity];
        }

        public T this[int index]
        {
            get { return _items[ComputeCircularIndex(index)]; }
            set { _items[ComputeCircularIndex(index)] = value; }
        }

        /// <summary>
        /// Allocates fresh storage like the capacity constructor, but leaves the count and start
        /// index as they are, so call it before adding items or right after Clear.
        /// </summary>
        public void Init(int capacity)
        {
            _items = new T[capacity];
        }

        public void Add(T item)
        {
            // Slot just past the last item; on a full list this wraps onto the oldest item.
            // Example: capacity 3 holding A B C from slot 0, Add(D) writes slot 0, the start
            // becomes 1 and the list reads B C D.
            int index = ComputeCircularIndex(_count);
            _items[index] = item;

            if (_count < _items.Length)
            {
                _count++;
            }
            else
            {
                _startIndex++;
                if (_startIndex >= _items.Length)
                {
                    _startIndex = 0;
                }
            }
        }

        /// <summary>
        /// Only the counters are reset; old references stay in the array until overwritten.
        /// </summary>
        public void Clear()
        {
            _count = 0;
            _startIndex = 0;
        }

        public bool Contains(T item)
        {
            for (int i = 0; i < _count; ++i)
            {
                int circularIndex = ComputeCircularIndex(i);
                if (_items[circularIndex].Equals(item))
                {
                    return true;
                }
            }

            return false;
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            for (int i = 0; i < _count; ++i)
            {
                int circularIndex = ComputeCircularIndex(i);
                array[arrayIndex + i] = _items[circularIndex];
            }
        }

        /// <summary>
        /// Searches from the newest item backwards, so the last matching occurrence is the one
        /// removed; later items then move down one place and the freed slot is reset to default.
        /// </summary>
        public bool Remove(T item)
        {
            for (int i = _count - 1; i >= 0; --i)
            {
                int circularIndex = ComputeCircularIndex(i);
                if (_items[circularIndex].Equals(item))
                {
                    _count--;

                    // fill the "space" taken by the removed item.
                    for (int j = i; j < _count; j++)
                    {
                        circularIndex = ComputeCircularIndex(j);
                        _items[circularIndex] = _items[ComputeCircularIndex(j + 1)];
                    }
                    // last item must be removed from list too.
                    _items[ComputeCircularIndex(_count)] = default(T);
                    return true;
                }
            }

            return false;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return new Enumerator(this);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public int IndexOf(T item)
        {
            for (int i = 0; i < _count; ++i)
            {
                int circularIndex = ComputeCircularIndex(i);

                if (_items[circularIndex].Equals(item))
                {
                    return i;
                }
            }

            return -1;
        }

        public void Insert(int index, T item)
        {
            if (index == _count) // trying to insert after last element.
            {
                Add(item);
                return;
            }
            else if (_count == _items.Length) // plugging in the last item, we shall move then this item as well.
            {
                // On a full list the Add below drops the oldest item, shifting every logical index
                // down by one, so the target index is decremented to match. Example: capacity 3
                // holding A B C, Insert(1, X) gives X B C.
                index--;
            }

            // Duplicating the last item grows the list by one, or rotates it when full, which
            // opens a free slot at the end for the shift below.
            Add(_items[ComputeCircularIndex(_count - 1)]); // the last item is overrided by a new one, so we must protect this last item before.

            // Copies from the end backwards so each item is read before its slot is overwritten.
            // Example: A B with free room, Insert(0, X): Add(B) gives A B B, the loop gives A A B,
            // and the final write gives X A B.
            for (int i = _count - 2; i > index; i--) // move after-insertion items.
            {
                int circularDest = ComputeCircularIndex(i);
                int circularSrc = ComputeCircularIndex(i - 1);
                _items[circularDest] = _items[circularSrc];
            }

            int circularIndex = ComputeCircularIndex(index);
            _items[circularIndex] = item; // plugs the inserted item.
        }

        /// <summary>
        /// index is expected in [0, Count); later items shift down one place and the freed last
        /// slot is reset to default.
        /// </summary>
        public void RemoveAt(int index)
        {
            _count--;

            for (int i = index; i < _count; i++) // move after-deletion items.
            {
                int circularDest = ComputeCircularIndex(i);
                int circularSrc = ComputeCircularIndex(i + 1);
                _items[circularDest] = _items[circularSrc];
            }
            _items[ComputeCircularIndex(_count)] = default(T); // remove last item.
        }

        /// <summary>
        /// Example: with capacity 4 and start 3, logical index 2 maps to slot (3 + 2) % 4 = 1. A
        /// zero capacity makes the modulo throw DivideByZeroException.
        /// </summary>
        private int ComputeCircularIndex(int index)
        {
            return (_startIndex + index) % _items.Length;
        }

        /// <summary>
        /// Walks logical indices 0 to Count - 1 through the list indexer and rereads Count on every
        /// step, so changes made during iteration are seen rather than detected.
        /// </summary>
        public struct Enumerator : IEnumerator<T>
        {
            private CircularList<T> _list;
            private int _position;

            public Enumerator(CircularList<T> list)
            {
                _list = list;
                _position = -1;
            }

            public T Current
            {
                get { return _list[_position]; }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public void Dispose()
            {
                _list = null;
            }

            public bool MoveNext()
            {
                _position++;
                return _position < _list.Count;
            }

            public void Reset()
            {
                _position = -1;
            }
        }
    }
}

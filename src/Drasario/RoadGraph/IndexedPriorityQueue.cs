using System;
using Drasario.Common;

namespace Drasario.RoadGraph
{
	/// <summary>
	/// Binary min-heap of integer keys, stored 1-based in _keys (slot 0 unused) so the parent of i
	/// is i/2 and its children are 2i and 2i+1. _indexs maps each key back to its heap slot so
	/// Update, Decrease and Increase can find it in O(1).
	/// </summary>
	public class IndexedPriorityQueue
	{
		private int _count = 0;
		private int[] _keys;
        private int[] _indexs;
		private Func<int, int, int> _compareFunction;

		/// <summary>
		/// The comparison receives two keys and must return a negative value when the first should
		/// come out earlier; the heap never stores priorities itself.
		/// </summary>
		public IndexedPriorityQueue(int maxSize, Func<int, int, int> compareFunction)
		{
			_compareFunction = compareFunction;
			int length = maxSize + 1;

			//On retient length-1 element dans le tas. On a pas besoin pour l'algo de l'element n°0
            //d'ailleur il y aura toujours foncièrement 'length' element. En effet
            //l'element n°0 ne bouge jamais alors les autres ce permute mais toujours avec 0 pour rester
            //inclus à length elements max. Cela perme de simplifier les test d'existence d'enfant notament.
            _keys = new int[length];

            //Knowing the maximum size of the tree given by maxSize, we can create the index table up front.
            _indexs = new int[maxSize];
		}

        /// <summary>
        /// Copies the arrays so the new heap can be drained without disturbing the source. The
        /// caller passes its own comparer, which must read the same priorities as the source.
        /// </summary>
        public IndexedPriorityQueue(IndexedPriorityQueue source, Func<int, int, int> compareFunction)
        {
            _compareFunction = compareFunction;
            _count = source.Count;

            _keys = (int[])source._keys.Clone();
            _indexs = (int[])source._indexs.Clone();
        }

        public int Count
        {
            get { return _count; }
        }

        public int Min
        {
			get { return _keys[1]; }
        }

        /// <summary>
        /// Add the object at index 'key' where later we can call Update(int key).
        /// </summary>
        public void Add(int key)
        {
            //On agrandit la taille du tableau de clée s'il n'y a plus de place.
            if (_count + 1 >= _keys.Length)
            {
                int[] oldKeys = _keys;
                _keys = new int[(_count + 1) * 2];
                Array.Copy(oldKeys, _keys, _count + 1);
            }

            //On agrandit le tableau d'index s'il n'y a plus de place
            if (key >= _indexs.Length)
            {
                int[] oldIndexs = _indexs;
                _indexs = new int[key + 1];
                Array.Copy(oldIndexs, _indexs, oldIndexs.Length);
            }

            Swim(++_count, key);
        }

        public void RemoveAt(int key)
        {
            // This call logs an error every time RemoveAt runs.
            IDrasarioLogger.LogError<RoadGraphRuntimeLoggerTags>("TODO", null);
			int index = _indexs[key];
			// Moves the last element into the vacated slot and shrinks the heap. That element may
			// need to go up or down, so both Swim and Sink follow.
			Swap(index, _count--);
			Swim(index, _keys[index]);
			Sink(index);
		}

        /// <summary>
        /// Update the heap with the object at index 'key'. Object must exit before.
        /// </summary>
        public void Update(int key)
        {
			int index = _indexs[key];
			Swim(index, key);
			Sink(index);
        }

		/// <summary>
		/// Use only when the key's priority got smaller (earlier); otherwise it stays misplaced.
		/// </summary>
		public void Decrease(int key)
		{
			Swim(_indexs[key], key);
		}

		/// <summary>
		/// Use only when the key's priority got larger (later).
		/// </summary>
		public void Increase(int key)
		{
			Sink(_indexs[key]);
        }

		/// <summary>
		/// Precondition: Count &gt; 0. An empty heap would return stale slot 1. The removed key's
		/// index is set to -1, which Contains relies on.
		/// </summary>
		public int ExtractMin()
		{
			int min = _keys[1];
            _indexs[min] = -1;
            _keys[1] = _keys[_count];
            _indexs[_keys[1]] = 1;
            _count--;
            Sink(1);
			return min;
        }

        /// <summary>
        /// Keys and indexes are left in place; only the count resets, so old index entries are not
        /// set to -1.
        /// </summary>
        public void Clear()
        {
            _count = 0;
        }

        public bool Contains(int key)
        {
            // Compares the key against the index array size.
            if (key >= _indexs.Length)
            {
                return false;
            }
            return _indexs[key] != -1;
        }

		#region Private Functions
		/// <summary>
		/// Moves key upward from slot i by shifting larger parents down instead of swapping, and
		/// writes key only once its final slot is known. Ties stop the climb, so equal keys keep
		/// their current order.
		/// </summary>
		private void Swim(int i, int key)
		{
			while (i > 1)
			{
				int parent = i >> 1;
				if(_compareFunction(key, _keys[parent]) >= 0)
				{
					break;
				}
				int tmpkey = _keys[parent];
				_keys[i] = tmpkey;
				_indexs[tmpkey] = i;

				i = parent;
			}
			_keys[i] = key;
			_indexs[key] = i;
		}

        private void Sink(int i)
        {
			while (true)
			{
				// bitwise left shift, equivalently multiplication by 2
				int left = i << 1;

				// Is there a child ?
				if (left > _count)
				{
					break;
				}

				// if there is a right child, we select min(left, right)
				if (left < _count && _compareFunction(_keys[left], _keys[left + 1]) >= 0)
				{
					left++;
				}

				// if left < parent, we exchange left and parent
                if (_compareFunction(_keys[i], _keys[left]) < 0)
				{
					break;
				}
				Swap(i, left);
				i = left;
			}
        }

		private void Swap(int i, int j)
		{
			int tmpKey = _keys[i];
			_keys[i] = _keys[j];
			_keys[j] = tmpKey;
			// Both reverse indexes are rewritten after the swap so _indexs stays consistent with
			// _keys.
			_indexs[_keys[i]] = i;
			_indexs[_keys[j]] = j;
		}

		#endregion
	}
}

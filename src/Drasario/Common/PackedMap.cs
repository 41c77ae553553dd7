using System.Collections.Generic;

using System.Diagnostics;

namespace Drasario.Common
{
	///<summary>
	///A PackedMap is a class allowing to store values that are persisting through time,
	///associated to an index (key) remaining the same until the value is destroyed.
	///
	///You can add and remove elements from the map in O(1), while keeping memory contiguous,
	///by decoupling the keys (indexes returned by the Add method) from their internal index in memory
	///(where the allocated values are actually stored).
	///</summary>
	[DebuggerDisplay("Count = {Count}")]
	[DebuggerTypeProxy("System.Collections.Generic.Mscorlib_CollectionDebugView<T>")]
	public class PackedMap<T_Value>	{
		#region	Public Attributes
		public int	Count {
			get { return m_count; }
		}

		public int	Capacity {
			get { return m_values.Capacity; }
		}

		/// <summary>
		/// Unknown or removed keys read as default(T_Value), and writes to them are silently
		/// ignored.
		/// </summary>
		public	T_Value	this[int key] {
			get {
				return this.Contains(key)
					? m_values[m_mapKeyToValueIndex[key]]
					: default(T_Value);
			}
			set {
				if (this.Contains(key))
					m_values[m_mapKeyToValueIndex[key]] = value;
			}
		}
		#endregion	//	Public Attributes

		#region	Public Constructors
		public PackedMap()	{
			m_values = new List<T_Value>();
			m_availableKeys = new Stack<int>();
			m_mapKeyToValueIndex = new List<int>();
			m_mapValueIndexToKey = new List<int>();
		}

		public PackedMap(int capacity)	{
			m_values = new List<T_Value>(capacity);
			m_availableKeys = new Stack<int>(capacity);
			m_mapKeyToValueIndex = new List<int>(capacity);
			m_mapValueIndexToKey = new List<int>(capacity);
		}
		#endregion	//	Public Constructors

		#region	Public Methods
		/// <summary>
		/// After Clear, keys handed out earlier are invalid and key numbering restarts at 0.
		/// </summary>
		public void	Clear()	{
			if (m_values != null)
				m_values.Clear();

			if (m_availableKeys != null)
				m_availableKeys.Clear();

			if (m_mapKeyToValueIndex != null)
				m_mapKeyToValueIndex.Clear();

			if (m_mapValueIndexToKey != null)
				m_mapValueIndexToKey.Clear();

			m_count = 0;
		}

		/// <summary>
		/// Adds an element to the PackedMap (or replaces an available one).
		/// </summary>
		/// <param name="value">The object to add to the PackedMap.</param>
		/// <returns>The key corresponding to the added element.</returns>
		public int	Add(T_Value value)	{
			// Invariant: free keys = list length − m_count. With no free key, m_count equals the
			// list lengths and the new key is appended. Otherwise Remove left the slot at m_count
			// allocated, and it is reused.
			int key = 0;
			if (m_availableKeys.Count == 0)
			{
				key = m_count;
				m_mapKeyToValueIndex.Add(key);
				m_mapValueIndexToKey.Add(key);
				m_values.Add(value);
			}
			else
			{
				key = m_availableKeys.Pop();
				m_mapKeyToValueIndex[key] = m_count;
				m_mapValueIndexToKey[m_count] = key;
				m_values[m_count] = value;
			}

			m_count++;

			return key;
		}

		/// <summary>
		/// Removes the element at the specified key.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <returns>True if the element was removed, false otherwise.</returns>
		public bool	Remove(int key)	{
			// Example: adding A, B and C gives keys 0, 1 and 2. Remove(0) moves C into index 0 and
			// maps key 2 to it. A later Add(D) reuses key 0 and stores D at index 2.
			if (!this.Contains(key))
				return false;

			m_count--;

			int valueIndex = m_mapKeyToValueIndex[key];
			var value = m_values[valueIndex];

			// If the removed key/value pair is not the last one, we shift Values to keep a contiguous chunck of memory for Values.
			// Once this processed, "m_values[m_count]" is the last element.
			if (valueIndex < m_count)
			{
				m_values[valueIndex] = m_values[m_count];
				int lastKey = m_mapValueIndexToKey[m_count];
				m_mapKeyToValueIndex[lastKey] = valueIndex;
				m_mapValueIndexToKey[valueIndex] = lastKey;
			}

			// Marks the key free and the vacated tail slot unowned. The lists keep their length.
			m_mapKeyToValueIndex[key] = -1;
			m_mapValueIndexToKey[m_count] = -1;
			m_availableKeys.Push(key);
			
			return true;
		}

		/// <summary>
		/// -1 marks a removed key. Keys outside the key list are never contained.
		/// </summary>
		public bool	Contains(int key)	{
			return 	key < m_mapKeyToValueIndex.Count 
				&& 	key >= 0
				&& 	m_mapKeyToValueIndex[key] != -1;
		}

		/// <summary>
		/// The index is a dense position, not a key. Positions change when Remove moves the last
		/// value into a hole.
		/// </summary>
		public T_Value	At(int index)	{
			return index >= m_count
				|| index < 0
				? default(T_Value)
				: m_values[index];
		}

		/// <summary>
		/// Converts the object to a string.
		/// </summary>
		/// <returns>A string representing the PackedMap with each Value separated by ", ".</returns>
		public override string	ToString()	{
			string str = "[";
			if (m_count > 0) {
				for (int i = 0; i < m_count - 1; i++) {
					str += m_values[i] + ", ";
				}
				str += m_values[m_count - 1];
			}
			str += "]";
			return str;
		}
		#endregion	//	Public Methods

		#region	Private Fields
		/// <summary>
		/// Values stored in the PackedMap.
		/// </summary>
		private List<T_Value>	m_values;

		/// <summary>
		/// List of keys that are available for reuse, after a Value at the corresponding index was released.
		/// </summary>
		private Stack<int>	m_availableKeys;

		/// <summary>
		/// Maps a key to its internal Value index.
		/// </summary>
		private List<int>	m_mapKeyToValueIndex;

		/// <summary>
		/// Maps a Value internal index to its corresponding key.
		/// </summary>
		private List<int>	m_mapValueIndexToKey;

		/// <summary>
		/// Amount of element in the PackedMap.
		/// </summary>
		private int	m_count;
		#endregion	//	Private Fields
	}
}

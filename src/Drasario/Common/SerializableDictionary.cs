/*
 * A dictionary that Unity can serialize: entries live in a private Dictionary that is not marked
 * for serialization, and the ISerializationCallbackReceiver methods copy it into parallel key and
 * value lists before saving and rebuild it from those lists after loading. Every IDictionary
 * member forwards to the inner dictionary. The class is abstract, so it is used through derived
 * classes.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Common
{

	[System.Serializable]
	public abstract class SerializableDictionary<TKey, TValue> : IDictionary<TKey, TValue>, ISerializationCallbackReceiver
	{
		public int Count { get { return _dictionary.Count; } }

		public bool IsReadOnly { get { return false; } }

		public ICollection<TKey> Keys { get { return _dictionary.Keys; } }

		public ICollection<TValue> Values { get { return _dictionary.Values; } }

		public TValue this[TKey key]
		{
			get { return _dictionary[key]; }
			set { _dictionary[key] = value; }
		}

		public void Clear()
		{
			_dictionary.Clear();
		}

		public void Add( KeyValuePair<TKey, TValue> value )
		{
			_dictionary.Add( value.Key, value.Value );
		}

		public bool Contains( KeyValuePair<TKey, TValue> value )
		{
			return _dictionary.ContainsKey( value.Key ) ? _dictionary[value.Key].Equals( value.Value ) : false;
		}

		public bool Remove( KeyValuePair<TKey, TValue> value )
		{
			// The short-circuit keeps a key from being removed when its stored value differs from
			// the given pair's value.
			return Contains( value ) && _dictionary.Remove( value.Key );
		}

		public void CopyTo( KeyValuePair<TKey, TValue>[] array, int arrayIndex )
		{
			if ( array == null )
				throw new System.ArgumentNullException( "Array is null" );

			// Example: an array of length 5 with arrayIndex 2 has 3 free slots, which is fewer
			// than 4 entries, so it throws before anything is written.
			if ( ( array.Length - arrayIndex ) < _dictionary.Count )
				throw new System.ArgumentException( "Not enough space available in array. Array size is " + ( array.Length - arrayIndex ) + " - Dictionary size is " + Count );

			foreach ( KeyValuePair<TKey, TValue> pair in _dictionary )
			{
				array[arrayIndex] = pair;
				++arrayIndex;
			}
		}

		public void Add( TKey key, TValue value )
		{
			_dictionary.Add( key, value );
		}

		public bool ContainsKey( TKey key )
		{
			return _dictionary.ContainsKey( key );
		}

		public bool ContainsValue( TValue value )
		{
			return _dictionary.ContainsValue( value );
		}

		public bool Remove( TKey key )
		{
			return _dictionary.Remove( key );
		}

		public bool TryGetValue( TKey key, out TValue value )
		{
			return _dictionary.TryGetValue( key, out value );
		}

		IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator()
		{
			return _dictionary.GetEnumerator();
		}

		public IEnumerator GetEnumerator()
		{
			return _dictionary.GetEnumerator();
		}

		public Dictionary<TKey,TValue> AsDictionary()
		{
			// Returns a shallow copy with the default comparer; adding or removing entries in
			// either dictionary does not affect the other, but reference-type values are shared.
			return new Dictionary<TKey, TValue>( _dictionary ); 
		}

        public Dictionary<TKey, TValue> AsDictionaryDeep( System.Func<TValue,TValue> CloneFunc )
        {
            // Keeps the inner comparer and presizes to the entry count; CloneFunc is applied to
            // each value, while keys are reused as they are.
            Dictionary<TKey, TValue> dict = new Dictionary<TKey, TValue>( _dictionary.Count, _dictionary.Comparer );
            foreach ( var pair in _dictionary )
                dict.Add( pair.Key, CloneFunc( pair.Value ) );
            return dict;
        }

		private Dictionary<TKey, TValue> _dictionary = new Dictionary<TKey, TValue>();
	
		/// <summary>
		/// Only these lists are stored by Unity, and they match the dictionary only right after
		/// OnBeforeSerialize or OnAfterDeserialize.
		/// </summary>
		[SerializeField]
		private List<TKey> keysList = new List<TKey>();
		[SerializeField]
		private List<TValue> valuesList = new List<TValue>();

		/// <summary>
		/// Clearing first keeps entries from an earlier save out; Keys and Values enumerate in the
		/// same order, so index i in both lists is one entry.
		/// </summary>
		public void OnBeforeSerialize()
		{
			keysList.Clear();
			valuesList.Clear();

			keysList.InsertRange( 0, _dictionary.Keys );
			valuesList.InsertRange( 0, _dictionary.Values );
		}

		public void OnAfterDeserialize()
		{
			_dictionary.Clear();
			// Pairs are matched by index, so valuesList must be at least as long as keysList; a
			// null key or a key already added is logged and skipped, so the first of any
			// duplicates wins.
			for ( int i = 0; i < keysList.Count; i++ )
			{
				if ( keysList[i] == null )
				{
					Logger.LogError( this.GetType().Name, "The key does not exists for value : " + valuesList[i].ToString() );
				}
				else
				{
					if ( _dictionary.ContainsKey( keysList[i] ) )
					{
						Logger.LogError( this.GetType().Name, "The key " + keysList[i].ToString() + " is already contained in the Dictionary. Value : " + valuesList[i].ToString() );
					}
					else
					{
						_dictionary.Add( keysList[i], valuesList[i] );
					}
				}
			}
		}
	}
}

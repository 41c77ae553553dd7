/*
 * Counts references per key: Retain adds one, first creating the entry at zero, and Release
 * subtracts one and removes the key when its count reaches zero. Only keys with a positive count
 * stay stored, so the indexer, enumeration and HasReferenceForKey see only live keys. Dispose
 * clears and nulls the dictionary, so the container must not be used after it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Drasario.Common
{
	public sealed class RefCountContainer<t_key> : IDisposable, IEnumerable<t_key>
	{
		private Dictionary<t_key, int> _refCountByKey = new Dictionary<t_key, int>();

		public int this[t_key key]
		{
			get
			{
				return GetRefCountForKey( key );
			}
		}

		public override string ToString()
		{
			StringBuilder	builder = new StringBuilder( "{ " );

			if ( _refCountByKey.Count == 0 )
			{
				builder.Append( " <Empty> }" );
			}
			else
			{
				foreach ( KeyValuePair<t_key, int> pair in _refCountByKey )
				{
					builder.Append( string.Format( "{0} ({1}), ", pair.Key, pair.Value ) );
				}

				// Drops the trailing ", " left by the last pair, so keys a and b give "{ a (1), b
				// (2) }".
				builder.Remove( builder.Length-2, 2 );
				builder.Append(" }" );
			}
			return builder.ToString();
		}

		public IEnumerator<t_key> GetEnumerator()
		{
			return _refCountByKey.Keys.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return _refCountByKey.Keys.GetEnumerator();
		}

		public void Dispose()
		{
			if ( _refCountByKey != null )
			{
				_refCountByKey.Clear();
				_refCountByKey = null;
			}
		}

		public void Retain( t_key key )
		{
			if ( !_refCountByKey.ContainsKey( key ) )
				_refCountByKey.Add( key, 0 );

			_refCountByKey[key]++;
		}

		public void RetainRange( IEnumerable<t_key> keys )
		{
			foreach ( t_key key in keys )
				Retain( key );
		}

		/// <summary>
		/// Returns true when the key is now absent, either because it was never retained or because
		/// this call took its count from 1 to 0 and removed it.
		/// </summary>
		public bool Release( t_key key )
		{
			if ( !_refCountByKey.ContainsKey( key ) )
				return true;

			_refCountByKey[key]--;

			int newValue = _refCountByKey[key];
			if ( newValue == 0 )
				_refCountByKey.Remove( key );

			return (newValue == 0);
		}

		public void ReleaseRange( IEnumerable<t_key> keys )
		{
			foreach ( t_key key in keys )
				Release( key );
		}

		//Release keys and give back released key in removedKeys list
		public void ReleaseRange( IEnumerable<t_key> keys, ref List<t_key> removedKeys )
		{
			foreach ( t_key key in keys )
			{
				// Release also returns true for keys that were never retained, so those keys are
				// added to removedKeys as well.
				if ( Release( key ) )
					removedKeys.Add( key );
			}
		}

		/// <summary>
		/// An unknown key reports zero instead of throwing, which is the same state a key is in
		/// after its last Release.
		/// </summary>
		public int GetRefCountForKey( t_key key )
		{
			if ( !_refCountByKey.ContainsKey( key ) )
				return 0;

			return _refCountByKey[key];
		}

		public bool HasReferenceForKey( t_key key )
		{
			return _refCountByKey.ContainsKey( key );
		}
	}

}

/*
 * A HashSet that Unity can serialize by copying its elements into the set array before saving and
 * adding them back one by one after loading; the protected constructor serves .NET runtime
 * serialization.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using UnityEngine;

namespace Drasario.Common
{
	[System.Serializable]
	public class SerializableHashSet<T> : HashSet<T>, ISerializationCallbackReceiver
	{
		[SerializeField] private T[] set;

		public SerializableHashSet() { }
		public SerializableHashSet( IEqualityComparer<T> comparer ) : base( comparer ) { }
		public SerializableHashSet( IEnumerable<T> collection ) : base( collection ) { }
		public SerializableHashSet( IEnumerable<T> collection, IEqualityComparer<T> comparer ) : base( collection, comparer ) { }
		protected SerializableHashSet( SerializationInfo info, StreamingContext context ) : base( info, context ) { }

		public void OnBeforeSerialize()
		{
			// The array is reallocated only when its length differs from Count, so CopyTo fills it
			// exactly.
			if ( set == null || set.Length != Count )
				set = new T[Count];
			CopyTo( set );
		}

		public void OnAfterDeserialize()
		{
			Clear();
			if ( set != null )
			{
				for ( int i = 0; i < set.Length; i++ )
				{
					// Duplicate entries in the stored array are logged and skipped, so only the
					// first occurrence is kept.
					if ( Contains( set[i] ) )
					{
						Logger.LogError( this.GetType().Name, "The value " + set[i].ToString() + " is already contained in the HashSet." );
					}
					else
					{
						Add( set[i] );
					}
				}
			}
		}
	}
}

using System.Collections.Generic;

namespace Drasario.Common
{
    /// <summary>
    /// List helpers: content comparison of serialized lists and dictionaries, first and last
    /// element, and sizing a list to an exact count.
    /// </summary>
    public static class ListExtensions
    {
        /// <summary>
        /// True when both lists are null, or hold the same count of elements that are equal one by
        /// one, in order.
        /// </summary>
        public static bool DtdEquals<T>( this IList<T> list, IList<T> other )
        {
            if ( ReferenceEquals( list, other ) )
                return true;
            if ( list == null || other == null || list.Count != other.Count )
                return false;
            EqualityComparer<T> comparer = EqualityComparer<T>.Default;
            for ( int i = 0; i < list.Count; i++ )
            {
                if ( !comparer.Equals( list[i], other[i] ) )
                    return false;
            }
            return true;
        }

        /// <summary>
        /// True when both dictionaries are null, or hold the same keys with equal values.
        /// </summary>
        public static bool DtdEquals<TKey, TValue>( this IDictionary<TKey, TValue> map, IDictionary<TKey, TValue> other )
        {
            if ( ReferenceEquals( map, other ) )
                return true;
            if ( map == null || other == null || map.Count != other.Count )
                return false;
            EqualityComparer<TValue> comparer = EqualityComparer<TValue>.Default;
            foreach ( KeyValuePair<TKey, TValue> pair in map )
            {
                if ( !other.TryGetValue( pair.Key, out TValue otherValue ) || !comparer.Equals( pair.Value, otherValue ) )
                    return false;
            }
            return true;
        }

        public static T GetFirst<T>( this IList<T> list )
        {
            return list[0];
        }

        public static T GetLast<T>( this IList<T> list )
        {
            return list[list.Count - 1];
        }

        /// <summary>
        /// An element picked at random (UnityEngine.Random), or the default value when the list is
        /// empty.
        /// </summary>
        public static T GetRandomElement<T>( this IReadOnlyList<T> list )
        {
            if ( list.Count == 0 )
                return default;
            return list[UnityEngine.Random.Range( 0, list.Count )];
        }

        /// <summary>
        /// Gives the list exactly size elements: extra elements are removed from the end, and
        /// missing ones are added as value. Elements already in place are kept.
        /// </summary>
        public static void SetMaxSize<T>( this List<T> list, int size, T value )
        {
            if ( list.Count > size )
                list.RemoveRange( size, list.Count - size );
            while ( list.Count < size )
                list.Add( value );
        }

        /// <summary>
        /// Removes the element at index and returns it.
        /// </summary>
        public static T AcquireAt<T>( this List<T> list, int index )
        {
            T item = list[index];
            list.RemoveAt( index );
            return item;
        }

        /// <summary>
        /// One output per entry, in the dictionary's enumeration order.
        /// </summary>
        public static List<TOutput> ConvertAll<TKey, TValue, TOutput>( this Dictionary<TKey, TValue> map, System.Func<KeyValuePair<TKey, TValue>, TOutput> converter )
        {
            List<TOutput> result = new List<TOutput>( map.Count );
            foreach ( KeyValuePair<TKey, TValue> pair in map )
                result.Add( converter( pair ) );
            return result;
        }

        /// <summary>
        /// The items' texts joined by separator, e.g. "a, b, c"; null items are written as "null".
        /// </summary>
        public static string ToEnumerationString<T>( this IEnumerable<T> items, string separator = ", " )
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            bool first = true;
            foreach ( T item in items )
            {
                if ( !first )
                    builder.Append( separator );
                first = false;
                builder.Append( item == null ? "null" : item.ToString() );
            }
            return builder.ToString();
        }
            public static T RemoveFirst<T>( this List<T> list )
        {
            return list.AcquireAt( 0 );
        }

        public static T RemoveLast<T>( this List<T> list )
        {
            return list.AcquireAt( list.Count - 1 );
        }

        /// <summary>
        /// Appends the items the list does not hold yet, each once.
        /// </summary>
        public static void AddRangeDiscardingDuplicates<T>( this List<T> list, IEnumerable<T> items )
        {
            foreach ( T item in items )
            {
                if ( !list.Contains( item ) )
                    list.Add( item );
            }
        }

        /// <summary>
        /// Takes the item at oldIndex out and puts it back at newIndex; the items between shift by one.
        /// </summary>
        public static void Move<T>( this List<T> list, int oldIndex, int newIndex )
        {
            T item = list[oldIndex];
            list.RemoveAt( oldIndex );
            list.Insert( newIndex, item );
        }

        public static void Swap<T>( this IList<T> list, int first, int second )
        {
            T item = list[first];
            list[first] = list[second];
            list[second] = item;
        }

        /// <summary>
        /// Removes every element equal to item, in place and without a predicate allocation;
        /// returns how many were removed.
        /// </summary>
        public static int RemoveAllNoAlloc<T>( this List<T> list, T item )
        {
            EqualityComparer<T> comparer = EqualityComparer<T>.Default;
            int kept = 0;
            for ( int i = 0; i < list.Count; i++ )
            {
                if ( !comparer.Equals( list[i], item ) )
                    list[kept++] = list[i];
            }
            int removed = list.Count - kept;
            list.RemoveRange( kept, removed );
            return removed;
        }

        /// <summary>
        /// The elements that are of type TOutput (or derive from it), in order; the others are
        /// skipped.
        /// </summary>
        public static List<TOutput> ConvertAllSubClassOf<TOutput>( this System.Collections.IList list )
        {
            List<TOutput> result = new List<TOutput>( list.Count );
            foreach ( object item in list )
            {
                if ( item is TOutput output )
                    result.Add( output );
            }
            return result;
        }
    }
}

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
    }
}

using System.Collections.Generic;

namespace Drasario.Common
{
    /// <summary>
    /// List of key/value pairs kept sorted by key, so enumeration visits keys from smallest up.
    /// </summary>
    public class DrasarioSortedList<TKey, TValue> : SortedList<TKey, TValue>
    {
        public DrasarioSortedList( int capacity ) : base( capacity )
        {
        }
    }
}

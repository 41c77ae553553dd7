using System.Collections;
using System.Collections.Generic;

namespace Drasario.Common
{
    /// <summary>
    /// List helpers the queues and shuffles of the game use: take the first item, swap two items,
    /// keep the items of one kind.
    /// </summary>
    public static class CollectionExtensions
    {
        /// <summary>
        /// Removes the first item and returns it; throws on an empty list.
        /// </summary>
        public static T RemoveFirst<T>(this List<T> list)
        {
            T first = list[0];
            list.RemoveAt(0);
            return first;
        }

        /// <summary>
        /// Exchanges the items at the two indices.
        /// </summary>
        public static void Swap<T>(this IList<T> list, int indexA, int indexB)
        {
            T item = list[indexA];
            list[indexA] = list[indexB];
            list[indexB] = item;
        }

        /// <summary>
        /// A new list of the items that are of kind TOutput (or derive from it), in order.
        /// </summary>
        public static List<TOutput> ConvertAllSubClassOf<TOutput>(this IEnumerable items)
        {
            var result = new List<TOutput>();
            foreach (object item in items)
            {
                if (item is TOutput output)
                {
                    result.Add(output);
                }
            }
            return result;
        }
    }
}

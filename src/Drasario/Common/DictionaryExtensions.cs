using System;
using System.Collections.Generic;

namespace Drasario.Common
{
    /// <summary>
    /// Dictionary helpers.
    /// </summary>
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Puts the entries back in the order the comparison gives, so that enumerating the
        /// dictionary walks them in that order (entries are re-added into an emptied dictionary).
        /// </summary>
        public static void Sort<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, Comparison<KeyValuePair<TKey, TValue>> comparison)
        {
            var entries = new List<KeyValuePair<TKey, TValue>>(dictionary);
            entries.Sort(comparison);
            dictionary.Clear();
            foreach (KeyValuePair<TKey, TValue> entry in entries)
            {
                dictionary.Add(entry.Key, entry.Value);
            }
        }

        /// <summary>
        /// The first value, in enumeration order, that matches; default when none does.
        /// </summary>
        public static TValue FindValue<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, Predicate<TValue> match)
        {
            foreach (KeyValuePair<TKey, TValue> entry in dictionary)
            {
                if (match(entry.Value))
                {
                    return entry.Value;
                }
            }
            return default;
        }
    }
}

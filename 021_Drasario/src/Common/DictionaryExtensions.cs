using System;
using System.Collections.Generic;

namespace Drasario.Common
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Puts the entries back in the order the comparison gives, so enumerating the dictionary
        /// (keys, values or pairs) follows that order.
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
    }
}

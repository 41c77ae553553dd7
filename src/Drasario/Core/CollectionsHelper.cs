using UnityEngine;
using System.Collections.Generic;
using System.Linq;

namespace Drasario.Core
{
    public class CollectionsHelper 
    {
        /// <summary>
        /// Compare two lists to know if, the elements in the same order, are the same.
        /// </summary>
        public static bool AreEqual<T>(List<T> a, List<T> b)
        {
            // Lists of different lengths are never equal; elements are compared in order with
            // Equals, so a null element in a throws.
            if (a.Count != b.Count)
            {
                return false;
            }

            for (int i = 0; i < a.Count; i++)
            {
                if (!a[i].Equals(b[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Same ordered comparison as the List overload, read through the DirtyList indexer; dirty
        /// state is not compared.
        /// </summary>
        public static bool AreEqual<T>(DirtyList<T> a, DirtyList<T> b)
        {
            if (a.Count != b.Count)
            {
                return false;
            }

            for (int i = 0; i < a.Count; i++)
            {
                if (!a[i].Equals(b[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Each key of a must be present in b with an equal value, so {1:x, 2:y} and {1:y, 2:x}
        /// are not equal.
        /// </summary>
        public static bool AreEqual<T1, T2>(Dictionary<T1, T2> a, Dictionary<T1, T2> b)
        {
            if (a.Keys.Count != b.Keys.Count)
            {
                return false;
            }
            if (a.Values.Count != b.Values.Count)
            {
                return false;
            }
            
            foreach (T1 key in a.Keys)
            {
                if (!b.TryGetValue(key, out T2 bValue) || !EqualityComparer<T2>.Default.Equals(a[key], bValue))
                {
                    return false;
                }
            }
            // ContainsValue is a linear scan, so this loop costs count squared on large
            // dictionaries.
            foreach (T2 value in a.Values)
            {
                if (!b.ContainsValue(value))
                {
                    return false;
                }
            }

            return true;
        }
    }
}

using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Common
{
    /// <summary>
    /// Small helpers the track code calls as extensions: set union without an enumerator,
    /// float comparison within a tolerance, and a translation added to a matrix in place.
    /// </summary>
    public static class TrackCommonExtensions
    {
        /// <summary>
        /// Adds every item of the list to the set, indexing the list so no enumerator is allocated.
        /// </summary>
        public static void UnionWithNoAlloc<T>(this HashSet<T> set, IList<T> items)
        {
            for (int i = 0; i < items.Count; i++)
                set.Add(items[i]);
        }

        /// <summary>
        /// True when the two values differ by no more than the tolerance.
        /// </summary>
        public static bool AlmostEquals(this float value, float other, float tolerance)
        {
            return Mathf.Abs(value - other) <= tolerance;
        }

        /// <summary>
        /// Moves the matrix by the given offset (adds it to the translation column).
        /// </summary>
        public static void AddPosition(ref this Matrix4x4 matrix, Vector3 offset)
        {
            matrix.m03 += offset.x;
            matrix.m13 += offset.y;
            matrix.m23 += offset.z;
        }
    }
}

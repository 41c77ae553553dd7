/*
 * Wraps a Hash128 as an identifier for cluster culling results, built either by hashing a string
 * or from a given hash, and compared by that hash alone.
 */
using UnityEngine;

namespace Drasario.Graphics.ClusterInstancing
{
    public struct ClusterCullingResultsUniqueID
    {
        public Hash128 hashCode;

        /// <summary>
        /// Hashing is deterministic, so two IDs created from the same name compare as equal.
        /// </summary>
        public static ClusterCullingResultsUniqueID Create(string name)
        {
            return new ClusterCullingResultsUniqueID()
            {
                hashCode = Hash128.Compute(name)
            };
        }

        public static ClusterCullingResultsUniqueID Create(Hash128 hash)
        {
            return new ClusterCullingResultsUniqueID()
            {
                hashCode = hash
            };
        }

        public static bool AreEquals(ClusterCullingResultsUniqueID a, ClusterCullingResultsUniqueID b)
        {
            return a.hashCode == b.hashCode;
        }
    }
}

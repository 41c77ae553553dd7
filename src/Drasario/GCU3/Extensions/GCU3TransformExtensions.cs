using System.Collections.Generic;
using UnityEngine;

namespace Drasario.GCU3.Extensions
{
    public static class GCU3TransformExtensions
    {
        /// <summary>
        /// Recursive search for Transforms that matches a Layer recursively
        /// </summary>
        /// <param name="transform">Transform whose children are searched.</param>
        /// <param name="layer">Layer that we are looking for.</param>
        /// <param name="transforms">Transform that where found with matching layer.</param>
        public static bool TryFindChildMatchingLayerRecursively(this Transform transform, in int layer, ref List<Transform> transforms)
        {
            var childCount = transform.childCount;
            for (var i = 0; i < childCount; i++)
            {
                var childTransorm = transform.GetChild(i);
                if (childTransorm.gameObject.layer == layer)
                {
                    transforms = transforms ?? new List<Transform>();
                    transforms.Add(childTransorm);
                }

                if (childTransorm.childCount > 0)
                {
                    TryFindChildMatchingLayerRecursively(childTransorm, layer, ref transforms);
                }
            }

            return transforms != null && transforms.Count > 0;
        }
    }
}

using UnityEngine;

namespace Drasario.TrackCommon
{
    public static class BoundsExtensions
    {
        /// <summary>
        /// Squared distance from point to the corner of the bounds farthest from it.
        /// </summary>
        public static float FarthestSqrDistance(this Bounds bounds, Vector3 point)
        {
            Vector3 min = bounds.min;
            Vector3 max = bounds.max;
            float x = Mathf.Max(Mathf.Abs(point.x - min.x), Mathf.Abs(point.x - max.x));
            float y = Mathf.Max(Mathf.Abs(point.y - min.y), Mathf.Abs(point.y - max.y));
            float z = Mathf.Max(Mathf.Abs(point.z - min.z), Mathf.Abs(point.z - max.z));
            return x * x + y * y + z * z;
        }
    }
}

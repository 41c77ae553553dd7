using Unity.Mathematics;
using static Unity.Mathematics.math;

namespace Drasario.Graphics
{
    public static class BoundingVolumeUtils
    {
        /// <summary>
        /// Bounding sphere (xyz centre, w radius) of the points: Ritter's pass from the two points
        /// furthest apart along the first one, then grown to take in every point left outside.
        /// No points give a zero sphere.
        /// </summary>
        public static unsafe void MinimumBoundingSphere(float3* positions, int positionCount, out float4 sphere)
        {
            if (positionCount <= 0)
            {
                sphere = new float4();
                return;
            }

            float3 a = FindFurthest(positions, positionCount, positions[0]);
            float3 b = FindFurthest(positions, positionCount, a);

            float3 center = (a + b) * 0.5f;
            float radius = length(b - a) * 0.5f;

            for (int i = 0; i < positionCount; ++i)
            {
                float distance = length(positions[i] - center);
                if (distance > radius)
                {
                    float newRadius = (radius + distance) * 0.5f;
                    center += (positions[i] - center) * ((newRadius - radius) / distance);
                    radius = newRadius;
                }
            }

            sphere = new float4(center, radius);
        }

        private static unsafe float3 FindFurthest(float3* positions, int positionCount, float3 from)
        {
            float3 furthest = from;
            float furthestDistance = -1.0f;
            for (int i = 0; i < positionCount; ++i)
            {
                float distance = distancesq(positions[i], from);
                if (distance > furthestDistance)
                {
                    furthestDistance = distance;
                    furthest = positions[i];
                }
            }

            return furthest;
        }
    }
}

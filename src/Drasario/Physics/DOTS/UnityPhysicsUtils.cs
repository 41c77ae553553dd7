/*
 * Finds the corners of an axis-aligned box that lie farthest along a direction, either in the
 * box's own space or in world space through a local-to-world matrix. The local single-point method
 * does the actual corner selection. The world overloads convert the direction into local space,
 * pick the corner there, and map the result back out with the same matrix. The paired versions
 * also return the opposite corner by negating the direction.
 */
using System.Runtime.CompilerServices;
using Drasario.DOTS;
using Unity.Mathematics;
using Unity.Physics;
using static Unity.Mathematics.math;

namespace Drasario.Physics.DOTS
{
    public static class UnityPhysicsUtils
    {
        #region Bounds Positions
        
        /// <summary>
        /// Picks, per axis, the face of the box toward the direction's sign. Example: Min (-1,0,0),
        /// Max (3,2,2) gives center (1,1,1), half size (2,1,1); direction (-1,0,1) yields (-1,2,2).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 GetBoundFarthestPosition(float3 localDirection, Aabb localBound)
        {
            float3 result;
            // Aabb.Extents is Max - Min, the full size, so halving it gives the center-to-face
            // distance.
            var unsignedExtents = 0.5f * (abs(localBound.Extents));
            var localBoundCenter = localBound.Center;
            // A zero component is not below zero, so it selects the positive side.
            result.x = localBoundCenter.x + ((localDirection.x < 0f) ? -unsignedExtents.x : unsignedExtents.x);
            result.y = localBoundCenter.y + ((localDirection.y < 0f) ? -unsignedExtents.y : unsignedExtents.y);
            result.z = localBoundCenter.z + ((localDirection.z < 0f) ? -unsignedExtents.z : unsignedExtents.z);
            return result;
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 GetBoundFarthestPosition(float3 worldDirection, Aabb localBound, float4x4 localToWorld)
        {
            // Inverts localToWorld on every call; the four-argument overload avoids this by taking
            // the inverse from the caller.
            var localDirection = MathUtils.GetRelativeDirection(math.inverse(localToWorld), worldDirection);
            var localExtremePosition = GetBoundFarthestPosition(localDirection, localBound);
            return MathUtils.GetRelativePosition(localToWorld, localExtremePosition);
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3x2 GetBoundFarthestPositions(float3 worldDirection, Aabb localBound, float4x4 localToWorld)
        {
            var localDirection = MathUtils.GetRelativeDirection(math.inverse(localToWorld), worldDirection);
            var localExtremePositions = GetBoundFarthestPositions(localDirection, localBound);
            return new float3x2
            {
                c0 = MathUtils.GetRelativePosition(localToWorld, localExtremePositions.c0),
                c1 = MathUtils.GetRelativePosition(localToWorld, localExtremePositions.c1),
            };
        }
        
        /// <summary>
        /// worldToLocal must be the inverse of localToWorld, otherwise the direction and the
        /// returned positions refer to different spaces.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3x2 GetBoundFarthestPositions(float3 worldDirection, Aabb localBound, float4x4 localToWorld, float4x4 worldToLocal)
        {
            var localDirection = MathUtils.GetRelativeDirection(worldToLocal, worldDirection);
            var localExtremePositions = GetBoundFarthestPositions(localDirection, localBound);
            return new float3x2
            {
                c0 = MathUtils.GetRelativePosition(localToWorld, localExtremePositions.c0),
                c1 = MathUtils.GetRelativePosition(localToWorld, localExtremePositions.c1),
            };
        }

        /// <summary>
        /// c0 is the corner toward the direction and c1 the corner toward its negation; on a zero
        /// axis, both take the positive side, since -0f is not below zero.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3x2 GetBoundFarthestPositions(float3 localDirection, Aabb localBound)
        {
            return new float3x2
            {
                c0 = GetBoundFarthestPosition(localDirection, localBound),
                c1 = GetBoundFarthestPosition(-localDirection, localBound),
            };
        }
        
        #endregion
    }
}

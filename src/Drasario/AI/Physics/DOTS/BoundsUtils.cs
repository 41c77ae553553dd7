using Drasario.DOTS;
using System.Runtime.CompilerServices;
using Unity.Mathematics;
using Unity.Physics;
using UnityEngine;

namespace Drasario.AI.Physics.DOTS
{
    public static class BoundsUtils
    {
        /// <summary>
        /// Compute the farthest position on a bound given a direction.
        /// </summary>
        /// <param name="localDirection">The direction to check.</param>
        /// <param name="localBound">The local bounds.</param>
        /// <returns>The farthest position from the direction.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 GetBoundFarthestPosition(float3 localDirection, Aabb localBound)
        {
            // Unity Physics Aabb extents are the full size (Max - Min), so halving gives the
            // offset from the centre to a face. abs keeps it positive even for an inverted box.
            var halfBound = math.abs(localBound.Extents) * 0.5f;
            var boundCenter = localBound.Center;

            // Each axis picks the face its direction component points to. A zero component counts
            // as positive. Example: Min (0,0,0), Max (4,2,2), direction (1,-1,0) gives centre
            // (2,1,1) + (2,-1,1) = (4,0,2).
            return new float3
            {
                x = boundCenter.x + (localDirection.x < 0 ? -halfBound.x : halfBound.x),
                y = boundCenter.y + (localDirection.y < 0 ? -halfBound.y : halfBound.y),
                z = boundCenter.z + (localDirection.z < 0 ? -halfBound.z : halfBound.z)
            };
        }

        /// <summary>
        /// Compute the farthest position on a translated bound given a direction.
        /// </summary>
        /// <param name="worldDirection">The direction to check.</param>
        /// <param name="localBound">The local bounds.</param>
        /// <param name="localToWorld">The local bound world translate matrix.</param>
        /// <returns>The farthest position from the direction.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 GetBoundFarthestPosition(float3 worldDirection, Aabb localBound, float4x4 localToWorld)
        {
            // The matrix is inverted on every call. When the inverse is already at hand, use the
            // worldToLocal overload instead.
            var localDirection = math.inverse(localToWorld).GetRelativeDirection(worldDirection);
            var localPosition = GetBoundFarthestPosition(localDirection, localBound);
            // The corner is found in local space, where the box is axis-aligned, then brought back
            // to world space.
            return localToWorld.GetRelativePosition(localPosition);
        }

        /// <summary>
        /// Compute the farthest positions on a translated bound given a direction.
        /// </summary>
        /// First one is the one in the direction given
        /// the second one is the one on the opposite direction.
        /// <param name="worldDirection">The direction to check.</param>
        /// <param name="localBound">The local bounds.</param>
        /// <param name="localToWorld">The local bound world translate matrix.</param>
        /// <returns>The farthest positions from the direction.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3x2 GetBoundFarthestPositions(float3 worldDirection, Aabb localBound, float4x4 localToWorld)
        {
            // The direction is taken into local space once, and both corners are then mapped back
            // with the same matrix.
            var localDirection = math.inverse(localToWorld).GetRelativeDirection(worldDirection);
            var localPositions = GetBoundFarthestPositions(localDirection, localBound);
            return new float3x2()
            {
                c0 = localToWorld.GetRelativePosition(localPositions.c0),
                c1 = localToWorld.GetRelativePosition(localPositions.c1),
            };
        }
        /// <summary>
        /// Compute the farthest positions on a translated bound given a direction.
        /// </summary>
        /// First one is the one in the direction given
        /// the second one is the one on the opposite direction.
        /// <param name="worldDirection">The direction to check.</param>
        /// <param name="localBound">The local bounds.</param>
        /// <param name="localToWorld">The local bound world translate matrix.</param>
        /// <returns>The farthest positions from the direction.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3x2 GetBoundFarthestPositions(float3 worldDirection, Aabb localBound, float4x4 localToWorld, float4x4 worldToLocal)
        {
            // worldToLocal must be the inverse of localToWorld, or the corners come from a
            // mismatched direction.
            var localDirection = worldToLocal.GetRelativeDirection(worldDirection);
            var localPositions = GetBoundFarthestPositions(localDirection, localBound);
            return new float3x2()
            {
                c0 = localToWorld.GetRelativePosition(localPositions.c0),
                c1 = localToWorld.GetRelativePosition(localPositions.c1),
            };
        }

        /// <summary>
        /// Compute the farthest positions on a translated bound given a direction.
        /// </summary>
        /// First one is the one in the direction given
        /// the second one is the one on the opposite direction.
        /// <param name="localDirection">The direction to check.</param>
        /// <param name="localBound">The local bounds.</param>
        /// <returns>The farthest positions from the direction.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3x2 GetBoundFarthestPositions(float3 localDirection, Aabb localBound)
        {
            // The opposite corner comes from negating the direction. For a zero component, -0 < 0
            // is false, so c0 and c1 share the positive face on that axis instead of being
            // opposite.
            return new float3x2()
            {
                c0 = GetBoundFarthestPosition(localDirection, localBound),
                c1 = GetBoundFarthestPosition(-localDirection, localBound),
            };
        }
    }
}

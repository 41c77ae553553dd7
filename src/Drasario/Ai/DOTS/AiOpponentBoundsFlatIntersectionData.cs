using Unity.Mathematics;
using Unity.Collections;
using System.Runtime.CompilerServices;
using Drasario.Ai.DOTS;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Struct that holds the relatice positions of two entities in x, z and y axis with flat bounds
    /// 
    ///  A: We always have to think of the opponent entities from the perspective of the main ai agent.
    ///     The ranges describe the relative offsets of the opponents relative to the main ai agent.
    ///  B: Since we use the dynamic oriented bounds, the main opponent entity does not always have the
    ///     offset to the middle of the bounds as a result of the offset to the center of the bounds. 
    /// </summary>
    public readonly struct AiOpponentBoundsFlatIntersectionData
    {
        /// <summary>
        /// x and y hold the two ends of the offset range along the agent's lateral axis.
        /// </summary>
        public readonly float2 localOffsetRangeX;     // The relative offset of the two entities along the dynamic x axis
        /// <summary>
        /// x and y hold the two ends of the offset range along the agent's forward axis.
        /// </summary>
        public readonly float2 localOffsetRangeZ;     // The relative offset of the two entities along the dynamic z axis

        public readonly float2 overlappingRatioRangeX; // The overlapping ratio of the oppontents bounds during their offsets relative to the bounds in the dynamic x axis. E.g. 0.1 means that the opponents bounds overlaps of the other opponet by 10% (But only when in the rangeX.y).
        public readonly float2 overlappingRatioRangeZ; // The overlapping ratio of the oppontents bounds during their offsets relative to the bounds in the dynamic z axis. E.g. 0.1 means that the opponents bounds overlaps of the other opponet by 10% (But only when in the rangeX.y).
        
        public AiOpponentBoundsFlatIntersectionData(
            float2 localOffsetRangeX, float2 localOffsetRangeZ, 
            float2 overlappingRatioRangeX, float2 overlappingRatioRangeZ)
        {
            this.localOffsetRangeX = localOffsetRangeX;
            this.localOffsetRangeZ = localOffsetRangeZ;
            this.overlappingRatioRangeX = overlappingRatioRangeX;
            this.overlappingRatioRangeZ = overlappingRatioRangeZ;
        }

        /// <summary>
        /// Returns true when the current entity is ahead of the other entity.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsPhysicallyAhead()
        {
            // A positive y end of the forward range counts as ahead, even if the x end is
            // negative.
            return localOffsetRangeZ.y > 0f;
        }

        /// <summary>
        /// Returns true when there is a overlapping bounds of the ai opponent bounds
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsOverlappingLaterally()
        {
            // Either end being non-negative counts as lateral overlap, so a ratio of exactly 0
            // already returns true.
            return overlappingRatioRangeX.x >= 0f || overlappingRatioRangeX.y >= 0f;
        }
    }
}

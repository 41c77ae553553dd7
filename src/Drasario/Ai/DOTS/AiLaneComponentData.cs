/*
 * Per-entity AI lane assignment, holding a lane index and a lane count.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public partial struct AiLaneComponentData : IComponentData, IQueryTypeParameter
    {
        /// <summary>
        /// Fallback value: lane 0 out of a single lane.
        /// </summary>
        public static readonly AiLaneComponentData DEFAULT = new AiLaneComponentData(0, 1);
        public uint laneIndex;
        public uint laneCount;

        public AiLaneComponentData(uint laneIndex, uint maxLaneCount)
        {
            this.laneIndex = laneIndex;
            laneCount = maxLaneCount;
        }
    }
}

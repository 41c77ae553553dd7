/*
 * Per-entity pace state: skill level offset, pace phase and normalised curve time.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public struct SkillPaceData : IComponentData, IQueryTypeParameter
    {
        public float skillLevelOffset;
        public float pacePhase;
        public float normalizedCurveTime;
    }
}

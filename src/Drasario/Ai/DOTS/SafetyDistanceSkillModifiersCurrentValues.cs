/*
 * Component holding the safety-distance skill modifier values currently applied.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public struct SafetyDistanceSkillModifiersCurrentValues : IComponentData, IQueryTypeParameter
    {
        public SafetyDistanceSkillModifiersData value;
    }
}

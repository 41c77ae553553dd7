/*
 * Component holding the braking-point skill modifier values currently applied.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public struct BrakingPointSkillModifiersCurrentValues : IComponentData, IQueryTypeParameter
    {
        public BrakingPointSkillModifiersData value;
    }
}

/*
 * Component holding the path-following skill modifier values currently applied.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public struct PathFollowingSkillModifierCurrentValues : IComponentData, IQueryTypeParameter
    {
        public PathFollowingSkillModifiersData value;
    }
}

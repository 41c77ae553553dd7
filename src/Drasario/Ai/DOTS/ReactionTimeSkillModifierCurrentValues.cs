/*
 * Component holding the reaction-time skill modifier values currently applied.
 */
namespace Drasario.Ai.DOTS
{
    using Unity.Entities;

    public struct ReactionTimeSkillModifierCurrentValues : IComponentData, IQueryTypeParameter
    {
        public ReactionTimeSkillModifiersData value;
    }
}

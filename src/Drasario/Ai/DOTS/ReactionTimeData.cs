/*
 * Single-float component holding the reaction time currently in effect.
 */
namespace Drasario.Ai.DOTS
{
    using Unity.Entities;

    public struct ReactionTimeData : IComponentData, IQueryTypeParameter
    {
        public float currentReactionTime;
    }
}

using System.Runtime.CompilerServices;
using Unity.Mathematics;
using static Unity.Mathematics.math;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Maps skill level to a reaction time multiplier.
    /// </summary>
    public struct ReactionTimeSkillModifiersSettings
    {
        //apply to the reactionTime when skill is low (min) to high (max).
        public float2 reactionTimeModifierRange;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float LerpReactionTimeModifier(float time)
        {
            // Unclamped: a time of 0.5 with range (1.5, 0.5) gives 1.0.
            return math.lerp(reactionTimeModifierRange.x, reactionTimeModifierRange.y, time);
        }
    }
}

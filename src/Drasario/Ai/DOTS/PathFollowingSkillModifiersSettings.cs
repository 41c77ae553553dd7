using System.Runtime.CompilerServices;
using Unity.Mathematics;
using static Unity.Mathematics.math;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Maps skill level to a path-following velocity multiplier.
    /// </summary>
    public struct PathFollowingSkillModifiersSettings
    {
        //apply to velocity when skill is low (min) to high (max).
        public float2 pathFollowingVelocityModifierRange;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float LerpVelocityModifier(float time)
        {
            // Unclamped, so skill levels outside [0, 1] extrapolate.
            return math.lerp(pathFollowingVelocityModifierRange.x, pathFollowingVelocityModifierRange.y, time);
        }
    }
}

using System.Runtime.CompilerServices;
using Unity.Mathematics;
using static Unity.Mathematics.math;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Each range is lerped by skill level, x at low skill and y at high.
    /// </summary>
    public struct BrakingPointSkillModifiersSettings
    {
        //apply to velocity when skill is low (min) to high (max).
        public float2 velocityModifierRange;
        //apply to curvatureRadius when skill is low (min) to high (max).
        public float2 curvatureRadiusModifierRange;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float LerpVelocityModifier(float time)
        {
            // math.lerp does not clamp, so a level outside [0, 1] extrapolates past the range.
            return math.lerp(velocityModifierRange.x, velocityModifierRange.y, time);
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float LerpCurvatureRadiusModifier(float time)
        {
            return math.lerp(curvatureRadiusModifierRange.x, curvatureRadiusModifierRange.y, time);
        }
    }
}

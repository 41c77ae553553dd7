using System.Runtime.CompilerServices;
using Unity.Mathematics;
using static Unity.Mathematics.math;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Separate lateral and nose-to-tail ranges, so sideways and following gaps can scale
    /// differently with skill.
    /// </summary>
    public struct SafetyDistanceSkillModifiersSettings
    {
        //apply to lateralSafetyDistance when skill is low (min) to high (max).
        public float2 lateralDistanceModifierRange;
        //apply to noseToTailSafetyDistance when skill is low (min) to high (max).
        public float2 noseToTailDistanceModifierRange;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float LerpLateralDistanceModifier(float time)
        {
            // Example: range (1.5, 1.0) at time 0.5 gives 1.25; levels outside [0, 1] extrapolate.
            return math.lerp(lateralDistanceModifierRange.x, lateralDistanceModifierRange.y, time);
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float LerpNoseToTailModifier(float time)
        {
            return math.lerp(noseToTailDistanceModifierRange.x, noseToTailDistanceModifierRange.y, time);
        }
    }
}

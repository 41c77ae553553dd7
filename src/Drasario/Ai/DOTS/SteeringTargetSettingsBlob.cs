/*
 * Steering target settings: float2 distance and velocity ranges, a curvature lerp ratio and a
 * curvature radius distance.
 */
using Unity.Mathematics;

namespace Drasario.Ai.DOTS
{
    public struct SteeringTargetSettingsBlob
    {
        public float2 distanceInterval;
        public float2 velocityRange;
        public float curvatureLerpRatio;

        /// <summary>
        /// Internal, so only code in this assembly can set it.
        /// </summary>
        internal float curvatureRadiusComputationDistance;
    }
}

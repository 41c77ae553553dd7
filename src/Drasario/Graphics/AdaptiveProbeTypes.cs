/*
 * Defines a per-axis float3 scale-and-offset pair and six density levels for adaptive probe
 * volumes.
 */
using Unity.Mathematics;

namespace Drasario.Graphics
{
    public struct AdaptiveProbeScaleOffset
    {
        public float3 scale;
        public float3 offset;
    }

    public enum AdaptiveProbeVolumeDensity
    {
        VeryLow,
        Low,
        Medium,
        High,
        VeryHigh,
        Ultra
    }
}

/*
 * Single-float component holding the AI throttle position.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public struct AiThrottlePosition : IComponentData, IQueryTypeParameter
    {
        public float value;
    }
}

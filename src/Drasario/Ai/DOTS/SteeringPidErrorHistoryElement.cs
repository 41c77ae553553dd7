/*
 * Buffer of past steering PID errors, with eight elements kept in the chunk.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    [InternalBufferCapacity(8)]
    public struct SteeringPidErrorHistoryElement : IBufferElementData
    {
        public float value;
    }
}

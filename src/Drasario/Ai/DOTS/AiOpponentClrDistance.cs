/*
 * Dynamic buffer of floats. Its first 10 elements are stored inside the chunk before the buffer
 * spills to the heap.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    [InternalBufferCapacity(AiOpponentsConstants.CLR_DISTANCE_START_CAPACITY)]
    public struct AiOpponentClrDistance : IBufferElementData
    {
        public float value;
    }
}

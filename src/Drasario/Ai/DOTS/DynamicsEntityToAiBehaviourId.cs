/*
 * Buffer mapping dynamics entities to AI behaviour ids, with 20 elements kept in the chunk.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    [InternalBufferCapacity(20)]
    public struct DynamicsEntityToAiBehaviourId : IBufferElementData
    {
        public Entity DynamicsEntity;
        public AiBehaviourId AiBehaviourId;
    }
}

/*
 * Buffer mapping shared component indices to opponent data owner ids, with 20 elements kept in the
 * chunk.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    [InternalBufferCapacity(20)]
    public struct OpponentDataOwnerIndexToId : IBufferElementData
    {
        public int SharedComponentIndex;
        public AiOpponentDataOwnerId OwnerId;
    }
}

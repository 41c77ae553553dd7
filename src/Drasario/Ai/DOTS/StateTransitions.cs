/*
 * Blob array listing the state ids available as transitions.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public struct StateTransitions
    {
        public BlobArray<AiFsmStateId> availableTransitions;
    }
}

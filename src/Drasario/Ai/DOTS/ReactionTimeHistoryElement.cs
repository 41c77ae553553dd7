/*
 * Buffer element storing a past controls position with a validity flag, with 20 elements kept in
 * the chunk.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    [InternalBufferCapacity(ControlsConstants.REACTION_TIME_HISTORY_START_CAPACITY)]
    public struct ReactionTimeHistoryElement : IBufferElementData
    {
        public bool isValid;
        public ControlsPosition controlsPosition;
    }
}

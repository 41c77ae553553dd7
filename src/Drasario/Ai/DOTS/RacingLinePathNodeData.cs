using Drasario.RacingLine.DOTS;
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Data that is added to a path node when it was generated from racing line data
    /// </summary>
    [InternalBufferCapacity(PathComponentsConstants.PATH_START_CAPACITY)]
    public struct RacingLinePathNodeData : IBufferElementData
    {
        public RacingLineGateLinkId linkId;
        public float longitudinalRegistration;
    }
}

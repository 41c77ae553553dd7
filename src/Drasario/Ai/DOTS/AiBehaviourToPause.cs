using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Buffer helping to pause the system following an <see cref="AiBehaviourId"/>.
    /// </summary>
    [InternalBufferCapacity(20)]
    public struct AiBehaviourToPause : IBufferElementData
    {
        /// <summary>
        /// The <see cref="AiBehaviourId"/> to pause the system from.
        /// </summary>
        public AiBehaviourId AiBehaviourId;
    }
}

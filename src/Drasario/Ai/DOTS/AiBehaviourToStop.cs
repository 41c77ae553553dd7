using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Buffer helping to stop the system following an <see cref="AiBehaviourId"/>.
    /// </summary>
    [InternalBufferCapacity(20)]
    public struct AiBehaviourToStop : IBufferElementData
    {
        /// <summary>
        /// The <see cref="AiBehaviourId"/> to stop the system from.
        /// </summary>
        public AiBehaviourId AiBehaviourId;
    }
}

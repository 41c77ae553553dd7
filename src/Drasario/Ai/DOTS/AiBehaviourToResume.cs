using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Buffer helping to resume the system following an <see cref="AiBehaviourId"/>.
    /// </summary>
    [InternalBufferCapacity(20)]
    public struct AiBehaviourToResume : IBufferElementData
    {
        /// <summary>
        /// The <see cref="AiBehaviourId"/> to resume the system from.
        /// </summary>
        public AiBehaviourId AiBehaviourId;
    }
}

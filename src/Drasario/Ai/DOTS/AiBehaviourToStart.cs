using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Buffer helping to start the system following an <see cref="AiBehaviourId"/>.
    /// </summary>
    [InternalBufferCapacity(20)]
    public struct AiBehaviourToStart : IBufferElementData
    {
        /// <summary>
        /// The <see cref="AiBehaviourId"/> to start the system from.
        /// </summary>
        public AiBehaviourId AiBehaviourId;

        /// <summary>
        /// Overrides the initial <see cref="AiFsmStateId"/> when starting an AI.
        /// </summary>
        public AiFsmStateId StartStateId;
    }
}

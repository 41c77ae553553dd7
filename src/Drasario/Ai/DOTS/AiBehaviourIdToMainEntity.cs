using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Holds the AiBehaviourId to main AI entity association to prevent
    /// the <see cref="FetchAiBehavioursMainEntitiesJob"/>
    /// to search for the main AI entity on every update.
    /// </summary>
    [InternalBufferCapacity(20)]
    public struct AiBehaviourIdToMainEntity : IBufferElementData
    {
        /// <summary>
        /// The processed AiBehaviourId.
        /// </summary>
        public AiBehaviourId AiBehaviourId;

        /// <summary>
        /// The processed AiBehaviourId Main Entity reference.
        /// </summary>
        public Entity AiMainEntity;
    }
}

using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Holds the reference of the last <see cref="DynamicsData"/> <see cref="Entity"/>
    /// processed by the AI system.
    /// </summary>
    public struct AiBehaviourDynamicsEntity : IComponentData
    {
        /// <summary>
        /// Holds the reference of the <see cref="DynamicsData"/> <see cref="Entity"/> holding
        /// the last values processed.
        /// </summary>
        public Entity value;
    }
}

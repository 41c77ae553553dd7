using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Holds the reference of the last <see cref="RacingLineData"/> <see cref="Entity"/>
    /// processed by the AI system.
    /// </summary>
    public struct AiBehaviourRacingLineEntity : IComponentData
    {
        /// <summary>
        /// Holds the reference of the <see cref="RacingLineData"/> <see cref="Entity"/> holding
        /// the last values processed.
        /// </summary>
        public Entity value;
    }
}

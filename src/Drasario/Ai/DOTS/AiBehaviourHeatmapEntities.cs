using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Saves the AI behaviour heatmaps entities references.
    /// </summary>
    public struct AiBehaviourHeatmapEntities : IComponentData
    {
        /// <summary>
        /// Stores the first AI behaviour heatmap entity reference.
        /// </summary>
        public Entity firstHeatmapEntity;

        /// <summary>
        /// Stores the second AI behaviour heatmap entity reference.
        /// </summary>
        public Entity secondHeatmapEntity;
    }
}

using Unity.Entities;

namespace Drasario.DOTS
{
    /// <summary>
    /// Marks an entity as active: the systems that carry it in their queries (AI, heatmaps,
    /// occlusion raycasts, drift and friction contexts) process only entities that have it.
    /// </summary>
    public struct ActivateTag : IComponentData
    {
    }
}

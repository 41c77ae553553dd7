using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Marks the single AI management entity that carries the AI behaviour request buffers
    /// (start, stop, pause, resume) and the AI elapsed time.
    /// </summary>
    public struct AiManagementTag : IComponentData
    {
    }

    /// <summary>
    /// Marks the first heatmap of an AI behaviour (heatmap index 0).
    /// </summary>
    public struct FirstHeatmapTag : IComponentData
    {
    }

    /// <summary>
    /// Marks the second heatmap of an AI behaviour (heatmap index 1).
    /// </summary>
    public struct SecondHeatmapTag : IComponentData
    {
    }
}

/*
 * Self-typed GraphicsModuleDebugger subclass with four marker strings that all sit under the
 * Cluster prefix, one each for streaming, populate, visibility and render.
 */
namespace Drasario.Graphics
{
    public class ClusterInstancingDebugger : GraphicsModuleDebugger<ClusterInstancingDebugger>
    {
        public static readonly string MarkerStreamingName = "Cluster/Streaming";
        public static readonly string MarkerPopulateName  = "Cluster/Populate";
        public static readonly string MarkerVisibilityName = "Cluster/Visibility";
        public static readonly string MarkerRenderName = "Cluster/Render";
    }
}

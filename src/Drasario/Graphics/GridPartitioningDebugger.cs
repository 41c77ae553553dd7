/*
 * Self-typed GraphicsModuleDebugger subclass with three marker strings under the Grid Partitioning
 * prefix, for lights, decals and reflection probes.
 */
namespace Drasario.Graphics
{
    public class GridPartitioningDebugger : GraphicsModuleDebugger<GridPartitioningDebugger>
    {
        public static readonly string MarkerLightsName = "Grid Partitioning/Lights";
        public static readonly string MarkerDecalsName = "Grid Partitioning/Decals";
        public static readonly string MarkerReflectionProbesName = "Grid Partitioning/Reflection Probes";
    }
}

/*
 * Self-typed GraphicsModuleDebugger subclass with a Tile Clustering root marker string and three
 * nested markers for lights, decals and reflection probes.
 */
namespace Drasario.Graphics
{
    public class TileClusteringDebugger : GraphicsModuleDebugger<TileClusteringDebugger>
    {
        public static readonly string MarkerName = "Tile Clustering";
        public static readonly string MarkerLightsName = "Tile Clustering/Lights";
        public static readonly string MarkerDecalsName = "Tile Clustering/Decals";
        public static readonly string MarkerReflectionProbesName = "Tile Clustering/Reflection Probes";
    }
}

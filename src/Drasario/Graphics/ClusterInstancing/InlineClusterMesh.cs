/*
 * Holds clusters while they are built, in tables preallocated to worst-case sizes by Create, with
 * the counts marking how much of each table is used. The Get methods return the NativeArray
 * structs themselves; these share the underlying memory, so writes through a returned array land
 * in this mesh. Dispose checks IsCreated on each array and zeroes the counts, so it can run on a
 * default value or run twice.
 */
using Unity.Collections;

namespace Drasario.Graphics.ClusterInstancing
{
    /// <summary>
    /// Clusters of a mesh while they are built: each cluster holds ranges into the shared vertex
    /// index and triangle tables, filled one after the other; the counts are the used part of
    /// each table.
    /// </summary>
    public struct InlineClusterMesh
    {
        public NativeArray<InlineCluster> clusters;
        public NativeArray<int> vertexIndices;
        public NativeArray<InlineCluster.PackedTriangle> triangles;

        /// <summary>
        /// These counts are the used prefix of each table; entries past them hold no meaningful
        /// data.
        /// </summary>
        public int clusterCount;
        public int vertexCount;
        public int triangleCount;

        public static InlineClusterMesh Create(int maxClusterCount, int maxVertexCount, int maxTriangleCount, Allocator allocator = Allocator.Temp)
        {
            return new InlineClusterMesh
            {
                clusters = new NativeArray<InlineCluster>(maxClusterCount, allocator),
                vertexIndices = new NativeArray<int>(maxVertexCount, allocator),
                triangles = new NativeArray<InlineCluster.PackedTriangle>(maxTriangleCount, allocator),
                clusterCount = 0,
                vertexCount = 0,
                triangleCount = 0,
            };
        }

        public static NativeArray<InlineCluster> GetClusters(in InlineClusterMesh clusterMesh) => clusterMesh.clusters;

        public static NativeArray<int> GetVertexIndices(in InlineClusterMesh clusterMesh) => clusterMesh.vertexIndices;

        public static NativeArray<InlineCluster.PackedTriangle> GetTriangles(in InlineClusterMesh clusterMesh) => clusterMesh.triangles;

        public static void Dispose(ref InlineClusterMesh clusterMesh)
        {
            if (clusterMesh.clusters.IsCreated) clusterMesh.clusters.Dispose();
            if (clusterMesh.vertexIndices.IsCreated) clusterMesh.vertexIndices.Dispose();
            if (clusterMesh.triangles.IsCreated) clusterMesh.triangles.Dispose();
            clusterMesh.clusterCount = 0;
            clusterMesh.vertexCount = 0;
            clusterMesh.triangleCount = 0;
        }
    }
}

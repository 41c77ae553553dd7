/*
 * Turns a Unity mesh into a ClusterMesh of vertex bytes, indices and cluster records by
 * dispatching on the chosen generator type, and builds a cache folder path from a destination and
 * a guid. The three native arrays in ClusterMesh belong to one owner and are released together
 * through Dispose.
 */
using Unity.Collections;
using UnityEngine;


namespace Drasario.Graphics.ClusterInstancing
{
    public struct ClusterMesh
    {
        public NativeArray<byte> vertices;
        public NativeArray<int> indices;
        public NativeArray<ClusterData> clusters;

        /// <summary>
        /// Frees clusters, then indices, then vertices, through the struct passed by ref.
        /// </summary>
        public static void Dispose(ref ClusterMesh clusterMesh)
        {
            clusterMesh.clusters.Dispose();
            clusterMesh.indices.Dispose();
            clusterMesh.vertices.Dispose();           
        }
    }

    [System.Serializable]
    public struct ClusterBuilderDescription
    {
        public ClusterGeneratorType clusterGenerator;

        public static string GetAssetDirectory(string guid) => guid;
        
        /// <summary>
        /// Trims one trailing slash from destPath. It takes the project root by cutting
        /// Application.dataPath at its last "Assets", then joins root, destPath, the guid folder
        /// and the extension value with slashes. For example, dataPath "/proj/Assets" and destPath
        /// "Cache/" give "/proj/Cache/&lt;guid&gt;/" followed by the extension.
        /// </summary>
        public static string GetCacheFullPath(string destPath, string guid)
        {
            if (destPath[destPath.Length - 1] == '/')
                destPath = destPath.Remove(destPath.Length - 1);

            string dataPath = Application.dataPath;
            int index = dataPath.LastIndexOf("Assets");
            dataPath = dataPath.Remove(index);

            string relativeDirectory = GetAssetDirectory(guid);

            byte extension = 2;
            string fullpath = string.Format("{0}{1}/{2}/{3}", dataPath, destPath, relativeDirectory, extension);

            return fullpath;
        }
    }

    public static class ClusterBuilder
    {
        public static ClusterMesh BuildClusterMesh(ClusterGeneratorType clusterGenerator, Mesh.MeshData sourceMeshData, Allocator nativeArrayAllocator)
        {
            switch (clusterGenerator)
            {
                case ClusterGeneratorType.Simple:
                    return SimpleClusterGenerator.BuildClusterMesh(sourceMeshData, nativeArrayAllocator);
                case ClusterGeneratorType.DirectX:
                    return DirectXClusterGenerator.BuildClusterMesh(sourceMeshData, 384, 128, nativeArrayAllocator);
                // METIS and any unknown type fall through to a default ClusterMesh whose arrays
                // are not created.
                case ClusterGeneratorType.METIS:
                default:
                    return new ClusterMesh();
            }
        }
    }
}

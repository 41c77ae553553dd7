/*
 * Quality asset that selects the partitioning mode and stores the settings for the grid and tile
 * modes. It also derives the grid cluster counts that GridPartitioningModule publishes to shaders.
 * It estimates the list memory tile clustering needs for a given screen size.
 */
#region

using System;
using Drasario.Common.Quality;
using UnityEngine;
using UnityEngine.Rendering;

#endregion

namespace Drasario.Graphics
{
    [CreateAssetMenu(fileName = "PartitioningQuality", menuName = "Drasario/Graphics/SRP/Quality/PartitioningQuality")]
    public class PartitioningQuality : Drasario.Common.Quality.Quality
    {
        public enum PartitioningMode
        {
            None,
            TileClustering,
            GridPartitioning
        }

        [SerializeField] private PartitioningMode _mode;

        public PartitioningMode Mode => _mode;

        [Serializable]
        public struct GridPartitioning
        {
            /// <summary>
            /// nearDistance / nearClusterSize, truncated and rounded to a power of two, sets the
            /// cells per side in both cluster-count methods and in GridPartitioningModule.
            /// </summary>
            public float nearDistance;
            public float nearClusterSize;
            public int maximumLightCountPerCluster;
            public bool useWaveOptimizedCullingForLights;
            public int maximumDecalCountPerCluster;
            public int maximumReflectionProbesCountPerCluster;

            public static GridPartitioning Default => new()
            {
                nearDistance = 20.0f,
                nearClusterSize = 1.0f,
                maximumLightCountPerCluster = 8,
                useWaveOptimizedCullingForLights = false,
                maximumDecalCountPerCluster = 8,
                maximumReflectionProbesCountPerCluster = 8
            };
        }

        public GridPartitioning GridPartitioningQuality
        {
            get { return _gridPartitioningQuality; }
            set { _gridPartitioningQuality = value; }
        }

        [SerializeField] private GridPartitioning _gridPartitioningQuality = GridPartitioning.Default;

        [Serializable]
        public struct TilePartitioning
        {
            /// <summary>
            /// The Range attributes only limit values edited in the inspector; the defaults sit at
            /// both maxima.
            /// </summary>
            [Range(0, 128)] public int maximumLightsCountPerTile;
            [Range(0, 16)] public int maximumReflectionProbesCountPerTile;

            public static TilePartitioning Default => new TilePartitioning()
            {
                maximumLightsCountPerTile = 128, maximumReflectionProbesCountPerTile = 16
            };
        }

        public TilePartitioning TilePartitioningQuality
        {
            get { return _tilePartitioningQuality; }
            set { _tilePartitioningQuality = value; }
        }

        [SerializeField] private TilePartitioning _tilePartitioningQuality = TilePartitioning.Default;

        /// <summary>
        /// Returns the cube of twice the power-of-two cell count, so a count of 16 gives 32 per
        /// axis and 32 x 32 x 32 = 32768 clusters. The divisor 2^0 is 1, so mipResolution equals
        /// the raw count.
        /// </summary>
        public int ComputeMaxLODClusterCount()
        {
            // Determine the number of clusters in the widh and height dimensions
            int nearPlaneClusterCountRaw =
                TextureHelper.ComputePreviousPowerOfTwo((int)(_gridPartitioningQuality.nearDistance /
                                                              _gridPartitioningQuality.nearClusterSize));

            int ClusterCountRoot = 2;
            int mipResolution = nearPlaneClusterCountRaw / (int)Mathf.Pow(2, 0);
            int ClusterCountPMIP = ClusterCountRoot * mipResolution;
            int lodClustersCount = ClusterCountPMIP * ClusterCountPMIP * ClusterCountPMIP;

            return lodClustersCount;
        }

        public int ComputeClusterCount()
        {
            // Determine the number of clusters in the widh and height dimensions
            int nearPlaneClusterCountRaw =
                TextureHelper.ComputePreviousPowerOfTwo((int)(_gridPartitioningQuality.nearDistance /
                                                              _gridPartitioningQuality.nearClusterSize));
            // The total is the per-LOD count times the mip count of the raw cell count, so 32768
            // clusters with 5 levels give 163840.
            int lodCount =
                TextureHelper.GetTextureMipmapsCount(nearPlaneClusterCountRaw);
            int lodClustersCount = ComputeMaxLODClusterCount();

            return lodClustersCount * lodCount;
        }

        public static ulong ComputeTileClusteringMemoryUsage(int width, int height, int maximumLightCountPerTile,
            int maximumReflectionProbeCountPerTile)
        {
            // Integer division drops partial tiles at the right and bottom edges.
            int numTiles = (width / TileClusteringModule.TileSize) * (height / TileClusteringModule.TileSize);
            // Each list takes 8 bytes per entry per tile plus two 4-byte values, so 100 tiles with
            // 8 lights give 8 x 8 x 100 + 8 = 6408 bytes. The product is formed in int before the
            // cast to ulong.
            ulong lightLists = (ulong)(sizeof(ulong) * maximumLightCountPerTile * numTiles + sizeof(uint) +
                                       sizeof(uint));
            ulong reflectionProbeLists =
                (ulong)(sizeof(ulong) * maximumReflectionProbeCountPerTile * numTiles + sizeof(uint) + sizeof(uint));

            return lightLists + reflectionProbeLists;
        }
    }
}

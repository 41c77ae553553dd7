/*
 * Publishes the grid clustering counts and cell size as global shader values on each execution,
 * and turns on the grid clustering keyword so later shaders can index a world-space grid of
 * clusters. The numbers are derived once per quality change, not per frame. Creation subscribes to
 * the global quality-changed event and runs the handler immediately, and destruction unsubscribes.
 * Execution only reads the cached fields. It takes the bypass path when no PartitioningQuality is
 * available or its mode is not grid partitioning.
 */
#region

using UnityEngine;
using UnityEngine.Rendering;

#endregion

namespace Drasario.Graphics
{
    /// <summary>
    /// Publishes world-space grid clustering constants as shader globals and enables
    /// DRASARIO_GRID_CLUSTERING. It is bypassed unless the quality mode is GridPartitioning.
    /// </summary>
    public class GridPartitioningModule : IGraphicsModule
    {
        [SerializeField] private Shader _debugShader;

        /// <summary>
        /// Latest quality asset read by OnQualityChanged; null makes ExecuteInternal take the
        /// bypass path.
        /// </summary>
        private PartitioningQuality _quality;
        private int _clusterCount;
        private int _worldClusterCount;
        private float _worldClusterSize;
        /// <summary>
        /// Clusters along one side of the finest grid cell: nearDistance / nearClusterSize,
        /// truncated to int and rounded to a power of two.
        /// </summary>
        private int _worldCellClusterCount;
        /// <summary>
        /// LOD levels, taken as the mip count of a texture whose side is _worldCellClusterCount.
        /// </summary>
        private int _lodCount;
        /// <summary>
        /// Product of the cell count and the LOD count; _worldClusterCount is twice this.
        /// </summary>
        private int _halfClusterCount;
        private int _maxLODClusterCount;


        private static readonly string Identifier = "Partitioning/GridPartitioningModule";

        private static class Uniforms
        {
            public static readonly int ClusterCountProperty = Shader.PropertyToID("_ClusterCount");
            public static readonly int WorldClusterCountProperty = Shader.PropertyToID("_WorldClusterCount");
            public static readonly int WorldClusterSizeProperty = Shader.PropertyToID("_WorldClusterSize");
            public static readonly int WorldCellClusterCountProperty = Shader.PropertyToID("_WorldCellClusterCount");
            public static readonly int LodCountProperty = Shader.PropertyToID("_LodCount");

            public static readonly int HalfClusterCountProperty = Shader.PropertyToID("_HalfClusterCount");

            public static readonly int MaxLODClusterCountProperty = Shader.PropertyToID("_MaxLODClusterCount");
        }

        private static class Keywords
        {
            public static readonly GlobalKeyword GridClustering = GlobalKeyword.Create("DRASARIO_GRID_CLUSTERING");
        }

        private static class DebugUniforms
        {
            public static readonly int MaximumLightCountPerClusterProperty =
                Shader.PropertyToID("_MaximumLightCountPerCluster");

            public static readonly int MaximumDecalCountPerClusterProperty =
                Shader.PropertyToID("_MaximumDecalCountPerCluster");

            public static readonly int MaximumReflectionProbeCountPerClusterProperty =
                Shader.PropertyToID("_MaximumReflectionProbeCountPerCluster");
        }

        private static class DebugKeywords
        {
            public static readonly string ShowOverdraw = "SHOW_OVERDRAW";
            public static readonly string ShowGrid = "SHOW_GRID";
            public static readonly string ShowLod0 = "SHOW_LOD0";
            public static readonly string ShowLod1 = "SHOW_LOD1";
            public static readonly string ShowLod2 = "SHOW_LOD2";
            public static readonly string ShowLod3 = "SHOW_LOD3";
        }

        private enum DebugPass
        {
            Default = 0,
            Decals = 1,
            ReflectionProbes = 2
        }

        private UnityEngine.Material _debugMaterial;

        /// <summary>
        /// The values 1 and 0 match the single input and the empty output list declared below.
        /// </summary>
        GridPartitioningModule() : base(1, 0)
        {
        }

        /// <summary>
        /// Always reports created, because CreateInternal allocates nothing that could fail.
        /// </summary>
        public override bool IsCreated()
        {
            return true;
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // Subscribing keeps the cached counts in step with later quality switches, and the
            // direct call fills them for the current quality before the first execution.
            Drasario.Graphics.Quality.GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
            OnQualityChanged();

            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // Must mirror the subscription in CreateInternal, or the static event would keep this
            // module reachable and keep invoking it after destruction.
            Drasario.Graphics.Quality.GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
        }

        private void OnQualityChanged()
        {
            _quality = Drasario.Graphics.Quality.GraphicsQuality.GetQuality<PartitioningQuality>();

            // The two counts taken from the quality asset are zeroed first, so a non-grid mode
            // does not keep values from an earlier grid setup. The other derived fields keep their
            // last values, but ExecuteInternal never publishes them outside grid mode.
            _maxLODClusterCount = 0;
            _clusterCount = 0;
            
            if (_quality != null)
            {
                if (_quality.Mode == PartitioningQuality.PartitioningMode.GridPartitioning)
                {
                    _maxLODClusterCount = _quality.ComputeMaxLODClusterCount();
                    _clusterCount = _quality.ComputeClusterCount();

                    // Worked example: nearDistance 20 and nearClusterSize 1 give 20 before
                    // rounding. If rounding yields 16 cells and a side of 16 has 5 mip levels,
                    // then the half count is 16 x 5 = 80 and the world count is 160.
                    _worldCellClusterCount = TextureHelper.ComputePreviousPowerOfTwo((int)(_quality.GridPartitioningQuality.nearDistance / _quality.GridPartitioningQuality.nearClusterSize));
                    _lodCount = TextureHelper.GetTextureMipmapsCount(_worldCellClusterCount);
                    _halfClusterCount = _worldCellClusterCount * _lodCount;
                    _worldClusterCount = _halfClusterCount * 2;

                    _worldClusterSize = _quality.GridPartitioningQuality.nearClusterSize;
                }
            }
        }

        protected override bool ExecuteInternal(ref ScriptableRenderContext context,
            ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // Input 0 is the command buffer declared in GetInputTypesInternal. If no pooled buffer
            // exists, the module reports failure rather than bypassing.
            var commandBufferData = GetCommandBuffer(in moduleParams, in inputs[0]);
            var cmd = CommandBufferDataPool.GetCommandBuffer(commandBufferDataPool, commandBufferData);

            if (cmd == null)
            {
                return false;
            }
            
            // Quality may have been switched to null or to another mode since creation. Both cases
            // take the bypass path without setting any global or the keyword.
            if (_quality == null)
            {
                return ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            }
            
            if (_quality.Mode != PartitioningQuality.PartitioningMode.GridPartitioning)
            {
                return ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            }

            cmd.BeginSample("Grid Partitioning");
            
            // All seven values come from the last OnQualityChanged call, so nothing is recomputed
            // here.
            cmd.SetGlobalInt(Uniforms.ClusterCountProperty, _clusterCount);
            cmd.SetGlobalInt(Uniforms.WorldClusterCountProperty, _worldClusterCount);
            cmd.SetGlobalFloat(Uniforms.WorldClusterSizeProperty, _worldClusterSize);
            cmd.SetGlobalInt(Uniforms.WorldCellClusterCountProperty, _worldCellClusterCount);
            cmd.SetGlobalInt(Uniforms.LodCountProperty, _lodCount);
            cmd.SetGlobalInt(Uniforms.HalfClusterCountProperty, _halfClusterCount);
            cmd.SetGlobalInt(Uniforms.MaxLODClusterCountProperty, _maxLODClusterCount);
            
            cmd.EndSample("Grid Partitioning");

            // Reached only in grid mode; both bypass returns above skip the keyword.
            moduleParams.EnableKeyword(Keywords.GridClustering, cmd);

            return true;
        }

        protected override void GetInputTypesInternal(
            ref Unity.Collections.NativeArray<GraphicsDataDescription> graphicsDataDescriptions,
            ref int count)
        {
            // The only input, read by ExecuteInternal as inputs[0].
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref Unity.Collections.NativeArray<GraphicsDataType> graphicsDataTypes,
            ref int count)
        {
        }
    }
}

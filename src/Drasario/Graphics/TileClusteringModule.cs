using Drasario.Graphics.Quality;
using UnityEngine;
using UnityEngine.Rendering;
#if UNITY_EDITOR
using UnityEditor;
#endif
namespace Drasario.Graphics
{
    public class TileClusteringModule : IGraphicsModule
    {
        private static readonly string Identifier = "Partitioning/TileClusteringModule";
        private static class Uniforms
        {
            public static int TileCountProperty = Shader.PropertyToID("_TileCount");
            public static int TileDatasProperty = Shader.PropertyToID("_TileDatas");
            public static int DepthBufferTexProperty = Shader.PropertyToID("_DepthBufferTex");
            public static int CameraInvProjMatrixProperty = Shader.PropertyToID("_CameraInvProjMatrix");
            public static int TileCameraScreenDimensionsScalingProperty = Shader.PropertyToID("_TileCameraScreenDimensionsScaling");
            public static int TileCameraScreenTexelSizeProperty = Shader.PropertyToID("_TileCameraScreenTexelSize");
        }

        private static class Keywords
        {
            public static readonly GlobalKeyword TileClustering = GlobalKeyword.Create("DRASARIO_TILE_CLUSTERING");
        }

        public static readonly int TileSize = 16;
        private const int MinMaxTilesPerGroup = 2;

        private struct Frustum
        {
            public static int Size => 64;
        }

        private struct AABB
        {
            public static int Size => 24;
        }

        private struct TileData
        {
            public static int GetSize()
            {
                return Frustum.Size + AABB.Size + 4 + 4 + 4 + 4 + 4 * 6;
            }
        }

        [SerializeField]
        private string _computeMinMaxKernelName = "ComputeMinMaxKernel";
        [SerializeField]
        private string _buildTileDataKernelName = "BuildTileDataKernel";
        [SerializeField]
        private ComputeShader _computeShader;

        private DrasarioSRPProfileMarker _marker;

        private PartitioningQuality _quality;

        private ComputeKernel _computeMinMaxKernel;
        private ComputeKernel _buildTileDataKernel;

        private static Vector2Int _numGroup = Vector2Int.zero;
        private static Vector2 _scaling = Vector2.zero;

        private GraphicsBuffer _tileDatasBuffer;

        private TileClusteringModule() : base(2, 2)
        {
        }

        public override bool IsCreated()
        {
            return DrasarioSRPProfileMarker.IsValid(_marker);
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;

            OnQualityChanged();

            DrasarioSRPProfileMarker.Create(ref _marker, TileClusteringDebugger.MarkerName);

            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
            _quality = null;
            DrasarioSRPProfileMarker.Destroy(ref _marker);

            GraphicsHelper.ReleaseGraphicsBuffer(ref _tileDatasBuffer);

            ComputeKernel.Dispose(ref _computeMinMaxKernel);
            ComputeKernel.Dispose(ref _buildTileDataKernel);
        }

        private void OnQualityChanged()
        {
            _quality = GraphicsQuality.GetQuality<PartitioningQuality>();

            if (_quality == null || _quality.Mode != PartitioningQuality.PartitioningMode.TileClustering)
            {
                GraphicsHelper.ReleaseGraphicsBuffer(ref _tileDatasBuffer);
            }
        }

        private bool LazyInit()
        {
            if (_computeShader == null)
            {
                return false;
            }

            if (!ComputeKernel.Validate(ref _buildTileDataKernel, _computeShader, in _buildTileDataKernelName))
            {
                return false;
            }

            if (!ComputeKernel.Validate(ref _computeMinMaxKernel, _computeShader, in _computeMinMaxKernelName))
            {
                return false;
            }

            return true;
        }

        public static void ApplyPostAntiAliasingGlobalParameters(CommandBuffer cmdBuffer, int width, int height)
        {
            cmdBuffer.SetGlobalVector(Uniforms.TileCameraScreenDimensionsScalingProperty, new Vector4(
                0,
                0,
                (_numGroup.x / (float)width) * _scaling.x,
                (_numGroup.y / (float)height) * _scaling.y));
        }

        protected override bool ExecuteInternal(
            ref ScriptableRenderContext context,
            ref GraphicsCullingParams cullingParams,
            in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs,
            ref GraphicsData[] outputs)
        {
            var commandBufferData = GetCommandBuffer(in moduleParams, in inputs[1]);
            var cmdBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);
            if (cmdBuffer == null)
            {
                return false;
            }

            if (_quality == null || _quality.Mode != PartitioningQuality.PartitioningMode.TileClustering)
            {
                return ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            }

            if (!this.LazyInit())
            {
                return false;
            }

            var inputParamsData = GetData<RenderTextureData>(in moduleParams, in inputs[0]);

            if (!inputParamsData.IsValid)
            {
                return false;
            }

            GraphicsModuleDebugger<TileClusteringDebugger>.IsEnabled();

            DrasarioSRPProfileMarker.Begin(ref _marker, cmdBuffer);

            int viewWidth = inputParamsData.Descriptor.width;
            int viewHeight = inputParamsData.Descriptor.height;

            Vector2Int drsSize = DynamicResolutionScaler.GetDRSSize(inputParamsData.Descriptor);

            int scaledWidth = drsSize.x;
            int scaledHeight = drsSize.y;

            var quadSize = new Vector2Int((int)Mathf.Ceil(viewWidth / (float)TileSize), (int)Mathf.Ceil(viewHeight / (float)TileSize));
            var scaledQuadSize = new Vector2Int((int)Mathf.Ceil(scaledWidth / (float)TileSize), (int)Mathf.Ceil(scaledHeight / (float)TileSize));

            _numGroup = scaledQuadSize;

            ResizeTileClusteringBuffers(inputParamsData.Descriptor.width, inputParamsData.Descriptor.height);

            _scaling = new Vector2((float)scaledWidth / TileSize / _numGroup.x, (float)scaledHeight / TileSize / _numGroup.y);

            cmdBuffer.SetGlobalVector(Uniforms.TileCameraScreenDimensionsScalingProperty, new Vector4(
                scaledWidth,
                scaledHeight,
                (_numGroup.x / (float)scaledWidth) * _scaling.x,
                (_numGroup.y / (float)scaledHeight) * _scaling.y));

            cmdBuffer.SetGlobalVector(Uniforms.TileCameraScreenTexelSizeProperty, TextureHelper.GetTextureTexelSize(scaledWidth, scaledHeight));
            cmdBuffer.SetGlobalVector(Uniforms.TileCountProperty, new Vector4(_numGroup.x, _numGroup.y, 0, 0));

            var gpuProjMatrix = GL.GetGPUProjectionMatrix(moduleParams.camera.projectionMatrix, true);

            cmdBuffer.SetGlobalMatrix(Uniforms.CameraInvProjMatrixProperty, gpuProjMatrix.inverse);

            cmdBuffer.BeginSample("Compute Min-Max");

            _computeMinMaxKernel.SetComputeBufferParam(cmdBuffer, Uniforms.TileDatasProperty, _tileDatasBuffer);
            _computeMinMaxKernel.SetComputeTextureParam(cmdBuffer, Uniforms.DepthBufferTexProperty, inputParamsData.RenderTargetID);

            _computeMinMaxKernel.Dispatch(cmdBuffer, (_numGroup.x + MinMaxTilesPerGroup - 1) / MinMaxTilesPerGroup, _numGroup.y, 1);

            cmdBuffer.EndSample("Compute Min-Max");

            cmdBuffer.BeginSample("Build Tile Data");

            _buildTileDataKernel.SetComputeBufferParam(cmdBuffer, Uniforms.TileDatasProperty, _tileDatasBuffer);

            _buildTileDataKernel.CeilDispatch(cmdBuffer, _numGroup.x, _numGroup.y, 1);

            cmdBuffer.EndSample("Build Tile Data");

            DrasarioSRPProfileMarker.End(ref _marker, cmdBuffer);

            outputs[0] = CreateData(in moduleParams, _tileDatasBuffer);
            outputs[1] = CreateData(in moduleParams, new Vector4(scaledQuadSize.x, scaledQuadSize.y, quadSize.x, quadSize.y));

            moduleParams.EnableKeyword(Keywords.TileClustering, cmdBuffer);

            return true;
        }

        private void ResizeTileClusteringBuffers(int screenWidth, int screenHeight)
        {
            int groupsX = Mathf.CeilToInt(screenWidth / (float)TileSize);
            int groupsY = Mathf.CeilToInt(screenHeight / (float)TileSize);

            int bufferSize = groupsX * groupsY;
            if (_tileDatasBuffer == null || _tileDatasBuffer.count < bufferSize)
            {
                GraphicsHelper.ReleaseGraphicsBuffer(ref _tileDatasBuffer);
                _tileDatasBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, bufferSize, TileData.GetSize())
                {
                    name = "Tile Datas Buffer"
                };
            }
        }

        protected override bool ByPassInternal(
            ref ScriptableRenderContext context,
            in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs,
            ref GraphicsData[] outputs)
        {
            outputs[0] = CreateData(in moduleParams, default(GraphicsBuffer));
            outputs[1] = CreateData<Vector4>(in moduleParams, Vector4.zero);

            return true;
        }

        protected override void GetInputTypesInternal(ref Unity.Collections.NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref Unity.Collections.NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            graphicsDataTypes[count++] = GraphicsDataType.GraphicsBuffer;
            graphicsDataTypes[count++] = GraphicsDataType.Vector4;
        }
    }
}

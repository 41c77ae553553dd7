/*
 * Sorts the tiles of a visibility buffer into per-shader tile lists, recording three compute
 * dispatches into one command buffer. An initialize kernel, dispatched per shader, gets the
 * indirect args and a bitfield texture with one bit per screen tile for each shader. A classify
 * kernel, one thread group per tile, reads the visibility buffer, the visible clusters and the
 * cluster data and writes that bitfield. A prefix-sum kernel then compacts each shader's bits into
 * its slice of an indirection texture array. The bitfield is temporary and released within the
 * stage, while the indirection array and the tile row count leave as the two outputs.
 */
using Drasario.Common;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace Drasario.Graphics.ClusterInstancing
{
    public partial class ClusterVisibilityClassifyShadersModule : IGraphicsModule
    {
        /// <summary>
        /// This is the largest tiles-per-thread variant. The TilePerThread keywords cover 2 to 8.
        /// </summary>
        private const int MaxTilePerThread = 8;

        /// <summary>
        /// Owner name passed when allocating and releasing this stage's temporary render targets.
        /// </summary>
        private static readonly string Identifier = "Cluster/Visibility/Classify Shaders";
        private const string DefaultComputeShaderName = "ClusterVisibilityClassifyShaders";
        /// <summary>
        /// These names must match kernels in _computeShader; if a lookup yields an invalid kernel,
        /// IsCreated reports false.
        /// </summary>
        private const string InitializeShadersKernelName = "InitializeShaders";
        private const string ClassifyShadersKernelName = "ClassifyShaders";
        private const string PrefixSumTileIndexKernelName = "PrefixSumTileIndex";

        /// <summary>
        /// The texel sizes and counts are set as globals on the compute shader and shared by all
        /// kernels, while the texture and buffer IDs are bound per kernel.
        /// </summary>
        public static class Uniforms
        {
            public static readonly int VisibilityTexProperty = Shader.PropertyToID("_VisibilityTex");
            public static readonly int VisibilityTex_TexelSizeProperty = Shader.PropertyToID("_VisibilityTex_TexelSize");
            public static readonly int VisibleClustersProperty = Shader.PropertyToID("_VisibleClusters");
            public static readonly int ClustersProperty = Shader.PropertyToID("_Clusters");
            public static readonly int ShaderTileBitFieldProperty = Shader.PropertyToID("_ShaderTileBitField");
            public static readonly int ShaderIndirectArgsProperty = Shader.PropertyToID("_ShaderIndirectArgs");
            public static readonly int ShaderTileBitField_TexelSizeProperty = Shader.PropertyToID("_ShaderTileBitField_TexelSize");
            public static readonly int ShaderBinCountProperty = Shader.PropertyToID("_ShaderBinCount");
            public static readonly int ShaderCountProperty = Shader.PropertyToID("_ShaderCount");
            public static readonly int TileRowCountProperty = Shader.PropertyToID("_TileRowCount");
            public static readonly int ShaderTileBitFieldInputProperty = Shader.PropertyToID("_ShaderTileBitFieldInput");
            public static readonly int ShaderTileIndirectionOutputProperty = Shader.PropertyToID("_ShaderTileIndirectionOutput");
            public static readonly int ShaderTileBitFieldInput_TexelSizeProperty = Shader.PropertyToID("_ShaderTileBitFieldInput_TexelSize");
            public static readonly int IndirectionSizeProperty = Shader.PropertyToID("_IndirectionSize");
        }

        public static class TextureIDs
        {
            /// <summary>
            /// ClassifiedShadersIndirection also names output 0, so downstream stages reach the
            /// texture through this ID.
            /// </summary>
            public static readonly int ClassifiedShadersTile = Shader.PropertyToID("_ClassifiedShadersTile");
            public static readonly int ClassifiedShadersIndirection = Shader.PropertyToID("_ClassifiedShadersIndirection");
        }

        public static class Keywords
        {
            /// <summary>
            /// Index i enables the variant for i + 2 tiles per thread. A count of 1, or above 8,
            /// enables no keyword.
            /// </summary>
            public static readonly GlobalKeyword[] TilePerThread = new GlobalKeyword[]
            {
                GlobalKeyword.Create("CLASSIFY_SHADER_TILE_PER_THREAD_2"),
                GlobalKeyword.Create("CLASSIFY_SHADER_TILE_PER_THREAD_3"),
                GlobalKeyword.Create("CLASSIFY_SHADER_TILE_PER_THREAD_4"),
                GlobalKeyword.Create("CLASSIFY_SHADER_TILE_PER_THREAD_5"),
                GlobalKeyword.Create("CLASSIFY_SHADER_TILE_PER_THREAD_6"),
                GlobalKeyword.Create("CLASSIFY_SHADER_TILE_PER_THREAD_7"),
                GlobalKeyword.Create("CLASSIFY_SHADER_TILE_PER_THREAD_8")
            };
        }

        /// <summary>
        /// Holds all three kernels; the global parameters in ExecuteInternal are set on this shader
        /// rather than on a kernel.
        /// </summary>
        [SerializeField] private ComputeShader _computeShader;
        /// <summary>
        /// Each kernel carries its thread group size as X and Y, which ExecuteInternal divides by
        /// to get group and tile counts.
        /// </summary>
        private ComputeKernel _classifyShadersKernel;
        private ComputeKernel _initializeShadersKernel;
        private ComputeKernel _prefixSumTileIndexKernel;
        private DrasarioSRPProfileMarker _marker;

        /// <summary>
        /// Inputs: 0 culling-results index, 1 visibility buffer, 2 command buffer. Outputs: 0
        /// indirection texture array, 1 tile row count.
        /// </summary>
        private ClusterVisibilityClassifyShadersModule()
            : base(inputCount: 3, outputCount: 2)
        {
        }

        public override bool IsCreated()
        {
            // CreateInternal returns true even when a lookup fails, so this check is what reveals
            // a missing kernel.
            return ComputeKernel.IsValid(in _classifyShadersKernel) &&
                   ComputeKernel.IsValid(in _initializeShadersKernel) &&
                   ComputeKernel.IsValid(in _prefixSumTileIndexKernel) &&
                   DrasarioSRPProfileMarker.IsValid(_marker);
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            DrasarioSRPProfileMarker.Create(ref _marker, ClusterInstancingDebugger.MarkerVisibilityName);
            _classifyShadersKernel = ComputeKernel.TryCreate(_computeShader, ClassifyShadersKernelName);
            _initializeShadersKernel = ComputeKernel.TryCreate(_computeShader, InitializeShadersKernelName);
            _prefixSumTileIndexKernel = ComputeKernel.TryCreate(_computeShader, PrefixSumTileIndexKernelName);
            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            DrasarioSRPProfileMarker.Destroy(ref _marker);
            ComputeKernel.Dispose(ref _classifyShadersKernel);
            ComputeKernel.Dispose(ref _initializeShadersKernel);
            ComputeKernel.Dispose(ref _prefixSumTileIndexKernel);
        }

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // Input 2 is the command buffer; every allocation, parameter and dispatch below is
            // recorded into it in order.
            CommandBufferData commandBufferData = GetCommandBuffer(in moduleParams, in inputs[2]);
            CommandBuffer     cb                = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);
            if (cb == null)
            {
                return false;
            }

            // Make sure we propagate the invalid output for downstream by settting it explicitly to an invalid state.
            int cullingResultsIndex = GetData<int>(in moduleParams, in inputs[0]);
            // Both outputs are set to typed but empty data so downstream stages see them as
            // invalid, not stale from an earlier frame.
            if (cullingResultsIndex == -1)
            {
                outputs[0] = new GraphicsData(GraphicsDataType.RenderTexture);
                outputs[1] = new GraphicsData(GraphicsDataType.SignedInteger);
                return true;
            }

            bool isEnabled = GraphicsModuleDebugger<ClusterInstancingDebugger>.IsEnabled();

            DrasarioSRPProfileMarker.Begin(ref _marker, cb);

            // Only this buffer's dynamic-resolution size is used for sizing, so tile counts cover
            // the pixels rendered this frame rather than the allocated texture.
            RenderTextureData visibilityBuffer = GetData<RenderTextureData>(in moduleParams, in inputs[1]);

            Vector2Int drsSize = DynamicResolutionScaler.GetDRSSize(visibilityBuffer.Descriptor);

            // The same index selects the culling results whose visible clusters and indirect args
            // the kernels read.
            ClusterCullingResults cullingResults = ClusterInstancing.GetCullingResults(cullingResultsIndex);

            // Tiles are rounded up so partial edge tiles count. For example, 1920 wide with 8-wide
            // groups gives 240, and 1921 gives 241. Despite the name, this is the number of tiles
            // across the width.
            int visibilityTileRowCount = (drsSize.x + _classifyShadersKernel.X - 1) / _classifyShadersKernel.X;
            // Tiles down the height, rounded up the same way; for example 1080 tall with 8-high
            // groups gives 135, so 240 x 135 = 32400 tiles.
            int visibilityTileColumnCount = (drsSize.y + _classifyShadersKernel.Y - 1) / _classifyShadersKernel.Y;
            int visibilityTileTotalCount = visibilityTileRowCount * visibilityTileColumnCount;

            // One bit per tile, packed into 32-bit words. For example, 8160 tiles gives (8160 +
            // 31) >> 5 = 255 words per shader.
            int tileIndicesStride = (visibilityTileTotalCount + 32 - 1) >> 5;

            // There is one shader per indexed indirect draw record, derived from the buffer's byte
            // size divided by the record size.
            int shaderCount = cullingResults.output.indexedIndirectArgs.count * cullingResults.output.indexedIndirectArgs.stride / UnsafeUtility.SizeOf<IndirectDrawIndexedArguments>();
            // Shaders packed 32 per word; for example 70 shaders gives (70 + 31) >> 5 = 3 bins.
            int shaderBinCount = (shaderCount + 32 - 1) >> 5;

            int indirectionTexelSize = tileIndicesStride;
            // With 32400 tiles the bitfield is (32400 + 31) >> 5 = 1013 words wide and shaderCount
            // rows tall.
            int indirectionTextureHeight = shaderCount;
            // Bitfield texture: each row is one shader, and each texel holds 32 tile bits. The
            // width is the word count, not a pixel size.
            RenderTextureDescriptor classifiedShadersTileDesc = new RenderTextureDescriptor(indirectionTexelSize, indirectionTextureHeight)
            {
                graphicsFormat              = GraphicsFormat.R32_UInt,
                useMipMap                   = false,
                useDynamicScale             = false,
                msaaSamples                 = 1,
                volumeDepth                 = 1,
                autoGenerateMips            = false,
                depthBufferBits             = 0,
                dimension                   = TextureDimension.Tex2D,
                enableRandomWrite           = true,
                mipCount                    = 1,
            };

            // Tile lists are laid out in a square per shader slice. For example, 8160 tiles gives
            // ceil(sqrt(8160)) = 91, so 91x91 texels.
            int indirectionTextureSize = Mathf.CeilToInt(Mathf.Sqrt(visibilityTileTotalCount));
            // Volume depth is shaderCount, one slice per shader; 32400 tiles gives sqrt = 180, so
            // 180x180 slices that hold exactly every tile.
            RenderTextureDescriptor classifyShadersIndirectionDesc = new RenderTextureDescriptor(indirectionTextureSize, indirectionTextureSize)
            {
                graphicsFormat              = GraphicsFormat.R32_UInt,
                useMipMap                   = false,
                useDynamicScale             = false,
                msaaSamples                 = 1,
                volumeDepth                 = shaderCount,
                autoGenerateMips            = false,
                depthBufferBits             = 0,
                dimension                   = TextureDimension.Tex2DArray,
                enableRandomWrite           = true,
                mipCount                    = 1,
            };

            cb.BeginSample("Classify Shaders");
            {
                // The bitfield is temporary. It is released once the prefix-sum kernel has read
                // it, and only the indirection array leaves this stage.
                RenderTextureAllocator.GetTemporaryRT(cb, Identifier, TextureIDs.ClassifiedShadersTile, classifiedShadersTileDesc, false);

                // These globals are set once before any dispatch, so all three kernels see the
                // same sizes and counts.
                cb.SetComputeVectorParam(_computeShader, Uniforms.ShaderTileBitField_TexelSizeProperty, TextureHelper.GetTextureTexelSize(indirectionTexelSize, indirectionTextureHeight));
                cb.SetComputeVectorParam(_computeShader, Uniforms.VisibilityTex_TexelSizeProperty, TextureHelper.GetTextureTexelSize(drsSize));
                cb.SetComputeIntParam(_computeShader, Uniforms.ShaderCountProperty, shaderCount);
                cb.SetComputeIntParam(_computeShader, Uniforms.ShaderBinCountProperty, shaderBinCount);
                // _TileRowCount gets the tile count across the width, the same value sent out as
                // output 1.
                cb.SetComputeIntParam(_computeShader, Uniforms.TileRowCountProperty, visibilityTileRowCount);

                // Initialize classified shaders
                {
                    // One thread per shader, rounded up to whole groups; for example 70 shaders
                    // with a group width of 64 gives 2 groups.
                    Vector3Int groups = new Vector3Int
                    {
                        x = (shaderCount + _initializeShadersKernel.X - 1) / _initializeShadersKernel.X,
                        y = 1,
                        z = 1,
                    };

                    // Binds the producer side of the async indirect args buffer, the same buffer
                    // the classify kernel binds next.
                    _initializeShadersKernel.SetComputeBufferParam(cb, Uniforms.ShaderIndirectArgsProperty, AsyncIndirectBuffer.GetProducerBuffer(in cullingResults.output.indexedIndirectArgs));
                    _initializeShadersKernel.SetComputeTextureParam(cb, Uniforms.ShaderTileBitFieldProperty, RenderTextureAllocator.RenderTargetID(TextureIDs.ClassifiedShadersTile));

                    // Recorded before the classify dispatch, so the bitfield it binds is prepared
                    // before any tile bits are written into it.
                    _initializeShadersKernel.Dispatch(cb, groups);
                }

                // Classify shaders
                {
                    // Same rounding as the tile row and column counts, so the group grid lines up
                    // one to one with the tiles in the bitfield.
                    Vector3Int groups = new Vector3Int
                    {
                        x = (drsSize.x + _classifyShadersKernel.X - 1) / _classifyShadersKernel.X,
                        y = (drsSize.y + _classifyShadersKernel.Y - 1) / _classifyShadersKernel.Y,
                        z = 1,
                    };

                    _classifyShadersKernel.SetComputeBufferParam(cb, Uniforms.VisibleClustersProperty, cullingResults.output.visibleClusters);
                    // Cluster data comes from the shared ClusterInstancing component, while the
                    // visible cluster list is per culling result.
                    _classifyShadersKernel.SetComputeBufferParam(cb, Uniforms.ClustersProperty, ClusterInstancing.component.input.clusters);
                    _classifyShadersKernel.SetComputeTextureParam(cb, Uniforms.VisibilityTexProperty, visibilityBuffer.RenderTargetID);
                    _classifyShadersKernel.SetComputeTextureParam(cb, Uniforms.ShaderTileBitFieldProperty, RenderTextureAllocator.RenderTargetID(TextureIDs.ClassifiedShadersTile));
                    _classifyShadersKernel.SetComputeBufferParam(cb, Uniforms.ShaderIndirectArgsProperty, AsyncIndirectBuffer.GetProducerBuffer(in cullingResults.output.indexedIndirectArgs));

                    _classifyShadersKernel.Dispatch(cb, groups);
                }

                // Tile indirection
                {
                    // The keyword variant is chosen from the group count over bitfield words. It
                    // must match the shader's per-thread tile loop, or words are skipped.
                    int groupsX = Mathf.Min((tileIndicesStride + _prefixSumTileIndexKernel.X - 1) / _prefixSumTileIndexKernel.X, MaxTilePerThread);

                    // At most one keyword is on; for example 1013 words with a group width of 256
                    // gives (1013 + 255) / 256 = 4, enabling the 4 variant, while a count of 1
                    // turns them all off and any count above 8 is clamped to 8.
                    for (int i = 0; i < Keywords.TilePerThread.Length; ++i)
                    {
                        cb.SetKeyword(ref Keywords.TilePerThread[i], groupsX == i + 2);
                    }

                    // This texture is not released in this stage, since output 0 refers to it by
                    // ID for later stages.
                    RenderTextureAllocator.GetTemporaryRT(cb, Identifier, TextureIDs.ClassifiedShadersIndirection, classifyShadersIndirectionDesc, true);

                    // The input texel size uses tileIndicesStride by shaderCount, the same
                    // dimensions as the bitfield's descriptor.
                    cb.SetComputeVectorParam(_computeShader, Uniforms.ShaderTileBitFieldInput_TexelSizeProperty, TextureHelper.GetTextureTexelSize(tileIndicesStride, shaderCount));
                    // Tells the kernel the side length of each square slice it writes into.
                    cb.SetComputeIntParam(_computeShader, Uniforms.IndirectionSizeProperty, indirectionTextureSize);

                    _prefixSumTileIndexKernel.SetComputeTextureParam(cb, Uniforms.ShaderTileBitFieldInputProperty, RenderTextureAllocator.RenderTargetID(TextureIDs.ClassifiedShadersTile));
                    _prefixSumTileIndexKernel.SetComputeTextureParam(cb, Uniforms.ShaderTileIndirectionOutputProperty, RenderTextureAllocator.RenderTargetID(TextureIDs.ClassifiedShadersIndirection));

                    // One group per shader, each compacting its row of tile bits into that
                    // shader's slice of the indirection array.
                    _prefixSumTileIndexKernel.Dispatch(cb, shaderCount, 1, 1);
                }
                RenderTextureAllocator.ReleaseTemporaryRT(cb, Identifier, TextureIDs.ClassifiedShadersTile);
            }
            cb.EndSample("Classify Shaders");

            // The indirection array is handed downstream with its descriptor. Output 1 carries the
            // tile row count needed to turn a linear tile index back into 2D.
            outputs[0] = CreateData(in moduleParams,
                 new RenderTextureData(TextureIDs.ClassifiedShadersIndirection, classifyShadersIndirectionDesc, true),
                                       commandBufferData);
            // For example, a 1920-wide buffer with 8-wide groups sends 240 here.
            outputs[1] = CreateData(in moduleParams, visibilityTileRowCount);
            DrasarioSRPProfileMarker.End(ref _marker, cb);
            return true;
        }

        protected override void GetInputTypesInternal(ref Unity.Collections.NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            // The culling index and visibility buffer are declared required, and only the command
            // buffer slot is optional.
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.SignedInteger, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref Unity.Collections.NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            // Declared in the same order that ExecuteInternal fills outputs[0] and outputs[1].
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
            graphicsDataTypes[count++] = GraphicsDataType.SignedInteger;
        }
    }
}

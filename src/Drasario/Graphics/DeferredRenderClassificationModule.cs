/*
 * Sorts screen tiles by the shading models they contain so that deferred lighting can be
 * dispatched per lighting kernel and light variant. Each frame, ExecuteInternal first packs the
 * lighting-kernel registry into a 32-uint GPU buffer and binds it globally. It then dispatches
 * FillBitmask over 16-pixel tiles of the selection layer texture, writing into a temporary
 * per-tile R32_UInt bitmask. Finally it hands that bitmask to GPUTileClassification, which fills
 * the indirection texture and the indirect-args buffer that become the two outputs. CreateInternal
 * must run first because it allocates both GPU buffers, and ByPassInternal emits placeholder
 * outputs instead.
 */
using System;
using Drasario.Common;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public class DeferredRenderClassificationModule : IGraphicsModule
    {
        /// <summary>
        /// Input and output slots, in the order GetInputTypesInternal and GetOutputTypesInternal
        /// list them.
        /// </summary>
        private enum DeferredRenderClassificationInputs
        {
            CommandBuffer,
            SelectionLayerTexture,
            /// <summary>
            /// Max is not a slot; it is the input count handed to the base constructor, so new
            /// slots go before it.
            /// </summary>
            Max
        }

        /// <summary>
        /// ExecuteInternal fills both of these output indices, and ByPassInternal fills the same
        /// indices with placeholders; Max is the output count given to the base constructor.
        /// </summary>
        private enum DeferredRenderClassificationOutputs
        {
            IntermediaryIndirectionTexture,
            ClassifiedTileIndirectArgs,
            Max
        }

        private const int LIGHT_VARIANTS_COUNT = 3;
        /// <summary>
        /// Upper bound on registry entries that UploadRegistry accepts. The per-kernel regions of
        /// the registry buffer have 8 slots each (16..23 and 24..31), so a ninth kernel would
        /// overrun into the next region or past the end.
        /// </summary>
        private const int MAX_LIGHTING_KERNEL_COUNT = 8;
        private static readonly string Identifier = "Draw/Deferred Render Classification";

        /// <summary>
        /// Sizes the indirect-args buffer at 3 uints per bucket. DeferredRenderModule reads bucket
        /// kernel*3+variant, so 8 kernels × 3 variants needs indices 0..23, which is exactly 24
        /// buckets.
        /// </summary>
        private const int BUCKETS_COUNT = 24;
        /// <summary>
        /// Tile edge in pixels. Tile counts round up, so a width of 1920 gives (1920+15)/16 = 120
        /// tiles and a height of 1080 gives 1095/16 = 68.
        /// </summary>
        private const int TILE_SIZE = 16;

        // Registry buffer layout: 32 uints = 128 bytes.
        private const int RegistryPrimaryKernelForSMOffset = 0;
        /// <summary>
        /// Layout: uints [0,16) hold the primary kernel index for each of 16 shading models,
        /// [16,24) hold each kernel's primary shading-model mask, and [24,32) hold each kernel's
        /// absorb mask.
        /// </summary>
        private const int RegistryPrimarySMsPerKernelOffset = 16;
        private const int RegistryAbsorbsPerKernelOffset = 24;
        private const int RegistryBufferUintCount = 32;
        /// <summary>
        /// Written into every shading-model slot that no kernel claims as primary, so the shader
        /// can tell an unclaimed slot apart from kernel 0.
        /// </summary>
        private const uint UnclaimedSMSentinel = 0xFFu;

        /// <summary>
        /// Bytes per bucket's (x, y, z) dispatch triple, which is 12. Bucket b's args therefore
        /// start at byte 12*b.
        /// </summary>
        public const int IndirectArgsStride = sizeof(int) * 3;

        [SerializeField]
        private ComputeShader _computeShader;

        [SerializeField]
        private DeferredLightingKernelRegistry _lightingKernelRegistry;

        /// <summary>
        /// The GPU resources below are created in CreateInternal, released in DestroyInternal, and
        /// checked by IsCreated.
        /// </summary>
        private GPUTileClassification _classification;
        private ComputeKernel _fillBitmaskKernel;
        /// <summary>
        /// Owned by this module and handed downstream as an output every frame; it is rewritten on
        /// each execution rather than reallocated.
        /// </summary>
        private GraphicsBuffer _classifiedTileIndirectArgs;
        private GraphicsBuffer _registryBuffer;
        /// <summary>
        /// CPU staging copy of the registry buffer, reused every frame to avoid allocation.
        /// </summary>
        private readonly uint[] _registryData = new uint[RegistryBufferUintCount];

        /// <summary>
        /// Property IDs are resolved once by name, so each string must match the name declared in
        /// the compute shader.
        /// </summary>
        private static class Uniforms
        {
            public static readonly int MaterialRTProperty = Shader.PropertyToID("_MaterialRT");
            public static readonly int MaterialRT_TexelSizeProperty = Shader.PropertyToID("_MaterialRT_TexelSize");
            public static readonly int RWShadingModelBitmaskProperty = Shader.PropertyToID("_RWShadingModelBitmask");
            public static readonly int ShadingModelBitmaskProperty = Shader.PropertyToID("_ShadingModelBitmask");
            public static readonly int ShadingModelBitmask_TexelSizeProperty = Shader.PropertyToID("_ShadingModelBitmask_TexelSize");
            public static readonly int DeferredClassificationRegistryProperty = Shader.PropertyToID("_DeferredClassificationRegistry");
            public static readonly int DeferredKernelCountProperty = Shader.PropertyToID("_DeferredKernelCount");
        }

        public static class TextureIDs
        {
            /// <summary>
            /// IDs of the temporary render textures. IndirectionTex also identifies the output
            /// texture that downstream modules read.
            /// </summary>
            public static readonly int ShadingModelBitmaskTex = Shader.PropertyToID("_DeferredRenderClassificationShadingModelBitmask");
            public static readonly int IndirectionTex = Shader.PropertyToID("_DeferredRenderClassificationIndirectionTex");
        }

        public static class KernelNames
        {
            public const string FillBitmask = "FillBitmask";
        }

        private DrasarioSRPProfileMarker _marker;

        private DeferredRenderClassificationModule() : base((int)DeferredRenderClassificationInputs.Max, (int)DeferredRenderClassificationOutputs.Max) { }

        /// <summary>
        /// Reports true only when both serialized references are assigned and every resource
        /// CreateInternal made is valid.
        /// </summary>
        public override bool IsCreated()
        {
            return _computeShader != null &&
                   _lightingKernelRegistry != null &&
                   GPUTileClassification.IsValid(in _classification) &&
                   ComputeKernel.IsValid(in _fillBitmaskKernel) &&
                   _classifiedTileIndirectArgs != null &&
                   _registryBuffer != null &&
                   DrasarioSRPProfileMarker.IsValid(_marker);
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            _classification = GPUTileClassification.Create(_computeShader, false);
            // Whether this lookup or GPUTileClassification.Create succeeded is not checked here;
            // IsCreated reports it.
            _fillBitmaskKernel = ComputeKernel.TryCreate(_computeShader, KernelNames.FillBitmask);

            // 24 buckets × 3 uints = 72 uints (288 bytes), one (x, y, z) triple per bucket, usable
            // as indirect dispatch arguments.
            _classifiedTileIndirectArgs = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments, BUCKETS_COUNT * 3, sizeof(uint));
            _classifiedTileIndirectArgs.name = "_classifiedTileIndirectArgs";

            // 32 uints = 128 bytes, matching the layout constants above; it is a structured buffer
            // because the shader reads it as one.
            _registryBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, RegistryBufferUintCount, sizeof(uint));
            _registryBuffer.name = "_DeferredClassificationRegistry";

            DrasarioSRPProfileMarker.Create(ref _marker, "DeferredRenderClassification");
            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // The null checks let DestroyInternal run after a partial create or twice. Nulling the
            // fields makes IsCreated return false afterwards.
            if (_classifiedTileIndirectArgs != null)
            {
                _classifiedTileIndirectArgs.Dispose();
                _classifiedTileIndirectArgs = null;
            }
            if (_registryBuffer != null)
            {
                _registryBuffer.Dispose();
                _registryBuffer = null;
            }
            GPUTileClassification.Dispose(ref _classification);
            ComputeKernel.Dispose(ref _fillBitmaskKernel);
            DrasarioSRPProfileMarker.Destroy(ref _marker);
        }

        // Packs DeferredLightingKernelRegistry.Entries into the registry buffer
        // layout, uploads it on cmdBuffer and binds it globally together with
        // the kernel count.
        // Returns false and skips the upload if the registry has zero or too many
        // entries.
        private bool UploadRegistry(CommandBuffer cmdBuffer, LightingKernelEntry[] kernels)
        {
            // A null registry counts as zero entries. Nothing is uploaded on failure, so the
            // globals keep whatever was bound before.
            if (kernels == null || kernels.Length == 0 || kernels.Length > MAX_LIGHTING_KERNEL_COUNT)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(Identifier, $"DeferredLightingKernelRegistry has {(kernels?.Length ?? 0)} entries; must be in [1, {MAX_LIGHTING_KERNEL_COUNT}].");
                return false;
            }

            // Clears slots left by a longer registry from an earlier upload. For example, going
            // from 5 entries to 3 would otherwise leave old masks at slots 19, 20, 27 and 28.
            Array.Clear(_registryData, 0, RegistryBufferUintCount);

            // Presets all 16 shading-model slots to the sentinel; a slot left at 0 would read as
            // claimed by kernel 0.
            for (int i = 0; i < 16; i++)
            {
                _registryData[RegistryPrimaryKernelForSMOffset + i] = UnclaimedSMSentinel;
            }

            for (int k = 0; k < kernels.Length; k++)
            {
                // The mask loop below reads only bits 0..15 of PrimaryShadingModels; any higher
                // bits are still stored here as they are.
                _registryData[RegistryPrimarySMsPerKernelOffset + k] = kernels[k].PrimaryShadingModels;
                _registryData[RegistryAbsorbsPerKernelOffset + k] = kernels[k].AbsorbsShadingModels;

                // Iteration order is registry index ascending, so later entries
                // overwrite their claims on shared SM bits.
                for (int sm = 0; sm < 16; sm++)
                {
                    // Example: if kernel 0 has mask 0b0101 and kernel 2 has mask 0b0100, then slot
                    // 0 ends up 0 and slot 2 ends up 2.
                    if ((kernels[k].PrimaryShadingModels & (1u << sm)) != 0u)
                    {
                        _registryData[sm] = (uint)k;
                    }
                }
            }

            // The copy is recorded on the command buffer, so it reaches the GPU before the
            // FillBitmask and classification dispatches recorded later in the same buffer.
            cmdBuffer.SetBufferData(_registryBuffer, _registryData);
            cmdBuffer.SetGlobalBuffer(Uniforms.DeferredClassificationRegistryProperty, _registryBuffer);
            // DeferredRenderModule's compute path relies on these globals and does not upload the
            // registry itself.
            cmdBuffer.SetGlobalInt(Uniforms.DeferredKernelCountProperty, kernels.Length);

            return true;
        }

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            CommandBufferData commandBufferData = GetCommandBuffer(in moduleParams, in inputs[(int)DeferredRenderClassificationInputs.CommandBuffer]);
            CommandBuffer cmd = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);

            // Every early return below happens before the profiler Begin, so no Begin is left
            // without its End.
            if (cmd == null)
            {
                return false;
            }

            RenderTextureData selectionLayerTexture = GetData<RenderTextureData>(in moduleParams, in inputs[(int)DeferredRenderClassificationInputs.SelectionLayerTexture]);

            if (!selectionLayerTexture.IsValid)
            {
                return false;
            }

            if (!UploadRegistry(cmd, _lightingKernelRegistry.Entries))
            {
                return false;
            }

            DrasarioSRPProfileMarker.Begin(ref _marker, cmd);

            // Tile counts come from drsSize, while the bitmask texture is sized from the full
            // descriptor. If drsSize were 1280×720 for a 1920×1080 target, 80×45 tiles would be
            // dispatched into a 120×68 texture.
            Vector2Int drsSize = DynamicResolutionScaler.GetDRSSize(selectionLayerTexture.Descriptor.width, selectionLayerTexture.Descriptor.height, selectionLayerTexture.Descriptor.useDynamicScale);
            Vector2Int numTiles = new Vector2Int((drsSize.x + TILE_SIZE - 1) / TILE_SIZE, (drsSize.y + TILE_SIZE - 1) / TILE_SIZE);
            int indirectionTextureWidth = (selectionLayerTexture.Descriptor.width + TILE_SIZE - 1) / TILE_SIZE;
            int indirectionTextureHeight = (selectionLayerTexture.Descriptor.height + TILE_SIZE - 1) / TILE_SIZE;

            // One uint texel per tile; random write is enabled so the FillBitmask kernel can write
            // it.
            RenderTextureDescriptor shadingModelBitmaskDesc = new RenderTextureDescriptor(indirectionTextureWidth, indirectionTextureHeight)
            {
                graphicsFormat = GraphicsFormat.R32_UInt,
                useMipMap = false,
                useDynamicScale = selectionLayerTexture.Descriptor.useDynamicScale,
                msaaSamples = 1,
                volumeDepth = 1,
                autoGenerateMips = false,
                depthBufferBits = 0,
                dimension = TextureDimension.Tex2D,
                enableRandomWrite = true,
                mipCount = 1,
            };

            // Allocated for use across command buffers, as the RenderTargetID taken below is.
            RenderTextureAllocator.GetTemporaryRT(cmd, Identifier, TextureIDs.ShadingModelBitmaskTex, shadingModelBitmaskDesc, true, FilterMode.Trilinear);
            RenderTargetIdentifier shadingModelBitmaskTexTarget = RenderTextureAllocator.RenderTargetID(TextureIDs.ShadingModelBitmaskTex);

            cmd.BeginSample("Fill Bitmask");
            _fillBitmaskKernel.SetComputeTextureParam(cmd, Uniforms.MaterialRTProperty, selectionLayerTexture.RenderTargetID);
            // The texel size is based on drsSize rather than the full descriptor size, matching
            // the tile grid dispatched below.
            cmd.SetComputeVectorParam(_computeShader, Uniforms.MaterialRT_TexelSizeProperty, TextureHelper.GetTextureTexelSize(drsSize));
            _fillBitmaskKernel.SetComputeTextureParam(cmd, Uniforms.RWShadingModelBitmaskProperty, shadingModelBitmaskTexTarget);
            // The dispatch size is the tile grid, so the bitmask texels written cover only the
            // drsSize tiles.
            _fillBitmaskKernel.Dispatch(cmd, new Vector3Int(numTiles.x, numTiles.y, 1));
            cmd.EndSample("Fill Bitmask");

            RenderTextureDescriptor indirectionTexDesc = GPUTileClassification.GetIndirectionDesc(numTiles, BUCKETS_COUNT);

            // Unlike the bitmask, this texture is not released here, because it leaves the module
            // as an output.
            RenderTextureAllocator.GetTemporaryRT(cmd, Identifier, TextureIDs.IndirectionTex, indirectionTexDesc, true, FilterMode.Trilinear);
            RenderTextureData intermediaryIndirectionTexData = new RenderTextureData(TextureIDs.IndirectionTex, indirectionTexDesc, true);

            // Binds the bitmask to the classification kernel; its texel size uses numTiles because
            // the texture has one texel per tile.
            _classification.classifyKernel.SetComputeTextureParam(cmd, Uniforms.ShadingModelBitmaskProperty, shadingModelBitmaskTexTarget);
            cmd.SetComputeVectorParam(_computeShader, Uniforms.ShadingModelBitmask_TexelSizeProperty, TextureHelper.GetTextureTexelSize(numTiles));

            GPUTileClassification.Execute(ref _classification, cmd, numTiles, BUCKETS_COUNT, _classifiedTileIndirectArgs, in intermediaryIndirectionTexData);

            // The release is recorded after the classification dispatch, so the bitmask stays
            // alive for it.
            RenderTextureAllocator.ReleaseTemporaryRT(cmd, Identifier, TextureIDs.ShadingModelBitmaskTex);

            // The texture output carries commandBufferData along with it; the buffer output is the
            // module-owned args buffer.
            outputs[(int)DeferredRenderClassificationOutputs.IntermediaryIndirectionTexture] = CreateData(in moduleParams, intermediaryIndirectionTexData, commandBufferData);
            outputs[(int)DeferredRenderClassificationOutputs.ClassifiedTileIndirectArgs] = CreateData(in moduleParams, _classifiedTileIndirectArgs);

            DrasarioSRPProfileMarker.End(ref _marker, cmd);

            return true;
        }

        protected override bool ByPassInternal(ref ScriptableRenderContext context, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // DeferredRenderModule's compute path returns false when it gets an invalid args slot
            // or a null buffer, so bypassing classification also stops compute-path lighting.
            outputs[(int)DeferredRenderClassificationOutputs.IntermediaryIndirectionTexture] = new GraphicsData(GraphicsDataType.RenderTexture); // Dummy, but valid RenderTexture
            outputs[(int)DeferredRenderClassificationOutputs.ClassifiedTileIndirectArgs] = CreateData(in moduleParams, (GraphicsBuffer)null);

            return true;
        }

        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
        }

        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
            graphicsDataTypes[count++] = GraphicsDataType.GraphicsBuffer;
        }
    }
}

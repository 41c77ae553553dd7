/*
 * Shades the G-buffer into the deferred lighting output texture by one of two paths, chosen by
 * _useComputePath. The compute path creates one compute kernel per registry entry and dispatches
 * each kernel indirectly once per light variant. Each dispatch reads bucket kernel*3+variant of
 * the args buffer produced by DeferredRenderClassificationModule and writes into the output by
 * UAV. The raster path draws a full-screen mesh: pass 0 writes a temporary depth target, then each
 * remaining pass is drawn with its kernel index set globally. The module has no outputs; its
 * result lands in the texture received as DeferredLightingOutput. CreateInternal builds resources
 * only for the path selected at the time it runs.
 */
using Drasario.Common;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public class DeferredRenderModule : IGraphicsModule
    {
        /// <summary>
        /// Input slots, in the order GetInputTypesInternal lists them.
        /// </summary>
        private enum DeferredRenderInputs
        {
            CommandBuffer,
            BaseColorTexture,
            NormalTexture,
            MaterialTexture,
            CustomDataTexture,
            DepthTexture,
            DeferredLightingOutput,
            /// <summary>
            /// ClassifiedTileRT and ClassifiedTileIndirectionArgs are the two outputs of the
            /// classification module; only the compute path checks or reads them.
            /// </summary>
            ClassifiedTileRT,
            ClassifiedTileIndirectionArgs,
            /// <summary>
            /// Max is the input count passed to the base constructor.
            /// </summary>
            Max
        }

        /// <summary>
        /// Must equal the classification module's variant count, so that bucket kernel*3+variant
        /// addresses the same triple on both sides.
        /// </summary>
        private const int LIGHT_VARIANTS_COUNT = 3;
        /// <summary>
        /// Must match the classification module's tile size, or the row count computed here will
        /// disagree with its tile grid.
        /// </summary>
        private const int TILE_SIZE = 16;

        [SerializeField]
        private Shader _shader;

        [SerializeField]
        private ComputeShader _deferredRenderComputeShader;

        /// <summary>
        /// Read by CreateInternal, IsCreated and ExecuteInternal; IsCreated checks only the
        /// selected path's resources, so changing the flag needs a recreate.
        /// </summary>
        [SerializeField]
        private bool _useComputePath;

        // Ordered lighting kernels for the compute path. One compute kernel is
        // created per entry, in registry order, and the entry index selects the
        // kernel's buckets in the classified tile indirect args.
        [SerializeField]
        private DeferredLightingKernelRegistry _lightingKernelRegistry;

        private Material _material;
        /// <summary>
        /// Parallel to the registry entries: element k is entry k's kernel and owns buckets k*3
        /// through k*3+2.
        /// </summary>
        private ComputeKernel[] _lightingComputeKernels;

        // Light-variant local keywords, bound on _deferredRenderComputeShader.
        private LocalKeyword _computeDeferredDirPunctKeyword;
        private LocalKeyword _computeDeferredDirPunctAreaAreaKeyword;

        private static class Uniforms
        {
            public static readonly int BaseColorRTProperty = Shader.PropertyToID("_BaseColorRT");
            public static readonly int NormalRTProperty = Shader.PropertyToID("_NormalRT");
            public static readonly int MaterialRTProperty = Shader.PropertyToID("_MaterialRT");
            public static readonly int CustomDataRTProperty = Shader.PropertyToID("_CustomDataRT");
            public static readonly int DepthRTProperty = Shader.PropertyToID("_DepthRT");
            public static readonly int BaseColorRT_TexelSizeProperty = Shader.PropertyToID("_BaseColorRT_TexelSize");
            public static readonly int BucketIndexProperty = Shader.PropertyToID("_BucketIndex");
            public static readonly int ClassifiedTileRTProperty = Shader.PropertyToID("_ClassifiedTileRT");
            public static readonly int ClassifiedTileRT_TexelSizeProperty = Shader.PropertyToID("_ClassifiedTileRT_TexelSize");
            public static readonly int ClassifiedTileRowCountProperty = Shader.PropertyToID("_ClassifiedTileRowCount");
            public static readonly int ClassifiedTileSizeProperty = Shader.PropertyToID("_ClassifiedTileSize");
            public static readonly int DeferredKernelIndexProperty = Shader.PropertyToID("_DeferredKernelIndex");
            // Compute path: kernel writes the lighting result by UAV into this RT.
            public static readonly int RWDeferredLightingRTProperty = Shader.PropertyToID("_RWDeferredLightingRT");
        }

        // Maps a material pass index to a lighting kernel index. Pass 0 is the
        // depth pass and has no kernel; passes >= 1 are lighting variants.
        private static readonly int[] LightingPassToKernel = { -1, 0, 1, 2 };

        public static class TextureIDs
        {
            // Temporary depth target filled by the Emit Depth pass.
            public static readonly int ClassificationDepthTex = Shader.PropertyToID("_DeferredRenderClassificationDepthTex");
        }

        public static class KernelNames
        {
            public const string EmitDepth = "EmitDepth";
        }

        private static readonly string Identifier = "Draw/Deferred Render";

        private DrasarioSRPProfileMarker _marker;

        /// <summary>
        /// The output count is 0; GetOutputTypesInternal also lists none.
        /// </summary>
        private DeferredRenderModule() : base((int)DeferredRenderInputs.Max, 0) { }

        /// <summary>
        /// The profiler marker is required on both paths. The compute path also needs the shader,
        /// the registry, the kernel array and every kernel to be valid; the raster path needs the
        /// shader and the material.
        /// </summary>
        public override bool IsCreated()
        {
            if (!DrasarioSRPProfileMarker.IsValid(_marker))
            {
                return false;
            }

            if (_useComputePath)
            {
                if (_deferredRenderComputeShader == null || _lightingKernelRegistry == null || _lightingComputeKernels == null)
                {
                    return false;
                }

                for (int i = 0; i < _lightingComputeKernels.Length; ++i)
                {
                    if (!ComputeKernel.IsValid(in _lightingComputeKernels[i]))
                    {
                        return false;
                    }
                }
            }
            else if (_shader == null || _material == null)
            {
                return false;
            }

            return true;
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            if (_useComputePath)
            {
                if (_lightingKernelRegistry == null)
                {
                    IDrasarioLogger.LogError<GraphicsLogTag>(Identifier, $"{nameof(_useComputePath)} is enabled but LightingKernelRegistry asset is not assigned.");
                    return false;
                }

                LightingKernelEntry[] entries = _lightingKernelRegistry.Entries;
                // The array is sized from the registry at create time; ExecuteInternal later
                // indexes it with the registry's entry count.
                _lightingComputeKernels = new ComputeKernel[entries.Length];

                for (int k = 0; k < entries.Length; ++k)
                {
                    // Each kernel is looked up by the entry's Name. A failed lookup makes
                    // IsCreated return false and is skipped in ExecuteInternal.
                    _lightingComputeKernels[k] = ComputeKernel.TryCreate(_deferredRenderComputeShader, entries[k].Name);
                }

                // Local keywords are bound on _deferredRenderComputeShader; the
                // SetKeyword calls in ExecuteInternal use the same shader reference.
                _computeDeferredDirPunctKeyword = new LocalKeyword(_deferredRenderComputeShader, "DRASARIO_DEFERRED_DIR_PUNCT");
                _computeDeferredDirPunctAreaAreaKeyword = new LocalKeyword(_deferredRenderComputeShader, "DRASARIO_DEFERRED_DIR_PUNCT_AREA");
            }
            else
            {
                // The material exists only on the raster path.
                _material = new Material(_shader);
            }

            DrasarioSRPProfileMarker.Create(ref _marker, DeferredRenderDebugger.MarkerName);
            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            if (_lightingComputeKernels != null)
            {
                for (int k = 0; k < _lightingComputeKernels.Length; ++k)
                {
                    ComputeKernel.Dispose(ref _lightingComputeKernels[k]);
                }
                // Nulling the array makes IsCreated false after destruction.
                _lightingComputeKernels = null;
            }

            GraphicsHelper.DisposeMaterial(ref _material);
            DrasarioSRPProfileMarker.Destroy(ref _marker);
        }

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            CommandBufferData commandBufferData = GetCommandBuffer(in moduleParams, in inputs[(int)DeferredRenderInputs.CommandBuffer]);
            CommandBuffer cmd = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);

            if (cmd == null)
            {
                return false;
            }

            RenderTextureData baseColor = GetData<RenderTextureData>(in moduleParams, in inputs[(int)DeferredRenderInputs.BaseColorTexture]);
            RenderTextureData normal = GetData<RenderTextureData>(in moduleParams, in inputs[(int)DeferredRenderInputs.NormalTexture]);
            RenderTextureData material = GetData<RenderTextureData>(in moduleParams, in inputs[(int)DeferredRenderInputs.MaterialTexture]);
            RenderTextureData customData = GetData<RenderTextureData>(in moduleParams, in inputs[(int)DeferredRenderInputs.CustomDataTexture]);
            RenderTextureData depth = GetData<RenderTextureData>(in moduleParams, in inputs[(int)DeferredRenderInputs.DepthTexture]);
            RenderTextureData deferredLightingOutput = GetData<RenderTextureData>(in moduleParams, in inputs[(int)DeferredRenderInputs.DeferredLightingOutput]);
            RenderTextureData classifiedTileRT = GetData<RenderTextureData>(in moduleParams, in inputs[(int)DeferredRenderInputs.ClassifiedTileRT]);
            // The buffer is read only when the slot is valid; otherwise it stays null, which the
            // compute-path check below rejects.
            GraphicsBuffer classifiedTileIndirectionArgs = inputs[(int)DeferredRenderInputs.ClassifiedTileIndirectionArgs].valid
                ? GetManagedData<GraphicsBuffer>(in moduleParams, in inputs[(int)DeferredRenderInputs.ClassifiedTileIndirectionArgs])
                : null;

            // These six inputs are required by both paths.
            if (!baseColor.IsValid || !normal.IsValid || !material.IsValid || !customData.IsValid || !depth.IsValid || !deferredLightingOutput.IsValid)
            {
                return false;
            }

            if (_useComputePath && (!classifiedTileRT.IsValid || classifiedTileIndirectionArgs == null))
            {
                return false;
            }

            if (_useComputePath && !deferredLightingOutput.Descriptor.enableRandomWrite)
            {
                // The compute path writes into the output by UAV, which requires
                // the output to be created with enableRandomWrite.
                IDrasarioLogger.LogError<GraphicsLogTag>(Identifier, $"_useComputePath is enabled but the output render texture was not created with enableRandomWrite. Skipping deferred lighting this frame. Fix the upstream allocator.");
                return false;
            }

            DeferredRenderDebugger.IsEnabled();

            DrasarioSRPProfileMarker.Begin(ref _marker, cmd);

            // The shading extent comes from the output texture, while the viewport below uses the
            // base color texture's descriptor.
            Vector2Int drsSize = DynamicResolutionScaler.GetDRSSize(deferredLightingOutput.Descriptor.width, deferredLightingOutput.Descriptor.height, deferredLightingOutput.Descriptor.useDynamicScale);

            DynamicResolutionScaler.ApplyDynamicViewport(baseColor.Descriptor.width, baseColor.Descriptor.height, cmd, baseColor.Descriptor.useDynamicScale);

            cmd.SetGlobalTexture(Uniforms.BaseColorRTProperty, baseColor.RenderTargetID);
            cmd.SetGlobalTexture(Uniforms.NormalRTProperty, normal.RenderTargetID);
            cmd.SetGlobalTexture(Uniforms.MaterialRTProperty, material.RenderTargetID);
            cmd.SetGlobalTexture(Uniforms.CustomDataRTProperty, customData.RenderTargetID);
            cmd.SetGlobalTexture(Uniforms.DepthRTProperty, depth.RenderTargetID);
            // The texel size uses drsSize, so shaders step across the scaled region rather than
            // the full texture.
            cmd.SetGlobalVector(Uniforms.BaseColorRT_TexelSizeProperty, TextureHelper.GetTextureTexelSize(drsSize));

            if (_useComputePath)
            {
                // The kernel registry is uploaded and bound globally by the
                // Deferred Render Classification module.
                int classifiedTileRowCount = (drsSize.x + TILE_SIZE - 1) / TILE_SIZE;
                cmd.SetGlobalTexture(Uniforms.ClassifiedTileRTProperty, classifiedTileRT.RenderTargetID);
                cmd.SetGlobalVector(Uniforms.ClassifiedTileRT_TexelSizeProperty, TextureHelper.GetTextureTexelSize(classifiedTileRT));
                // The number of tiles per row, e.g. (1920+15)/16 = 120. It equals the
                // classification module's numTiles.x when both see the same scaled width.
                cmd.SetGlobalInt(Uniforms.ClassifiedTileRowCountProperty, classifiedTileRowCount);
                cmd.SetGlobalInt(Uniforms.ClassifiedTileSizeProperty, TILE_SIZE);

                // Per-bucket indirect-args stride: each bucket holds one (x, y, z) triple.
                int bucketIndirectArgsStride = sizeof(uint) * 3;

                LightingKernelEntry[] entries = _lightingKernelRegistry.Entries;
                for (int k = 0; k < entries.Length; ++k)
                {
                    // A ref avoids copying the struct. Invalid kernels are skipped, so their three
                    // buckets are never dispatched.
                    ref ComputeKernel kernel = ref _lightingComputeKernels[k];
                    if (!ComputeKernel.IsValid(in kernel))
                    {
                        continue;
                    }

                    // The UAV stays fixed across the variant dispatches below, so it
                    // is bound once per kernel.
                    kernel.SetComputeTextureParam(cmd, Uniforms.RWDeferredLightingRTProperty, deferredLightingOutput.RenderTargetID);

                    for (int v = 0; v < LIGHT_VARIANTS_COUNT; ++v)
                    {
                        // Example: kernel 2, variant 1 gives bucket 2*3+1 = 7, which is read at
                        // byte offset 12*7 = 84 below.
                        int bucketIndex = k * LIGHT_VARIANTS_COUNT + v;

                        // Variant 1 and 2 enable the matching light-type keyword on
                        // _deferredRenderComputeShader; variant 0 enables neither.
                        cmd.SetKeyword(_deferredRenderComputeShader, _computeDeferredDirPunctKeyword, v == 1);
                        cmd.SetKeyword(_deferredRenderComputeShader, _computeDeferredDirPunctAreaAreaKeyword, v == 2);
                        // The shader also receives the bucket index it is processing.
                        cmd.SetComputeIntParam(_deferredRenderComputeShader, Uniforms.BucketIndexProperty, bucketIndex);

                        // Buckets are laid out as kernel * variants + variant, each
                        // holding the (x, y, z) indirect dispatch counts.
                        kernel.DispatchIndirect(cmd, classifiedTileIndirectionArgs, (uint)(bucketIndirectArgsStride * bucketIndex));
                    }
                }
            }
            else
            {
                // The fourth constructor argument is depthBufferBits, so TILE_SIZE's value of 16
                // gives a 16-bit depth target the size of the material texture.
                RenderTextureDescriptor tmpTexDesc = new RenderTextureDescriptor(material.Descriptor.width, material.Descriptor.height, RenderTextureFormat.Depth, TILE_SIZE);
                tmpTexDesc.useDynamicScale = material.Descriptor.useDynamicScale;

                RenderTextureAllocator.GetTemporaryRT(cmd, Identifier, TextureIDs.ClassificationDepthTex, tmpTexDesc, false, FilterMode.Point);
                RenderTextureData selectionDepthTex = new RenderTextureData(TextureIDs.ClassificationDepthTex, tmpTexDesc, false);

                // The temporary depth stays bound through every pass below, so depth written by
                // pass 0 is in place for the lighting passes.
                cmd.SetRenderTarget(deferredLightingOutput.RenderTargetID, selectionDepthTex.RenderTargetID);

                cmd.BeginSample("Emit Depth");
                cmd.DrawMesh(GraphicsHelper.GetBlitMesh(true), Matrix4x4.identity, _material, 0, 0);
                cmd.EndSample("Emit Depth");

                // Pass 0 is the depth pass drawn above; passes 1..N are the
                // lighting variants, each told its kernel index.
                int passCount = _material.passCount;

                // Example: a material with 4 passes draws passes 1, 2 and 3 with kernel indices 0,
                // 1 and 2 from LightingPassToKernel.
                for (int pass = 1; pass < passCount; ++pass)
                {
                    int dispatchedKernel = LightingPassToKernel[pass];

                    // Set as a global before each draw, so each pass's shader reads its own kernel
                    // index.
                    cmd.SetGlobalInt(Uniforms.DeferredKernelIndexProperty, dispatchedKernel);
                    cmd.DrawMesh(GraphicsHelper.GetBlitMesh(true), Matrix4x4.identity, _material, 0, pass);
                }

                // The release is recorded after the last draw, so the depth target lives through
                // all passes.
                RenderTextureAllocator.ReleaseTemporaryRT(cmd, Identifier, TextureIDs.ClassificationDepthTex);
            }

            DrasarioSRPProfileMarker.End(ref _marker, cmd);

            return true;
        }

        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.GraphicsBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count) { }
    }
}

/*
 * Blends the decal targets into the G-buffer with a single compute dispatch. Six render textures
 * and a command buffer come in as inputs, in the slot order given by DeferredDecalInputs. The
 * three decal targets are bound for reading, and the base color, normal and material targets are
 * bound for writing in place. Which material channels the blend touches is chosen each frame from
 * three shader keywords read from the render pipeline asset. Creation builds the kernel and
 * keyword handles, and destruction frees the kernel and profile marker.
 */
using System.IO;

using Unity.Collections;

using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Serialization;

using Drasario.Graphics.Quality;

namespace Drasario.Graphics 
{
    public class DeferredDecalBlendModule : IGraphicsModule
    {
        /// <summary>
        /// Input slots, in the order GetInputTypesInternal lists them.
        /// </summary>
        private enum DeferredDecalInputs
        {
            DecalBaseColorRT,
            DecalNormalRT,
            DecalMaterialRT,
            BaseColorRT,
            NormalRT,
            MaterialRT,
            CommandBuffer,
            /// <summary>
            /// Not a slot; its value, 7, is the input count handed to the base constructor.
            /// </summary>
            Size
        }

        private const string Identifier = "DeferredDecal/Blend";  

        /// <summary>
        /// Also used as the kernel name passed to ComputeKernel.TryCreate, and it is the same
        /// string as Kernels.DeferredDecalBlend.
        /// </summary>
        private const string DefaultComputeShaderName = "DeferredDecalBlend"; 

        [SerializeField] private UnityEngine.ComputeShader _shader  = null;

        private ComputeKernel _kernel;

        public static class Uniforms
        {
            public static readonly int DecalBaseColorRTProperty = Shader.PropertyToID("_DecalBaseColorRT");
		    public static readonly int DecalNormalRTProperty = Shader.PropertyToID("_DecalNormalRT");
		    public static readonly int DecalMaterialRTProperty = Shader.PropertyToID("_DecalMaterialRT");
		    public static readonly int DecalM_AO_OpacityRTProperty = Shader.PropertyToID("_DecalM_AO_OpacityRT");
		    public static readonly int RWBaseColorRTProperty = Shader.PropertyToID("_RWBaseColorRT");
		    public static readonly int RWNormalRTProperty = Shader.PropertyToID("_RWNormalRT");
		    public static readonly int RWMaterialRTProperty = Shader.PropertyToID("_RWMaterialRT");
		    public static readonly int TexelSizeProperty = Shader.PropertyToID("_TexelSize");
        }

        public static class Kernels
        {
            public const string DeferredDecalBlend = "DeferredDecalBlend";
        }

        public static class Keywords
        {
            /// <summary>
            /// Each keyword toggles one blend channel in the compute shader, and ExecuteInternal
            /// sets all three before every dispatch.
            /// </summary>
            public const string AffectRoughness = "DRASARIO_DEFERRED_DECALS_AFFECT_ROUGHNESS";
            public const string AffectMetalness = "DRASARIO_DEFERRED_DECALS_AFFECT_METALNESS";
            public const string AffectAO = "DRASARIO_DEFERRED_DECALS_AFFECT_AO";
        }

        /// <summary>
        /// LocalKeyword handles are built once against _shader in CreateInternal, so they are not
        /// rebuilt each frame.
        /// </summary>
        public struct LocalKeywords
        {
            public LocalKeyword affectRoughness;
            public LocalKeyword affectMetalness;
            public LocalKeyword affectAO;
        }

        private LocalKeywords _keywords;
        
        private DrasarioSRPProfileMarker _marker;

        public DeferredDecalBlendModule()
        : base((int)DeferredDecalInputs.Size, 0)
        {}

        public override bool IsCreated()
        {
            return ComputeKernel.IsValid(in _kernel) && DrasarioSRPProfileMarker.IsValid(_marker);
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            DrasarioSRPProfileMarker.Create(ref _marker, DecalDebugger.MarkerDeferredDecalBlendName);

            _kernel = ComputeKernel.TryCreate(_shader, DefaultComputeShaderName);

            // The keyword handles are tied to _shader and built only here, so changing the
            // serialized shader takes effect only after the module is recreated.
            _keywords = new LocalKeywords
            {
                affectRoughness = new LocalKeyword(_shader, Keywords.AffectRoughness),
                affectMetalness = new LocalKeyword(_shader, Keywords.AffectMetalness),
                affectAO = new LocalKeyword(_shader, Keywords.AffectAO)
            };

            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            DrasarioSRPProfileMarker.Destroy(ref _marker);

            ComputeKernel.Dispose(ref _kernel);
        }

        protected override bool ExecuteInternal(
            ref ScriptableRenderContext context,
            ref GraphicsCullingParams cullingParams,
            in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs,
            ref GraphicsData[] outputs)
        {
            // The command buffer is the last slot in this module, so it is indexed through the
            // enum rather than as slot zero.
            CommandBufferData commandBufferData = GetCommandBuffer(in moduleParams, in inputs[(int)DeferredDecalInputs.CommandBuffer]);
            CommandBuffer cmdBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);

            if (cmdBuffer == null)
            {
                return false;
            }

            // Every texture must be valid; if any one is missing, the module reports failure and
            // records nothing, not even the profile marker.
            if (!inputs[(int)DeferredDecalInputs.DecalBaseColorRT].valid
                || !inputs[(int)DeferredDecalInputs.DecalNormalRT].valid
                || !inputs[(int)DeferredDecalInputs.DecalMaterialRT].valid
                || !inputs[(int)DeferredDecalInputs.BaseColorRT].valid
                || !inputs[(int)DeferredDecalInputs.NormalRT].valid
                || !inputs[(int)DeferredDecalInputs.MaterialRT].valid)
            {
                return false;
            }

            RenderTextureData RT_DecalBaseColorRT = GetData<RenderTextureData>(in moduleParams, in inputs[(int)DeferredDecalInputs.DecalBaseColorRT]);
            RenderTextureData RT_DecalNormalRT = GetData<RenderTextureData>(in moduleParams, in inputs[(int)DeferredDecalInputs.DecalNormalRT]);
            RenderTextureData RT_DecalMaterialRT = GetData<RenderTextureData>(in moduleParams, in inputs[(int)DeferredDecalInputs.DecalMaterialRT]);
            RenderTextureData RT_BaseColorRT = GetData<RenderTextureData>(in moduleParams, in inputs[(int)DeferredDecalInputs.BaseColorRT]);
            RenderTextureData RT_NormalRT = GetData<RenderTextureData>(in moduleParams, in inputs[(int)DeferredDecalInputs.NormalRT]);
            RenderTextureData RT_MaterialRT = GetData<RenderTextureData>(in moduleParams, in inputs[(int)DeferredDecalInputs.MaterialRT]);

            // The dispatch size comes from the decal base color descriptor scaled by
            // DynamicResolutionScaler, and the other five targets are addressed with that same
            // size.
            Vector2Int size = DynamicResolutionScaler.GetDRSSize(RT_DecalBaseColorRT.Descriptor);
            // The scaled size is also turned into a texel-size vector for the shader, so texel
            // math follows the scaled resolution rather than the full one.
            Vector4 drsTexelSize = size.GetTextureTexelSize();

            DrasarioSRPProfileMarker.Begin(ref _marker, cmdBuffer);

            // These flags are read on every execute, so a change to the pipeline asset takes
            // effect on the next frame without recreating the module.
            bool affectRoughness = GraphicsQuality.renderPipelineAsset.IsRoughnessDecalBlendAffected();
            bool affectMetalness = GraphicsQuality.renderPipelineAsset.IsMetalnessDecalBlendAffected();
            bool affectAO = GraphicsQuality.renderPipelineAsset.IsAODecalBlendAffected();

            // Keywords are recorded into the command buffer ahead of the dispatch, so the variant
            // used by this dispatch matches the current flags.
            cmdBuffer.SetKeyword(_shader, _keywords.affectRoughness, affectRoughness);
            cmdBuffer.SetKeyword(_shader, _keywords.affectMetalness, affectMetalness);
            cmdBuffer.SetKeyword(_shader, _keywords.affectAO, affectAO);
            
            // Bind input textures
		    _kernel.SetComputeTextureParam(cmdBuffer, Uniforms.DecalBaseColorRTProperty, RT_DecalBaseColorRT.RenderTargetID);
		    // Decal targets are bound as read inputs under the Uniforms ids.
		    _kernel.SetComputeTextureParam(cmdBuffer, Uniforms.DecalNormalRTProperty, RT_DecalNormalRT.RenderTargetID);
		    _kernel.SetComputeTextureParam(cmdBuffer, Uniforms.DecalMaterialRTProperty, RT_DecalMaterialRT.RenderTargetID);

		    // Bind output texture
		    _kernel.SetComputeTextureParam(cmdBuffer, Uniforms.RWBaseColorRTProperty, RT_BaseColorRT.RenderTargetID);
		    // The G-buffer targets are bound under RW names, and the kernel updates them in place.
		    _kernel.SetComputeTextureParam(cmdBuffer, Uniforms.RWNormalRTProperty, RT_NormalRT.RenderTargetID);
		    _kernel.SetComputeTextureParam(cmdBuffer, Uniforms.RWMaterialRTProperty, RT_MaterialRT.RenderTargetID);

            cmdBuffer.SetComputeVectorParam(_kernel.ComputeShader, Uniforms.TexelSizeProperty, drsTexelSize);
            // One dispatch covers the scaled width and height, and CeilDispatch receives the pixel
            // size directly.
            _kernel.CeilDispatch(cmdBuffer, size);

            DrasarioSRPProfileMarker.End(ref _marker, cmdBuffer);

            return true;
        }

        protected override void GetInputTypesInternal(
            ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions,
            ref int count)
        {
            // Six render textures come first, matching DecalBaseColorRT through MaterialRT in
            // DeferredDecalInputs order.
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            // As in the other modules, the command buffer slot is flagged true while the render
            // textures are flagged false.
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {}
    }
}

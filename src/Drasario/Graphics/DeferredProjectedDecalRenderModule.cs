/*
 * Draws projected decal renderers straight into the G-buffer. Execution builds a renderer list of
 * objects whose shader pass carries the DeferredProjectedDecal tag. It then opens a native render
 * pass whose three color attachments are the base color, normal and material targets, with scene
 * depth supplied as a global texture rather than as an attachment. The attachment and subpass
 * arrays are allocated once in CreateInternal, refilled on every execute and disposed in
 * DestroyInternal.
 */
using System.IO;

using Unity.Collections;

using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Serialization;
using RendererUtils = UnityEngine.Rendering.RendererUtils;


namespace Drasario.Graphics
{
    public class DeferredProjectedDecalRenderModule : IGraphicsModule
    {
        /// <summary>
        /// Input slots, in the order GetInputTypesInternal lists them.
        /// </summary>
        private enum DecalSRPInputs
        {
            CommandBuffer,
            /// <summary>
            /// Scene depth, which decal shaders read through _DecalDepthTexture; it is not attached
            /// to the pass.
            /// </summary>
            DepthBW,
            BaseColorRT,
            NormalRT,
            MaterialRT,
            /// <summary>
            /// Not a slot; its value, 5, is the input count given to the base constructor.
            /// </summary>
            Size
        }

        private static readonly string Identifier = "Draw/Deferred Projected Decals Render";

        private static readonly string _ShaderTag = "DeferredProjectedDecal";

        private ShaderTagId _shaderTagId;

        /// <summary>
        /// Persistent arrays of three attachments and one subpass, reused every frame so no native
        /// allocation happens per frame; DestroyInternal must dispose them.
        /// </summary>
        private NativeArray<AttachmentDescriptor> _renderPassAttachments;
        private NativeArray<SubPassDescriptor> _subPassAttachments;
        private AttachmentIndexArray _subPassIndexArray;

        private DrasarioSRPProfileMarker _marker;

        private static class Uniforms
        {
            public static readonly int BaseColorRTProperty = Shader.PropertyToID("_BaseColorRT");
		    public static readonly int NormalRTProperty = Shader.PropertyToID("_NormalRT");
		    public static readonly int MaterialRTProperty = Shader.PropertyToID("_MaterialRT");

            public static readonly int DepthTextureProperty = Shader.PropertyToID("_DepthTexture");
            public static readonly int DecalDepthTextureProperty = Shader.PropertyToID("_DecalDepthTexture");
        }

        public DeferredProjectedDecalRenderModule()
        : base((int)DecalSRPInputs.Size, 0)
        {}

        public override bool IsCreated()
        {
            return DrasarioSRPProfileMarker.IsValid(_marker);
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            DrasarioSRPProfileMarker.Create(ref _marker, DecalDebugger.MarkerDeferredProjectedDecalRenderName);

            // Built once from the tag string and reused for each renderer list.
            _shaderTagId = new ShaderTagId(_ShaderTag);
            
            _renderPassAttachments = new NativeArray<AttachmentDescriptor>(3, Allocator.Persistent);
            _subPassAttachments = new NativeArray<SubPassDescriptor>(1, Allocator.Persistent);
            // Three output slots, one for each color attachment of the single subpass.
            _subPassIndexArray = new AttachmentIndexArray(3);

            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            GraphicsHelper.DisposeNativeArray(ref _renderPassAttachments);
            GraphicsHelper.DisposeNativeArray(ref _subPassAttachments);

            _subPassIndexArray = default;

            DrasarioSRPProfileMarker.Destroy(ref _marker);
        }

        protected override bool ExecuteInternal(
            ref ScriptableRenderContext context,
            ref GraphicsCullingParams cullingParams,
            in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs,
            ref GraphicsData[] outputs)
        {
            CommandBufferData commandBufferData = GetCommandBuffer(in moduleParams, in inputs[(int)DecalSRPInputs.CommandBuffer]);
            CommandBuffer cmdBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);

            if (cmdBuffer == null)
            {
                return false;
            }

            // Depth and all three G-buffer targets must be valid; otherwise failure is returned
            // before any marker or sample is recorded.
            if (!inputs[(int)DecalSRPInputs.DepthBW].valid
                || !inputs[(int)DecalSRPInputs.BaseColorRT].valid
                || !inputs[(int)DecalSRPInputs.NormalRT].valid
                || !inputs[(int)DecalSRPInputs.MaterialRT].valid)
            {
                return false;
            }

            RenderTextureData rt_DepthBW = GetData<RenderTextureData>(in moduleParams, in inputs[(int)DecalSRPInputs.DepthBW]);
            RenderTextureData rt_BaseColorRT = GetData<RenderTextureData>(in moduleParams, in inputs[(int)DecalSRPInputs.BaseColorRT]);
            RenderTextureData rt_NormalRT = GetData<RenderTextureData>(in moduleParams, in inputs[(int)DecalSRPInputs.NormalRT]);
            RenderTextureData rt_MaterialRT = GetData<RenderTextureData>(in moduleParams, in inputs[(int)DecalSRPInputs.MaterialRT]);

            DrasarioSRPProfileMarker.Begin(ref _marker, cmdBuffer);
            cmdBuffer.BeginSample("Render");

                // Matches every render queue with opaque sorting and requests no per-object data;
                // int.MaxValue sets layer bits 0 to 30 and leaves bit 31 clear.
                var rendererListDesc = new RendererUtils.RendererListDesc(_shaderTagId, cullingParams.srpCullingResults, moduleParams.camera)
                {
                    renderQueueRange = RenderQueueRange.all,
                    layerMask = int.MaxValue,
                    excludeObjectMotionVectors = false,
                    sortingCriteria = SortingCriteria.CommonOpaque,
                    rendererConfiguration = PerObjectData.None
                };

                // Uses srpCullingResults from the culling parameters, so culling must already have
                // filled them before this module executes.
                var rendererList = context.CreateRendererList(rendererListDesc);

                // BaseColorRT
                var attachDesc = new AttachmentDescriptor(rt_BaseColorRT.Descriptor.colorFormat);

                // Load and store are both enabled, so decals blend over the existing G-buffer
                // contents and the result survives the pass.
                attachDesc.ConfigureTarget(rt_BaseColorRT.RenderTargetID, true, true);
                _renderPassAttachments[0] = attachDesc;

                // NormalRT
                attachDesc = new AttachmentDescriptor(rt_NormalRT.Descriptor.colorFormat);
                attachDesc.ConfigureTarget(rt_NormalRT.RenderTargetID, true, true);
                _renderPassAttachments[1] = attachDesc;

                // MaterialRT
                attachDesc = new AttachmentDescriptor(rt_MaterialRT.Descriptor.colorFormat);
                attachDesc.ConfigureTarget(rt_MaterialRT.RenderTargetID, true, true);
                _renderPassAttachments[2] = attachDesc;

                // subpass attachments setup
                SubPassDescriptor subPassDesc = new SubPassDescriptor();
                // colorOutputs entries are attachment indices, so SV_Target 0, 1 and 2 of the
                // decal shaders write base color, normal and material in that order.
                subPassDesc.colorOutputs = _subPassIndexArray;
                subPassDesc.colorOutputs[0] = 0;
                subPassDesc.colorOutputs[1] = 1;
                subPassDesc.colorOutputs[2] = 2;
                _subPassAttachments[0] = subPassDesc;

                // The pass size comes from the base color descriptor, with one sample and a depth
                // attachment index of -1, meaning the pass has no depth attachment.
                cmdBuffer.BeginRenderPass(
                    rt_BaseColorRT.Descriptor.width,
                    rt_BaseColorRT.Descriptor.height,
                    1,
                    _renderPassAttachments,
                    -1,
                    _subPassAttachments);

                // Set inside the pass and before the draw, so every decal drawn by the list can
                // sample scene depth.
                cmdBuffer.SetGlobalTexture(Uniforms.DecalDepthTextureProperty, rt_DepthBW.RenderTargetID);
                cmdBuffer.DrawRendererList(rendererList);
                // The pass must be closed before the outer Render sample ends, so that the begin
                // and end pairs nest.
                cmdBuffer.EndRenderPass();

            cmdBuffer.EndSample("Render");
            DrasarioSRPProfileMarker.End(ref _marker, cmdBuffer);

            return true;
        }

        protected override void GetInputTypesInternal(
            ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions,
            ref int count)
        {
            // The command buffer comes first, then four render textures in DecalSRPInputs order
            // from DepthBW to MaterialRT.
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
        }

        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {}
    }
}

/*
 * Draws soft particles into a scaled offscreen texture and then blends that texture into the
 * source color target. Inputs are a color texture, a depth texture and a command buffer, in that
 * index order. The only output is the color input passed through. CreateInternal builds the blend
 * material, blit mesh, tag id and persistent single-element native arrays, and subscribes to
 * quality changes; DestroyInternal undoes each of these. ExecuteInternal falls back to
 * ByPassInternal when quality is off or the renderer list is not populated.
 */
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RendererUtils;

using Drasario.Common;
using Drasario.Graphics.Quality;

using static Unity.Mathematics.math;

namespace Drasario.Graphics.PostProcessing
{
    public class ParticlesRenderModule : IGraphicsModule
    {
        /// <summary>
        /// Also passed as the owner name to RenderTextureAllocator, so the temporary texture's get
        /// and release calls must use the same value.
        /// </summary>
        public static readonly string Identifier = "Draw/Particles";

        /// <summary>
        /// Shader property IDs computed once. The two drasario_ globals are set on the command
        /// buffer on every run that draws particles.
        /// </summary>
        public static class Uniforms
        {
            public static readonly int DepthRenderTarget = Shader.PropertyToID("_CameraDepthBuffer");
            public static readonly int ParticleRenderTarget = Shader.PropertyToID("_ParticleTexture");
            
            public static readonly int GlobalParticlesMipBias = Shader.PropertyToID("drasario_GlobalParticlesMipBias");
            public static readonly int GlobalParticlesResolutionScale = Shader.PropertyToID("drasario_GlobalParticlesResolutionScale");
        }
        
        [SerializeField] 
        private Shader _blendShader;

        /// <summary>
        /// Becomes _shaderTagId in CreateInternal; only shader passes carrying this tag go into the
        /// renderer list.
        /// </summary>
        [SerializeField] 
        private string _shaderTag = "SoftParticles";

        /// <summary>
        /// Defaults to every bit. ExecuteInternal casts it to int, so uint.MaxValue becomes -1,
        /// which still selects all layers.
        /// </summary>
        [SerializeField] 
        private uint _layerMask = uint.MaxValue;
        
        private Material _blendMaterial;
        private Mesh _blitMesh;
        
        private ShaderTagId _shaderTagId;
        private ParticlesQuality _quality;

        /// <summary>
        /// Single-element list reused every frame because PrepareRendererListsAsync takes a list.
        /// </summary>
        private System.Collections.Generic.List<RendererList> _rendererLists;
        
        /// <summary>
        /// These three are length one, allocated once in CreateInternal and reused by
        /// BeginRenderPass each frame; the first two are freed in DestroyInternal.
        /// </summary>
        private NativeArray<AttachmentDescriptor> _renderPassAttachments;
        private NativeArray<SubPassDescriptor> _subPassAttachments;
        private AttachmentIndexArray _subPassIndexArray;

        /// <summary>
        /// The base arguments 3 and 1 match the three inputs and the one output declared at the
        /// bottom of the class.
        /// </summary>
        private ParticlesRenderModule() : base(3, 1) { }

        /// <summary>
        /// Only the blend material is checked, and CreateInternal assigns it first.
        /// </summary>
        public override bool IsCreated()
        { 
            if (_blendMaterial == null) return false;

            return true; 
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            _blendMaterial = new Material(_blendShader);
            _blitMesh = GraphicsHelper.GetBlitMesh();

            _shaderTagId = new ShaderTagId(_shaderTag);
            _rendererLists = new(1) { RendererList.nullRendererList };

            _renderPassAttachments = new(1, Allocator.Persistent);
            _subPassAttachments = new(1, Allocator.Persistent);
            _subPassIndexArray = new(1);

            // Subscribing and then calling the handler once fills _quality right away, without
            // waiting for the first quality change.
            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
            OnQualityChanged();

            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
            _quality = null;

            _blendMaterial = null;
            _blitMesh = null;
            _rendererLists = null;

            GraphicsHelper.DisposeNativeArray(ref _renderPassAttachments);
            GraphicsHelper.DisposeNativeArray(ref _subPassAttachments);
            _subPassIndexArray = default;
        }

        private void OnQualityChanged()
        {
            _quality = GraphicsQuality.GetQuality<ParticlesQuality>();
        }

        /// <summary>
        /// Log base 2 of the resolution scale; for example, 1 gives 0, 0.5 gives -1 and 0.25 gives
        /// -2.
        /// </summary>
        public static float CalculateMipBias(float ratio)
        {
            return log2(ratio);
        }

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // Only the color and depth inputs are checked here. A missing command buffer is caught
            // by the null test that follows.
            if (!inputs[0].valid || !inputs[1].valid || _blendShader == null)
            {
                return false;
            }
            
            RenderTextureData srcData = GetData<RenderTextureData>(moduleParams, inputs[0]);
            RenderTextureData depthBufferData = GetData<RenderTextureData>(moduleParams, inputs[1]);
            CommandBufferData commandBufferData = GetCommandBuffer(moduleParams, inputs[2]);

            UnityEngine.Rendering.CommandBuffer commandBuffer = CommandBufferDataPool.GetCommandBuffer(commandBufferDataPool, commandBufferData);

            if (commandBuffer == null)
            {
                return false;
            }

            // With no quality asset loaded or the feature disabled, the color passes through
            // unchanged.
            if (_quality == null || !_quality.Enabled)
            {
                return ByPassInternal(ref context, commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            }
            
            // Sorts back to front within each render queue. PerObjectData.None requests no
            // per-object data for these draws.
            RendererListDesc rendererListDesc = new RendererListDesc(_shaderTagId, cullingParams.srpCullingResults, moduleParams.camera)
            {
                renderQueueRange = RenderQueueRange.all,
                layerMask = (int)_layerMask,
                excludeObjectMotionVectors = false,
                sortingCriteria = SortingCriteria.RenderQueue | SortingCriteria.BackToFront | SortingCriteria.OptimizeStateChanges,
                rendererConfiguration = PerObjectData.None,
            };

            RendererList rendererList = context.CreateRendererList(rendererListDesc);
            _rendererLists[0] = rendererList;
                
            // After the async prepare, the loop keeps polling and blocks the calling thread until
            // the list leaves the processing state.
            context.PrepareRendererListsAsync(_rendererLists);

            RendererListStatus listStatus;
            do
            {
                listStatus = context.QueryRendererListStatus(rendererList);
            } 
            while (listStatus == RendererListStatus.kRendererListProcessing);
                
            // Bypasses before any command is recorded, so no profiler sample or temporary texture
            // is left open.
            if (listStatus != RendererListStatus.kRendererListPopulated)
            {
                return ByPassInternal(ref context, commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            }

            commandBuffer.BeginSample("Soft Particles");

            var srcDescriptor = srcData.Descriptor;
            int width = srcDescriptor.width;
            int height = srcDescriptor.height;
            var format = srcDescriptor.colorFormat;

            // For example, 1920x1080 at scale 0.5 gives 960x540, and the resolution-scale global
            // becomes 1920/960 = 2.
            int particleWidth = Mathf.RoundToInt(width * _quality.ResolutionScale);
            int particleHeight = Mathf.RoundToInt(height * _quality.ResolutionScale);
            // Bilinear is used only when it is enabled and the size actually differs, so scale 1
            // always samples with point filtering.
            var particleFilterMode = _quality.UseBilinearFiltering && (particleWidth != width || particleHeight != height) ? FilterMode.Bilinear : FilterMode.Point;
            // RGB111110Float has no alpha channel, so ARGBHalf replaces it; every other source
            // format is kept.
            var particleFormat = format == RenderTextureFormat.RGB111110Float ? RenderTextureFormat.ARGBHalf : format;
            // Under XR, dimension, slice count and VR usage follow the XR render target, so each
            // eye gets its own slice.
            var particleDescriptor = new RenderTextureDescriptor(particleWidth, particleHeight, particleFormat)
            {
                dimension = moduleParams.xrPass.enabled ? moduleParams.xrPass.renderTargetDesc.dimension : TextureDimension.Tex2D,
                volumeDepth = moduleParams.xrPass.enabled ? moduleParams.xrPass.renderTargetDesc.volumeDepth : 1,
                vrUsage = moduleParams.xrPass.enabled ? moduleParams.xrPass.renderTargetDesc.vrUsage : VRTextureUsage.None,
                useDynamicScale = srcDescriptor.useDynamicScale
            };
            
            RenderTextureAllocator.GetTemporaryRT(commandBuffer, Identifier, Uniforms.ParticleRenderTarget, particleDescriptor, particleFilterMode);
            // Depth slice -1 binds all slices, which XR array targets need.
            RenderTargetIdentifier particleRenderTexture = new RenderTargetIdentifier(Uniforms.ParticleRenderTarget, 0, CubemapFace.Unknown, -1);

            float mipBias = CalculateMipBias(_quality.ResolutionScale);
            commandBuffer.SetGlobalFloat(Uniforms.GlobalParticlesMipBias, mipBias);
            commandBuffer.SetGlobalFloat(Uniforms.GlobalParticlesResolutionScale, width / (float)particleWidth);
            
            //Draw particle mask.
            commandBuffer.SetRenderTarget(particleRenderTexture);
            // Clears color and depth to transparent black, so texels with no particle stay at zero
            // alpha.
            commandBuffer.ClearRenderTarget(true, true, new Color(0f, 0f, 0f, 0f)); 
            commandBuffer.SetGlobalTexture(Uniforms.DepthRenderTarget, depthBufferData.NameID);
            
            commandBuffer.SetRenderTarget(particleRenderTexture);
            commandBuffer.DrawRendererList(rendererList);
            
            // Loading existing contents and storing results keeps the source image, so the blend
            // draws over it instead of replacing it.
            AttachmentDescriptor attachment = new AttachmentDescriptor(srcData.Descriptor.colorFormat);
            attachment.ConfigureTarget(srcData.RenderTargetID, true, true);
            _renderPassAttachments[0] = attachment;

            // One subpass that writes attachment 0, the source color.
            SubPassDescriptor subPass = new SubPassDescriptor();
            subPass.colorOutputs = _subPassIndexArray;
            subPass.colorOutputs[0] = 0;
            _subPassAttachments[0] = subPass;
            
            // The pass covers the full source size, not the particle size, with one sample and no
            // depth attachment (-1).
            commandBuffer.BeginRenderPass(srcData.Descriptor.width, srcData.Descriptor.height, 1, _renderPassAttachments, -1, _subPassAttachments);
            commandBuffer.SetGlobalTexture(Uniforms.ParticleRenderTarget, particleRenderTexture);
            commandBuffer.DrawMesh(_blitMesh, Matrix4x4.identity, _blendMaterial);
            commandBuffer.EndRenderPass();

            // Released only after the blend draw is recorded, using the same owner Identifier as
            // GetTemporaryRT.
            RenderTextureAllocator.ReleaseTemporaryRT(commandBuffer, Identifier, Uniforms.ParticleRenderTarget);
            commandBuffer.EndSample("Soft Particles");

            // The source is blended in place, so the output is the preserved color input.
            outputs[0] = GraphicsData.Preserve(ref inputs[0]);
            return true;
        }

        /// <summary>
        /// Returns true so later modules still receive the unchanged color input.
        /// </summary>
        protected override bool ByPassInternal(ref ScriptableRenderContext context, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            outputs[0] = GraphicsData.Preserve(ref inputs[0]);
            return true;
        }

        /// <summary>
        /// The order here fixes the input indices that ExecuteInternal reads: color at 0, depth at
        /// 1, command buffer at 2.
        /// </summary>
        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
        }
    }
}

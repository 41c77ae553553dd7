/*
 * Presents a rendered color texture to the camera's final target, which is the backbuffer or the
 * XR pass render target, and can then draw depth into that same target. Without sharpening, one
 * full-screen mesh draw with the color blit material samples the source into the camera's pixel
 * rectangle. With sharpening, a compute kernel receives CAS constants built by ffxCasSetup. It
 * writes either straight into the backbuffer or into a temporary texture, and the temporary
 * texture is then blitted to the target. When camera accumulation is on, the temporary result is
 * first blended into a float history texture by a lazily created kernel. Materials, the mesh and
 * kernels are created together in CreateInternal and released in DestroyInternal.
 */
using UnityEngine;
using Unity.Mathematics;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;
using Drasario.Graphics.PostProcessing;
using Object = UnityEngine.Object;

namespace Drasario.Graphics
{
    public class GCU3PresentToScreenModule : IGraphicsModule
    {
        static readonly string Identifier = "GCU3/GCU3 Present To Screen";

        /// <summary>
        /// Property IDs shared by the blit materials and both compute shaders; ColorTextureProperty
        /// is bound both as a global texture for the mesh draws and as a kernel input.
        /// </summary>
        public static class Uniforms 
        {
            public static readonly int DepthTextureProperty = Shader.PropertyToID("_DepthTexture");
            public static readonly int ColorTextureProperty = Shader.PropertyToID("_SourceTexture");
            public static readonly int OutputColorProperty = Shader.PropertyToID("_OutputColor");
            public static readonly int Const0Property = Shader.PropertyToID("_Const0");
            public static readonly int Const1Property = Shader.PropertyToID("_Const1");
            public static readonly int ViewportRectProperty = Shader.PropertyToID("_ViewportRect");
            public static readonly int TmpSharpeningTex = Shader.PropertyToID("_TmpSharpeningTex");
            public static readonly int FrameIndexProperty = Shader.PropertyToID("_AccumulationFrameIndex");
        }

        static class LocalKeywordNames
        {
            public static readonly string SHARPEN_ONLY = "SHARPEN_ONLY";
            public static readonly string SRGB_OUTPUT = "SRGB_OUTPUT";
        }

        public static class HistoryTexture
        {
            /// <summary>
            /// History key under which the camera stores the float accumulation texture; it is
            /// passed to UpdateHistoryTexture in ExecuteInternal.
            /// </summary>
            public static readonly int CameraAccumulation = "CameraAccumulation".GetHashCode();
        }

        /// <summary>
        /// Keyword handles created against _computeShader and toggled on the command buffer for
        /// each sharpening dispatch.
        /// </summary>
        struct LocalKeywords
        {
            public LocalKeyword SharpenOnly;
            public LocalKeyword SRGBOutput;
        }

        /// <summary>
        /// Selects the compute sharpening path over the plain material blit. IsCreated and
        /// CreateInternal only require the sharpening kernel when this is set.
        /// </summary>
        [SerializeField]
        bool _useSharpeningComputeShader;
        /// <summary>
        /// Clamped to 0..1 by ffxCasSetup; 0 gives a remapped value of -1/8 and 1 gives -1/5.
        /// </summary>
        [SerializeField]
        float _sharpness = 1.0f;
        [SerializeField]
        string _kernelName = "BlitColor";
        [SerializeField]
        ComputeShader _computeShader;

        [SerializeField]
        Shader _colorBlitShader;
        [SerializeField]
        int _colorShaderPass;

        /// <summary>
        /// When set, depth is drawn only if GCU3UIDepthManager.ShouldDrawUIDepth is true; when
        /// clear, depth is drawn whenever the depth input and material exist.
        /// </summary>
        [SerializeField]
        bool _onlyBlitDepthWhenGizmos;
        [SerializeField]
        Shader _depthBlitShader;
        [SerializeField]
        int _depthShaderPass;

        [SerializeField]
        ComputeShader _accumulationComputeShader;
        [SerializeField]
        string _accumulationKernelName = "Accumulate";

        ComputeKernel _kernel;
        ComputeKernel _accumulationKernel;
        LocalKeywords _localKeywords;

        Material _colorBlitMaterial;
        Material _depthBlitMaterial;
        Mesh _blitMesh;

        /// <summary>
        /// Declares three inputs and no outputs, matching the three descriptions added in
        /// GetInputTypesInternal.
        /// </summary>
        GCU3PresentToScreenModule()
            : base(
                inputCount: 3,
                outputCount: 0) { }

        /// <summary>
        /// The depth material is required only when a depth shader is assigned, and the sharpening
        /// kernel only when sharpening is enabled. The accumulation kernel is not checked because
        /// LazyInitCameraAccumulation can create it on demand.
        /// </summary>
        public override bool IsCreated()
        {
            if (_blitMesh == null ||
                _colorBlitMaterial == null ||
                (_depthBlitShader != null && _depthBlitMaterial == null) ||
                (_useSharpeningComputeShader && !ComputeKernel.IsValid(_kernel)))
                return false;

            return true;
        }

        /// <summary>
        /// Always reports success; whether every resource came into existence is judged afterwards
        /// by IsCreated.
        /// </summary>
        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            _colorBlitMaterial = new Material(_colorBlitShader);

            if (_depthBlitShader != null)
            {
                _depthBlitMaterial = new Material(_depthBlitShader);
            }

            _blitMesh = GraphicsHelper.GetBlitMesh(true);

            if (_useSharpeningComputeShader)
            {
                _kernel = ComputeKernel.TryCreate(_computeShader, _kernelName);
            }

            // The keyword handles are built from the sharpening compute shader, and the dispatch
            // in ExecuteInternal sets them on that same shader.
            _localKeywords = new LocalKeywords()
            {
                SharpenOnly = new LocalKeyword(_computeShader, LocalKeywordNames.SHARPEN_ONLY),
                SRGBOutput = new LocalKeyword(_computeShader, LocalKeywordNames.SRGB_OUTPUT),
            };

            _accumulationKernel = ComputeKernel.TryCreate(_accumulationComputeShader, _accumulationKernelName);

            return true;
        }

        /// <summary>
        /// Materials created with new Material are destroyed here. The blit mesh reference is only
        /// cleared and is not destroyed.
        /// </summary>
        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            if (_colorBlitMaterial != null)
            {
                Object.DestroyImmediate(_colorBlitMaterial);
                _colorBlitMaterial = null;
            }

            if (_depthBlitMaterial != null)
            {
                Object.DestroyImmediate(_depthBlitMaterial);
                _depthBlitMaterial = null;
            }

            _blitMesh = null;

            if (ComputeKernel.IsValid(_kernel))
            {
                ComputeKernel.Dispose(ref _kernel);
            }

            if (ComputeKernel.IsValid(_accumulationKernel))
            {
                ComputeKernel.Dispose(ref _accumulationKernel);
            }
        }

        protected override bool ExecuteInternal(
            ref ScriptableRenderContext context,
            ref GraphicsCullingParams cullingParams, 
            in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs,
            ref GraphicsData[] outputs)
        {
            // The color input is mandatory; without it nothing is recorded and the module reports
            // failure.
            if (!inputs[0].valid) 
                return false;

            var cbufferData = GetCommandBuffer(moduleParams, inputs[2]);
            var cbuffer = CommandBufferDataPool.GetCommandBuffer(commandBufferDataPool, cbufferData);
            if (cbuffer == null)
                return false;

            // NOTE: We do not support dynamic resolution.
            RenderTextureData colorTextureData = GetData<RenderTextureData>(moduleParams, inputs[0]);
            // Dynamic-resolution sources are rejected before BeginSample, so no profiler sample is
            // left open on this return.
            if (colorTextureData.Descriptor.useDynamicScale)
                return false;

            cbuffer.BeginSample("GCU3 Present To Screen");

            bool xrEnabled = moduleParams.xrPass != null && moduleParams.xrPass.enabled;

            bool cameraAccumulationEnabled = moduleParams.srpCamera.AccumulationEnabled;

            // The scissor rectangle in target pixels is where every draw and dispatch writes. For
            // XR, the camera's normalized rect is mapped into the pass viewport: camera rect
            // (0,0,0.5,1) on a viewport at (0,0) of 2000x2000 gives x 0, width 1000 and height
            // 2000.
            Rect scissorsRect = moduleParams.camera.pixelRect;
            if (xrEnabled)
            {
                Rect cameraRect = moduleParams.camera.rect;
                var xrPassViewport = moduleParams.xrPass.GetViewport(0);
                scissorsRect = new Rect(
                    x: cameraRect.x * xrPassViewport.width + xrPassViewport.x,
                    y: cameraRect.y * xrPassViewport.height + xrPassViewport.y,
                    width: cameraRect.width * xrPassViewport.width,
                    height: cameraRect.height * xrPassViewport.height);
            }

            var targetRenderTarget = xrEnabled ? moduleParams.xrPass.renderTarget : moduleParams.backbufferRenderTargetID;
            // True only without XR, without accumulation, and when the backbuffer is an
            // intermediate texture. In that case the sharpening kernel writes the backbuffer
            // directly and no temporary texture or final blit is used.
            bool hardwayRenderDirectlyToBackbuffer = !(xrEnabled || cameraAccumulationEnabled) && moduleParams.backbufferIsIntermediateTexture;

            HistoryRenderTexture historyTextureAccumulation = null;
            int historyIndex = 0;
            if (cameraAccumulationEnabled)
            {
                // Accumulation history is full-precision RGBA at the scissor size with random
                // write enabled, because the accumulation kernel writes it as a UAV.
                var desc = new RenderTextureDescriptor((int)scissorsRect.width, (int)scissorsRect.height, GraphicsFormat.R32G32B32A32_SFloat, 0);
                desc.enableRandomWrite = true;
                historyTextureAccumulation = moduleParams.srpCamera.UpdateHistoryTexture(HistoryTexture.CameraAccumulation, desc, out historyIndex);
            }

            if (!_useSharpeningComputeShader)
            {
                // The plain path binds the source globally and draws the blit mesh over the
                // scissor rectangle of the target.
                cbuffer.SetGlobalTexture(Uniforms.ColorTextureProperty, colorTextureData.RenderTargetID);

                cbuffer.SetRenderTarget(targetRenderTarget);
                cbuffer.SetViewport(scissorsRect);
                cbuffer.DrawMesh(_blitMesh, Matrix4x4.identity, _colorBlitMaterial, 0, _colorShaderPass);
            }
            else
            {
                var inputSize = new Vector2Int(colorTextureData.Descriptor.width, colorTextureData.Descriptor.height);
                var outputSize = new Vector2Int((int)scissorsRect.width, (int)scissorsRect.height);
                uint4 const0 = new uint4();
                uint4 const1 = new uint4();

                // CAS constants depend on the source size versus the scissor size, so they are
                // rebuilt for each execution.
                ffxCasSetup(ref const0, ref const1, _sharpness,
                    inputSize.x, inputSize.y, outputSize.x, outputSize.y);

                RenderTargetIdentifier outputTarget;
                GraphicsFormat outputTargetFormat;
                if (hardwayRenderDirectlyToBackbuffer)
                {
                    outputTarget = moduleParams.backbufferRenderTargetID;
                    outputTargetFormat = moduleParams.backbufferGraphicsFormat;
                }
                else
                {
                    // The temporary target defaults to half-float when HDR output is active and to
                    // 8-bit sRGB otherwise. A camera target texture overrides both, so the kernel
                    // writes in the format the final blit will read.
                    outputTargetFormat = HDROutputUtility.IsHDROutputAvailableAndEnabled ? GraphicsFormat.R16G16B16A16_SFloat : GraphicsFormat.R8G8B8A8_SRGB;
                    if (moduleParams.camera.targetTexture != null)
                        outputTargetFormat = moduleParams.camera.targetTexture.graphicsFormat;

                    // Allocate RTs.
                    RenderTextureDescriptor tempDesc = new RenderTextureDescriptor((int)scissorsRect.width, (int)scissorsRect.height, outputTargetFormat, 0);
                    // Random write is needed because the sharpening kernel writes this texture as
                    // a UAV. It is released at the end of the same branch after the final draw has
                    // been queued.
                    tempDesc.enableRandomWrite = true;
                    RenderTextureAllocator.GetTemporaryRT(cbuffer, Identifier, Uniforms.TmpSharpeningTex, tempDesc, false, FilterMode.Trilinear);
                    outputTarget = new RenderTargetIdentifier(Uniforms.TmpSharpeningTex);
                }

                // Setup pass output
                cbuffer.SetRenderTarget(moduleParams.backbufferRenderTargetID);

                // Enable Local Keywords
                cbuffer.SetKeyword(_computeShader, ref _localKeywords.SharpenOnly, inputSize.x == outputSize.x && inputSize.y == outputSize.y);
                // An sRGB output format turns on the kernel's sRGB variant.
                cbuffer.SetKeyword(_computeShader, ref _localKeywords.SRGBOutput, GraphicsFormatUtility.IsSRGBFormat(outputTargetFormat));

                // Set Textures
                _kernel.SetComputeTextureParam(cbuffer, Uniforms.ColorTextureProperty, colorTextureData.RenderTargetID);
                _kernel.SetComputeTextureParam(cbuffer, Uniforms.OutputColorProperty, outputTarget);

                // Setup CAS's Const0 and Const1
                cbuffer.SetComputeVectorParam(_computeShader, Uniforms.Const0Property, new Vector4(const0.x, const0.y, const0.z, const0.w));
                cbuffer.SetComputeVectorParam(_computeShader, Uniforms.Const1Property, new Vector4(const1.x, const1.y, const1.z, const1.w));

                // Set Viewport
                Vector4 viewportRect = hardwayRenderDirectlyToBackbuffer ? new Vector4(scissorsRect.x, scissorsRect.y, outputSize.x, outputSize.y) : new Vector4(0, 0, outputSize.x, outputSize.y);
                cbuffer.SetComputeVectorParam(_computeShader, Uniforms.ViewportRectProperty, viewportRect);
                
                // Dispatch
                _kernel.Dispatch(cbuffer, ((int)scissorsRect.width + 15) >> 4, ((int)scissorsRect.height + 15) >> 4, 1);

                // If rendering is not done in HW and we can only write to random access or SRGB target.
                if (!hardwayRenderDirectlyToBackbuffer)
                {
                    // Handle custom camera accumulation. This will reset the render target to R32G32B32A32_SFloat input,
                    // accumulate and blit to the temporary render target, which in case of specific platforms will convert to back to supported output.
                    if (cameraAccumulationEnabled)
                    {
                        // If the accumulation kernel still cannot be created, accumulation is
                        // skipped for this frame and the sharpened result is presented unchanged.
                        if (LazyInitCameraAccumulation())
                        {
                            int frameIndex = moduleParams.srpCamera.AccumulationFrameIndex;

                            // Setup accumulation pass.
                            _accumulationKernel.SetComputeTextureParam(cbuffer, Uniforms.ColorTextureProperty, outputTarget);
                            // Reads the sharpened temporary texture and blends it into the current
                            // accumulation history texture, using the camera's accumulation frame
                            // index.
                            _accumulationKernel.SetComputeTextureParam(cbuffer, Uniforms.OutputColorProperty, historyTextureAccumulation.current);
                            cbuffer.SetComputeIntParam(_accumulationComputeShader, Uniforms.FrameIndexProperty, frameIndex);

                            _accumulationKernel.CeilDispatch(cbuffer, (int)scissorsRect.width, (int)scissorsRect.height, 1);

                            // Copying the accumulated result back into the temporary texture lets
                            // the one final blit below present either the accumulated or the plain
                            // sharpened image.
                            cbuffer.Blit(historyTextureAccumulation.current, new RenderTargetIdentifier(Uniforms.TmpSharpeningTex));
                        }   
                    }

                    // Perform the final blit operation that will copy rendered data from Unity's color target to the backbuffer.
                    cbuffer.SetGlobalTexture(Uniforms.ColorTextureProperty, new RenderTargetIdentifier(Uniforms.TmpSharpeningTex));

                    cbuffer.SetRenderTarget(targetRenderTarget);
                    cbuffer.SetViewport(scissorsRect);
                    cbuffer.DrawMesh(_blitMesh, Matrix4x4.identity, _colorBlitMaterial, 0, _colorShaderPass);
                
                    // Released only after the draw that samples it has been recorded, because
                    // commands run in the order they are queued.
                    RenderTextureAllocator.ReleaseTemporaryRT(cbuffer, Identifier, Uniforms.TmpSharpeningTex);
                }
            }

            // Depth is drawn either because the gizmo-only restriction is off or because UI depth
            // is requested.
            bool shouldDrawDepth = !_onlyBlitDepthWhenGizmos;
            if (GCU3UIDepthManager.ShouldDrawUIDepth)
                shouldDrawDepth = true;

            // Needs the optional depth input, a depth material (present only when a depth shader
            // was assigned) and the condition above; depth goes to the same target and scissor
            // rectangle as the color.
            if (inputs[1].valid && _depthBlitMaterial != null && shouldDrawDepth)
            {
                RenderTextureData depthTextureData = GetData<RenderTextureData>(moduleParams, inputs[1]);
                cbuffer.SetGlobalTexture(Uniforms.DepthTextureProperty, depthTextureData.RenderTargetID);
                if (xrEnabled)
                {
                    cbuffer.SetRenderTarget(moduleParams.xrPass.renderTarget);
                }
                else
                {
                    cbuffer.SetRenderTarget(moduleParams.backbufferRenderTargetID);
                }

                cbuffer.SetViewport(scissorsRect);
                cbuffer.DrawMesh(_blitMesh, Matrix4x4.identity, _depthBlitMaterial, 0, _depthShaderPass);
            }

            cbuffer.EndSample("GCU3 Present To Screen");
            return true;
        }

        /// <summary>
        /// Creates the accumulation kernel if it is not valid yet and returns whether a valid
        /// kernel now exists, so that DestroyInternal's disposal followed by reuse, or a failed
        /// first creation, can recover.
        /// </summary>
        bool LazyInitCameraAccumulation()
        {
            if (!ComputeKernel.IsValid(_accumulationKernel))
            {
                _accumulationKernel = ComputeKernel.TryCreate(_accumulationComputeShader, _accumulationKernelName);
                return ComputeKernel.IsValid(_accumulationKernel);
            }

            return true;
        }

        /// <summary>
        /// Packs CAS parameters as raw float bits in two uint4 values. const0 holds the
        /// input-to-output scale per axis and a half-texel offset: input 1280 to output 1920 gives
        /// 0.6667 and 0.5*0.6667-0.5 = -0.1667. const1 holds the remapped sharpness, the same value
        /// packed as a half pair, and eight times the horizontal scale. Sharpness 1 gives
        /// lerp(8,5,1)=5, so -0.2.
        /// </summary>
        static void ffxCasSetup(ref uint4 const0, ref uint4 const1, float sharpness, float inputSizeInPixelsX, float inputSizeInPixelsY, float outputSizeInPixelsX, float outputSizeInPixelsY)
        {
            const0[0] = math.asuint(inputSizeInPixelsX * math.rcp(outputSizeInPixelsX));
            const0[1] = math.asuint(inputSizeInPixelsY * math.rcp(outputSizeInPixelsY));
            const0[2] = math.asuint(0.5f * inputSizeInPixelsX * math.rcp(outputSizeInPixelsX) - 0.5f);
            const0[3] = math.asuint(0.5f * inputSizeInPixelsY * math.rcp(outputSizeInPixelsY) - 0.5f);

            // Workaround for AMD CAS sharpness value (which is inverted) to match FSR.
            float sharpnessRemapped = -math.rcp(math.lerp(8, 5, math.saturate(sharpness)));
            float2 sharpnessAddVector = new float2(sharpnessRemapped, 0);
            
            const1[0] = math.asuint(sharpnessRemapped);
            const1[1] = ffxPackHalf2x16(sharpnessAddVector);
            const1[2] = math.asuint(8.0f * inputSizeInPixelsX * math.rcp(outputSizeInPixelsX));
            const1[3] = 0;
        }

        /// <summary>
        /// Puts the half-precision bits of the first component in the low 16 bits and those of the
        /// second component in the high 16 bits; with a second component of 0, the high half is
        /// zero.
        /// </summary>
        static uint ffxPackHalf2x16(float2 x)
        {
            return math.f32tof16(x[0]) + (math.f32tof16(x[1]) << 16);
        }

        /// <summary>
        /// The entry order defines the indices ExecuteInternal reads: 0 color texture, 1 depth
        /// texture, 2 command buffer.
        /// </summary>
        protected override void GetInputTypesInternal(ref Unity.Collections.NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            // render texture
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            // depth texture
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
            // command buffer
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref Unity.Collections.NativeArray<GraphicsDataType> graphicsDataTypes, ref int count) { }
    }
}

using System;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.XR;
using Unity.Mathematics;
using Unity.Collections;

namespace Drasario.Graphics
{
    /// <summary>
    /// Present back buffer to screen and draw scene depth texture for editor and gizmos.
    /// </summary>
    public class PresentToScreenModule : IGraphicsModule
    {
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
        
        private static readonly string Identifier = "RenderTexture/Present To Screen";

        public static class HistoryTexture
        {
            /// <summary>
            /// Key used to look up the per-camera accumulation history texture.
            /// </summary>
            public static readonly int CameraAccumulation = "CameraAccumulation".GetHashCode();
        }
        
        private static class LocalKeywordNames
        {
            public static readonly string SHARPEN_ONLY = "SHARPEN_ONLY";
            public static readonly string SRGB_OUTPUT = "SRGB_OUTPUT";
        }
        // This structure is required to use Set-based API
        private struct LocalKeywords
        {
            /// <summary>
            /// Local keywords are built against the sharpening compute shader and toggled per
            /// dispatch.
            /// </summary>
            public LocalKeyword SharpenOnly;
            public LocalKeyword SRGBOutput;
        }

        [SerializeField]
        private bool _useSharpeningComputeShader = false;
        [SerializeField]
        private ComputeShader _computeShader = null;
        [SerializeField]
        private float _sharpness = 1.0f;
        [SerializeField]
        private string _kernelName = "BlitColor";
        private ComputeKernel _kernel = default;
        private LocalKeywords _localKeywords = default;

        [SerializeField]
        private Shader _colorBlitShader = null;
        [SerializeField]
        private int _colorShaderPass = 0;
        [SerializeField]
        private bool _onlyBlitDepthWhenGizmos = false;
        [SerializeField]
        private Shader _depthBlitShader = null;
        [SerializeField]
        private int _depthShaderPass = 0;

        private Material _colorBlitMaterial = null;
        private Material _depthBlitMaterial = null;
        private Mesh _blitMesh = null;

        [SerializeField]
        private ComputeShader _accumulationComputeShader = null;
        [SerializeField]
        private string _accumulationKernelName = "Accumulate";
        private ComputeKernel _accumulationKernel = default;

        private PresentToScreenModule()
            : base(3, 0)
        {
        }

        public override bool IsCreated()
        {
            // The module counts as created only when the mesh and color material exist, the depth
            // material exists whenever a depth shader is set, and the sharpening kernel is valid
            // whenever sharpening is enabled.
            if (_blitMesh == null || _colorBlitMaterial == null ||
                (_depthBlitShader != null && _depthBlitMaterial == null) ||
                (_useSharpeningComputeShader && !ComputeKernel.IsValid(_kernel)))
            {
                return false;
            }

            return true;
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // The materials created here are owned by this module and destroyed in
            // DestroyInternal.
            _colorBlitMaterial = new Material(_colorBlitShader);
            if (_depthBlitShader != null)
            {
                _depthBlitMaterial = new Material(_depthBlitShader);
            }
            
            // The blit mesh is only dropped on destroy, not destroyed, because this module did not
            // create it.
            _blitMesh = GraphicsHelper.GetBlitMesh(true);
            
            if (_useSharpeningComputeShader)
            {
                _kernel = ComputeKernel.TryCreate(_computeShader, _kernelName);
            }

            _localKeywords = new LocalKeywords(){
                SharpenOnly = new LocalKeyword(_computeShader, LocalKeywordNames.SHARPEN_ONLY),
                SRGBOutput = new LocalKeyword(_computeShader, LocalKeywordNames.SRGB_OUTPUT),
            };

            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            if (_colorBlitMaterial != null)
            {
                UnityEngine.Object.DestroyImmediate(_colorBlitMaterial);
                _colorBlitMaterial = null;
            }

            if (_depthBlitMaterial != null)
            {
                UnityEngine.Object.DestroyImmediate(_depthBlitMaterial);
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

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams,
            in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // The color input at index 0 is required, and nothing is recorded without it.
            if (!inputs[0].valid)
            {
                return false;
            }

            // The command buffer comes from input index 2.
            CommandBufferData commandBufferData = IGraphicsModule.GetCommandBuffer(moduleParams, inputs[2]);
            CommandBuffer cmd = CommandBufferDataPool.GetCommandBuffer(commandBufferDataPool, commandBufferData);
            // Without a command buffer nothing can be recorded, so the step reports failure.
            if (cmd == null)
            {
                return false;
            }
            
            var colorInput = IGraphicsModule.GetData<RenderTextureData>(moduleParams, inputs[0]);
            // Inputs with dynamic scaling are not presented. This return happens before
            // BeginSample, so sampling stays balanced.
            if (colorInput.Descriptor.useDynamicScale)
            {
                return false;
            }
            
            cmd.BeginSample("Present To Screen");

            bool isUsingXRPass = moduleParams.xrPass != null && moduleParams.xrPass.enabled;
            bool isAccumulationEnabled = moduleParams.srpCamera.AccumulationEnabled;
            
            // The viewport is the camera's pixel rect unless XR overrides it below.
            var viewportRect = new Rect(moduleParams.camera.pixelRect.position, moduleParams.camera.pixelRect.size);
            if (isUsingXRPass)
            {
                var normalizedViewport = moduleParams.camera.rect;
                var eyeViewPort = moduleParams.xrPass.GetViewport(0);
                // In XR the camera's normalized rect is mapped into eye 0's viewport. A rect x of
                // 0.5 and width of 0.5 on an eye viewport starting at 0 with width 2000 gives x
                // 1000 and width 1000.
                viewportRect = new Rect(normalizedViewport.x * eyeViewPort.width + eyeViewPort.x,
                    normalizedViewport.y * eyeViewPort.height + eyeViewPort.y, normalizedViewport.width * eyeViewPort.width,
                    normalizedViewport.height * eyeViewPort.height);
            }

            RenderTargetIdentifier renderTarget = isUsingXRPass ? moduleParams.xrPass.renderTarget : moduleParams.backbufferRenderTargetID;
            // The kernel writes straight into the backbuffer only when that backbuffer is an
            // intermediate texture and neither XR nor accumulation is active. Otherwise it writes
            // to a temporary texture that is blitted afterwards.
            bool hasSharpeningPass = (!isUsingXRPass) & (!isAccumulationEnabled) & moduleParams.backbufferIsIntermediateTexture;  
            
            HistoryRenderTexture cameraAccumulationHistoryRT = null;
            if (isAccumulationEnabled)
            {
                // Accumulation history is viewport-sized, 32-bit float per channel, and writable
                // from compute so averaging keeps full precision.
                var descriptor = new RenderTextureDescriptor((int)viewportRect.width, (int)viewportRect.height, GraphicsFormat.R32G32B32A32_SFloat, 0);
                descriptor.enableRandomWrite = true;
                cameraAccumulationHistoryRT = moduleParams.srpCamera.UpdateHistoryTexture(HistoryTexture.CameraAccumulation,
                    descriptor, out _);
            }
            
            if (!_useSharpeningComputeShader)
            {
                // Plain blit path: color is copied to the target with the color material and no
                // compute pass.
                cmd.SetGlobalTexture(Uniforms.ColorTextureProperty, colorInput.RenderTargetID);
                cmd.SetRenderTarget(renderTarget);
                cmd.SetViewport(viewportRect);
                cmd.DrawMesh(_blitMesh, Matrix4x4.identity, _colorBlitMaterial, 0, _colorShaderPass);
            }
            else
            {
                
                var inputSize = new Vector2Int(colorInput.Descriptor.width, colorInput.Descriptor.height);
                var outputSize = new Vector2Int((int)viewportRect.width, (int)viewportRect.height);
                uint4 const0 = uint4.zero;
                uint4 const1 = uint4.zero;
                ffxCasSetup(ref const0, ref const1, _sharpness, inputSize.x, inputSize.y, outputSize.x, outputSize.y);
                
                RenderTargetIdentifier outputColorId;
                GraphicsFormat outputColorFormat;
                if (hasSharpeningPass)
                {
                    outputColorId = moduleParams.backbufferRenderTargetID;
                    outputColorFormat = moduleParams.backbufferGraphicsFormat;
                }
                else
                {
                    // If we are not in URP, backbuffer graphics format will always return graphics format unknown.
                    // This is because the engine's backbuffer does not have color format.
                    // In this case, we use camera's targetTexture ?? R16G16B16A16_SFloat (for HDR) or R8G8B8A8_SRGB (SDR) as outputColorFormat.
                    outputColorFormat = HDROutputUtility.IsHDROutputAvailableAndEnabled
                        ? GraphicsFormat.R16G16B16A16_SFloat
                        : GraphicsFormat.R8G8B8A8_SRGB;
                    // A camera target texture's format takes priority over the HDR/SDR default.
                    if (moduleParams.camera.targetTexture != null)
                    {
                        outputColorFormat = moduleParams.camera.targetTexture.graphicsFormat;
                    }
                    
                    var tmpRTDesc = new RenderTextureDescriptor((int)viewportRect.width,
                        (int)viewportRect.height, outputColorFormat, 0);
                    tmpRTDesc.enableRandomWrite = true;
                    // The temporary texture must allow random writes because the compute kernel
                    // writes it directly.
                    RenderTextureAllocator.GetTemporaryRT(cmd, Identifier,
                        Uniforms.TmpSharpeningTex, tmpRTDesc, false, FilterMode.Trilinear);
                    outputColorId = new RenderTargetIdentifier(Uniforms.TmpSharpeningTex);
                }

                cmd.SetRenderTarget(moduleParams.backbufferRenderTargetID);
                
                // When input and output sizes match, the kernel only sharpens and does not
                // rescale.
                cmd.SetKeyword(_computeShader, ref _localKeywords.SharpenOnly, inputSize.x == outputSize.x && inputSize.y == outputSize.y);
                // The output is written in sRGB when the chosen target format is sRGB.
                cmd.SetKeyword(_computeShader, ref _localKeywords.SRGBOutput,
                    GraphicsFormatUtility.IsSRGBFormat(outputColorFormat));
                
                _kernel.SetComputeTextureParam(cmd, Uniforms.ColorTextureProperty, colorInput.RenderTargetID);
                _kernel.SetComputeTextureParam(cmd, Uniforms.OutputColorProperty, outputColorId);
                cmd.SetComputeVectorParam(_computeShader, Uniforms.Const0Property,
                    new Vector4(const0.x, const0.y, const0.z, const0.w));
                cmd.SetComputeVectorParam(_computeShader, Uniforms.Const1Property,
                    new Vector4(const1.x, const1.y, const1.z, const1.w));
                // Writing directly into the backbuffer needs the viewport origin as an offset. The
                // temporary texture is exactly viewport-sized, so its origin is 0,0.
                var outputScissorRect = hasSharpeningPass ? new Vector4(viewportRect.x, viewportRect.y, outputSize.x, outputSize.y) :
                    new Vector4(0, 0, outputSize.x, outputSize.y);
                cmd.SetComputeVectorParam(_computeShader, Uniforms.ViewportRectProperty, outputScissorRect);
                
                // Thread groups cover 16x16 pixels, and the count is rounded up so partial tiles
                // are still covered. A width of 1920 gives 120 groups and a width of 1921 gives
                // 121.
                _kernel.Dispatch(cmd, (int)(viewportRect.width + 15) >> 4, (int)(viewportRect.height + 15) >> 4, 1);

                // Setup for backbuffer blit
                if (!hasSharpeningPass)
                {
                    if (isAccumulationEnabled)
                    {
                        // If the accumulation kernel cannot be created, averaging is skipped and
                        // the unaveraged sharpened frame is presented.
                        if (LazyInitCameraAccumulation())
                        {
                            int frameIndex = moduleParams.srpCamera.AccumulationFrameIndex;
                            _accumulationKernel.SetComputeTextureParam(cmd, Uniforms.ColorTextureProperty, outputColorId);
                            _accumulationKernel.SetComputeTextureParam(cmd, Uniforms.OutputColorProperty, cameraAccumulationHistoryRT.current);
                            cmd.SetComputeIntParam(_accumulationComputeShader, Uniforms.FrameIndexProperty, frameIndex);
                            _accumulationKernel.CeilDispatch(cmd, (int)viewportRect.width, (int)viewportRect.height, 1);
                            // The averaged history is copied back into the temporary texture so
                            // that the blit below presents the averaged image.
                            cmd.Blit(cameraAccumulationHistoryRT.current, Uniforms.TmpSharpeningTex);
                        }
                    }
                    cmd.SetGlobalTexture(Uniforms.ColorTextureProperty, Uniforms.TmpSharpeningTex);
                    cmd.SetRenderTarget(renderTarget);
                    cmd.SetViewport(viewportRect);
                    cmd.DrawMesh(_blitMesh, Matrix4x4.identity, _colorBlitMaterial, 0, _colorShaderPass);
                    // The temporary texture is released only after the draw that reads it has been
                    // recorded.
                    RenderTextureAllocator.ReleaseTemporaryRT(cmd, Identifier, Uniforms.TmpSharpeningTex);
                }
            }
            
            bool shouldDraw = !_onlyBlitDepthWhenGizmos;
#if UNITY_EDITOR
            shouldDraw |= UnityEditor.Handles.ShouldRenderGizmos();
#endif
            
            // Depth is drawn only when a depth input exists, a depth material was created, and
            // either depth drawing is not limited to gizmos or gizmos are being rendered.
            if ((inputs[1].valid && _depthBlitMaterial != null) & shouldDraw)
            {
                var depthInput = IGraphicsModule.GetData<RenderTextureData>(moduleParams, inputs[1]);
                cmd.SetGlobalTexture(Uniforms.DepthTextureProperty, depthInput.RenderTargetID);
                // Depth is drawn over the same target and viewport that the color was presented
                // to.
                if (isUsingXRPass)
                {
                    cmd.SetRenderTarget(moduleParams.xrPass.renderTarget);
                }
                else
                {
                    cmd.SetRenderTarget(moduleParams.backbufferRenderTargetID);
                }

                cmd.SetViewport(viewportRect);
                cmd.DrawMesh(_blitMesh, Matrix4x4.identity, _depthBlitMaterial, 0, _depthShaderPass);
            }
            
            cmd.EndSample("Present To Screen");
            return true;
        }

        /// <summary>
        /// The accumulation kernel is created on the first frame that needs it and retried on each
        /// later frame until creation succeeds.
        /// </summary>
        private bool LazyInitCameraAccumulation()
        {
            if (!ComputeKernel.IsValid(_accumulationKernel))
            {
                _accumulationKernel = ComputeKernel.TryCreate(_accumulationComputeShader, _accumulationKernelName);
                return ComputeKernel.IsValid(_accumulationKernel);
            }

            return true;
        }

        /// <summary>
        /// The order defines the input indices used in ExecuteInternal: 0 is color, 1 is depth and
        /// 2 is the command buffer.
        /// </summary>
        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            // No output yet.
        }

        private static void ffxCasSetup(ref uint4 const0, ref uint4 const1, float sharpness, 
            float inputSizeInPixelsX, float inputSizeInPixelsY, float outputSizeInPixelsX, float outputSizeInPixelsY)
        {
            // Scaling ratio and half-pixel offset between input and output
            const0[0] = math.asuint(inputSizeInPixelsX * math.rcp(outputSizeInPixelsX));
            const0[1] = math.asuint(inputSizeInPixelsY * math.rcp(outputSizeInPixelsY));
            // Half-pixel offset that maps output pixel centres onto input pixel centres. For 1280
            // input and 1920 output the ratio is about 0.667 and the offset is 0.5 * 0.667 - 0.5,
            // about -0.167.
            const0[2] = math.asuint(0.5f * inputSizeInPixelsX * math.rcp(outputSizeInPixelsX) - 0.5f);
            const0[3] = math.asuint(0.5f * inputSizeInPixelsY * math.rcp(outputSizeInPixelsY) - 0.5f);

            // Sharpening amount
            float sharpnessAmount = -math.rcp(math.lerp(8.0f, 5.0f, math.saturate(sharpness)));
            float2 sharpnessAmountPack =
                new float2(sharpnessAmount, 0);
            const1[0] = math.asuint(sharpnessAmount);
            const1[1] = ffxPackHalf2x16(sharpnessAmountPack);
            // Eight times the horizontal input-to-output ratio, passed to the kernel unchanged.
            const1[2] = math.asuint(8.0f * inputSizeInPixelsX * math.rcp(outputSizeInPixelsX));
            const1[3] = 0;
        }

        private static uint ffxPackHalf2x16(float2 x)
        {
            // The first value goes into the low 16 bits and the second into the high 16 bits. The
            // second value is always 0 here, so the high half is zero.
            return math.f32tof16(x[0]) + (math.f32tof16(x[1]) << 16);
        }
    }
}

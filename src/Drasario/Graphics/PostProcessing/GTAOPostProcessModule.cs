using Drasario.Common;
using Drasario.Graphics.Quality;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace Drasario.Graphics.PostProcessing
{
    public class GTAOPostProcessModule : IGraphicsModule
    {
        public static int MIPLevels = 5;

        private static readonly int GTAOHistory = "GTAO".GetHashCode();

        public static int[] ViewSpaceDepthMIPsOut = null;

        private static RenderTargetIdentifier[] _DenoisePassCache = new RenderTargetIdentifier[2];

        [SerializeField]
        private ComputeShader _computeShader = null;
        [SerializeField]
        private Texture2D _HilbertIndexLUT = null;
        [SerializeField]
        private static string _PrefilterDepths16x16KernelName = "PrefilterDepths16x16";
        [SerializeField]
        private ComputeKernel _prefilterDepths16x16Kernel;
        [SerializeField]
        private string _GTAOKernelName = "GTAO";
        [SerializeField]
        private ComputeKernel _GTAOKernel = default;
        [SerializeField]
        private string _denoisePassKernelName = "DenoisePass";
        [SerializeField]
        private ComputeKernel _denoisePassKernel = default;
        [SerializeField]
        private string _generateNormalsKernelName = "GenerateNormals";
        [SerializeField]
        private ComputeKernel _generateNormalsKernel = default;
        [SerializeField]
        private string _drasarioGTAOUpsamplingKernelName = "DrasarioGTAOUpsampling";
        [SerializeField]
        private ComputeKernel _drasarioGTAOUpsamplingKernel = default;
        [SerializeField]
        private string _generateFirstMipKernelName = "GenerateFirstMip";
        [SerializeField]
        private ComputeKernel _generateFirstMipKernel = default;
        [SerializeField]
        private string _temporalAccumulationKernelName = "TemporalAccumulation";
        [SerializeField]
        private ComputeKernel _temporalAccumulationKernel = default;
        [SerializeField]
        private string _copyToHistoryKernelName = "CopyToHistory";
        [SerializeField]
        private ComputeKernel _copyToHistoryKernel = default;
        [SerializeField]
        private string _drawAODebugKernelName = "DrawAODebug";
        [SerializeField]
        private ComputeKernel _drawAODebugKernel = default;
        [SerializeField]
        private string _drawBentNormalsDebugKernelName = "DrawBentNormalsDebug";
        [SerializeField]
        private ComputeKernel _drawBentNormalsDebugKernel = default;
        [SerializeField]
        private string _drawMotionRTDebugKernelName = "DrawMotionRTDebug";
        [SerializeField]
        private ComputeKernel _drawMotionRTDebugKernel = default;

        private GTAOQuality _quality = null;
        private LocalKeywords _localKeywords;
        private GraphicsBuffer _GTAOConstsBuffer = null;
        private NativeArray<GTAOConstants> _GTAOConstantBufferData;
        private DrasarioSRPProfileMarker _marker;

        /// <summary>Unique name for this module which is also its id.</summary>
        public static readonly string Identifier = "PostProcess/GTAO";

        public GTAOPostProcessModule() : base(4, 1)
        {
            ViewSpaceDepthMIPsOut = new int[MIPLevels];
            for (int i = 0; i < MIPLevels; i++) ViewSpaceDepthMIPsOut[i] = Shader.PropertyToID("_ViewSpaceDepthMIP" + i + "Out");
        }
        public override bool IsCreated()
        {
            return ViewSpaceDepthMIPsOut != null && _GTAOConstsBuffer != null && _GTAOConstantBufferData != default && DrasarioSRPProfileMarker.IsValid(_marker);
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            DrasarioSRPProfileMarker.Create(ref _marker, GTAOPostProcessDebugger.MarkerName);
            _GTAOConstantBufferData = new NativeArray<GTAOConstants>(1, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            _GTAOConstsBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Constant, 1, GTAOConstants.Stride);
            _GTAOConstsBuffer.name = nameof(_GTAOConstsBuffer);
            _localKeywords = new LocalKeywords()
            {
                GTAOQualityLow = new LocalKeyword(_computeShader, LocalKeywordNames.GTAO_QUALITY_LOW),
                GTAOQualityMedium = new LocalKeyword(_computeShader, LocalKeywordNames.GTAO_QUALITY_MEDIUM),
                GTAOQualityHigh = new LocalKeyword(_computeShader, LocalKeywordNames.GTAO_QUALITY_HIGH),
                GTAOQualityUltra = new LocalKeyword(_computeShader, LocalKeywordNames.GTAO_QUALITY_ULTRA),
                GTAODenoiseFinal = new LocalKeyword(_computeShader, LocalKeywordNames.GTAO_DENOISE_FINAL),
                GTAONoDenoise = new LocalKeyword(_computeShader, LocalKeywordNames.GTAO_NO_DENOISE),
                GTAOComputeBentNormals = new LocalKeyword(_computeShader, LocalKeywordNames.GTAO_COMPUTE_BENT_NORMALS),
                GTAOUseTemporalDenoise = new LocalKeyword(_computeShader, LocalKeywordNames.GTAO_USE_TEMPOAL_DENOISE),
            };
            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
            OnQualityChanged();
            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
            _quality = null;
            DrasarioSRPProfileMarker.Destroy(ref _marker);
            ComputeKernel.Dispose(ref _prefilterDepths16x16Kernel);
            ComputeKernel.Dispose(ref _GTAOKernel);
            ComputeKernel.Dispose(ref _denoisePassKernel);
            ComputeKernel.Dispose(ref _generateNormalsKernel);
            ComputeKernel.Dispose(ref _drasarioGTAOUpsamplingKernel);
            ComputeKernel.Dispose(ref _generateFirstMipKernel);
            ComputeKernel.Dispose(ref _temporalAccumulationKernel);
            ComputeKernel.Dispose(ref _copyToHistoryKernel);
            ComputeKernel.Dispose(ref _drawAODebugKernel);
            ComputeKernel.Dispose(ref _drawBentNormalsDebugKernel);
            ComputeKernel.Dispose(ref _drawMotionRTDebugKernel);
            GraphicsHelper.ReleaseGraphicsBuffer(ref _GTAOConstsBuffer);
            GraphicsHelper.DisposeNativeArray(ref _GTAOConstantBufferData);
        }

        private void OnQualityChanged()
        {
            _quality = GraphicsQuality.GetQuality<GTAOQuality>(null, true);
        }

        private bool LazyInit()
        {
            return _computeShader != null &&
                ComputeKernel.Validate(ref _prefilterDepths16x16Kernel, _computeShader, _PrefilterDepths16x16KernelName) &&
                ComputeKernel.Validate(ref _GTAOKernel, _computeShader, _GTAOKernelName) &&
                ComputeKernel.Validate(ref _denoisePassKernel, _computeShader, _denoisePassKernelName) &&
                ComputeKernel.Validate(ref _generateNormalsKernel, _computeShader, _generateNormalsKernelName) &&
                ComputeKernel.Validate(ref _drasarioGTAOUpsamplingKernel, _computeShader, _drasarioGTAOUpsamplingKernelName) &&
                ComputeKernel.Validate(ref _generateFirstMipKernel, _computeShader, _generateFirstMipKernelName) &&
                ComputeKernel.Validate(ref _temporalAccumulationKernel, _computeShader, _temporalAccumulationKernelName) &&
                ComputeKernel.Validate(ref _copyToHistoryKernel, _computeShader, _copyToHistoryKernelName) &&
                ComputeKernel.Validate(ref _drawAODebugKernel, _computeShader, _drawAODebugKernelName) &&
                ComputeKernel.Validate(ref _drawBentNormalsDebugKernel, _computeShader, _drawBentNormalsDebugKernelName) &&
                ComputeKernel.Validate(ref _drawMotionRTDebugKernel, _computeShader, _drawMotionRTDebugKernelName);
        }

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // Retrieve source
            var sourceData = GetData<RenderTextureData>(moduleParams, inputs[0]);

            if (!sourceData.IsValid)
                return false;

            var commandBufferData = GetCommandBuffer(moduleParams, inputs[3]);
            var cmd = CommandBufferDataPool.GetCommandBuffer(commandBufferDataPool, commandBufferData);

            if (cmd == null)
                return false;

            GTAOSettings.Parameters gtaoParams;
            GTAOSettings gtaoSettings;

            if (_quality == null ||
                !_quality.Enabled ||
                !moduleParams.srpCamera.IsPostProcessingAllowed() ||
                !PostProcessVolumesManager.TryGetSettings(GTAOSettings.Type, moduleParams.srpCamera, _quality.DefaultSettings as GTAOSettings, out gtaoSettings, out gtaoParams))
                return true;

            // Lazy init
            if (!LazyInit())
                return false;

            // Init GPU Profiling
            DrasarioSRPProfileMarker.Begin(ref _marker, cmd);

            bool isFullRes = true;
            RenderTextureDescriptor descriptorFullRes = default;
            RenderTargetIdentifier finalNormalsRT = default;

            if (inputs[1].valid)
            {
                var normalsData = GetData<RenderTextureData>(moduleParams, inputs[1]);
                if (!normalsData.IsValid || sourceData.Descriptor.useDynamicScale != normalsData.Descriptor.useDynamicScale)
                    return false;

                isFullRes = false;
                finalNormalsRT = normalsData.RenderTargetID;
                descriptorFullRes = normalsData.Descriptor;
            }

            // Scale the algorithm resolution
            var quality = _quality.qualityLevel;
            cmd.SetKeyword(_GTAOKernel.ComputeShader, ref _localKeywords.GTAOQualityLow, quality == GTAOQuality.GTAOMainQuality.Low);
            cmd.SetKeyword(_GTAOKernel.ComputeShader, ref _localKeywords.GTAOQualityMedium, quality == GTAOQuality.GTAOMainQuality.Medium);
            cmd.SetKeyword(_GTAOKernel.ComputeShader, ref _localKeywords.GTAOQualityHigh, quality == GTAOQuality.GTAOMainQuality.High);
            cmd.SetKeyword(_GTAOKernel.ComputeShader, ref _localKeywords.GTAOQualityUltra, quality == GTAOQuality.GTAOMainQuality.Ultra);
            cmd.SetKeyword(_GTAOKernel.ComputeShader, ref _localKeywords.GTAONoDenoise, _quality.denoisePasses == GTAOQuality.GTAODenoiseQuality.Disabled);
            cmd.SetKeyword(_GTAOKernel.ComputeShader, ref _localKeywords.GTAOComputeBentNormals, _quality.useBentNormals);
            cmd.SetKeyword(_denoisePassKernel.ComputeShader, ref _localKeywords.GTAODenoiseFinal, false);
            cmd.SetKeyword(_denoisePassKernel.ComputeShader, ref _localKeywords.GTAOUseTemporalDenoise, _quality.denoisePasses == GTAOQuality.GTAODenoiseQuality.Temporal);
            float scaleFactor = _quality.resolution == GTAOQuality.GTAOResolution.Full ? 1f : 0.5f;

#if DEBUG
            if (!Application.isPlaying && GraphicsHelper.SRPDebuggingModeRequested)
                scaleFactor = 1f;
#endif
            int width = Mathf.CeilToInt(sourceData.Descriptor.width * scaleFactor);
            int height = Mathf.CeilToInt(sourceData.Descriptor.height * scaleFactor);
            bool useDRS = sourceData.Descriptor.useDynamicScale;
            Vector2Int drsFullRes = DynamicResolutionScaler.GetDRSSize(sourceData.Descriptor);
            Vector2Int drsSizeScaled = DynamicResolutionScaler.GetDRSSize(width, height, useDRS);
            cmd.SetComputeFloatParam(_computeShader, Uniforms.ScaleFactor, scaleFactor);

            // Shader parameter
            uint frameCounter = (_quality.useTAA && moduleParams.srpCamera.IsFeatureAllowed(DrasarioSRPCamera.FeatureFlags.TemporalAntiAliasing)) ? moduleParams.srpCamera.CameraFrameIndex % 256 : 0;
            _GTAOConstantBufferData[0] = GTAOUpdateConstants(drsSizeScaled.x, drsSizeScaled.y, gtaoParams, _quality, ref moduleParams, false, frameCounter);
            cmd.SetBufferData(_GTAOConstsBuffer, _GTAOConstantBufferData);
            cmd.SetComputeConstantBufferParam(_computeShader, Uniforms.GTAOConsts, _GTAOConstsBuffer, 0, GTAOConstants.Stride);

            // Normals, if required
            if (isFullRes)
            {
                cmd.BeginSample("Normal Generation");
                finalNormalsRT = new RenderTargetIdentifier(Uniforms.GeneratedNormalRT);
                descriptorFullRes = new RenderTextureDescriptor(sourceData.Descriptor.width, sourceData.Descriptor.height, GraphicsFormat.R32_UInt, GraphicsFormat.None)
                {
                    enableRandomWrite = true,
                    useDynamicScale = useDRS
                };
                RenderTextureAllocator.GetTemporaryRT(cmd, RTIdentifier.GeneratedNormal, Uniforms.GeneratedNormalRT, descriptorFullRes);
                _generateNormalsKernel.SetComputeTextureParam(cmd, Uniforms.DepthRT, sourceData.RenderTargetID);
                _generateNormalsKernel.SetComputeTextureParam(cmd, Uniforms.NormalOut, finalNormalsRT);
                cmd.SetComputeFloatParam(_computeShader, Uniforms.ScaleFactor, scaleFactor);
                _generateNormalsKernel.CeilDispatch(cmd, drsFullRes);
                cmd.EndSample("Normal Generation");
            }

            RenderTargetIdentifier finalDepthRT = sourceData.RenderTargetID;
            RenderTargetIdentifier originalNormalsRT = finalNormalsRT;

            // Handle resolution scaling
            if (_quality.resolution != GTAOQuality.GTAOResolution.Full)
            {
                var normalDownsampledRT = new RenderTargetIdentifier(Uniforms.DownsampledNormalRT);
                var depthDownsampledRT = new RenderTargetIdentifier(Uniforms.DownsampledDepthRT);
                cmd.BeginSample("Gen Downsampled Mip");
                descriptorFullRes = new RenderTextureDescriptor(width, height, descriptorFullRes.graphicsFormat, GraphicsFormat.None)
                {
                    enableRandomWrite = true,
                    useDynamicScale = useDRS
                };
                RenderTextureAllocator.GetTemporaryRT(cmd, RTIdentifier.DownsampledNormal, Uniforms.DownsampledNormalRT, descriptorFullRes);
                RenderTextureDescriptor depthDescriptor = new RenderTextureDescriptor(width, height, GraphicsFormat.R32_SFloat, GraphicsFormat.None)
                {
                    enableRandomWrite = true,
                    useDynamicScale = useDRS
                };
                RenderTextureAllocator.GetTemporaryRT(cmd, RTIdentifier.DownsampledDepth, Uniforms.DownsampledDepthRT, depthDescriptor);
                _generateFirstMipKernel.SetComputeTextureParam(cmd, Uniforms.NormalRT, finalNormalsRT);
                _generateFirstMipKernel.SetComputeTextureParam(cmd, Uniforms.NormalOut, normalDownsampledRT);
                _generateFirstMipKernel.SetComputeTextureParam(cmd, Uniforms.DepthRT, sourceData.RenderTargetID);
                _generateFirstMipKernel.SetComputeTextureParam(cmd, Uniforms.DepthOut, depthDownsampledRT);
                _generateFirstMipKernel.CeilDispatch(cmd, drsSizeScaled);
                cmd.EndSample("Gen Downsampled Mip");
                finalDepthRT = depthDownsampledRT;
                finalNormalsRT = normalDownsampledRT;
            }

            // Prepass
            RenderTextureDescriptor mipRtDescriptor = new RenderTextureDescriptor(width, height, GraphicsFormat.R32_SFloat, GraphicsFormat.None, MIPLevels)
            {
                useMipMap = true,
                autoGenerateMips = false,
                enableRandomWrite = true,
                useDynamicScale = useDRS
            };
            var viewSpaceDepthRT = new RenderTargetIdentifier(Uniforms.ViewSpaceDepthRT);
            cmd.BeginSample("Prefilter Depths 16x16");
            RenderTextureAllocator.GetTemporaryRT(cmd, RTIdentifier.ViewSpaceDepth, Uniforms.ViewSpaceDepthRT, mipRtDescriptor);
            _prefilterDepths16x16Kernel.SetComputeTextureParam(cmd, Uniforms.DepthRT, sourceData.RenderTargetID);

            for (int i = 0; i < MIPLevels; ++i)
            {
                _prefilterDepths16x16Kernel.SetComputeTextureParam(cmd, ViewSpaceDepthMIPsOut[i], viewSpaceDepthRT, i);
            }
            _prefilterDepths16x16Kernel.Dispatch(cmd, (drsSizeScaled.x + 16 - 1) / 16, (drsSizeScaled.y + 16 - 1) / 16, 1);
            cmd.EndSample("Prefilter Depths 16x16");

            // Main pass
            bool useMultiSampleOutput = _quality.resolution != GTAOQuality.GTAOResolution.Full || _quality.denoisePasses != GTAOQuality.GTAODenoiseQuality.Disabled;
            var edgesOut = new RenderTargetIdentifier(Uniforms.EdgesOut);
            var edgesDescriptor = new RenderTextureDescriptor(width, height, _quality.useBentNormals ? GraphicsFormat.R32_UInt : GraphicsFormat.R8_UInt, GraphicsFormat.None)
            {
                enableRandomWrite = true,
                useDynamicScale = useDRS
            };
            var finalAOTermDescriptor = new RenderTextureDescriptor(sourceData.Descriptor.width, sourceData.Descriptor.height, _quality.useBentNormals ? GraphicsFormat.R32_UInt : GraphicsFormat.R8_UInt, GraphicsFormat.None)
            {
                enableRandomWrite = true,
                useDynamicScale = useDRS
            };
            cmd.BeginSample("GTAO Main Pass");
            _GTAOKernel.SetComputeTextureParam(cmd, Uniforms.HilbertLUTRT, _HilbertIndexLUT);
            _GTAOKernel.SetComputeTextureParam(cmd, Uniforms.DepthRT, viewSpaceDepthRT);
            _GTAOKernel.SetComputeTextureParam(cmd, Uniforms.NormalRT, finalNormalsRT);
            RenderTargetIdentifier mainAOTermRT;
            if (useMultiSampleOutput)
            {
                RenderTextureAllocator.GetTemporaryRT(cmd, RTIdentifier.MainPass, Uniforms.MainPassAOTermRT, edgesDescriptor);
                mainAOTermRT = new RenderTargetIdentifier(Uniforms.MainPassAOTermRT);
            }
            else
            {
                RenderTextureAllocator.GetTemporaryRT(cmd, RTIdentifier.Output, Uniforms.GTAOOutputRT, finalAOTermDescriptor, true);
                mainAOTermRT = RenderTextureAllocator.RenderTargetID(Uniforms.GTAOOutputRT);
            }
            _GTAOKernel.SetComputeTextureParam(cmd, Uniforms.AOTermOut, mainAOTermRT);
            var edgesDescriptorDynamic = new RenderTextureDescriptor(width, height, GraphicsFormat.R8_UNorm, GraphicsFormat.None)
            {
                enableRandomWrite = true,
                useDynamicScale = useDRS
            };
            RenderTextureAllocator.GetTemporaryRT(cmd, RTIdentifier.Edges, Uniforms.EdgesOut, edgesDescriptorDynamic);
            _GTAOKernel.SetComputeTextureParam(cmd, Uniforms.EdgesOut, edgesOut);
            _GTAOKernel.CeilDispatch(cmd, drsSizeScaled);
            RenderTextureAllocator.ReleaseTemporaryRT(cmd, RTIdentifier.ViewSpaceDepth, Uniforms.ViewSpaceDepthRT);
            cmd.EndSample("GTAO Main Pass");

            // Denoise
            _DenoisePassCache[0] = mainAOTermRT;
            RenderTargetIdentifier finalAOTerm;
            if (useMultiSampleOutput)
            {
                RenderTextureAllocator.GetTemporaryRT(cmd, RTIdentifier.Output, Uniforms.GTAOOutputRT, finalAOTermDescriptor, true);
                finalAOTerm = RenderTextureAllocator.RenderTargetID(Uniforms.GTAOOutputRT);
            }
            else
            {
                finalAOTerm = mainAOTermRT;
            }
            if (useMultiSampleOutput)
            {
                if (_quality.denoisePasses != GTAOQuality.GTAODenoiseQuality.Temporal)
                {
                    RenderTextureAllocator.GetTemporaryRT(cmd, RTIdentifier.Denoise, Uniforms.DenoisedAOTermRT, edgesDescriptor);
                    var denoiseAOTermRT = new RenderTargetIdentifier(Uniforms.DenoisedAOTermRT);
                    _DenoisePassCache[1] = denoiseAOTermRT;
                    for (int i = 0; i < (int)_quality.denoisePasses; i++)
                    {
                        cmd.BeginSample("Denoising Pass");
                        bool finalPass = i == (((int)_quality.denoisePasses) - 1);
                        cmd.SetKeyword(_denoisePassKernel.ComputeShader, ref _localKeywords.GTAODenoiseFinal, finalPass);
                        _denoisePassKernel.SetComputeTextureParam(cmd, Uniforms.AOTermRT, _DenoisePassCache[0]);
                        _denoisePassKernel.SetComputeTextureParam(cmd, Uniforms.EdgesRT, edgesOut);
                        _denoisePassKernel.SetComputeTextureParam(cmd, Uniforms.FinalAOTermOut, finalPass && _quality.resolution == GTAOQuality.GTAOResolution.Full ? finalAOTerm : _DenoisePassCache[1]);
                        _denoisePassKernel.Dispatch(cmd, (drsSizeScaled.x + (_denoisePassKernel.X * 2) - 1) / (_denoisePassKernel.X * 2), (drsSizeScaled.y + (_denoisePassKernel.Y) - 1) / (_denoisePassKernel.Y), 1);
                        var holder = _DenoisePassCache[0];
                        _DenoisePassCache[0] = _DenoisePassCache[1];
                        _DenoisePassCache[1] = holder;
                        cmd.EndSample("Denoising Pass");
                    }
                }
                else if (_quality.denoisePasses == GTAOQuality.GTAODenoiseQuality.Temporal)
                {
                    if (!inputs[2].valid)
                    {
                        IDrasarioLogger.LogError<GraphicsLogTag>(GetType().Name, "Gtao needs motion vectors for temporal denoising, but it is invalid", null);
                        return false;
                    }
                    var motionTextureData = GetData<RenderTextureData>(moduleParams, inputs[2]);
                    var historyDescriptor = new RenderTextureDescriptor(width, height, finalAOTermDescriptor.graphicsFormat, GraphicsFormat.None)
                    {
                        enableRandomWrite = true,
                        useDynamicScale = false
                    };
                    var textureHistory = moduleParams.srpCamera.UpdateHistoryTexture(GTAOHistory, historyDescriptor, out int frameCount);
                    cmd.BeginSample("GTAO Temporal Denoising Pass");
                    if (frameCount != 0)
                    {
                        _temporalAccumulationKernel.SetComputeBufferParam(cmd, Uniforms.GTAOConsts, _GTAOConstsBuffer);
                        cmd.SetComputeVectorParam(_computeShader, Uniforms.HistorySize, new Vector4(width, height, 1.0f / width, 1.0f / height));
                        _temporalAccumulationKernel.SetComputeTextureParam(cmd, Uniforms.AOTermOut, textureHistory.current);
                        _temporalAccumulationKernel.SetComputeTextureParam(cmd, Uniforms.AOTermRT, mainAOTermRT);
                        _temporalAccumulationKernel.SetComputeTextureParam(cmd, Uniforms.HistoryRT, textureHistory.previous);
                        _temporalAccumulationKernel.SetComputeTextureParam(cmd, Uniforms.MotionRT, motionTextureData.RenderTargetID);
                        _temporalAccumulationKernel.CeilDispatch(cmd, width, height, 1);
                    }
                    else
                    {
                        cmd.SetComputeVectorParam(_computeShader, Uniforms.HistorySize, new Vector4(width, height, 1.0f / width, 1.0f / height));
                        _copyToHistoryKernel.SetComputeTextureParam(cmd, Uniforms.AOTermRT, mainAOTermRT);
                        _copyToHistoryKernel.SetComputeTextureParam(cmd, Uniforms.FinalAOTermOut, textureHistory.current);
                        _copyToHistoryKernel.CeilDispatch(cmd, width, height, 1);
                    }
                    _DenoisePassCache[0] = textureHistory.current;
                    cmd.EndSample("GTAO Temporal Denoising Pass");
                }
            }

            RenderTextureAllocator.ReleaseTemporaryRT(cmd, RTIdentifier.Edges, Uniforms.EdgesOut);
            // Upsampling
            if (_quality.resolution != GTAOQuality.GTAOResolution.Full || _quality.denoisePasses == GTAOQuality.GTAODenoiseQuality.Temporal)
            {
                cmd.BeginSample("Billinear Upsampling");
                _drasarioGTAOUpsamplingKernel.SetComputeTextureParam(cmd, Uniforms.AOTermRT, _DenoisePassCache[0]);
                _drasarioGTAOUpsamplingKernel.SetComputeTextureParam(cmd, Uniforms.AOTermOut, finalAOTerm);
                _drasarioGTAOUpsamplingKernel.SetComputeTextureParam(cmd, Uniforms.DepthRT, finalDepthRT);
                _drasarioGTAOUpsamplingKernel.SetComputeTextureParam(cmd, Uniforms.NormalRT, finalNormalsRT);
                _drasarioGTAOUpsamplingKernel.SetComputeTextureParam(cmd, Uniforms.OriginalDepthRT, sourceData.RenderTargetID);
                _drasarioGTAOUpsamplingKernel.SetComputeTextureParam(cmd, Uniforms.OriginalNormalRT, originalNormalsRT);
                cmd.SetComputeFloatParam(_computeShader, Uniforms.ScaleFactor, scaleFactor);
                cmd.SetComputeVectorParam(_computeShader, Uniforms.ViewportSize, new Vector4(drsFullRes.x, drsFullRes.y, 1.0f / drsFullRes.x, 1.0f / drsFullRes.y));
                cmd.SetComputeVectorParam(_computeShader, Uniforms.HistorySize, new Vector4(width, height, 1.0f / width, 1.0f / height));
                _drasarioGTAOUpsamplingKernel.CeilDispatch(cmd, drsFullRes.x, drsFullRes.y, 1);
                RenderTextureAllocator.ReleaseTemporaryRT(cmd, RTIdentifier.DownsampledDepth, Uniforms.DownsampledDepthRT);
                cmd.EndSample("Billinear Upsampling");
            }

            if (_quality.resolution != GTAOQuality.GTAOResolution.Full)
            {
                RenderTextureAllocator.ReleaseTemporaryRT(cmd, RTIdentifier.DownsampledNormal, Uniforms.DownsampledNormalRT);
            }
            if (isFullRes)
            {
                RenderTextureAllocator.ReleaseTemporaryRT(cmd, RTIdentifier.GeneratedNormal, Uniforms.GeneratedNormalRT);
            }
            if (useMultiSampleOutput)
            {
                RenderTextureAllocator.ReleaseTemporaryRT(cmd, RTIdentifier.MainPass, Uniforms.MainPassAOTermRT);
            }
            if (_quality.denoisePasses != GTAOQuality.GTAODenoiseQuality.Disabled && _quality.denoisePasses != GTAOQuality.GTAODenoiseQuality.Temporal)
            {
                RenderTextureAllocator.ReleaseTemporaryRT(cmd, RTIdentifier.Denoise, Uniforms.DenoisedAOTermRT);
            }

            cmd.SetGlobalTexture(Uniforms.GlobalGTAOTextureProperty, finalAOTerm);
            if (_quality.useBentNormals)
            {
                moduleParams.EnableKeyword(Keywords.GTAO_USE_BENT_NORMALS, cmd);
            }
            else
            {
                moduleParams.EnableKeyword(Keywords.GTAO, cmd);
            }
            RenderTextureData outTextureData = new RenderTextureData(Uniforms.GTAOOutputRT, finalAOTermDescriptor, true);
            outputs[0] = CreateData(moduleParams, outTextureData, commandBufferData);
            DrasarioSRPProfileMarker.End(ref _marker, cmd);
            return true;
        }
        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            // In-stream data
            // Required
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            // Optional
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }
        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            // Out data
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
        }
        protected override bool ByPassInternal(ref ScriptableRenderContext context, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            outputs[0] = CreateData(moduleParams, RenderTextureData.Invalid);
            return true;
        }

        private GTAOConstants GTAOUpdateConstants(int viewportWidth, int viewportHeight, GTAOSettings.Parameters parameters, GTAOQuality quality, ref GraphicsModuleParams moduleParams, bool rowMajor, uint frameCounter)
        {
            GTAOConstants consts = new GTAOConstants();
            Camera camera = moduleParams.srpCamera.Camera;
            Matrix4x4 proj = GL.GetGPUProjectionMatrix(camera.projectionMatrix, false);

            consts.ViewportSize = new int2(viewportWidth, viewportHeight);
            consts.ViewportPixelSize = new float2(1.0f / (float)viewportWidth, 1.0f / (float)viewportHeight);

            float depthLinearizeMul = -proj[2, 3];
            float depthLinearizeAdd = proj[2, 2];
            // correct the handedness issue
            if (depthLinearizeMul * depthLinearizeAdd < 0)
                depthLinearizeAdd = -depthLinearizeAdd;
            consts.DepthUnpackConsts = new float2(depthLinearizeMul, depthLinearizeAdd);

            float tanHalfFOVY = Mathf.Tan(0.5f * Mathf.Deg2Rad * camera.fieldOfView);
            float tanHalfFOVX = tanHalfFOVY * camera.aspect;
            consts.CameraTanHalfFOV = new float2(tanHalfFOVX, tanHalfFOVY);

            consts.NDCToViewMul = new float2(consts.CameraTanHalfFOV.x * 2.0f, consts.CameraTanHalfFOV.y * -2.0f);
            consts.NDCToViewAdd = new float2(consts.CameraTanHalfFOV.x * -1.0f, consts.CameraTanHalfFOV.y * 1.0f);

            consts.NDCToViewMul_x_PixelSize = new float2(consts.NDCToViewMul.x * consts.ViewportPixelSize.x, consts.NDCToViewMul.y * consts.ViewportPixelSize.y);

            consts.EffectRadius = parameters.radius;
            consts.EffectFalloffRange = parameters.falloffRange;
            consts.DenoiseBlurBeta = quality.denoisePasses == GTAOQuality.GTAODenoiseQuality.Disabled ? 1e4f : 1.2f;

            consts.RadiusMultiplier = 1.457f;

            consts.SampleDistributionPower = quality.sampleDistributionPower;
            consts.ThinOccluderCompensation = parameters.thinOccluderCompensation;
            consts.FinalValuePower = parameters.finalValuePower;
            consts.DepthMIPSamplingOffset = quality.depthMIPSamplingOffset;

            // Noise index
            consts.NoiseIndex = (int)frameCounter % 64;
            consts.Padding0 = 0;

            return consts;
        }

        public static class RTIdentifier
        {
            public static readonly string Output = "PostProcess/GTAO/GTAOOutputRT";
            public static readonly string Denoise = "PostProcess/GTAO/GTAODenoiseOutputRT";
            public static readonly string Accumulated = "PostProcess/GTAO/GTAOAccumulatedResultRT";
            public static readonly string Edges = "PostProcess/GTAO/GTAOEdgesRT";
            public static readonly string ViewSpaceDepth = "PostProcess/GTAO/ViewSpaceDepthRT";
            public static readonly string GeneratedNormal = "PostProcess/GTAO/GeneratedNormalsRT";
            public static readonly string DownsampledNormal = "PostProcess/GTAO/DownsampledNormalsRT";
            public static readonly string DownsampledDepth = "PostProcess/GTAO/DownsampledDepthRT";
            public static readonly string MainPass = "PostProcess/GTAO/MainPassAOTermRT";
        }

        private struct LocalKeywords
        {
            public LocalKeyword GTAOQualityLow;
            public LocalKeyword GTAOQualityMedium;
            public LocalKeyword GTAOQualityHigh;
            public LocalKeyword GTAOQualityUltra;
            public LocalKeyword GTAODenoiseFinal;
            public LocalKeyword GTAONoDenoise;
            public LocalKeyword GTAOUseTemporalDenoise;
            public LocalKeyword GTAOComputeBentNormals;
        }

        private struct GTAOConstants
        {
            public int2 ViewportSize;
            public float2 ViewportPixelSize;

            public float2 DepthUnpackConsts;

            // {tanHalfFOV * aspec, tanHalfFOV}
            public float2 CameraTanHalfFOV;

            // {2 * tanHalfFOV * aspec , -2 * tanHalfFOV}
            public float2 NDCToViewMul;
            // {- tanHalfFOV * aspect, tanHalfFOV}
            public float2 NDCToViewAdd;

            public float2 NDCToViewMul_x_PixelSize;

            public float EffectRadius;

            public float EffectFalloffRange;
            public float RadiusMultiplier;
            public float Padding0;

            public float FinalValuePower;
            public float DenoiseBlurBeta;
            public float SampleDistributionPower;
            // Thin occluder compensation
            public float ThinOccluderCompensation;

            public float DepthMIPSamplingOffset;

            public int NoiseIndex;

            public static readonly int Stride = UnsafeUtility.SizeOf<GTAOConstants>();
        }

        private static class Uniforms
        {
            public static int GlobalGTAOTextureProperty = Shader.PropertyToID("drasario_GlobalGTAOTexture");
            public static int ScaleFactor = Shader.PropertyToID("_ScaleFactor");

            public static int GTAOConsts = Shader.PropertyToID("_GTAOConsts");

            public static int DepthRT = Shader.PropertyToID("_DepthRT");
            public static int DepthOut = Shader.PropertyToID("_DepthOut");

            public static int NormalRT = Shader.PropertyToID("_NormalRT");

            public static int DownsampledDepthRT = Shader.PropertyToID("_DownsampledDepthRT");
            public static int DownsampledNormalRT = Shader.PropertyToID("_DownsampledNormalRT");
            public static int NormalOut = Shader.PropertyToID("_NormalOut");
            public static int GeneratedNormalRT = Shader.PropertyToID("_GeneratedNormalRT");

            public static int ViewSpaceDepthRT = Shader.PropertyToID("_ViewSpaceDepthRT");
            public static int AOTermOut = Shader.PropertyToID("_AOTermOut");
            public static int EdgesOut = Shader.PropertyToID("_EdgesOut");

            public static int HilbertLUTRT = Shader.PropertyToID("_HilbertLUTRT");
            public static int AOTermRT = Shader.PropertyToID("_AOTermRT");
            public static int EdgesRT = Shader.PropertyToID("_EdgesRT");

            public static int FinalAOTermOut = Shader.PropertyToID("_FinalAOTermOut");
            public static int GTAOOutputRT = Shader.PropertyToID("_GTAOOutputRT");
            public static int DenoisedAOTermRT = Shader.PropertyToID("_DenoisedAOTermRT");

            public static int MainPassAOTermRT = Shader.PropertyToID("_MainPassAOTermRT");

            public static int OriginalDepthRT = Shader.PropertyToID("_OriginalDepthRT");
            public static int OriginalNormalRT = Shader.PropertyToID("_OriginalNormalRT");

            public static int ViewportSize = Shader.PropertyToID("_CurrentViewportSize");

            public static int HistorySize = Shader.PropertyToID("_HistorySize");
            public static int HistoryRT = Shader.PropertyToID("_HistoryRT");

            public static int MotionRT = Shader.PropertyToID("_MotionRT");
            public static int GTAOAccumulatedResult = Shader.PropertyToID("_GTAOAccumulatedResult");
        }

        private static class Keywords
        {
            public static readonly GlobalKeyword GTAO = GlobalKeyword.Create("DRASARIO_GTAO_ENABLED");
            public static readonly GlobalKeyword GTAO_USE_BENT_NORMALS = GlobalKeyword.Create("DRASARIO_GTAO_WITH_BENT_NORMALS_ENABLED");
        }

        private static class LocalKeywordNames
        {
            public static readonly string GTAO_QUALITY_LOW = "XE_GTAO_QUALITY_LOW";
            public static readonly string GTAO_QUALITY_MEDIUM = "XE_GTAO_QUALITY_MEDIUM";
            public static readonly string GTAO_QUALITY_HIGH = "XE_GTAO_QUALITY_HIGH";
            public static readonly string GTAO_QUALITY_ULTRA = "XE_GTAO_QUALITY_ULTRA";
            public static readonly string GTAO_DENOISE_FINAL = "XE_GTAO_DENOISE_FINAL";
            public static readonly string GTAO_NO_DENOISE = "XE_GTAO_NO_DENOISE";
            public static readonly string GTAO_COMPUTE_BENT_NORMALS = "XE_GTAO_COMPUTE_BENT_NORMALS";
            public static readonly string GTAO_USE_TEMPOAL_DENOISE = "XE_GTAO_USE_TEMPORAL_DENOISE";
        }
    }
}

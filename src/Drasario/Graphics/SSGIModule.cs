/*
 * Computes screen-space global illumination as a graphics module. It traces rays at a reduced
 * resolution from depth, normal and ray-march inputs, optionally denoises the result with an NRD
 * diffuse denoiser, then upsamples and combines it into a full-resolution texture. That texture is
 * published globally and as the module's single output. CreateInternal builds keywords and
 * subscribes to quality changes, and those changes decide whether an NRD denoiser exists.
 * ExecuteInternal validates kernels lazily and records every step into one pooled command buffer.
 * When SSGI is disabled, color or exposure input is missing, or denoising fails, it outputs an
 * invalid texture instead.
 */
#region

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Drasario.Common;
using Drasario.Graphics.Denoisers;
using Drasario.Graphics.Quality;
using Drasario.Graphics.Tools;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

#endregion

namespace Drasario.Graphics
{
    public class SSGIModule : IGraphicsModule
    {
        #region Constants

        /// <summary>
        /// Tags every temporary render texture this module allocates or releases through
        /// RenderTextureAllocator.
        /// </summary>
        public static readonly string Identifier = "GlobalIllumination/SSGI";

        #endregion

        #region Constants

        private static class KeywordNames
        {
            public static readonly string Upsample = "UPSAMPLE";
            public static readonly string UseNRDDenoiser = "USE_NRD_DENOISER";
            public static readonly string FallbackReflectionProbes = "FALLBACK_REFLECTION_PROBES";
            public static readonly string FallbackIrradianceProbes = "FALLBACK_IRRADIANCE_PROBES";
            public static readonly string FallbackUnityAPV = "FALLBACK_UNITY_APV";
            public static readonly string UseReprojectionValidity = "USE_REPROJECTION_VALIDITY";
        }

        #endregion

        #region Constants

        /// <summary>
        /// The local keywords are built against _computeShader in CreateInternal and set explicitly
        /// every frame. Enable is a global keyword recorded through GraphicsModuleParams, so it is
        /// cleared along with that struct's other keywords.
        /// </summary>
        private class Keywords
        {
            public LocalKeyword upsample;
            public LocalKeyword useNRDDenoiser;
            public LocalKeyword fallbackReflectionProbes;
            public LocalKeyword fallbackIrradianceProbes;
            public LocalKeyword fallbackUnityAPV;
            public LocalKeyword useReprojectionValidity;

            public static readonly GlobalKeyword Enable =
                GlobalKeyword.Create("DRASARIO_SSGI_ENABLED");
        }

        private static class Kernels
        {
            public static readonly string Trace = "Trace";
            public static readonly string Combine = "Combine";
        }

        /// <summary>
        /// NRDTextureRW, SSGITemporaryTexture and GlobalSSGITexture also serve as names of
        /// temporary render textures, not only as kernel slots.
        /// </summary>
        private static class Uniforms
        {
            #region Constants

            public static readonly int ColorTextureProperty = Shader.PropertyToID("_ColorTexture");

            public static readonly int HistoryExposureBufferProperty =
                Shader.PropertyToID("_HistoryExposureBuffer");

            public static readonly int SSGITextureProperty =
                Shader.PropertyToID("_SSGITexture");

            public static readonly int SSGITextureRWProperty =
                Shader.PropertyToID("_SSGITextureRW");

            public static readonly int RaysPerPixelCountProperty =
                Shader.PropertyToID("_RaysPerPixelCount");

            public static readonly int MaximumHitDistanceProperty =
                Shader.PropertyToID("_MaximumHitDistance");

            public static readonly int TemporaryTextureProperty =
                Shader.PropertyToID("_SSGITemporaryTexture");

            public static readonly int ReprojectionValidityRTProperty =
                Shader.PropertyToID("_ReprojectionValidityRT");

            public static readonly int MotionRTProperty =
                Shader.PropertyToID("_MotionRT");

            public static readonly int NRDTextureRWProperty =
                Shader.PropertyToID("_NRDTextureRW");

            /// <summary>
            /// Names both the temporary texture holding the final result and the global shader
            /// texture it is bound to.
            /// </summary>
            public static readonly int GlobalSSGIProperty =
                Shader.PropertyToID("drasario_GlobalSSGITexture");

            #endregion
        }

        #endregion

        public static class Denoisers
        {
            /// <summary>
            /// Hash of the string "SSGI", passed to NRDDiffuseDenoiser as its identifier.
            /// </summary>
            public static readonly int SSGI = nameof(SSGI).GetHashCode();
        }

        #region Serialized Fields

        [SerializeField] private ComputeShader _computeShader;

        /// <summary>
        /// Only the settings for the chosen denoiser are read: REBLUR for NRD_Reblur, RELAX for
        /// NRD_Relax.
        /// </summary>
        [SerializeField] private NRDREBLURSettings _reblurSettings;
        [SerializeField] private NRDRELAXSettings _relaxSettings;

        #endregion

        #region Constructors

        /// <summary>
        /// The two counts match the eight input descriptions and one output type declared at the
        /// end of the class.
        /// </summary>
        private SSGIModule()
            : base(8, 1)
        {
        }

        #endregion

        #region Private Fields

        private Keywords _keywords;

        /// <summary>
        /// Resolved by LazyInit at the start of each execute rather than in CreateInternal.
        /// </summary>
        private ComputeKernel _traceKernel;
        private ComputeKernel _combineKernel;

        private SSGIQuality _quality;

        /// <summary>
        /// Ray-marcher keywords built from the same compute shader and handed to RayMarcher.Trace.
        /// </summary>
        private RayMarcher.LocalKeywords _localKeywords;

        private NRDDiffuseDenoiser _nrdDenoiser;

        private DrasarioSRPProfileMarker _marker;

        #endregion

        #region Public Methods

        /// <summary>
        /// Creation is judged by the profile marker alone, which CreateInternal makes only after
        /// the compute shader check passes.
        /// </summary>
        public override bool IsCreated()
        {
            return DrasarioSRPProfileMarker.IsValid(_marker);
        }

        #endregion

        /// <summary>
        /// Fails only without a compute shader; kernel lookup is left to LazyInit. OnQualityChanged
        /// is called once directly so the denoiser state matches the current quality before the
        /// first execute.
        /// </summary>
        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            if (_computeShader == null)
            {
                return false;
            }

            DrasarioSRPProfileMarker.Create(ref _marker, SSGIPostProcessDebugger.MarkerName);
            RayMarcher.CreateKeywords(ref _localKeywords, _computeShader);

            _keywords = new Keywords
            {
                upsample = new LocalKeyword(_computeShader, KeywordNames.Upsample),
                useNRDDenoiser = new LocalKeyword(_computeShader, KeywordNames.UseNRDDenoiser),
                fallbackReflectionProbes = new LocalKeyword(_computeShader,
                    KeywordNames.FallbackReflectionProbes),
                fallbackIrradianceProbes = new LocalKeyword(_computeShader,
                    KeywordNames.FallbackIrradianceProbes),
                fallbackUnityAPV = new LocalKeyword(_computeShader,
                    KeywordNames.FallbackUnityAPV),
                useReprojectionValidity = new LocalKeyword(_computeShader,
                    KeywordNames.UseReprojectionValidity)
            };

            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
            OnQualityChanged();

            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // Unsubscribing first keeps later quality changes from creating a denoiser on a
            // destroyed module.
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
            _quality = default;

            DrasarioSRPProfileMarker.Destroy(ref _marker);
            _keywords = default;
            ComputeKernel.Dispose(ref _traceKernel);
            ComputeKernel.Dispose(ref _combineKernel);
            if (_nrdDenoiser != null)
            {
                _nrdDenoiser.Dispose();
                _nrdDenoiser = null;
            }
        }

        #region Private Methods

        private void OnQualityChanged()
        {
            // Keeps the NRD denoiser only while SSGI is enabled, the platform supports NRD and
            // REBLUR or RELAX is chosen; any other case disposes it. An existing instance is
            // reused when switching between the two NRD modes.
            _quality = GraphicsQuality.GetQuality<SSGIQuality>();
            if (_quality != null && _quality.Enabled && NRDDenoiserPlugin.IsPlatformSupported())
            {
                if (_quality.Denoiser == SSGIQuality.SSGIDenoiser.NRD_Reblur ||
                    _quality.Denoiser == SSGIQuality.SSGIDenoiser.NRD_Relax)
                {
                    _nrdDenoiser ??= new NRDDiffuseDenoiser(Denoisers.SSGI);
                    return;
                }
            }

            if (_nrdDenoiser != null)
            {
                _nrdDenoiser.Dispose();
                _nrdDenoiser = null;
            }
        }

        private bool LazyInit()
        {
            // Both kernels must validate. The && skips the combine kernel when trace fails, and
            // false aborts the frame.
            return ComputeKernel.Validate(ref _traceKernel, _computeShader, Kernels.Trace) &&
                   ComputeKernel.Validate(ref _combineKernel, _computeShader, Kernels.Combine);
        }

        #endregion

        protected override bool ExecuteInternal(ref ScriptableRenderContext context,
            ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // A missing or disabled quality yields an invalid output without recording anything.
            if (_quality == null || !_quality.Enabled)
            {
                return ByPassInternal(ref context, commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            }

            // NRD can be requested with no denoiser, for example when the platform lacks NRD
            // support.
            if (_nrdDenoiser == null)
            {
                if (_quality.Denoiser == SSGIQuality.SSGIDenoiser.NRD_Reblur ||
                    _quality.Denoiser == SSGIQuality.SSGIDenoiser.NRD_Relax)
                {
                    // Only pass through if we can't create a NRD denoiser!
                    return ByPassInternal(ref context, commandBufferDataPool, ref moduleParams, inputs, ref outputs);
                }
            }

            // Indices follow the order declared in GetInputTypesInternal: 0 color, 1 exposure
            // buffer, 2 depth, 3 ray-march input, 4 normal, 5 motion, 6 reprojection validity, 7
            // command buffer.
            var colorBuffer = GetData<RenderTextureData>(moduleParams, inputs[0]);
            var depthRT = GetData<RenderTextureData>(moduleParams, inputs[2]);
            var rayMarchInputRT = GetData<RenderTextureData>(moduleParams, inputs[3]);
            var normalRT = GetData<RenderTextureData>(moduleParams, inputs[4]);
            var motionRT = GetData<RenderTextureData>(moduleParams, inputs[5]);
            // Reprojection validity is optional. When invalid, the matching keyword is turned off
            // and no texture is bound.
            var reprojectionValidityBuffer = inputs[6].valid
                ? GetData<RenderTextureData>(moduleParams, inputs[6])
                : RenderTextureData.Invalid;

            // Missing geometry inputs are a hard failure (false), unlike missing color or exposure
            // further down.
            if (!depthRT.IsValid || !rayMarchInputRT.IsValid || !normalRT.IsValid || !motionRT.IsValid)
            {
                return false;
            }


            var exposureBuffer = GetManagedData<GraphicsBuffer>(moduleParams, inputs[1]);
            var cmdBufferData = GetCommandBuffer(moduleParams, inputs[7]);

            // Setup
            var commandBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in cmdBufferData);
            if (commandBuffer == null)
            {
                return false;
            }

            if (!LazyInit())
            {
                return false;
            }

            // The enum value is the divisor: Quarter gives 4.
            int downsampleFactor = (int)_quality.Resolution;
            RayMarcherQuality rayMarcherQualityParams = new RayMarcherQuality
            {
                quality = _quality.Quality,
                depthBufferThickness = _quality.DepthBufferThickness,
                rayBias = _quality.RayBias,
                vignetting = _quality.Vignetting
            };

            // In this case SSGI won't work so we just passthrough and return
            if (!colorBuffer.IsValid || exposureBuffer == null)
            {
                // This exit comes before the profile marker begins, so no Begin/End pair is left
                // open.
                outputs[0] = CreateData(moduleParams, RenderTextureData.Invalid);
                return true;
            }

            bool useDynamicScale = depthRT.Descriptor.useDynamicScale;
            int width = depthRT.Descriptor.width;
            int height = depthRT.Descriptor.height;
            // Used for the final texture, and for the trace texture when NRD is off.
            var format = RenderTextureFormat.RGB111110Float;
            var descriptor = new RenderTextureDescriptor(width, height, format, 0, 0)
            {
                enableRandomWrite = true,
                useDynamicScale = useDynamicScale,
            };

            // Integer division: a 1920x1080 depth buffer traces at 480x270 at Quarter and 240x135
            // at Eighth.
            int traceWidth = width / downsampleFactor;
            int traceHeight = height / downsampleFactor;

            // The combine pass dispatches over this size, derived from the full-resolution size
            // and the dynamic-scale flag.
            Vector2Int drsSize = DynamicResolutionScaler.GetDRSSize(width, height, useDynamicScale);

            DrasarioSRPProfileMarker.Begin(ref _marker, commandBuffer);

            // Prepare shader variant
            commandBuffer.SetKeyword(_computeShader, ref _keywords.fallbackReflectionProbes,
                _quality.Fallback == SSGIQuality.FallbackType.ReflectionProbes);
            // Every fallback keyword is set true or false each frame, so exactly one is on for the
            // chosen fallback and none for None, and no value from an earlier frame persists.
            commandBuffer.SetKeyword(_computeShader, ref _keywords.fallbackIrradianceProbes,
                _quality.Fallback == SSGIQuality.FallbackType.IrradianceProbes);
            commandBuffer.SetKeyword(_computeShader, ref _keywords.fallbackUnityAPV,
                _quality.Fallback == SSGIQuality.FallbackType.UnityAPV);
            bool useNRD = _quality.Denoiser == SSGIQuality.SSGIDenoiser.NRD_Reblur ||
                          _quality.Denoiser == SSGIQuality.SSGIDenoiser.NRD_Relax;
            commandBuffer.SetKeyword(_computeShader, ref _keywords.useNRDDenoiser,
                useNRD);
            commandBuffer.SetKeyword(_computeShader, ref _keywords.useReprojectionValidity,
                reprojectionValidityBuffer.IsValid);

            // ARGBHalf is the NRD input format; without NRD the trace writes straight into the
            // packed float format.
            var rayTracingRTDescriptor = new RenderTextureDescriptor(traceWidth, traceHeight,
                useNRD ? RenderTextureFormat.ARGBHalf : format, 0, 0)
            {
                enableRandomWrite = true,
                useDynamicScale = useDynamicScale
            };

            // Trace
            commandBuffer.BeginSample("Trace");
            // The trace target is always allocated under the NRDTextureRW name, whichever kernel
            // slot it is bound to.
            RenderTextureAllocator.GetTemporaryRT(commandBuffer, Identifier, Uniforms.NRDTextureRWProperty,
                rayTracingRTDescriptor, false, FilterMode.Trilinear);

            // Shader-wide parameters rather than per-kernel bindings.
            commandBuffer.SetComputeIntParam(_computeShader, Uniforms.RaysPerPixelCountProperty,
                _quality.RaysPerPixelCount);
            commandBuffer.SetComputeFloatParam(_computeShader, Uniforms.MaximumHitDistanceProperty,
                _quality.MaximumHitDistance);

            // With NRD the kernel writes through the NRD slot. Otherwise the same temporary is
            // bound to the SSGITextureRW slot, matching the USE_NRD_DENOISER variant.
            if (useNRD)
            {
                _traceKernel.SetComputeTextureParam(commandBuffer, Uniforms.NRDTextureRWProperty,
                    Uniforms.NRDTextureRWProperty);
            }
            else
            {
                _traceKernel.SetComputeTextureParam(commandBuffer, Uniforms.SSGITextureRWProperty,
                    Uniforms.NRDTextureRWProperty);
            }

            _traceKernel.SetComputeTextureParam(commandBuffer, Uniforms.ColorTextureProperty, colorBuffer.RenderTargetID);
            _traceKernel.SetComputeTextureParam(commandBuffer, RayMarcher.Uniforms.NormalRTProperty,
                normalRT.RenderTargetID);
            _traceKernel.SetComputeBufferParam(commandBuffer, Uniforms.HistoryExposureBufferProperty, exposureBuffer);
            _traceKernel.SetComputeTextureParam(commandBuffer, Uniforms.MotionRTProperty,
                motionRT.RenderTargetID);
            if (reprojectionValidityBuffer.IsValid)
            {
                _traceKernel.SetComputeTextureParam(commandBuffer, Uniforms.ReprojectionValidityRTProperty,
                    reprojectionValidityBuffer.RenderTargetID);
            }

            // Trace receives downsampleFactor and depth bias separately from the other
            // ray-marching settings.
            RayMarcher.Trace(commandBuffer, ref _traceKernel, ref rayMarcherQualityParams, ref _localKeywords, ref depthRT,
                ref rayMarchInputRT, downsampleFactor, _quality.DepthBias);

            // Tracks whichever temporary currently holds the trace result, so Combine reads it and
            // the final release frees it.
            int traceTextureRTHandle = Uniforms.NRDTextureRWProperty;

            commandBuffer.EndSample("Trace");

            bool succeeded;
            if (useNRD)
            {
                commandBuffer.BeginSample("Denoise");

                // The denoiser reads the traced texture and writes a second temporary with the
                // same descriptor.
                var texData = new RenderTextureData(Uniforms.NRDTextureRWProperty,
                    rayTracingRTDescriptor, false);
                RenderTextureAllocator.GetTemporaryRT(commandBuffer, Identifier, Uniforms.TemporaryTextureProperty,
                    rayTracingRTDescriptor, false, FilterMode.Trilinear);
                var outputTexture = new RenderTextureData(Uniforms.TemporaryTextureProperty,
                    rayTracingRTDescriptor, false);

                if (_quality.Denoiser == SSGIQuality.SSGIDenoiser.NRD_Reblur)
                {
                    succeeded = _nrdDenoiser.Reblur(context, commandBuffer, this, moduleParams.srpCamera,
                        texData, outputTexture, depthRT, normalRT, motionRT, _reblurSettings.settings);
                }
                else
                {
                    succeeded = _nrdDenoiser.Relax(context, commandBuffer, this, moduleParams.srpCamera,
                        texData, outputTexture, depthRT, normalRT, motionRT, _relaxSettings.settings);
                }

                // Once denoising is recorded, the raw trace is released and the handle moves to
                // the denoised texture.
                RenderTextureAllocator.ReleaseTemporaryRT(commandBuffer, Identifier, Uniforms.NRDTextureRWProperty);
                traceTextureRTHandle = Uniforms.TemporaryTextureProperty;
                commandBuffer.EndSample("Denoise");
            }
            else
            {
                succeeded = true;
            }

            if (succeeded)
            {
                // Combine
                commandBuffer.BeginSample("Combine");
                // Upsampling is enabled whenever tracing ran below full resolution.
                commandBuffer.SetKeyword(_computeShader, ref _keywords.upsample,
                    _quality.Resolution != SSGIQuality.SSGIResolution.Full);
                // Allocated only on success and not released in this method, because it becomes
                // outputs[0] and the global SSGI texture.
                RenderTextureAllocator.GetTemporaryRT(commandBuffer, Identifier, Uniforms.GlobalSSGIProperty, descriptor,
                    false, FilterMode.Trilinear);
                _combineKernel.SetComputeTextureParam(commandBuffer, Uniforms.SSGITextureProperty,
                    traceTextureRTHandle);
                _combineKernel.SetComputeTextureParam(commandBuffer, Uniforms.SSGITextureRWProperty,
                    Uniforms.GlobalSSGIProperty);
                _combineKernel.SetComputeTextureParam(commandBuffer, RayMarcher.Uniforms.DepthTextureProperty,
                    depthRT.RenderTargetID);
                _combineKernel.SetComputeTextureParam(commandBuffer, RayMarcher.Uniforms.NormalRTProperty,
                    normalRT.RenderTargetID);

                // Dispatches over drsSize, the full-resolution size, not the trace size.
                _combineKernel.CeilDispatch(commandBuffer, drsSize);

                commandBuffer.EndSample("Combine");
            }

            // Releases whichever of the trace or denoised texture is current; on failure this is
            // the only cleanup.
            RenderTextureAllocator.ReleaseTemporaryRT(commandBuffer, Identifier, traceTextureRTHandle);

            DrasarioSRPProfileMarker.End(ref _marker, commandBuffer);

            // moduleParams is passed by ref, so recording the keyword advances the caller's count
            // and a later ClearKeywords disables it.
            if (succeeded)
            {
                moduleParams.EnableKeyword(Keywords.Enable, commandBuffer);
                commandBuffer.SetGlobalTexture(Uniforms.GlobalSSGIProperty, Uniforms.GlobalSSGIProperty);
                outputs[0] = CreateData(moduleParams,
                    new RenderTextureData(Uniforms.GlobalSSGIProperty, descriptor, false));
            }
            else
            {
                // On failure, shaders sampling the global SSGI texture read black and the enable
                // keyword stays off.
                commandBuffer.SetGlobalTexture(Uniforms.GlobalSSGIProperty, Texture2D.blackTexture);
                outputs[0] = CreateData(moduleParams, RenderTextureData.Invalid);
            }

            return true;
        }

        protected override bool ByPassInternal(ref ScriptableRenderContext context,
            in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // Publishes an invalid output and sets no keyword or global texture.
            outputs[0] =
                CreateData(moduleParams, RenderTextureData.Invalid);
            return true;
        }

        #region Protected Methods

        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions,
            ref int count)
        {
            // The order and count here define the indices ExecuteInternal reads, so reordering
            // them means changing inputs[0..7] there too.
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.GraphicsBuffer, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            // The single output is the combined SSGI texture or an invalid one.
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
        }

        #endregion
    }
}

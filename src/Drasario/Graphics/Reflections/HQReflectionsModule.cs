/*
 * Produces a reflection texture for the camera from seven G-buffer style render textures, an
 * optional ray-tracing acceleration structure and a command buffer, read by index in the order
 * GetInputTypesInternal declares. Each frame ExecuteInternal generates reflection rays at a
 * reduced resolution into a temporary texture. It then traces them by screen-space ray marching,
 * hardware ray tracing or both, writing hit records into a structured buffer kept across frames.
 * Those hits are shaded with a full-screen draw and denoised up to full resolution. Quality
 * settings are cached from a quality-change event, and when no tracing path can run the module
 * bypasses with an invalid output.
 */
using Drasario.Graphics.Denoisers;
using Drasario.Graphics.Quality;
using Drasario.Graphics.Tools;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.Reflections
{
    public class HQReflectionsModule : IGraphicsModule
    {
        /// <summary>
        /// Holds both the ray generation kernel and the screen-space kernel, looked up by name in
        /// LazyInit; the ray marcher's local keywords and the USE_RAYTRACING keyword are also
        /// created against it.
        /// </summary>
        [SerializeField]
        private ComputeShader _computeShader = null;
        /// <summary>
        /// Hardware ray-tracing shader for reflection rays, dispatched with the RaytraceReflections
        /// entry only on frames where ray tracing is supported and an acceleration structure was
        /// supplied.
        /// </summary>
        [SerializeField]
        private RayTracingShader _raytracingShader = null;
        /// <summary>
        /// Separate ray-tracing shader dispatched only when ray-traced shadows are enabled and a
        /// main directional light exists; it writes the R8 sun shadow texture that is set globally
        /// before the lighting draw.
        /// </summary>
        [SerializeField]
        private RayTracingShader _raytracingShadowsShader = null;

        /// <summary>
        /// Optional for IsCreated, but ExecuteInternal returns false every frame when no material
        /// was built from it.
        /// </summary>
        [SerializeField]
        private Shader _lightingShader = null;

        /// <summary>
        /// Settings handed to the RELAX denoise call near the end of ExecuteInternal.
        /// </summary>
        [SerializeField]
        private NRDRELAXSettings _relaxSettings = null;
        [SerializeField]
        private NRDREBLURSettings _reblurSettings = null;

        /// <summary>
        /// Default until LazyInit validates them against _computeShader; disposed in
        /// DestroyInternal.
        /// </summary>
        private ComputeKernel _generateRaysKernel;
        private ComputeKernel _ssrKernel;

        /// <summary>
        /// Null until OnQualityChanged finds an asset, and reset to null on destroy;
        /// ExecuteInternal refuses to run while it is null.
        /// </summary>
        private HQReflectionsQuality _quality;
        /// <summary>
        /// ReflectionsQuality and RaytracedReflectionsQuality are structs, so these are copies
        /// taken in OnQualityChanged; edits to the asset reach the module only when the change
        /// event fires.
        /// </summary>
        private ReflectionsQuality _globalQuality;
        private RayMarcherQuality _rayMarcherQuality;
        private RaytracedReflectionsQuality _raytracedQuality;

        private RayMarcher.LocalKeywords _localKeywords;

        /// <summary>
        /// The first keyword is set per frame on the compute shader from whether the ray-traced
        /// pass will run; the second is set per frame on the lighting material from whether
        /// ray-traced shadows are enabled.
        /// </summary>
        private LocalKeyword _useRaytracingKeyword;
        private LocalKeyword _useRaytracedShadowsKeyword;

        /// <summary>
        /// Holds one HQReflectionResult per downsampled pixel; it is only replaced when too small,
        /// so it keeps its larger size after the resolution drops.
        /// </summary>
        private GraphicsBuffer _hqReflectionResultBuffer;

        private Material _lightingMaterial;

        /// <summary>
        /// Built once in CreateInternal with the Denoisers.HQReflections ID; its presence is part
        /// of the IsCreated check.
        /// </summary>
        private NRDSpecularDenoiser _nrdDenoiser;
        /// <summary>
        /// Read once at creation from NVAPIPlugin and passed to the reflection ray-tracing shader
        /// on every ray-traced frame.
        /// </summary>
        private bool _supportsNVSER;

        private static readonly string _GenerateRaysKernelName = "GenerateReflectionsRays";
        private static readonly string _SSRKernelName = "SSR";

        /// <summary>
        /// Owner tag for every temporary render target this module allocates and releases through
        /// RenderTextureAllocator.
        /// </summary>
        public static readonly string Identifier = "Reflections/HQReflectionsModule";

        /// <summary>
        /// The arguments 9 and 1 match the nine input descriptions and the single output type
        /// declared further down.
        /// </summary>
        private HQReflectionsModule() : base(9, 1)
        {
        }

        /// <summary>
        /// The lighting material counts only when a lighting shader is assigned, while the three
        /// shaders and the denoiser are required in every case.
        /// </summary>
        public override bool IsCreated()
        {
            if (_lightingShader != null)
            {
                if (_lightingMaterial == null)
                {
                    return false;
                }
            }

            return _computeShader != null &&
                   _raytracingShader != null &&
                   _raytracingShadowsShader != null &&
                   _nrdDenoiser != null;
        }

        /// <summary>
        /// Fails without subscribing to anything when any of the three shaders is missing. The
        /// direct OnQualityChanged call fills the quality fields before the first frame instead of
        /// waiting for the event; kernel lookup is left to LazyInit.
        /// </summary>
        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            if (_computeShader == null || _raytracingShader == null || _raytracingShadowsShader == null)
            {
                return false;
            }

            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
            OnQualityChanged();

            RayMarcher.CreateKeywords(ref _localKeywords, _computeShader);

            _useRaytracingKeyword = new LocalKeyword(_computeShader, HQReflectionsModule.Keywords.UseRaytracing);
            _useRaytracedShadowsKeyword = new LocalKeyword(_lightingShader, HQReflectionsModule.Keywords.UseRaytracedShadows);

            if (_lightingShader != null)
            {
                _lightingMaterial = new Material(_lightingShader);
            }

            _nrdDenoiser = new NRDSpecularDenoiser(HQReflectionsModule.Denoisers.HQReflections);
            _supportsNVSER = NVAPIPlugin.IsShaderExecutionReorderingSupported;
            return true;
        }

        /// <summary>
        /// Unsubscribes first so a quality change cannot repopulate _quality after teardown;
        /// clearing _quality also makes ExecuteInternal return false if it is still called. Each
        /// resource is set to null so a later CreateInternal can rebuild it.
        /// </summary>
        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
            _quality = null;

            ComputeKernel.Dispose(ref _generateRaysKernel);
            ComputeKernel.Dispose(ref _ssrKernel);

            if (_hqReflectionResultBuffer != null)
            {
                _hqReflectionResultBuffer.Dispose();
                _hqReflectionResultBuffer = null;
            }

            GraphicsHelper.DisposeMaterial(ref _lightingMaterial);

            if (_nrdDenoiser != null)
            {
                _nrdDenoiser.Dispose();
                _nrdDenoiser = null;
            }
        }

        /// <summary>
        /// If GetQuality returns null, the earlier struct copies stay in place, but the null
        /// _quality stops ExecuteInternal from running.
        /// </summary>
        private void OnQualityChanged()
        {
            _quality = GraphicsQuality.GetQuality<HQReflectionsQuality>(null, true);

            if (_quality != null)
            {
                _globalQuality = _quality.GlobalQuality;
                _rayMarcherQuality = _quality.RayMarcherQuality;
                _raytracedQuality = _quality.RaytracedQuality;
            }
        }

        /// <summary>
        /// Called every frame from ExecuteInternal after the bypass check. Both kernels are
        /// validated whenever either tracing path is on, because ray generation runs before either
        /// path; a failed lookup makes the frame return false. With no path enabled or no NRD
        /// platform support it returns true untouched, though ExecuteInternal has already bypassed
        /// in those cases.
        /// </summary>
        private bool LazyInit()
        {
            bool raytracingSupported = _raytracedQuality.enabled &&
                                       GraphicsQuality.renderPipelineAsset.IsRayTracingEnabledAndSupported();

            if (_rayMarcherQuality.enabled || raytracingSupported)
            {
                if (NRDDenoiserPlugin.IsPlatformSupported())
                {
                    if (!ComputeKernel.Validate(ref _generateRaysKernel, _computeShader, in _GenerateRaysKernelName) ||
                        !ComputeKernel.Validate(ref _ssrKernel, _computeShader, in _SSRKernelName))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns false, leaving outputs unset, on a missing resource, a null command buffer or an
        /// invalid texture input; returns true both after a full run and after bypassing.
        /// </summary>
        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            if (_quality == null || _lightingMaterial == null)
            {
                return false;
            }

            // Each ray-traced feature also needs ray tracing enabled and supported by the pipeline
            // asset; shadows are gated separately, so they can be on while ray-traced reflections
            // are off.
            bool raytracingSupported    = _raytracedQuality.enabled && GraphicsQuality.renderPipelineAsset.IsRayTracingEnabledAndSupported();
            bool raytracedShadowsEnabled = _raytracedQuality.raytracedShadows && GraphicsQuality.renderPipelineAsset.IsRayTracingEnabledAndSupported();

            // Input 7 carries the acceleration structure; when it is absent both ray-traced
            // features are switched off for this frame and only ray marching can still run.
            RayTracingAccelerationStructure accelerationStructure = inputs[7].valid ? IGraphicsModule.GetManagedData<RayTracingAccelerationStructure>(in moduleParams, in inputs[7]) : null;

            if (accelerationStructure == null)
            {
                raytracingSupported = false;
                raytracedShadowsEnabled = false;
            }

            // Evaluates as (no ray marching and no ray tracing) or no NRD platform support; either
            // case yields an invalid output rather than a failure.
            if (!_rayMarcherQuality.enabled && !raytracingSupported || !NRDDenoiserPlugin.IsPlatformSupported())
            {
                return this.ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            }

            if (!LazyInit())
            {
                return false;
            }

            // Input 8 supplies the command buffer that every pass below is recorded into.
            CommandBufferData commandBufferData = IGraphicsModule.GetCommandBuffer(in moduleParams, in inputs[8]);
            CommandBuffer cmd = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);

            if (cmd == null)
            {
                return false;
            }

            // Inputs 0 to 6 in declared order: depth, velocity, base color, normal, material,
            // custom data and history.
            RenderTextureData depthData = IGraphicsModule.GetData<RenderTextureData>(in moduleParams, in inputs[0]);
            RenderTextureData velocityData = IGraphicsModule.GetData<RenderTextureData>(in moduleParams, in inputs[1]);
            RenderTextureData baseColorData = IGraphicsModule.GetData<RenderTextureData>(in moduleParams, in inputs[2]);
            RenderTextureData normalData = IGraphicsModule.GetData<RenderTextureData>(in moduleParams, in inputs[3]);
            RenderTextureData materialData = IGraphicsModule.GetData<RenderTextureData>(in moduleParams, in inputs[4]);
            RenderTextureData customData = IGraphicsModule.GetData<RenderTextureData>(in moduleParams, in inputs[5]);
            RenderTextureData history = IGraphicsModule.GetData<RenderTextureData>(in moduleParams, in inputs[6]);

            // A single invalid texture makes the whole frame return false instead of bypassing.
            if (!depthData.IsValid ||
                !velocityData.IsValid ||
                !baseColorData.IsValid ||
                !normalData.IsValid ||
                !materialData.IsValid ||
                !customData.IsValid ||
                !history.IsValid)
            {
                return false;
            }

            cmd.BeginSample("HQ Reflections");

            // The resolution enum value is the divisor: at 1920x1080 with Half (2) tracing runs at
            // 960x540, and integer division turns a width of 1921 into 960.
            int resolution = (int)_globalQuality.resolution;
            int width = depthData.Descriptor.width;
            int height = depthData.Descriptor.height;
            int downsampledWidth = width / resolution;
            int downsampledHeight = height / resolution;
            bool isDRSEnabled = depthData.Descriptor.useDynamicScale;
            DynamicResolutionScaler.GetDRSSize(width, height, isDRSEnabled);
            // Dispatches use this dynamic-resolution scaled size, while allocations below use the
            // unscaled downsampled size, so one allocation covers every scale.
            Vector2Int downsampleScaledSize = DynamicResolutionScaler.GetDRSSize(downsampledWidth, downsampledHeight, isDRSEnabled);

            // At 960x540 the buffer needs 518400 elements of the 36-byte HQReflectionResult, about
            // 18.7 MB.
            if (_hqReflectionResultBuffer == null || _hqReflectionResultBuffer.count < downsampledWidth * downsampledHeight)
            {
                // The old buffer is disposed before its replacement is created so its GPU memory
                // is freed.
                if (_hqReflectionResultBuffer != null)
                {
                    _hqReflectionResultBuffer.Dispose();
                }

                _hqReflectionResultBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, downsampledWidth * downsampledHeight, UnsafeUtility.SizeOf<HQReflectionResult>());
                _hqReflectionResultBuffer.name = "_hqReflectionResultBuffer";
            }

            cmd.BeginSample("Generate Reflections Rays");
            RenderTextureDescriptor raysDesc;
            {
                // Two integer channels with random write so the generation kernel can store ray
                // data; later passes read it through the same property ID.
                raysDesc = new RenderTextureDescriptor(downsampledWidth, downsampledHeight, RenderTextureFormat.RGInt, 0, 0) {enableRandomWrite = true};
                RenderTextureAllocator.GetTemporaryRT(cmd, HQReflectionsModule.Identifier, Globals.Uniforms.RaysBufferProperty, raysDesc, false, FilterMode.Bilinear);

                cmd.SetComputeVectorParam(_computeShader, RayMarcher.Uniforms.TexelSizeProperty, TextureHelper.GetTextureTexelSize(downsampledWidth, downsampledHeight));

                // The temporary target is bound through its own property ID, which serves both as
                // the shader property name and as the render target.
                _generateRaysKernel.SetComputeTextureParam(cmd, Globals.Uniforms.RaysBufferProperty, Globals.Uniforms.RaysBufferProperty);
                _generateRaysKernel.SetComputeTextureParam(cmd, RayMarcher.Uniforms.DepthTextureProperty, depthData.RenderTargetID);
                _generateRaysKernel.SetComputeTextureParam(cmd, Globals.Uniforms.BaseColorRTProperty, baseColorData.RenderTargetID);
                _generateRaysKernel.SetComputeTextureParam(cmd, RayMarcher.Uniforms.NormalRTProperty, normalData.RenderTargetID);
                _generateRaysKernel.SetComputeTextureParam(cmd, Globals.Uniforms.MaterialRTProperty, materialData.RenderTargetID);
                _generateRaysKernel.SetComputeTextureParam(cmd, Globals.Uniforms.CustomDataRTProperty, customData.RenderTargetID);

                // Set on the compute shader rather than on a kernel, so the SSR kernel dispatched
                // later from the same shader receives the same factor and bias.
                cmd.SetComputeIntParam(_computeShader, RayMarcher.Uniforms.DownsampleProperty, resolution);
                cmd.SetComputeFloatParam(_computeShader, RayMarcher.Uniforms.DepthBiasProperty, _globalQuality.depthBias);

                _generateRaysKernel.CeilDispatch(cmd, downsampleScaledSize);
            }
            cmd.EndSample("Generate Reflections Rays");

            // Screen-space pass; it binds _hqReflectionResultBuffer for writing, and the
            // ray-traced pass and lighting draw bind the same buffer afterwards.
            if (_rayMarcherQuality.enabled)
            {
                cmd.BeginSample("Screen Space");
                // Keyword state follows raytracingSupported, so the SSR kernel variant matches
                // whether the ray-traced pass runs after it.
                cmd.SetKeyword(_computeShader, _useRaytracingKeyword, raytracingSupported);
                cmd.SetComputeFloatParam(_computeShader, HQReflectionsModule.Uniforms.MaximumRoughnessProperty, _globalQuality.maximumRoughness);
                _ssrKernel.SetComputeTextureParam(cmd, Globals.Uniforms.RaysBufferProperty, Globals.Uniforms.RaysBufferProperty);
                _ssrKernel.SetComputeBufferParam(cmd, HQReflectionsModule.Uniforms.HQReflectionsGBufferProperty, _hqReflectionResultBuffer);
                _ssrKernel.SetComputeTextureParam(cmd, Globals.Uniforms.BaseColorRTProperty, baseColorData.RenderTargetID);
                _ssrKernel.SetComputeTextureParam(cmd, RayMarcher.Uniforms.NormalRTProperty, normalData.RenderTargetID);
                _ssrKernel.SetComputeTextureParam(cmd, Globals.Uniforms.MaterialRTProperty, materialData.RenderTargetID);
                _ssrKernel.SetComputeTextureParam(cmd, Globals.Uniforms.CustomDataRTProperty, customData.RenderTargetID);

                // RayMarcher.Trace receives the same downsample factor and depth bias that ray
                // generation used.
                RayMarcher.Trace(cmd, ref _ssrKernel, ref _rayMarcherQuality, ref _localKeywords, ref depthData, ref velocityData, resolution, _globalQuality.depthBias);
                cmd.EndSample("Screen Space");
            }

            if (raytracingSupported)
            {
                cmd.BeginSample("Raytrace");
                // The NVAPI setup runs only when reordering is reported as supported, while the
                // shader flag is written either way.
                if (_supportsNVSER)
                {
                    NVAPIPlugin.SetupNVAPI(_raytracingShader, 1u);
                }
                _raytracingShader.SetBool(HQReflectionsModule.Uniforms.UseNVSERProperty, _supportsNVSER);
                cmd.SetRayTracingTextureParam(_raytracingShader, Globals.Uniforms.RaysBufferProperty, Globals.Uniforms.RaysBufferProperty);
                cmd.SetRayTracingTextureParam(_raytracingShader, RayMarcher.Uniforms.DepthTextureProperty, depthData.RenderTargetID);
                cmd.SetRayTracingTextureParam(_raytracingShader, Globals.Uniforms.BaseColorRTProperty, baseColorData.RenderTargetID);
                cmd.SetRayTracingTextureParam(_raytracingShader, RayMarcher.Uniforms.NormalRTProperty, normalData.RenderTargetID);
                cmd.SetRayTracingTextureParam(_raytracingShader, Globals.Uniforms.MaterialRTProperty, materialData.RenderTargetID);
                cmd.SetRayTracingTextureParam(_raytracingShader, Globals.Uniforms.CustomDataRTProperty, customData.RenderTargetID);
                // The hit buffer is bound as a global rather than on the ray-tracing shader
                // itself.
                cmd.SetGlobalBuffer(Uniforms.HQReflectionsGBufferProperty, _hqReflectionResultBuffer);
                // Tells the ray-tracing shader, as 1 or 0, whether ray marching ran earlier in
                // this frame.
                cmd.SetRayTracingFloatParam(_raytracingShader, HQReflectionsModule.Keywords.UseSSR, _rayMarcherQuality.enabled ? 1.0f : 0);
                cmd.SetRayTracingVectorParam(_raytracingShader, RayMarcher.Uniforms.TexelSizeProperty, TextureHelper.GetTextureTexelSize(downsampledWidth, downsampledHeight));
                cmd.SetRayTracingIntParam(_raytracingShader, RayMarcher.Uniforms.DownsampleProperty, resolution);
                cmd.SetRayTracingFloatParam(_raytracingShader, RayMarcher.Uniforms.DepthBiasProperty, _globalQuality.depthBias);
                cmd.SetRayTracingFloatParam(_raytracingShader, Uniforms.MaximumRoughnessProperty, _globalQuality.maximumRoughness);

                cmd.SetRayTracingAccelerationStructure(_raytracingShader, Uniforms.AccelerationStructureProperty, accelerationStructure);
                cmd.SetRayTracingShaderPass(_raytracingShader, ShaderNames.ShaderPass);
                // Dispatches one ray per scaled downsampled pixel, with depth 1, for the current
                // camera.
                cmd.DispatchRays(_raytracingShader, ShaderNames.KernelName, (uint)downsampleScaledSize.x, (uint)downsampleScaledSize.y, 1, moduleParams.camera);
                cmd.EndSample("Raytrace");
            }

            RenderTextureData HQReflectionsRenderTextureData;
            
            // Downsampled ARGBHalf target for the shaded reflections; this is the noisy signal the
            // denoiser later reads.
            RenderTextureDescriptor lightingDesc = new RenderTextureDescriptor(downsampledWidth, downsampledHeight, RenderTextureFormat.ARGBHalf, 0) {enableRandomWrite = true};
            lightingDesc.enableRandomWrite = true;

            cmd.BeginSample("Compute Lighting");
            RenderTextureAllocator.GetTemporaryRT(cmd, HQReflectionsModule.Identifier, Uniforms.HQReflectionsLightingOutputProperty, lightingDesc, false, FilterMode.Bilinear);

            // Sun shadows additionally need a main directional light among the culled shadowed
            // lights.
            if (raytracedShadowsEnabled && cullingParams.shadowedLights.HasMainDirectionalLight)
            {
                RenderTextureDescriptor shadowsDesc = new RenderTextureDescriptor(downsampledWidth, downsampledHeight, RenderTextureFormat.R8, 0, 0) {enableRandomWrite = true};
                shadowsDesc.enableRandomWrite = true;
                RenderTextureAllocator.GetTemporaryRT(cmd, HQReflectionsModule.Identifier, Uniforms.HQReflectionsSunShadowsProperty, shadowsDesc, false, FilterMode.Bilinear);

                // The light's soft shadow amount is scaled by 0.1, so an amount of 0.5 is passed
                // as 0.05.
                float sunSoftAngle = GraphicsObjectManager<LightsManager, LightData, DrasarioLight>.Get(cullingParams.shadowedLights.MainDirectionalLightHandle).softShadowAmount * 0.1f;

                cmd.SetRayTracingTextureParam(_raytracingShadowsShader, Uniforms.HQReflectionsSunShadowsProperty, Uniforms.HQReflectionsSunShadowsProperty);
                cmd.SetRayTracingFloatParam(_raytracingShadowsShader, Uniforms.RTShadowSunSoftAmountProperty, sunSoftAngle);
                cmd.SetRayTracingAccelerationStructure(_raytracingShadowsShader, Uniforms.AccelerationStructureProperty, accelerationStructure);
                cmd.SetRayTracingShaderPass(_raytracingShadowsShader, ShaderNames.ShaderShadowPass);
                cmd.DispatchRays(_raytracingShadowsShader, ShaderNames.ShadowsKernelName, (uint)downsampleScaledSize.x, (uint)downsampleScaledSize.y, 1, moduleParams.camera);
                // Published globally so the lighting draw that follows can sample it.
                cmd.SetGlobalTexture(Uniforms.HQReflectionsSunShadowsProperty, Uniforms.HQReflectionsSunShadowsProperty);
            }

            cmd.SetKeyword(_lightingMaterial, _useRaytracedShadowsKeyword, raytracedShadowsEnabled);
            // Every input is rebound as a global because lighting runs as a material draw, not a
            // compute dispatch.
            cmd.SetRenderTarget(Uniforms.HQReflectionsLightingOutputProperty);
            cmd.SetGlobalBuffer(Uniforms.HQReflectionsGBufferProperty, _hqReflectionResultBuffer);
            cmd.SetGlobalVector(RayMarcher.Uniforms.TexelSizeProperty, TextureHelper.GetTextureTexelSize(downsampledWidth, downsampledHeight));
            cmd.SetGlobalTexture(Globals.Uniforms.RaysBufferProperty, Globals.Uniforms.RaysBufferProperty);
            cmd.SetGlobalTexture(RayMarcher.Uniforms.DepthTextureProperty, depthData.RenderTargetID);
            cmd.SetGlobalTexture(Globals.Uniforms.BaseColorRTProperty, baseColorData.RenderTargetID);
            cmd.SetGlobalTexture(RayMarcher.Uniforms.NormalRTProperty, normalData.RenderTargetID);
            cmd.SetGlobalTexture(Globals.Uniforms.MaterialRTProperty, materialData.RenderTargetID);
            cmd.SetGlobalTexture(Globals.Uniforms.CustomDataRTProperty, customData.RenderTargetID);
            cmd.SetGlobalInt(HQReflectionsModule.Uniforms.HQReflectionsScalingProperty, resolution);

            // A full-screen blit mesh with identity transform shades the downsampled lighting
            // target using the globals bound above.
            cmd.DrawMesh(GraphicsHelper.GetBlitMesh(true), Matrix4x4.identity, _lightingMaterial);

            if (raytracedShadowsEnabled)
            {
                RenderTextureAllocator.ReleaseTemporaryRT(cmd, HQReflectionsModule.Identifier, Uniforms.HQReflectionsSunShadowsProperty);
            }

            cmd.EndSample("Compute Lighting");
            // The rays texture is released after the lighting draw, the last pass that binds it.
            RenderTextureAllocator.ReleaseTemporaryRT(cmd, HQReflectionsModule.Identifier, Globals.Uniforms.RaysBufferProperty);

            // Denoise
            RenderTextureDescriptor HQReflectionsRenderTextureDesc = new RenderTextureDescriptor(width, height, (RenderTextureFormat)_globalQuality.format) {enableRandomWrite = true};
            // The full-resolution target follows the depth input's dynamic scaling; its format is
            // the quality enum cast directly, since its values equal RenderTextureFormat members.
            HQReflectionsRenderTextureDesc.useDynamicScale = isDRSEnabled;

            cmd.BeginSample("Denoise");

            // Describes the downsampled noisy input and the full-resolution target for the
            // denoiser.
            RenderTextureData reflectionData = new RenderTextureData(Uniforms.HQReflectionsLightingOutputProperty, lightingDesc, false);
            RenderTextureData targetData = new RenderTextureData(Uniforms.HQReflectionsTextureProperty, HQReflectionsRenderTextureDesc, false);

            RenderTextureAllocator.GetTemporaryRT(cmd, HQReflectionsModule.Identifier, Uniforms.HQReflectionsTextureProperty, HQReflectionsRenderTextureDesc, false, FilterMode.Bilinear);

            // Records the RELAX denoise from the downsampled lighting into the full-resolution
            // target with depth, normals, material and history; its result only decides whether
            // the global keyword is enabled.
            bool denoiseResult = _nrdDenoiser.ReflectionsDenoise_RELAX(context, cmd, this, moduleParams.srpCamera, reflectionData, targetData, depthData, normalData, materialData, history, _relaxSettings.settings);

            // The lighting output is released once the denoise commands reading it are recorded.
            RenderTextureAllocator.ReleaseTemporaryRT(cmd, HQReflectionsModule.Identifier, Uniforms.HQReflectionsLightingOutputProperty);
            cmd.EndSample("Denoise");

            // Published globally even when denoising failed; only the ReflectionsEnabled keyword
            // depends on the result.
            cmd.SetGlobalTexture(Globals.Uniforms.GlobalReflectionsProperty, Uniforms.HQReflectionsTextureProperty);
            
            if (denoiseResult)
            {
                moduleParams.EnableKeyword(Globals.Keywords.ReflectionsEnabled, cmd);
            }

            cmd.EndSample("HQ Reflections");

            // The full-resolution target is not released in this method, leaving it reachable
            // through output 0 and the global property.
            HQReflectionsRenderTextureData = new RenderTextureData(Uniforms.HQReflectionsTextureProperty, HQReflectionsRenderTextureDesc, false);
            outputs[0] = IGraphicsModule.CreateData(in moduleParams, HQReflectionsRenderTextureData);

            return true;
        }

        /// <summary>
        /// Writes an invalid texture as the only output and reports success, so the graph goes on
        /// without reflections; the ReflectionsEnabled keyword is not enabled on this path.
        /// </summary>
        protected override bool ByPassInternal(ref ScriptableRenderContext context, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            outputs[0] = IGraphicsModule.CreateData(in moduleParams, RenderTextureData.Invalid);

            return true;
        }

        /// <summary>
        /// Declaration order defines the input indices ExecuteInternal reads: 0 depth, 1 velocity,
        /// 2 base color, 3 normal, 4 material, 5 custom data, 6 history, 7 acceleration structure,
        /// 8 command buffer.
        /// </summary>
        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.AccelerationStructure, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
        }

        /// <summary>
        /// Shader property IDs resolved once when the class initializes, so no string lookup
        /// happens per frame.
        /// </summary>
        private static class Uniforms
        {
            public static readonly int AccelerationStructureProperty = Shader.PropertyToID("_AccelerationStructure");
            public static readonly int HQReflectionsGBufferProperty = Shader.PropertyToID("_HQReflectionsGBuffer");
            public static readonly int HQReflectionsLightingOutputProperty = Shader.PropertyToID("_HQReflectionsLightingOutput");
            public static readonly int HQReflectionsTextureProperty = Shader.PropertyToID("_HQReflectionsTexture");
            public static readonly int HQReflectionsSunShadowsProperty = Shader.PropertyToID("_HQReflectionsSunShadowsTexture");
            public static readonly int HQReflectionsScalingProperty = Shader.PropertyToID("_HQReflectionsScaling");

            public static readonly int ColorTextureProperty = Shader.PropertyToID("_ColorTexture");
            public static readonly int HistoryColorTextureProperty = Shader.PropertyToID("_HistoryColorTexture");
            public static readonly int OutputTextureProperty = Shader.PropertyToID("_OutputTexture");

            public static int SkyboxTextureProperty = Shader.PropertyToID("_SkyboxTexture");
            public static int SkyboxRotationProperty = Shader.PropertyToID("_SkyboxRotation");
            public static int SkyboxIlluminanceProperty = Shader.PropertyToID("_SkyboxIlluminance");
            public static int RTShadowSunSoftAmountProperty = Shader.PropertyToID("_RTShadowSunSoftAmount");
            public static int MaximumRoughnessProperty = Shader.PropertyToID("_MaximumRoughness");
            public static int UseNVSERProperty = Shader.PropertyToID("_UseNVSER");
        }

        private static class Keywords
        {
            public static readonly string UseSSR = "_UseSSR";
            public static readonly string UseRaytracing = "USE_RAYTRACING";
            public static readonly string UseRaytracedShadows = "USE_RAYTRACED_SHADOWS";
        }

        /// <summary>
        /// Both ray-tracing dispatches use the SurfaceData shader pass; the kernel names select
        /// each shader's ray generation entry.
        /// </summary>
        private static class ShaderNames
        {
            public static readonly string ShaderPass = "SurfaceData";
            public static readonly string ShaderShadowPass = "SurfaceData";
            public static readonly string KernelName = "RaytraceReflections";
            public static readonly string ShadowsKernelName = "RaytraceShadows";
        }

        public static class HistoryTexture
        {
            public static readonly int HQReflections = "HQReflections".GetHashCode();
        }

        /// <summary>
        /// ID given to the NRDSpecularDenoiser constructor, computed from the string's hash code at
        /// static initialization.
        /// </summary>
        public static class Denoisers {
            public static readonly int HQReflections = "HQReflections".GetHashCode();
        }

        /// <summary>
        /// Layout of one hit record in _hqReflectionResultBuffer: a 12-byte Vector3 plus six 4-byte
        /// fields, 36 bytes in all. The buffer stride comes from UnsafeUtility.SizeOf, so the
        /// GPU-side struct must keep the same field order and size.
        /// </summary>
        private struct HQReflectionResult
        {
            public Vector3 rwsPosition;

            public float hitT;
            public uint ssrHitAttenuation;
            public uint baseColor;
            public uint wsNormalDirection;
            public uint material;
            public uint customData;

            public static readonly int Stride = UnsafeUtility.SizeOf(typeof(HQReflectionsModule.HQReflectionResult));
        }
    }
}

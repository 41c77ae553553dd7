/*
 * Renders volumetric clouds and their shadows on the GPU for one camera per call, as a node with
 * seven inputs and four outputs. ExecuteInternal reads the command buffer, the sky module, a dirty
 * flag and optional depth, HiZ, motion and previous-frame HiZ textures, then calls Prepare, Render
 * and RenderShadows in that order. Prepare fills and uploads the shared constant buffer and global
 * cloud textures that both later passes bind, so it must run first. Render chains raymarching,
 * optional reconstruction, optional temporal filtering and upsampling through temporary textures,
 * while RenderShadows draws an orthographic shadow map over a square around a point on the planet.
 * When clouds are off, bypass methods bind neutral globals instead.
 */
using System;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using Drasario.Graphics.Quality;

namespace Drasario.Graphics.Atmosphere
{
    public class CloudsRenderModule : IGraphicsModule
    {
#region Const & SerializeField

        /// <summary>
        /// Owner tag passed to every RenderTextureAllocator get and release call in this class, so
        /// all temporaries made here are grouped under one name.
        /// </summary>
        public static readonly string Identifier = "Atmosphere/CloudsRender";

        /// <summary>
        /// Shader property IDs are cached once, so per-frame binding calls pass integers instead of
        /// hashing names. The drasario_ names are set as globals for other shaders; the underscore
        /// names are bound only on this module's compute shader.
        /// </summary>
        private static class Uniforms
        {
            public static readonly int Parameters = Shader.PropertyToID("drasario_CloudsParameters");
            public static readonly int DrasarioCloudsLUT = Shader.PropertyToID("drasario_CloudsLUT");
            public static readonly int DrasarioCloudsWeatherMap = Shader.PropertyToID("drasario_CloudsWeatherMap");
            public static readonly int DrasarioCloudsDensityTex = Shader.PropertyToID("drasario_CloudsDensityTex");
            public static readonly int DrasarioCloudsDetailsTex = Shader.PropertyToID("drasario_CloudsDetailsTex");
            public static readonly int DrasarioCloudsDisplacementTex = Shader.PropertyToID("drasario_CloudsDisplacementTex");
            public static readonly int DrasarioCloudsTex = Shader.PropertyToID("drasario_CloudsTex");
            public static readonly int DrasarioCloudsEnabled = Shader.PropertyToID("drasario_CloudsEnabled");

            public static readonly int OutputRT = Shader.PropertyToID("_OutputRT");
            public static readonly int OutputSize = Shader.PropertyToID("_OutputSize");
            public static readonly int DepthRT = Shader.PropertyToID("_DepthRT");
            public static readonly int HiZRT = Shader.PropertyToID("_HiZRT");
            public static readonly int PreviousFrameHizRT = Shader.PropertyToID("_PreviousFrameHiZRT");

            public static readonly int Downsample = Shader.PropertyToID("_Downsample");
            public static readonly int TemporaryTex = Shader.PropertyToID("_TemporaryTex");
            public static readonly int InputRT = Shader.PropertyToID("_InputRT");

            public static readonly int TemporalRT = Shader.PropertyToID("_CloudsTemporalTex");
            public static readonly int HistoryTex = Shader.PropertyToID("_CloudsHistoryTex");
            public static readonly int MotionTex = Shader.PropertyToID("_MotionRT");
            public static readonly int TemporalSpeed = Shader.PropertyToID("_TemporalSpeed");
            public static readonly int TemporalNoise = Shader.PropertyToID("_TemporalNoise");

            public static readonly int ReconstructionRT = Shader.PropertyToID("_CloudsReconstructionTemporalTex");
            public static readonly int ReconstructionHistoryTex = Shader.PropertyToID("_CloudsReconstructionHistoryTex");

            public static readonly int DrasarioCloudsShadowsTex = Shader.PropertyToID("drasario_CloudsShadowsTex");
            public static readonly int DrasarioCloudsShadowsTexTexelSize = Shader.PropertyToID("drasario_CloudsShadowsTex_TexelSize");
            public static readonly int DrasarioCloudsShadowsEnabled = Shader.PropertyToID("drasario_CloudsShadowsEnabled");
            public static readonly int DrasarioCloudsShadowsMatrix = Shader.PropertyToID("drasario_CloudsShadowsMatrix");
            public static readonly int DrasarioCloudsDepthOffset = Shader.PropertyToID("drasario_CloudsDepthOffset");

            public static readonly int CloudsShadowRT = Shader.PropertyToID("_CloudsShadowRT");
            public static readonly int InverseShadowsViewProjectionMatrix = Shader.PropertyToID("_InverseShadowsViewProjectionMatrix");
            public static readonly int CloudsShadowsZProjectionParams = Shader.PropertyToID("_CloudsShadowsZProjectionParams");
            public static readonly int CloudsShadowsSampleCount = Shader.PropertyToID("_CloudsShadowsSampleCount");

            public static readonly int HilbertLut = Shader.PropertyToID("_HilbertLUT");
        }

        /// <summary>
        /// Kernel handles are looked up by name in CreateInternal; each name has to match a kernel
        /// in _computeShader, or creation fails.
        /// </summary>
        private class Kernels
        {
            public ComputeShaderKernel RenderClouds = new ComputeShaderKernel("RenderCloudsKernel");
            public ComputeShaderKernel Reconstruct = new ComputeShaderKernel("Reconstruct");
            public ComputeShaderKernel TemporalFilter = new ComputeShaderKernel("TemporalFilter");
            public ComputeShaderKernel Upsample = new ComputeShaderKernel("Upsample");
            public ComputeShaderKernel RenderShadows = new ComputeShaderKernel("RenderShadows");
        }

        /// <summary>
        /// The global keyword is shared static state. The local keywords are bound to
        /// _computeShader in CreateInternal and toggled through the command buffer before
        /// dispatches, so each keeps its last value until set again.
        /// </summary>
        private class Keywords
        {
            public static readonly GlobalKeyword DrasarioCloudsEnabled = GlobalKeyword.Create("DRASARIO_CLOUDS_ENABLED");

            public ShaderLocalKeyword EnableDepthRT = new ShaderLocalKeyword("ENABLE_DEPTH_RT");
            public ShaderLocalKeyword EnableTemporalFilter = new ShaderLocalKeyword("ENABLE_TEMPORAL_FILTER");
            public ShaderLocalKeyword EnableReconstruction = new ShaderLocalKeyword("ENABLE_RECONSTRUCTION");
            public ShaderLocalKeyword PreviousFrameHizAvailable = new ShaderLocalKeyword("PREVIOUS_FRAME_HIZ_AVAILABLE");
            public ShaderLocalKeyword UseUnjitteredProjection = new ShaderLocalKeyword("DRASARIO_CLOUDS_USE_UNJITTERED_PROJECTION");
        }

        #endregion

        #region Data

        /// <summary>
        /// CPU mirror of the drasario_CloudsParameters constant buffer, written once per frame by
        /// Prepare and uploaded whole. Field order is the byte layout the shader reads, so
        /// reordering or resizing fields changes what each shader register receives.
        /// </summary>
        private struct Parameters
        {
            /// <summary>
            /// Twenty-four four-byte slots, so 96 bytes, a multiple of the 16-byte register size
            /// constant buffers use.
            /// </summary>
            public static readonly int Size = UnsafeUtility.SizeOf<Parameters>();

            // Quality Parameters
            public uint cloudSampleCount;
            /// <summary>
            /// Both counts come from the active quality level rather than from scene settings, and
            /// are cast to uint for the shader.
            /// </summary>
            public uint lightSampleCount;

            public float height;
            public float size;
            public Vector2 weatherMapOffset;
            public float weatherMapScale;
            public float altitudeDistortion;
            public Vector2 wind;
            public float densityTexScale;
            public float detailsTexScale;
            public float displacementTexScale;
            public float powderEffectIntensity;

            /// <summary>
            /// Prepare never writes these, so they stay zero. Together they push densityFrequencies
            /// to byte 64, the start of a 16-byte register, and unused3 ends the struct on the
            /// 96-byte boundary.
            /// </summary>
            public float unused1;
            public float unused2;

            public Vector3 densityFrequencies;
            public float densityCoverage;
            public float densityMultiplier;
            public float detailsMultiplier;
            public float displacementStrength;

            public float unused3;
        }

        #endregion

        #region Serializable Data

        /// <summary>
        /// Bound globally as _HilbertLUT in every ExecuteInternal that gets past the bypass and sky
        /// module checks.
        /// </summary>
        [SerializeField] private Texture2D _hilbertLut;
        /// <summary>
        /// Source of all five kernels and five local keywords; when it is null CreateInternal
        /// returns false and the module stays uncreated.
        /// </summary>
        [SerializeField] private ComputeShader _computeShader;
        /// <summary>
        /// When false, Render skips every cloud pass, while Prepare and RenderShadows still run.
        /// </summary>
        [SerializeField] private bool _renderInRenderTexture = true;

        #endregion

        #region Members

        /// <summary>
        /// Set by OnQualityChanged and cleared on destruction; a null value makes TryGetSettings
        /// report clouds as disabled.
        /// </summary>
        private AtmosphereQuality _quality;
        private Kernels _kernels;
        private Keywords _keywords;

        /// <summary>
        /// One-element staging array with a persistent allocator, created once in CreateInternal
        /// and reused by every Prepare.
        /// </summary>
        private NativeArray<Parameters> _parametersArray;
        /// <summary>
        /// Constant buffer holding one Parameters. Prepare binds it globally; Render and
        /// RenderShadows bind it again directly on the compute shader, and SetGenerationParameters
        /// on ray tracing shaders.
        /// </summary>
        private GraphicsBuffer _parametersBuffer;

        /// <summary>
        /// A 1×1×1 3D render texture that ByPassInternal binds to the density and details slots,
        /// while the 2D white texture goes to the other slots.
        /// </summary>
        private RenderTexture _emptyTexture;
        /// <summary>
        /// Allocated once with four entries and overwritten by every RenderShadows call. Corners 0
        /// to 3 go around the square in order, so edges 0–1 and 1–2 give its width and height.
        /// </summary>
        private Vector3[] _wsFrustumCorners;
        /// <summary>
        /// The same four corners projected along the light onto the plane through the light origin;
        /// shadow depth bounds and ortho extents are measured from these.
        /// </summary>
        private Vector3[] _wsLightFrustumCorners;

        private DrasarioSRPProfileMarker _markerPrepare;
        private DrasarioSRPProfileMarker _markerRenderShadows;
        private DrasarioSRPProfileMarker _markerRender;

        /// <summary>
        /// Whether the previous Prepare found clouds enabled; Prepare compares it with the current
        /// state to report a change once per switch.
        /// </summary>
        private bool _active;

        #endregion

        #region Module

        /// <summary>
        /// 7 and 4 match the number of entries written by GetInputTypesInternal and
        /// GetOutputTypesInternal; changing either list means changing these numbers too.
        /// </summary>
        private CloudsRenderModule() : base(7, 4)
        {
        }

        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            // Slot order is the index order ExecuteInternal reads: 0 command buffer, 1 sky module,
            // 2 dirty flag, 3 depth, 4 HiZ, 5 motion, 6 previous-frame HiZ. Slots 3 to 6 may
            // arrive invalid and are then handled as absent.
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.Module, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.Boolean, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
        }

        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            // Outputs in order: this module, the dirty flag combined with Prepare's change flag,
            // the clouds texture and the clouds shadow texture; either texture may be invalid.
            graphicsDataTypes[count++] = GraphicsDataType.Module;
            graphicsDataTypes[count++] = GraphicsDataType.Boolean;
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
        }

        public override bool IsCreated()
        {
            // Counts as created when both holder objects exist, all five kernels are valid, the
            // constant buffer exists and the three profiler markers are valid.
            return _kernels != null && _keywords != null
                && ComputeKernel.IsValid(in _kernels.RenderClouds.kernel)
                && ComputeKernel.IsValid(in _kernels.Reconstruct.kernel)
                && ComputeKernel.IsValid(in _kernels.TemporalFilter.kernel)
                && ComputeKernel.IsValid(in _kernels.Upsample.kernel)
                && ComputeKernel.IsValid(in _kernels.RenderShadows.kernel)
                && _parametersBuffer != null
                && DrasarioSRPProfileMarker.IsValid(_markerPrepare)
                && DrasarioSRPProfileMarker.IsValid(_markerRenderShadows)
                && DrasarioSRPProfileMarker.IsValid(_markerRender);
        }

        /// <summary>
        /// Returns false when the compute shader is missing or any of the five kernels cannot be
        /// found; keyword, buffer, texture and marker creation follow only after all kernels
        /// succeed.
        /// </summary>
        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // Retrieve compute shader
            if (_computeShader == null)
                return false;

            _kernels = new Kernels();

            if (!ComputeShaderKernel.TryCreate(ref _kernels.RenderClouds, _computeShader))
                return false;

            if (!ComputeShaderKernel.TryCreate(ref _kernels.Reconstruct, _computeShader))
                return false;

            if (!ComputeShaderKernel.TryCreate(ref _kernels.TemporalFilter, _computeShader))
                return false;

            if (!ComputeShaderKernel.TryCreate(ref _kernels.Upsample, _computeShader))
                return false;

            if (!ComputeShaderKernel.TryCreate(ref _kernels.RenderShadows, _computeShader))
                return false;

            _keywords = new Keywords();
            ShaderLocalKeyword.Create(ref _keywords.EnableDepthRT, _computeShader);
            ShaderLocalKeyword.Create(ref _keywords.EnableTemporalFilter, _computeShader);
            ShaderLocalKeyword.Create(ref _keywords.EnableReconstruction, _computeShader);
            ShaderLocalKeyword.Create(ref _keywords.PreviousFrameHizAvailable, _computeShader);
            ShaderLocalKeyword.Create(ref _keywords.UseUnjitteredProjection, _computeShader);

            _parametersArray = new NativeArray<Parameters>(1, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            // Constant target with one element of Parameters.Size bytes, so the whole struct forms
            // a single constant buffer.
            _parametersBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Constant, 1, Parameters.Size) { name = "parametersBuffer" };

            // HideAndDontSave keeps this helper texture out of the hierarchy and out of saved
            // scenes; DestroyInternal disposes it.
            _emptyTexture = new RenderTexture(1, 1, 0, GraphicsFormat.R8G8B8A8_UNorm)
            {
                name = "_emptyTexture",
                dimension = TextureDimension.Tex3D,
                volumeDepth = 1,
                enableRandomWrite = true,
                useMipMap = true,
                autoGenerateMips = false,
                hideFlags = HideFlags.HideAndDontSave
            };
            _emptyTexture.Create();

            _wsFrustumCorners = new Vector3[4];
            _wsLightFrustumCorners = new Vector3[4];
            DrasarioSRPProfileMarker.Create(ref _markerPrepare, SkyDebugger.LocalMarkerCloudsPrepareName);
            DrasarioSRPProfileMarker.Create(ref _markerRenderShadows, SkyDebugger.LocalMarkerCloudsRenderShadowsName);
            DrasarioSRPProfileMarker.Create(ref _markerRender, SkyDebugger.LocalMarkerCloudsRenderName);

            // Subscribing and then calling the handler once sets _quality right away and keeps it
            // current when the quality level changes; DestroyInternal unsubscribes.
            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
            OnQualityChanged();

            return true;
        }

        /// <summary>
        /// Tears down what CreateInternal built; the kernel block is skipped when _kernels is null,
        /// as when creation stopped at the missing compute shader.
        /// </summary>
        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // Release
            _quality = null;

            DrasarioSRPProfileMarker.Destroy(ref _markerPrepare);
            DrasarioSRPProfileMarker.Destroy(ref _markerRenderShadows);
            DrasarioSRPProfileMarker.Destroy(ref _markerRender);

            _wsFrustumCorners = null;
            _wsLightFrustumCorners = null;

            GraphicsHelper.DisposeRenderTexture(ref _emptyTexture);

            if (_kernels != null)
            {
                ComputeKernel.Dispose(ref _kernels.RenderClouds.kernel);
                ComputeKernel.Dispose(ref _kernels.Reconstruct.kernel);
                ComputeKernel.Dispose(ref _kernels.TemporalFilter.kernel);
                ComputeKernel.Dispose(ref _kernels.Upsample.kernel);
                ComputeKernel.Dispose(ref _kernels.RenderShadows.kernel);
                _kernels = null;
            }

            _keywords = null;

            GraphicsHelper.ReleaseGraphicsBuffer(ref _parametersBuffer);
            GraphicsHelper.DisposeNativeArray(ref _parametersArray);

            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
            _quality = null;
        }

        private void OnQualityChanged()
        {
            // Runs on every quality change and once during creation; every pass reads cloud and
            // shadow quality through this cached value.
            _quality = GetQuality<AtmosphereQuality>(true);
        }

        /// <summary>
        /// Always returns true, so the check in ExecuteInternal never stops execution.
        /// </summary>
        public bool LazyInit() => true;

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // Command buffer from slot 0; without one nothing can be recorded and the module
            // reports failure.
            var commandBufferData = GetCommandBuffer(moduleParams, inputs[0]);
            var cmdBuffer = CommandBufferDataPool.GetCommandBuffer(commandBufferDataPool, commandBufferData);
            if (cmdBuffer == null)
                return false;

            // When the sky render settings are unavailable, the bypass path writes neutral globals
            // and empty outputs instead of failing.
            if (!SkyPrepareModule.TryGetRenderSettings(_quality, ref moduleParams, out _, false))
                return ByPassInternal(ref context, commandBufferDataPool, ref moduleParams, inputs, ref outputs);

            if (!LazyInit())
                return false;

            // Inputs
            var skyModule = inputs[1].valid ? GetManagedData<SkyPrepareModule>(moduleParams, inputs[1]) : null;
            // The sky module is required: Render and RenderShadows call its
            // SetGenerationParameters on the compute shader.
            if (skyModule == null)
                return false;

            // Passed through to output 1, combined with Prepare's change flag.
            var dirty = GetData<bool>(moduleParams, inputs[2]);

            var depthRenderTexture = RenderTextureData.Invalid;
            if (inputs[3].valid)
            {
                // A depth slot that is connected but holds invalid data fails the whole module,
                // while an unconnected slot just renders without depth.
                depthRenderTexture = GetData<RenderTextureData>(moduleParams, inputs[3]);
                if (!depthRenderTexture.IsValid)
                    return false;
            }

            // Invalid motion turns off reconstruction and temporal filtering in Render, and
            // invalid previous-frame HiZ clears its keyword there; HiZ is bound whenever depth is
            // present.
            var depthHiZRenderTexture = inputs[4].valid ? GetData<RenderTextureData>(moduleParams, inputs[4]) : RenderTextureData.Invalid;
            var motionRenderTexture = inputs[5].valid ? GetData<RenderTextureData>(moduleParams, inputs[5]) : RenderTextureData.Invalid;
            var previousFrameHizTexture = inputs[6].valid ? GetData<RenderTextureData>(moduleParams, inputs[6]) : RenderTextureData.Invalid;

            // Init
            cmdBuffer.SetGlobalTexture(Uniforms.HilbertLut, _hilbertLut);

            // Must run before Render and RenderShadows: it fills and uploads _parametersBuffer,
            // which both bind, and updates _active.
            Prepare(cmdBuffer, ref moduleParams, out var modified);

            // Render needs the sky module and the depth, HiZ and motion inputs; RenderShadows
            // needs only depth and culling data, and both read the buffer Prepare uploaded.
            var cloudsRenderTexture = Render(cmdBuffer, skyModule, ref moduleParams, depthRenderTexture, depthHiZRenderTexture, motionRenderTexture, previousFrameHizTexture);

            var cloudsShadowsRenderTexture = RenderShadows(cmdBuffer, skyModule, ref cullingParams, ref moduleParams, depthRenderTexture);

            // Changes seen while rendering a reflection camera are not reported to
            // ReflectionProbesManager; every other camera type reports them.
            var ignoresFlushes = moduleParams.camera.cameraType == CameraType.Reflection;
            if(modified && !ignoresFlushes)
                ReflectionProbesManager.NotifySkyModified();

            // Outputs
            outputs[0] = CreateData(moduleParams, this);
            // True when the upstream flag was set or Prepare saw a change, such as clouds being
            // toggled or realtime wind being applied.
            outputs[1] = CreateData(moduleParams, dirty | modified);
            outputs[2] = CreateData(moduleParams, cloudsRenderTexture);
            outputs[3] = CreateData(moduleParams, cloudsShadowsRenderTexture);

            return true;
        }

        /// <summary>
        /// Neutral shadow globals: flag 0, white texture, unit texel size, identity matrix and zero
        /// depth offset, so shaders that sample cloud shadows still find every binding set.
        /// </summary>
        private void ByPassShadowsInternal(CommandBuffer cmdBuffer)
        {
            cmdBuffer.SetGlobalFloat(Uniforms.DrasarioCloudsShadowsEnabled, 0);
            cmdBuffer.SetGlobalTexture(Uniforms.DrasarioCloudsShadowsTex, Texture2D.whiteTexture);
            cmdBuffer.SetGlobalVector(Uniforms.DrasarioCloudsShadowsTexTexelSize, Vector4.one);
            cmdBuffer.SetGlobalMatrix(Uniforms.DrasarioCloudsShadowsMatrix, Matrix4x4.identity);
            cmdBuffer.SetGlobalFloat(Uniforms.DrasarioCloudsDepthOffset, 0);
        }

        /// <summary>
        /// Neutral cloud globals with the enabled flag at 0: density and details get the 3D
        /// _emptyTexture, the other slots the 2D white texture, and then the shadow globals are
        /// neutralised too.
        /// </summary>
        private void ByPassInternal(CommandBuffer cmdBuffer)
        {
            cmdBuffer.SetGlobalTexture(Uniforms.DrasarioCloudsLUT, Texture2D.whiteTexture);
            cmdBuffer.SetGlobalTexture(Uniforms.DrasarioCloudsWeatherMap, Texture2D.whiteTexture);
            cmdBuffer.SetGlobalTexture(Uniforms.DrasarioCloudsDensityTex, _emptyTexture);
            cmdBuffer.SetGlobalTexture(Uniforms.DrasarioCloudsDetailsTex, _emptyTexture);
            cmdBuffer.SetGlobalTexture(Uniforms.DrasarioCloudsDisplacementTex, Texture2D.whiteTexture);
            cmdBuffer.SetGlobalFloat(Uniforms.DrasarioCloudsEnabled, 0);

            ByPassShadowsInternal(cmdBuffer);
        }

        /// <summary>
        /// Clears only the enabled flag, leaving textures, constant buffer and shadow globals as
        /// they were; it needs no instance.
        /// </summary>
        public static void Disable(CommandBuffer cmdBuffer)
        {
            cmdBuffer.SetGlobalFloat(Uniforms.DrasarioCloudsEnabled, 0);
        }

        /// <summary>
        /// Also called from ExecuteInternal when sky render settings are missing. Outputs keep
        /// their types but carry no data, and the dirty flag passes through unchanged.
        /// </summary>
        protected override bool ByPassInternal(ref ScriptableRenderContext context, in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            var commandBufferData = GetCommandBuffer(moduleParams, inputs[0]);
            var cmdBuffer = CommandBufferDataPool.GetCommandBuffer(commandBufferDataPool, commandBufferData);
            if (cmdBuffer == null)
                return false;

            ByPassInternal(cmdBuffer);

            // Inputs
            var dirty = GetData<bool>(moduleParams, inputs[2]);

            // Outputs
            outputs[0] = new GraphicsData(GraphicsDataType.Module);
            // No change flag is added here, unlike the normal path in ExecuteInternal.
            outputs[1] = CreateData(moduleParams, dirty);
            outputs[2] = new GraphicsData(GraphicsDataType.RenderTexture);
            outputs[3] = new GraphicsData(GraphicsDataType.RenderTexture);

            return true;
        }

        /// <summary>
        /// atmosphere is assigned even when the method returns false, so callers use it only after
        /// a true result. It returns false when quality is missing, quality disables clouds, the
        /// container holds no atmosphere, or the atmosphere disables clouds.
        /// </summary>
        private bool TryGetSettings(out DrasarioAtmosphere atmosphere)
        {
            atmosphere = GraphicsSettingsContainer.Get<DrasarioAtmosphere>(DrasarioAtmosphere.GraphicsSettingsType);
            if (_quality == null || !_quality.CloudsQuality.enabled || atmosphere == null || !atmosphere.CloudsSettings.Enabled)
                return false;
            return true;
        }
        #endregion

        #region Clouds Prepare

        public void Prepare(CommandBuffer cmdBuffer, ref GraphicsModuleParams moduleParams, out bool modified)
        {
            modified = false;

            // Disabled case: modified is true only on the first disabled frame after an enabled
            // one. For example, _active true gives modified true and _active false, and the next
            // disabled frame gives false.
            if (!TryGetSettings(out var atmosphere))
            {
                modified |= _active;
                _active = false;

                ByPassInternal(cmdBuffer);
                return;
            }

            // The enabled case mirrors it, so the first enabled frame reports a change.
            modified |= !_active;
            _active = true;

            // In realtime mode with non-zero wind, wind is fed to the shader, so every such frame
            // reports a change; baked mode or zero wind adds nothing.
            modified |= _quality.Mode == AtmosphereQuality.SkyMode.Realtime && atmosphere.CloudsSettings.Wind != Vector2.zero;

            // Begin clouds
            DrasarioSRPProfileMarker.Begin(ref _markerPrepare, cmdBuffer);

            // Sets the drasario_CloudsEnabled uniform through moduleParams; ByPassInternal and
            // Disable set the same uniform to 0.
            moduleParams.EnableUniformKeyword(Uniforms.DrasarioCloudsEnabled, cmdBuffer);

            // Textures
            cmdBuffer.SetGlobalTexture(Uniforms.DrasarioCloudsLUT, atmosphere.CloudsSettings.CloudsLUT);
            cmdBuffer.SetGlobalTexture(Uniforms.DrasarioCloudsWeatherMap, atmosphere.CloudsSettings.WeatherMap);
            cmdBuffer.SetGlobalTexture(Uniforms.DrasarioCloudsDensityTex, atmosphere.CloudsSettings.DensityTexture);
            cmdBuffer.SetGlobalTexture(Uniforms.DrasarioCloudsDetailsTex, atmosphere.CloudsSettings.DetailsTexture);
            cmdBuffer.SetGlobalTexture(Uniforms.DrasarioCloudsDisplacementTex, atmosphere.CloudsSettings.DisplacementTexture);

            // Compute shader parameters
            Parameters parameters = new Parameters();

            // Built fresh each frame, so the unused fields stay zero and no value from an earlier
            // frame survives.
            parameters.cloudSampleCount = (uint)_quality.CloudsQuality.cloudSampleCount;
            parameters.lightSampleCount = (uint)_quality.CloudsQuality.lightSampleCount;

            parameters.height = atmosphere.CloudsSettings.Height;
            parameters.size = atmosphere.CloudsSettings.Size;
            parameters.weatherMapOffset = atmosphere.CloudsSettings.WeatherMapOffset;
            // Sizes are stored as reciprocal scales; for example, WeatherMapSize 4000 gives
            // 0.00025. A size of zero would give an infinite scale, so these sizes must be
            // nonzero.
            parameters.weatherMapScale = 1f / atmosphere.CloudsSettings.WeatherMapSize;
            parameters.altitudeDistortion = atmosphere.CloudsSettings.AltitudeDistortion;
            // Realtime wind is divided by 3600, for example (36, -18) becomes (0.01, -0.005);
            // other modes use zero wind, matching the modified check above.
            parameters.wind = _quality.Mode == AtmosphereQuality.SkyMode.Realtime ? (atmosphere.CloudsSettings.Wind / 3600f) : Vector2.zero;
            parameters.densityTexScale = 1f / atmosphere.CloudsSettings.DensitySize;
            parameters.detailsTexScale = 1f / atmosphere.CloudsSettings.DetailsSize;
            parameters.displacementTexScale = 1f / atmosphere.CloudsSettings.DisplacementSize;
            parameters.powderEffectIntensity = atmosphere.CloudsSettings.PowderEffectIntensity;

            // Both endpoints sum to 1 and Vector3.Lerp clamps its factor to [0,1], so the blend
            // also sums to 1; for example, DensityFrequency 0.25 gives (0.5, 0.25, 0.25). The
            // division below keeps the weights at a sum of 1.
            Vector3 densityFrequenciesATmp = new Vector3(0.625f, 0.25f, 0.125f);
            Vector3 densityFrequenciesBTmp = new Vector3(0.125f, 0.25f, 0.625f);
            Vector3 densityFrequenciesSum = Vector3.Lerp(densityFrequenciesATmp, densityFrequenciesBTmp, atmosphere.CloudsSettings.DensityFrequency);

            parameters.densityFrequencies = densityFrequenciesSum / (densityFrequenciesSum.x + densityFrequenciesSum.y + densityFrequenciesSum.z);

            parameters.densityCoverage = atmosphere.CloudsSettings.DensityCoverage;
            parameters.densityMultiplier = atmosphere.CloudsSettings.DensityMultiplier;
            parameters.detailsMultiplier = atmosphere.CloudsSettings.DetailsMultiplier;
            parameters.displacementStrength = atmosphere.CloudsSettings.DisplacementStrength;

            // The struct is copied into the staging array, the array is queued for upload into the
            // constant buffer, and the buffer is then bound globally for all shaders.
            _parametersArray[0] = parameters;

            cmdBuffer.SetBufferData(_parametersBuffer, _parametersArray);
            cmdBuffer.SetGlobalConstantBuffer(_parametersBuffer, Uniforms.Parameters, 0, Parameters.Size);
            // The global DRASARIO_CLOUDS_ENABLED keyword is enabled only on this path.
            moduleParams.EnableKeyword(Keywords.DrasarioCloudsEnabled, cmdBuffer);

            // End clouds
            DrasarioSRPProfileMarker.End(ref _markerPrepare, cmdBuffer);
        }

        #endregion

        #region Clouds Shadows Render

        /// <summary>
        /// Binds neutral shadow globals and returns Invalid unless clouds are on, the mode is not
        /// baked, quality enables shadows, a main directional light exists, a celestial body is
        /// active and depth is present.
        /// </summary>
        public RenderTextureData RenderShadows(CommandBuffer cmdBuffer,
            SkyPrepareModule skyModule,
            ref GraphicsCullingParams cullingParams,
            ref GraphicsModuleParams moduleParams,
            in RenderTextureData depthRenderTexture)
        {
            if (!TryGetSettings(out var atmosphere)
                || _quality.Mode == AtmosphereQuality.SkyMode.Baked
                || !_quality.CloudsQuality.enableShadows
                || !cullingParams.mainDirectionalLight.IsValid
                || atmosphere.ActiveCelestialBodyId == -1
                || !depthRenderTexture.IsValid)
            {
                ByPassShadowsInternal(cmdBuffer);
                return RenderTextureData.Invalid;
            }

            DrasarioSRPProfileMarker.Begin(ref _markerRenderShadows, cmdBuffer);

            // View frustum
            Vector3 planetCenter = new Vector3(0f, atmosphere.EarthRadius, 0f);
            float shadowsDistance = _quality.CloudsQuality.shadowsDistance;
            float xz = (float)Math.Sqrt(atmosphere.EarthRadius * atmosphere.EarthRadius - shadowsDistance * shadowsDistance);
            float offsetY = -(atmosphere.EarthRadius - xz);
            planetCenter += new Vector3(0, offsetY, 0);

            // A horizontal square of half-size shadowsDistance around that point, with corners
            // listed in winding order.
            _wsFrustumCorners[0] = planetCenter + new Vector3(-shadowsDistance, 0, shadowsDistance);
            _wsFrustumCorners[1] = planetCenter + new Vector3(shadowsDistance, 0, shadowsDistance);
            _wsFrustumCorners[2] = planetCenter + new Vector3(shadowsDistance, 0, -shadowsDistance);
            _wsFrustumCorners[3] = planetCenter + new Vector3(-shadowsDistance, 0, -shadowsDistance);

            // Compute directional light coordinate system.
            float celestialDepth = Mathf.Min(atmosphere.CelestialBodies[atmosphere.ActiveCelestialBodyId].distance, 100000.0f);

            // The light origin is the light's local point celestialDepth along +Z (capped at
            // 100000), transformed to world space and negated; the shadow direction runs from
            // there to the square's centre.
            ref var mainDirectionalLight = ref GraphicsObjectManager<LightsManager, LightData, DrasarioLight>.Get(cullingParams.mainDirectionalLight.lightHandle);
            var localToWorldMatrix = (Matrix4x4)mainDirectionalLight.localToWorldMatrix;
            Vector3 wsLightOrigin = -localToWorldMatrix.MultiplyPoint(new Vector3(0, 0, celestialDepth));
            Vector3 wsLightDirection = (planetCenter - wsLightOrigin).normalized;
            // Plane through the light origin with the light direction as its normal; the loop
            // below projects each square corner back onto it.
            Plane planeToIterate = new Plane(wsLightDirection, wsLightOrigin);

            // Each corner ray runs opposite the light direction; a raycast miss marks the frame
            // invalid, and the corner is still written using whatever t the raycast returned.
            bool valid = true;
            for (int i = 0; i < 4; ++i)
            {
                Ray r = new Ray(_wsFrustumCorners[i], -wsLightDirection);
                if (!planeToIterate.Raycast(r, out var t))
                    valid = false;
                _wsLightFrustumCorners[i] = r.origin + r.direction * t;
            }

            // Light directional shadows bounds
            float innerRadius = atmosphere.EarthRadius + atmosphere.CloudsSettings.Height;
            // The cloud shell lies between EarthRadius+Height and that plus Size. From each
            // projected corner along the light, rayMin keeps the smallest distance to the outer
            // sphere and rayMax the largest to the inner sphere, so [rayMin, rayMax] spans the
            // shell over the whole square; negative distances count as misses.
            float outerRadius = innerRadius + atmosphere.CloudsSettings.Size;
            float rayMin = 10000000000.0f;
            float rayMax = -10000000000.0f;
            for (int i = 0; i < 4; i++)
            {
                Vector3 rayDir = wsLightDirection;
                var tMin = GraphicsGeometryHelper.RayIntersectSphere(_wsLightFrustumCorners[i], rayDir, outerRadius);
                rayMin = Mathf.Min(rayMin, tMin);
                var tMax = GraphicsGeometryHelper.RayIntersectSphere(_wsLightFrustumCorners[i], rayDir, innerRadius);
                rayMax = Mathf.Max(rayMax, tMax);

                if (tMin < 0 || tMax < 0)
                    valid = false;
            }

            // A depth span under 0.01 gives no usable projection and is treated as invalid too.
            if ((rayMax - rayMin) < 0.01f)
                valid = false;

            // The marker is closed before bypassing, so Begin and End stay paired on every return
            // after Begin.
            if (!valid)
            {
                DrasarioSRPProfileMarker.End(ref _markerRenderShadows, cmdBuffer);
                ByPassShadowsInternal(cmdBuffer);
                return RenderTextureData.Invalid;
            }

            // Compute Shadows Projection Matrix
            float shadowsWidth = Vector3.Distance(_wsLightFrustumCorners[0], _wsLightFrustumCorners[1]) * 0.5f;
            // Half the projected edge lengths give the ortho half-width and half-height. The depth
            // range is [nearZ, span+nearZ], and the eye sits rayMin−nearZ along the light, so near
            // and far land at rayMin and rayMax; for example, rayMin 500 and rayMax 2500 give an
            // eye at 499.99 and far 2000.01.
            float shadowsHeight = Vector3.Distance(_wsLightFrustumCorners[1], _wsLightFrustumCorners[2]) * 0.5f;
            float nearZ = 0.01f;
            Matrix4x4 proj = Matrix4x4.Ortho(-shadowsWidth, shadowsWidth, -shadowsHeight, shadowsHeight, nearZ, rayMax - rayMin + nearZ);

            // Compute shadows World-to-view matrix
            var wsLightPosition = wsLightOrigin + wsLightDirection * (rayMin - nearZ);
            Matrix4x4 worldToCameraOrigin;
            Matrix4x4 trs = new Matrix4x4(); // Not newly created Matrix4x4 CONTAINS NaN
            // The view takes the light's rotation and the shifted position; its inverse maps world
            // space into shadow view space.
            trs.SetTRS(wsLightPosition, localToWorldMatrix.rotation, Vector3.one);
            worldToCameraOrigin = trs.inverse;

            // The kernel receives the inverse of this world-to-clip matrix, and other shaders
            // receive the matrix itself to look up the shadow map.
            var worldToClip = proj * worldToCameraOrigin;

            // bind
            var descriptor = new RenderTextureDescriptor(_quality.CloudsQuality.shadowsResolution, _quality.CloudsQuality.shadowsResolution, RenderTextureFormat.RGFloat, 0)
            {
                useMipMap = false,
                enableRandomWrite = true,
                useDynamicScale = depthRenderTexture.Descriptor.useDynamicScale
            };
            // Square RGFloat target with shadowsResolution texels per side, allocated as a
            // temporary, used as the kernel output and, below, as the global shadow texture; it is
            // not released in this method.
            RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, Uniforms.DrasarioCloudsShadowsTex, descriptor, false, FilterMode.Trilinear);

            // With dynamic scaling, the dispatch and texel size use this scaled size rather than
            // the full descriptor size.
            var drsSize = DynamicResolutionScaler.GetDRSSize(descriptor.width, descriptor.height, depthRenderTexture.Descriptor.useDynamicScale);

            skyModule.SetGenerationParameters(cmdBuffer, _computeShader);
            cmdBuffer.SetComputeConstantBufferParam(_computeShader, Uniforms.Parameters, _parametersBuffer, 0, Parameters.Size);
            // The constant buffer filled by Prepare is bound directly on the compute shader here,
            // and in this pass ENABLE_TEMPORAL_FILTER depends only on the camera type.
            cmdBuffer.SetKeyword(_computeShader, _keywords.EnableTemporalFilter, moduleParams.camera.cameraType != CameraType.Reflection);
            _kernels.RenderShadows.kernel.SetComputeTextureParam(cmdBuffer, Uniforms.CloudsShadowRT, Uniforms.DrasarioCloudsShadowsTex);
            cmdBuffer.SetComputeVectorParam(_computeShader, Uniforms.OutputSize, TextureHelper.GetTextureTexelSize(drsSize));

            cmdBuffer.SetComputeMatrixParam(_computeShader, Uniforms.InverseShadowsViewProjectionMatrix, worldToClip.inverse);
            cmdBuffer.SetComputeVectorParam(_computeShader, Uniforms.CloudsShadowsZProjectionParams, new Vector2(nearZ, rayMax - rayMin));
            cmdBuffer.SetComputeIntParam(_computeShader, Uniforms.CloudsShadowsSampleCount, _quality.CloudsQuality.shadowsSampleCount);
            _kernels.RenderShadows.kernel.CeilDispatch(cmdBuffer, drsSize);

            // global
            cmdBuffer.SetGlobalFloat(Uniforms.DrasarioCloudsShadowsEnabled, 1);
            // From here on, other shaders sample the new map with the same matrix and texel size
            // used to render it; the depth offset comes straight from quality.
            cmdBuffer.SetGlobalTexture(Uniforms.DrasarioCloudsShadowsTex, Uniforms.DrasarioCloudsShadowsTex);
            cmdBuffer.SetGlobalVector(Uniforms.DrasarioCloudsShadowsTexTexelSize, TextureHelper.GetTextureTexelSize(drsSize));
            cmdBuffer.SetGlobalMatrix(Uniforms.DrasarioCloudsShadowsMatrix, worldToClip);
            cmdBuffer.SetGlobalFloat(Uniforms.DrasarioCloudsDepthOffset, _quality.CloudsQuality.shadowsDepthOffset);

            DrasarioSRPProfileMarker.End(ref _markerRenderShadows, cmdBuffer);

            // The returned descriptor is the full one, not the dynamic-resolution size.
            return new RenderTextureData(Uniforms.DrasarioCloudsShadowsTex, descriptor, false);
        }

        #endregion

        #region Clouds Render

        /// <summary>
        /// Each stage reads lastRT, writes a new temporary, releases its input and moves lastRT
        /// forward, and the chain ends in drasario_CloudsTex.
        /// </summary>
        public RenderTextureData Render(CommandBuffer cmdBuffer,
            SkyPrepareModule skyModule, ref GraphicsModuleParams moduleParams,
            in RenderTextureData depthRenderTexture, in RenderTextureData hizRenderTexture,
            in RenderTextureData motionRenderTexture, in RenderTextureData previousFrameHizTexture)
        {
            var hasDepthRT = depthRenderTexture.IsValid;
            // Render returns Invalid without binding any neutral cloud texture. The bypass globals
            // from Prepare or ByPassInternal cover the disabled case, but the
            // _renderInRenderTexture=false and Baked branches leave drasario_CloudsTex as
            // previously bound.
            if (!TryGetSettings(out var atmosphere)
                || !_renderInRenderTexture
                || _quality.Mode == AtmosphereQuality.SkyMode.Baked)
            {
                return RenderTextureData.Invalid;
            }

            // Clouds Render Time
            DrasarioSRPProfileMarker.Begin(ref _markerRender, cmdBuffer);

            // Both features need depth and motion vectors; each may still be switched off below
            // when its history texture cannot be obtained.
            var reconstructionEnabled = hasDepthRT && _quality.CloudsQuality.enableReconstruction && motionRenderTexture.IsValid;
            var temporalFilterEnabled = hasDepthRT && _quality.CloudsQuality.enableTemporalFilter && motionRenderTexture.IsValid;

            int width = hasDepthRT ? depthRenderTexture.Descriptor.width : moduleParams.camera.pixelWidth;
            int height = hasDepthRT ? depthRenderTexture.Descriptor.height : moduleParams.camera.pixelHeight;

            // The quality resolution is an integer divisor; for example, 1920×1080 at factor 2
            // gives a 960×540 cloud buffer, and integer division drops any remainder.
            int pixelResolutionFactor = (int)_quality.CloudsQuality.resolution;
            int cloudsWidth = width / pixelResolutionFactor;
            int cloudsHeight = height / pixelResolutionFactor;

            // Clouds texture history
            var descriptor = new RenderTextureDescriptor(cloudsWidth, cloudsHeight, RenderTextureFormat.ARGBHalf, 0)
            {
                useMipMap = false,
                enableRandomWrite = true,
                useDynamicScale = depthRenderTexture.Descriptor.useDynamicScale
            };

            // A history result of 0 disables that feature for this frame only; the history object
            // is kept so the output can still be copied into it below.
            HistoryRenderTexture reconstructionHistory = null;
            if (reconstructionEnabled)
            {
                reconstructionHistory = moduleParams.srpCamera.UpdateHistoryTexture(Uniforms.ReconstructionHistoryTex, descriptor, out var historyResult);
                if (historyResult == 0)
                    reconstructionEnabled = false;
            }

            HistoryRenderTexture cloudsHistory = null;
            if (temporalFilterEnabled)
            {
                cloudsHistory = moduleParams.srpCamera.UpdateHistoryTexture(Uniforms.HistoryTex, descriptor, out var historyResult);
                if (historyResult == 0)
                    temporalFilterEnabled = false;
            }

            // A factor above 1, or either temporal feature, forces a final full-resolution pass;
            // only at factor 1 with both features off does the raymarch write the final texture
            // itself.
            var needUpsample = pixelResolutionFactor != 1 || reconstructionEnabled || temporalFilterEnabled;
            // When an upsample follows, the raymarch writes to a temporary texture and only the
            // upsample writes drasario_CloudsTex. Otherwise the raymarch writes the final texture
            // directly.
            var lastRT = needUpsample ? Uniforms.TemporaryTex : Uniforms.DrasarioCloudsTex;
            // Previous-frame HiZ is used only together with current depth.
            var hasPreviousFrameHiZ = hasDepthRT && previousFrameHizTexture.IsValid;

            // Downscaled-resolution render texture (eg : width / 2, height / 2)
            var size = DynamicResolutionScaler.GetDRSSize(cloudsWidth, cloudsHeight, depthRenderTexture.Descriptor.useDynamicScale);
            // Keywords are set every frame because the compute shader is shared with the shadow
            // pass and keeps whichever values were set last.
            cmdBuffer.BeginSample("Raymarch");
            cmdBuffer.SetKeyword(_computeShader, _keywords.EnableTemporalFilter, temporalFilterEnabled);
            cmdBuffer.SetKeyword(_computeShader, _keywords.EnableDepthRT, hasDepthRT);
            cmdBuffer.SetKeyword(_computeShader, _keywords.EnableReconstruction, reconstructionEnabled);
            cmdBuffer.SetKeyword(_computeShader, _keywords.PreviousFrameHizAvailable, hasPreviousFrameHiZ);
            // The unjittered projection keyword follows needUpsample, the case where the raymarch
            // output is not the final texture.
            cmdBuffer.SetKeyword(_computeShader, _keywords.UseUnjitteredProjection, needUpsample);
            skyModule.SetGenerationParameters(cmdBuffer, _computeShader);
            cmdBuffer.SetComputeConstantBufferParam(_computeShader, Uniforms.Parameters, _parametersBuffer, 0, Parameters.Size);
            RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, lastRT, descriptor, false, FilterMode.Trilinear);
            cmdBuffer.SetComputeIntParam(_computeShader, Uniforms.Downsample, (int)_quality.CloudsQuality.resolution);
            _kernels.RenderClouds.kernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputRT, lastRT);
            cmdBuffer.SetComputeVectorParam(_computeShader, Uniforms.OutputSize, TextureHelper.GetTextureTexelSize(size));
            cmdBuffer.SetComputeFloatParam(_computeShader, Uniforms.TemporalNoise, _quality.CloudsQuality.temporalNoise);

            // HiZ is bound whenever depth is, without its own validity check.
            if (hasDepthRT)
            {
                _kernels.RenderClouds.kernel.SetComputeTextureParam(cmdBuffer, Uniforms.DepthRT, depthRenderTexture.RenderTargetID);
                _kernels.RenderClouds.kernel.SetComputeTextureParam(cmdBuffer, Uniforms.HiZRT, hizRenderTexture.RenderTargetID);
            }
            var dispachWidth = size.x;
            var dispachHeight = size.y;

            // With reconstruction, the dispatch covers about half the texels per axis, as w/2 plus
            // w%2: 961 gives 481 and 960 gives 480. Without reconstruction, div is 1.
            var div = reconstructionEnabled ? 2 : 1;
            var dispachWidthDiv = dispachWidth / div + (dispachWidth % 2);
            var dispachHeightDiv = dispachHeight / div + (dispachHeight % 2);
            _kernels.RenderClouds.kernel.CeilDispatch(cmdBuffer, dispachWidthDiv, dispachHeightDiv, 1);
            cmdBuffer.EndSample("Raymarch");

            // Clouds reconstruction
            if (reconstructionEnabled)
            {
                // Reads the raymarch output, motion vectors and last frame's reconstruction
                // history; the raymarch temporary is released after the dispatch, and the result
                // is also copied into the history.
                cmdBuffer.BeginSample("Reconstruction");
                int tempRT = Uniforms.ReconstructionRT;
                RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, tempRT, descriptor, false, FilterMode.Trilinear);
                _kernels.Reconstruct.kernel.SetComputeTextureParam(cmdBuffer, Uniforms.MotionTex, motionRenderTexture.RenderTargetID);
                _kernels.Reconstruct.kernel.SetComputeTextureParam(cmdBuffer, Uniforms.InputRT, lastRT);
                _kernels.Reconstruct.kernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputRT, tempRT);
                _kernels.Reconstruct.kernel.SetComputeTextureParam(cmdBuffer, Uniforms.HistoryTex, reconstructionHistory.previous);

                if (hasPreviousFrameHiZ)
                {
                    _kernels.Reconstruct.kernel.SetComputeTextureParam(cmdBuffer, Uniforms.HiZRT, hizRenderTexture.RenderTargetID);
                    _kernels.Reconstruct.kernel.SetComputeTextureParam(cmdBuffer, Uniforms.PreviousFrameHizRT, previousFrameHizTexture.RenderTargetID);
                }
                _kernels.Reconstruct.kernel.CeilDispatch(cmdBuffer, size);
                RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, lastRT);

                moduleParams.srpCamera.CopyHistoryTexture(cmdBuffer, tempRT, reconstructionHistory);

                lastRT = tempRT;
                cmdBuffer.EndSample("Reconstruction");
            }
            else if (reconstructionHistory != null)
            {
                // Reconstruction was wanted but had no usable history, so the raymarch output is
                // copied into the history for a later frame.
                moduleParams.srpCamera.CopyHistoryTexture(cmdBuffer, lastRT, reconstructionHistory);
            }

            if (temporalFilterEnabled)
            {
                // Reads lastRT, which is the reconstruction output when that stage ran, together
                // with its own history and the quality temporalSpeed.
                cmdBuffer.BeginSample("Temporal Filter");
                int tempRT = Uniforms.TemporalRT;
                RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, tempRT, descriptor, false, FilterMode.Trilinear);

                cmdBuffer.SetComputeFloatParam(_computeShader, Uniforms.TemporalSpeed, _quality.CloudsQuality.temporalSpeed);
                _kernels.TemporalFilter.kernel.SetComputeTextureParam(cmdBuffer, Uniforms.MotionTex, motionRenderTexture.RenderTargetID);
                _kernels.TemporalFilter.kernel.SetComputeTextureParam(cmdBuffer, Uniforms.InputRT, lastRT);
                _kernels.TemporalFilter.kernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputRT, tempRT);
                _kernels.TemporalFilter.kernel.SetComputeTextureParam(cmdBuffer, Uniforms.HistoryTex, cloudsHistory.previous);

                if (hasPreviousFrameHiZ)
                {
                    _kernels.TemporalFilter.kernel.SetComputeTextureParam(cmdBuffer, Uniforms.HiZRT, hizRenderTexture.RenderTargetID);
                    _kernels.TemporalFilter.kernel.SetComputeTextureParam(cmdBuffer, Uniforms.PreviousFrameHizRT, previousFrameHizTexture.RenderTargetID);
                }
                _kernels.TemporalFilter.kernel.CeilDispatch(cmdBuffer, size);

                RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, lastRT);

                moduleParams.srpCamera.CopyHistoryTexture(cmdBuffer, tempRT, cloudsHistory);
                lastRT = tempRT;

                cmdBuffer.EndSample("Temporal Filter");
            }
            else if (cloudsHistory != null)
            {
                // Same copy into the temporal history when it could not be obtained this frame.
                moduleParams.srpCamera.CopyHistoryTexture(cmdBuffer, lastRT, cloudsHistory);
            }

            // Upsample to cameraOutput
            if (needUpsample)
            {
                // Full-resolution pass that writes drasario_CloudsTex; it gets its own full-size
                // descriptor, which is also the one returned.
                cmdBuffer.BeginSample("Upsample");
                descriptor = new RenderTextureDescriptor(width, height, RenderTextureFormat.ARGBHalf, 0)
                {
                    useMipMap = false,
                    enableRandomWrite = true,
                    useDynamicScale = depthRenderTexture.Descriptor.useDynamicScale
                };
                RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, Uniforms.DrasarioCloudsTex, descriptor, false, FilterMode.Trilinear);

                var drsSize = DynamicResolutionScaler.GetDRSSize(width, height, depthRenderTexture.Descriptor.useDynamicScale);
                _kernels.Upsample.kernel.SetComputeTextureParam(cmdBuffer, Uniforms.InputRT, lastRT);
                _kernels.Upsample.kernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputRT, Uniforms.DrasarioCloudsTex);
                cmdBuffer.SetComputeVectorParam(_computeShader, Uniforms.OutputSize, TextureHelper.GetTextureTexelSize(drsSize));

                if (hasDepthRT)
                {
                    _kernels.Upsample.kernel.SetComputeTextureParam(cmdBuffer, Uniforms.DepthRT, depthRenderTexture.RenderTargetID);
                    _kernels.Upsample.kernel.SetComputeTextureParam(cmdBuffer, Uniforms.HiZRT, hizRenderTexture.RenderTargetID);
                }

                _kernels.Upsample.kernel.CeilDispatch(cmdBuffer, drsSize);

                // Releases the last low-resolution intermediate. Without an upsample, lastRT is
                // drasario_CloudsTex itself and is kept.
                RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, lastRT);
                cmdBuffer.EndSample("Upsample");
            }

            // Points the global at the final texture in both the upsample and direct-write cases.
            cmdBuffer.SetGlobalTexture(Uniforms.DrasarioCloudsTex, Uniforms.DrasarioCloudsTex);

            DrasarioSRPProfileMarker.End(ref _markerRender, cmdBuffer);

            // When no upsample ran, descriptor is the cloud-buffer one, which at factor 1 already
            // has full width and height.
            return new RenderTextureData(Uniforms.DrasarioCloudsTex, descriptor, false);
        }

        /// <summary>
        /// Binds the same Parameters buffer on a ray tracing shader; this is skipped while the
        /// buffer does not exist, before creation or after destruction.
        /// </summary>
        public void SetGenerationParameters(CommandBuffer cmdBuffer, RayTracingShader shader)
        {
            if(_parametersBuffer != null)
                cmdBuffer.SetRayTracingConstantBufferParam(shader, Uniforms.Parameters, _parametersBuffer, 0, Parameters.Size);
        }
        #endregion
    }
}

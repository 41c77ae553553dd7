/*
 * Grades HDR colour through 3D lookup textures that a compute shader bakes from post-process
 * volume settings, blending at most two of them by weight. The textures come from a pool sized by
 * the quality settings, which is rebuilt whenever the quality changes. Each frame, ExecuteInternal
 * matches the camera's blended volume settings to pool entries, frees entries idle too long and
 * claims free ones. It re-bakes a texture only when its parameters or external LUT changed. It
 * then either dispatches the apply kernel on the input texture or leaves that pass to the
 * compositer through global shader state.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Collections;
using Unity.Mathematics;
using Drasario.Common;
using Drasario.Graphics.Quality;
using static Drasario.Graphics.GraphicsLogTag;

namespace Drasario.Graphics.PostProcessing
{
    public class HDRColorGradingPostProcessModule
        : IGraphicsModule
    {
        private static readonly string Identifier = "PostProcess/HDRColorGrading";

        /// <summary>
        /// Peak HDR value passed to the tonemapper when it builds the tonemapping and inverse
        /// tonemapping LUTs.
        /// </summary>
        private static readonly float _InternalHDRDisplayValue = 10000.0f;
        /// <summary>
        /// Matches the two entries in Uniforms.LUTs and Uniforms.LUTWeights, which index these
        /// slots directly.
        /// </summary>
        private static readonly int _MaximumBlendedLUTCount = 2;
        /// <summary>
        /// A pool entry no setting claims is freed once frameId + 2 &lt; current frame; with
        /// frameId 10 it survives frames 11 and 12 and is freed at frame 13.
        /// </summary>
        private static readonly int _MaximumUnusedFramesCount = 2;

        static class Keywords
        {
            public static readonly GlobalKeyword CompositerApplyColorGrading = GlobalKeyword.Create("DRASARIO_COMPOSITER_APPLY_HDRCOLORGRADING");
            public static readonly GlobalKeyword UseExternalLUT = GlobalKeyword.Create("DRASARIO_USE_HDRCOLORGRADING_EXTERNAL_LUT");
        }

        static class Uniforms
        {
            public static readonly int[] LUTs = new int[] { Shader.PropertyToID("_HDRColorGradingLUT0"), Shader.PropertyToID("_HDRColorGradingLUT1") };
            public static readonly int[] LUTWeights = new int[] { Shader.PropertyToID("_HDRColorGradingLUTWeight0"), Shader.PropertyToID("_HDRColorGradingLUTWeight1") };
            public static readonly int LUTCount = Shader.PropertyToID("_HDRColorGradingLUTCount");
            public static readonly int LUT_RW = Shader.PropertyToID("_HDRColorGradingLUT_RW");
            public static readonly int Size = Shader.PropertyToID("_HDRColorGradingLUTSize");
            public static readonly int Intensity = Shader.PropertyToID("_HDRColorGradingIntensity");
            public static readonly int Brightness = Shader.PropertyToID("_HDRColorGradingBrightness");
            public static readonly int Shadows = Shader.PropertyToID("_HDRColorGradingShadows");
            public static readonly int MidPoint = Shader.PropertyToID("_HDRColorGradingMidPoint");
            public static readonly int LMS = Shader.PropertyToID("_HDRColorGradingLMS");
            public static readonly int HueShift = Shader.PropertyToID("_HDRColorGradingHueShift");
            public static readonly int Saturation = Shader.PropertyToID("_HDRColorGradingSaturation");
            public static readonly int ToneMappingLUT = Shader.PropertyToID("_HDRColorGradingToneMappingLUT");
            public static readonly int InverseToneMappingLUT = Shader.PropertyToID("_HDRColorGradingToneMappingInverseLUT");
            public static readonly int ExternalLUT = Shader.PropertyToID("_HDRColorGradingExternalLUT");
            public static readonly int ExternalLUTSize = Shader.PropertyToID("_HDRColorGradingExternalLUTSize");

            public static readonly int TextureProperty = Shader.PropertyToID("_Texture");
            public static readonly int TextureTexelSizeProperty = Shader.PropertyToID("_Texture_TexelSize");
        }

        static class Kernels
        {
            public static readonly string ComputeColorGradingLUT = "ComputeColorGradingLUT";
            public static readonly string ComputeTonemappingLUT = "ComputeTonemappingLUT";
            public static readonly string ComputeInverseTonemappingLUT = "ComputeInverseTonemappingLUT";
            public static readonly string Apply = "Apply";
        }

        /// <summary>
        /// One pooled 3D LUT, with a record of the settings last baked into it so an unchanged LUT
        /// is not recomputed.
        /// </summary>
        struct LUT
        {
            public RenderTexture texture;
            /// <summary>
            /// Marks the entry as claimed; ExecuteInternal clears it only after the entry has gone
            /// unmatched past _MaximumUnusedFramesCount.
            /// </summary>
            public bool used;
            public HDRColorGradingSettings.Parameters parameters;
            public Texture3D externalLut;
            /// <summary>
            /// Frame index at which the entry was last bound, checked for expiry.
            /// </summary>
            public int frameId;

            /// <summary>
            /// Compares the parameter struct with Equals and the external LUT with Unity object
            /// equality, so a null LUT matches only settings with no LUT.
            /// </summary>
            public bool Matches(HDRColorGradingSettings targetSettings)
            {
                return parameters.Equals(targetSettings.Data) && externalLut == targetSettings.LUT;
            }
        }

        [SerializeField]
        private ComputeShader _computeShader;
        [SerializeField]
        private bool _appliedByCompositer = true;

        private LUT[] _lutPool;
        private HDRColorGradingQuality _quality;
        private ComputeKernel _computeLUTKernel;
        private Tonemapper _tonemapper;
        private TonemappingQuality _tonemappingQuality;
        private RenderTexture _inverseTonemappingLut;
        private ComputeKernel _computeInverseLUTKernel;
        private ComputeKernel _applyKernel;
        /// <summary>
        /// Filled in place by PostProcessVolumesManager.TryGetSettings and then compacted during
        /// ExecuteInternal, so slot order after compaction follows the texture slots and not the
        /// volume order.
        /// </summary>
        private HDRColorGradingSettings[] _blendSettings =
            new HDRColorGradingSettings[_MaximumBlendedLUTCount];
        private float[] _blendWeights =
            new float[_MaximumBlendedLUTCount];
        /// <summary>
        /// Pool index chosen for each blend setting, or -1 while none is assigned.
        /// </summary>
        private int[] _blendLutIds =
            new int[_MaximumBlendedLUTCount];

        /// <summary>
        /// The base arguments agree with the three input descriptions and one output type declared
        /// at the bottom of the class.
        /// </summary>
        private HDRColorGradingPostProcessModule()
            : base(3, 1)
        {
        }

        /// <summary>
        /// Reports only the shader, tonemapper and kernels; the LUT pool is built separately by
        /// OnQualityChanged.
        /// </summary>
        public override bool IsCreated()
        {
            return _computeShader != null &&
                _tonemapper != null &&
                _tonemapper.IsCreated() &&
                ComputeKernel.IsValid(_computeLUTKernel) &&
                ComputeKernel.IsValid(_computeInverseLUTKernel) &&
                ComputeKernel.IsValid(_applyKernel);
        }

        /// <summary>
        /// Kernel creation may yield invalid kernels and still returns true; IsCreated is what
        /// reports that state. The quality handler is subscribed and then run at once, so the LUT
        /// pool and quality references exist before the first ExecuteInternal.
        /// </summary>
        protected override bool CreateInternal(
            ref CommandBufferDataPool commandBufferDataPool)
        {
            _computeLUTKernel = ComputeKernel.TryCreate(_computeShader, Kernels.ComputeColorGradingLUT);
            _computeInverseLUTKernel = ComputeKernel.TryCreate(_computeShader, Kernels.ComputeInverseTonemappingLUT);
            _applyKernel = ComputeKernel.TryCreate(_computeShader, Kernels.Apply);
            _tonemapper = new Tonemapper(_computeShader, Kernels.ComputeTonemappingLUT, Uniforms.ToneMappingLUT);
            _inverseTonemappingLut = Tonemapper.CreateLUT();

            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
            OnQualityChanged();

            return true;
        }

        protected override void DestroyInternal(
            ref CommandBufferDataPool commandBufferDataPool)
        {
            // Unsubscribes first so a quality change during teardown cannot rebuild the pool being
            // released.
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;

            _quality = null;
            _tonemappingQuality = null;
            ComputeKernel.Dispose(ref _computeLUTKernel);
            ComputeKernel.Dispose(ref _computeInverseLUTKernel);
            ComputeKernel.Dispose(ref _applyKernel);
            if (_tonemapper != null)
            {
                _tonemapper.Dispose();
                _tonemapper = null;
            }

            if (_lutPool != null)
            {
                int L = _lutPool.Length;
                for (int i = 0; i < L; ++i)
                    GraphicsHelper.DisposeRenderTexture(ref _lutPool[i].texture);
                _lutPool = null;

                // Clears the global bindings so shaders are left with no reference to released
                // textures.
                for (int i = 0; i < _MaximumBlendedLUTCount; ++i)
                    Shader.SetGlobalTexture(Uniforms.LUTs[i], null);
            }
            GraphicsHelper.DisposeRenderTexture(ref _inverseTonemappingLut);
            Shader.SetGlobalTexture(Uniforms.InverseToneMappingLUT, null);
        }

        /// <summary>
        /// Rebuilds the pool only when its length, texture format or texture width no longer
        /// matches the quality settings. Entry 0 stands for all of them because every entry is
        /// created with the same size and format.
        /// </summary>
        private void OnQualityChanged()
        {
            _quality = GraphicsQuality.GetQuality<HDRColorGradingQuality>();
            _tonemappingQuality = GraphicsQuality.GetQuality<TonemappingQuality>();
            if (_lutPool == null || _lutPool.Length != _quality.LUTPoolSize ||
                _lutPool[0].texture == null ||
                _lutPool[0].texture.format != _quality.LUTFormat ||
                _lutPool[0].texture.width != _quality.LUTSize)
            {
                if (_lutPool != null)
                {
                    int L = _lutPool.Length;
                    for (int i = 0; i < L; ++i)
                        GraphicsHelper.DisposeRenderTexture(ref _lutPool[i].texture);
                }

                int lutSize = _quality.LUTSize;
                _lutPool = new LUT[_quality.LUTPoolSize];
                for (int i = 0; i < _quality.LUTPoolSize; ++i)
                {
                    // A lutSize³ volume with random write enabled so the compute kernel can fill
                    // it, clamped and trilinearly filtered for sampling.
                    var lutTexture = new RenderTexture(
                        lutSize, lutSize, 0,
                        _quality.LUTFormat)
                    {
                        name = string.Format(
                            "HDRColorGradingPostProcessModule LUT RT ({0})", i),
                        hideFlags = HideFlags.HideAndDontSave,
                        dimension = TextureDimension.Tex3D,
                        volumeDepth = lutSize,
                        wrapMode = TextureWrapMode.Clamp,
                        filterMode = FilterMode.Trilinear,
                        enableRandomWrite = true
                    };
                    lutTexture.Create();
                    _lutPool[i].texture = lutTexture;
                }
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
            // The command buffer comes from input 2; without one the module reports failure
            // instead of bypassing.
            var cb = GetCommandBuffer(moduleParams, inputs[2]);
            var commandBuffer = CommandBufferDataPool.GetCommandBuffer(commandBufferDataPool, cb);
            if (commandBuffer == null)
                return false;

            // Input 0 is the colour texture graded in place when the compositer does not apply
            // grading.
            var input = GetData<RenderTextureData>(moduleParams, inputs[0]);

            // Grading passes the input through when quality disables it, the camera disallows
            // post-processing, no volume supplies colour grading or tonemapping settings,
            // tonemapping is off or not the GranTurismo algorithm, or the first blended setting is
            // disabled.
            if (_quality == null ||
                !_quality.Enabled ||
                !moduleParams.srpCamera.IsPostProcessingAllowed() ||
                !PostProcessVolumesManager.TryGetSettings(HDRColorGradingSettings.Type, moduleParams.srpCamera, ref _blendSettings, ref _blendWeights, out int volumeBlendSettingCount) ||
                _tonemappingQuality == null ||
                !_tonemappingQuality.Enabled ||
                !PostProcessVolumesManager.TryGetSettings<TonemappingSettings, TonemappingSettings.Parameters>(
                    TonemappingSettings.Type,
                    moduleParams.srpCamera,
                    (TonemappingSettings)_tonemappingQuality.DefaultSettings,
                    out var tonemappingVolumeSettings,
                    out var tonemappingParams) ||
                tonemappingParams.algorithm != TonemappingSettings.Algorithm.GranTurismo ||
                !_blendSettings[0].Data.enabled)
                return ByPassInternal(ref context, commandBufferDataPool, ref moduleParams, inputs, ref outputs);

            // Prepare the LUTs.
            for (int i = 0; i < volumeBlendSettingCount; ++i)
                _blendLutIds[i] = -1;

            // First pass: each claimed entry is matched to at most one unassigned setting with
            // identical data; claimed entries that match nothing and have expired are released.
            int poolLutCount = _lutPool.Length;
            for (int i = 0; i < poolLutCount; ++i)
            {
                if (_lutPool[i].used)
                {
                    bool found = false;
                    for (int j = 0; j < volumeBlendSettingCount; ++j)
                    {
                        if (_blendLutIds[j] == -1 && _lutPool[i].Matches(_blendSettings[j]))
                        {
                            _blendLutIds[j] = i;
                            found = true;
                            break;
                        }
                    }

                    // An entry still inside the frame window stays claimed even though unmatched,
                    // so a setting that returns shortly reuses it without a re-bake.
                    if (!found && _lutPool[i].frameId + _MaximumUnusedFramesCount < DrasarioRenderPipeline.RenderedFrameIndex)
                    {
                        _lutPool[i].used = false;
                        _lutPool[i].externalLut = null;
                    }
                }
            }

            // Second pass: each setting still at -1 takes the first unclaimed entry. Its stored
            // record normally differs from the setting, so the bake below runs for it.
            for (int i = 0; i < volumeBlendSettingCount; ++i)
            {
                if (_blendLutIds[i] == -1)
                {
                    bool found = false;
                    for (int j = 0; j < poolLutCount; ++j)
                    {
                        if (!_lutPool[j].used)
                        {
                            _lutPool[j].used = true;
                            _blendLutIds[i] = j;
                            found = true;
                            break;
                        }
                    }

                    // With the pool exhausted the setting keeps id -1 and is skipped later, and
                    // the loop bound shrinks by one.
                    if (!found)
                    {
                        IDrasarioLogger.LogError<GraphicsLogTag>(GetType().Name, "Reached maximum blended volume settings");
                        --volumeBlendSettingCount;
                    }
                }
            }

            // Every exit after this point must close the samples opened here, as the early return
            // in the apply branch does.
            commandBuffer.BeginSample("HDRColorGradingPostProcessModule");
            bool precomputedLUTMode = _tonemappingQuality.Mode == TonemappingQuality.GenerationMode.PrecomputedLUT;
            // The inverse tonemapping LUT is rebuilt only when Update returns true, using the same
            // parameters and peak value.
            if (_tonemapper.Update(precomputedLUTMode, tonemappingParams, _InternalHDRDisplayValue, ref moduleParams, commandBuffer))
                _tonemapper.UpdateLUT(_inverseTonemappingLut, _computeInverseLUTKernel, tonemappingParams, _InternalHDRDisplayValue, commandBuffer);

            // Shared data.
            moduleParams.SetKeyword(Keywords.CompositerApplyColorGrading, _appliedByCompositer, commandBuffer);
            // lutSize is also the dispatch extent on all three axes below.
            var lutSize = _quality.LUTSize;
            commandBuffer.SetGlobalInt(Uniforms.Size, lutSize);

            // Compacts the assigned settings into the first slots. Writing
            // _blendWeights[blendSettingCount] from _blendWeights[i] is in place, which holds
            // because blendSettingCount never exceeds i.
            float weightSum = 0;
            int blendSettingCount = 0;
            for (int i = 0; i < volumeBlendSettingCount; ++i)
            {
                if (_blendLutIds[i] != -1)
                {
                    int lutID = _blendLutIds[i];
                    var blendSettings = _blendSettings[i];

                    // Computed before the record is overwritten, otherwise the comparison would
                    // always match.
                    bool paramsOrLutChanged = !_lutPool[lutID].Matches(blendSettings);

                    _lutPool[lutID].parameters = blendSettings.Data;
                    _lutPool[lutID].externalLut = blendSettings.LUT;
                    // Refreshing frameId keeps an entry in use from expiring in the first pass
                    // next frame.
                    _lutPool[lutID].frameId = DrasarioRenderPipeline.RenderedFrameIndex;

                    if (paramsOrLutChanged)
                    {
                        var parameter = blendSettings.Data;

                        bool useExternalLut = blendSettings.LUT != null;
                        // Keyword and uniforms are recorded right before each dispatch. The
                        // command buffer runs in order, so each bake sees its own setting's values
                        // even when two LUTs are baked in one frame.
                        commandBuffer.SetKeyword(in Keywords.UseExternalLUT, useExternalLut);
                        if (useExternalLut)
                        {
                            commandBuffer.SetGlobalTexture(Uniforms.ExternalLUT, blendSettings.LUT);
                            commandBuffer.SetGlobalInt(Uniforms.ExternalLUTSize, blendSettings.LUT.width);
                        }

                        commandBuffer.SetGlobalVector(Uniforms.Brightness, parameter.brightness);
                        commandBuffer.SetGlobalVector(Uniforms.Shadows, parameter.shadows);
                        commandBuffer.SetGlobalFloat(Uniforms.MidPoint, parameter.midPoint);
                        // Temperature and tint are folded into three per-channel LMS scale factors
                        // on the CPU.
                        commandBuffer.SetGlobalVector(Uniforms.LMS, ColorBalanceToLMSCoeffs(parameter.temperature, parameter.tint));
                        commandBuffer.SetGlobalFloat(Uniforms.HueShift, parameter.hueShift);
                        commandBuffer.SetGlobalFloat(Uniforms.Saturation, parameter.saturation);
                        commandBuffer.SetGlobalFloat(Uniforms.Intensity, parameter.intensity);

                        _computeLUTKernel.SetComputeTextureParam(commandBuffer, Uniforms.LUT_RW, _lutPool[lutID].texture);
                        // One thread per voxel of the lutSize³ volume, with the group count
                        // rounded up.
                        _computeLUTKernel.CeilDispatch(commandBuffer, lutSize, lutSize, lutSize);
                    }

                    // Bound to the compacted slot, so the shader reads slot 0 and slot 1
                    // regardless of which pool entries were used.
                    commandBuffer.SetGlobalTexture(Uniforms.LUTs[blendSettingCount], _lutPool[lutID].texture);

                    _blendWeights[blendSettingCount] = _blendWeights[i];
                    weightSum += _blendWeights[blendSettingCount];
                    ++blendSettingCount;
                }
            }

            // With one LUT the second sampler is still bound, and its weight never reaches the
            // shader because only slot 0 gets a weight and the count is 1.
            if (blendSettingCount == 1) // Use same LUT to blend
                commandBuffer.SetGlobalTexture(Uniforms.LUTs[1], _lutPool[0].texture);
            for (int i = 0; i < blendSettingCount; ++i)
            {
                // Weights are normalised to sum to 1; volume weights 0.6 and 0.2 give 0.75 and
                // 0.25.
                float weight = blendSettingCount == 1 ? 1.0f : _blendWeights[i] / weightSum;
                commandBuffer.SetGlobalFloat(Uniforms.LUTWeights[i], weight);
            }
            commandBuffer.SetGlobalInt(Uniforms.LUTCount, blendSettingCount);

            commandBuffer.SetGlobalTexture(Uniforms.InverseToneMappingLUT, _inverseTonemappingLut);

            // When the compositer applies grading, only the global state above is left for it and
            // no pass runs here.
            if (!_appliedByCompositer)
            {
                commandBuffer.BeginSample("Apply");
                // Invalid or dynamically scaled input ends both open samples before returning
                // failure.
                if (!input.IsValid || input.Descriptor.useDynamicScale)
                {
                    commandBuffer.EndSample("Apply");
                    commandBuffer.EndSample("HDRColorGradingPostProcessModule");
                    return false;
                }

                _applyKernel.SetComputeTextureParam(commandBuffer, Uniforms.TextureProperty, input.NameID);
                // The texel size goes straight to the compute shader, while the texture is bound
                // through the kernel wrapper.
                commandBuffer.SetComputeVectorParam(_computeShader, Uniforms.TextureTexelSizeProperty, TextureHelper.GetTextureTexelSize(input));
                _applyKernel.CeilDispatch(commandBuffer, input.Descriptor.width, input.Descriptor.height, 1);
                commandBuffer.EndSample("Apply");
            }

            commandBuffer.EndSample("HDRColorGradingPostProcessModule");

            // Grading is in place, so the output is the preserved input texture.
            outputs[0] = GraphicsData.Preserve(ref inputs[0]);

            return true;
        }

        /// <summary>
        /// Passes the input through unchanged as output 0 and always succeeds.
        /// </summary>
        protected override bool ByPassInternal(
            ref ScriptableRenderContext context,
            in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs,
            ref GraphicsData[] outputs)
        {
            outputs[0] = GraphicsData.Preserve(ref inputs[0]);

            return true;
        }

        /// <summary>
        /// Shifts the xy chromaticity point by the sliders: t1 and t2 are slider / 60, and x falls
        /// by 0.1·t1 for negative temperature and 0.05·t1 otherwise. Temperature 50 gives t1 ≈
        /// 0.833 and x ≈ 0.2710, and −50 gives x ≈ 0.3960. With both sliders at 0, y ≈ 0.3290. The
        /// point is turned into XYZ with Y = 1 and then into LMS. The result is w1 divided by that
        /// LMS value per channel.
        /// </summary>
        private static Vector3 ColorBalanceToLMSCoeffs(float temperature, float tint)
        {
            float t1 = temperature * 10.0f / 6.0f / 100.0f;
            float t2 = tint * 10.0f / 6.0f / 100.0f;

            float x = 0.31271f - t1 * (t1 < 0f ? 0.1f : 0.05f);
            float standardIlluminantY = 2.87f * x - 3f * x * x - 0.27509508f;
            float y = standardIlluminantY + t2 * 0.05f;

            Vector3 w1 = new Vector3(0.949237f, 1.03542f, 1.08728f);

            float Y = 1f;
            float X = Y * x / y;
            float Z = Y * (1f - x - y) / y;
            float L = 0.7328f * X + 0.4296f * Y - 0.1624f * Z;
            float M = -0.7036f * X + 1.6975f * Y + 0.0061f * Z;
            float S = 0.0030f * X + 0.0136f * Y + 0.9834f * Z;
            Vector3 w2 = new Vector3(L, M, S);

            return new Vector3(w1.x / w2.x, w1.y / w2.y, w1.z / w2.z);
        }

        /// <summary>
        /// Order matters: ExecuteInternal reads the colour texture at index 0 and the command
        /// buffer at index 2.
        /// </summary>
        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        /// <summary>
        /// A single render texture output, written at index 0 by both ExecuteInternal and
        /// ByPassInternal.
        /// </summary>
        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
        }
    }
}

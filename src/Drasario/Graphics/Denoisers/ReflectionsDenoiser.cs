/*
 * Runs a two-pass GPU denoise of a reflection buffer by recording compute dispatches into a
 * command buffer. The constructor looks up two compute shaders and builds one kernel from each,
 * and IsCreated reports whether both are valid, which Denoise depends on. Denoise always runs the
 * spatial kernel into a temporary texture. It then either copies that result straight to the
 * target when historyFrameIndex is 0, or feeds it to the temporal kernel together with the history
 * texture and G-buffer inputs. Either way the target is finally copied into the history texture,
 * which the next call reads. Tuning values come from the caller or from GetPresetSettings.
 */
using System;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using static Unity.Mathematics.math;

namespace Drasario.Graphics.Denoisers
{
    /// <summary>
    /// Keeps no per-frame state of its own: history lives in the texture the caller passes to each
    /// Denoise call, so the caller owns it across frames and must keep it alive between calls.
    /// </summary>
    public class ReflectionsDenoiser
    {
        /// <summary>
        /// Passed with both the allocate and the release call for the temporary spatial texture;
        /// the two calls must use the same value.
        /// </summary>
        private static readonly string Identifier = "ReflectionsDenoiser";

        /// <summary>
        /// Looked up through DrasarioRenderPipeline.FindComputeShader in the constructor; IsCreated
        /// checks the kernels built from them.
        /// </summary>
        private static readonly string _DefaultReflectionsTemporalDenoiserShaderName =
            "ReflectionsDenoiser_Temporal";
        private static readonly string _DefaultReflectionsSpatialDenoiserShaderName =
            "ReflectionsDenoiser_Spatial";
        /// <summary>
        /// Fallback sent to the temporal shader when settings.hitReprojectionMaxDistance is zero or
        /// negative, as in a default-initialized Settings whose fields are all 0; every preset also
        /// uses this value.
        /// </summary>
        private static readonly float _DefaultHitReprojectionMaxDistance = 50000.0f;

        /// <summary>
        /// Named tunings that GetPresetSettings turns into Settings; Custom and Balanced yield the
        /// same values.
        /// </summary>
        public enum Preset
        {
            Custom,
            Balanced,
            Stable,
            Sharp
        }

        /// <summary>
        /// Tuning for the temporal pass only; the spatial kernel receives none of these fields. The
        /// Range attributes shape Inspector sliders, but values assigned from code are not clamped,
        /// so Denoise passes on whatever is stored.
        /// </summary>
        [Serializable]
        public struct Settings
        {
            [SerializeField, Range(0.1f, 4.0f)] public float historyClipWeight;
            [SerializeField, Range(0.1f, 4.0f)] public float historyClipStdMultiplier;
            [SerializeField, Range(0.0f, 1.0f)] public float historyNeighborhoodBlend;
            [SerializeField, Range(0.0f, 8.0f)] public float historyRejectionVarianceWeight;
            /// <summary>
            /// Sent unchanged as a pair; every preset keeps min below max (0.05/0.1, 0.03/0.07,
            /// 0.08/0.16).
            /// </summary>
            [SerializeField, Range(0.0f, 1.0f)] public float temporalAccumulationMin;
            [SerializeField, Range(0.0f, 1.0f)] public float temporalAccumulationMax;
            [SerializeField, Range(0.0f, 2.0f)] public float noHistorySpatialBlend;
            /// <summary>
            /// Sent only after the greater-than-zero check in Denoise; the slider starts at 1, but
            /// a struct built in code can still hold 0.
            /// </summary>
            [SerializeField, Range(1.0f, 100000.0f)] public float hitReprojectionMaxDistance;

            /// <summary>
            /// Builds a new struct on each get, so callers receive their own copy and can change
            /// fields freely.
            /// </summary>
            public static Settings Default
            {
                get
                {
                    return new Settings
                    {
                        historyClipWeight = 1.0f,
                        historyClipStdMultiplier = 1.4f,
                        historyNeighborhoodBlend = 0.2f,
                        historyRejectionVarianceWeight = 1.5f,
                        temporalAccumulationMin = 0.05f,
                        temporalAccumulationMax = 0.1f,
                        noHistorySpatialBlend = 1.0f,
                        hitReprojectionMaxDistance = _DefaultHitReprojectionMaxDistance,
                    };
                }
            }
        }

        /// <summary>
        /// Stable raises every clip, blend and rejection value relative to Default, including
        /// noHistorySpatialBlend, and lowers the accumulation range. Sharp moves each of those the
        /// other way. An enum value outside the four names, such as a cast integer, throws.
        /// </summary>
        public static Settings GetPresetSettings(Preset preset)
        {
            switch (preset)
            {
                // Custom falls through to Balanced, so asking for Custom's preset returns Default.
                case Preset.Custom:
                case Preset.Balanced:
                    return Settings.Default;
                case Preset.Stable:
                    return new Settings
                    {
                        historyClipWeight = 1.2f,
                        historyClipStdMultiplier = 1.8f,
                        historyNeighborhoodBlend = 0.35f,
                        historyRejectionVarianceWeight = 2.5f,
                        temporalAccumulationMin = 0.03f,
                        temporalAccumulationMax = 0.07f,
                        noHistorySpatialBlend = 1.4f,
                        hitReprojectionMaxDistance = _DefaultHitReprojectionMaxDistance,
                    };
                case Preset.Sharp:
                    return new Settings
                    {
                        historyClipWeight = 0.9f,
                        historyClipStdMultiplier = 1.1f,
                        historyNeighborhoodBlend = 0.1f,
                        historyRejectionVarianceWeight = 1.0f,
                        temporalAccumulationMin = 0.08f,
                        temporalAccumulationMax = 0.16f,
                        noHistorySpatialBlend = 0.6f,
                        hitReprojectionMaxDistance = _DefaultHitReprojectionMaxDistance,
                    };
                default:
                    throw new NotImplementedException($"Unknown denoiser preset: {preset}");
            }
        }

        /// <summary>
        /// Shader property IDs are resolved once when the class initializes, and both kernels share
        /// them. Each string must match the name declared in the compute shaders.
        /// </summary>
        private static class Uniforms
        {
            public static readonly int TexelSizeProperty = Shader.PropertyToID("_TexelSize");
            public static readonly int DownsampleProperty = Shader.PropertyToID("_Downsample");
            public static readonly int MaximumRoughnessProperty = Shader.PropertyToID("_MaximumRoughness");
            public static readonly int HitReprojectionMaxDistanceProperty = Shader.PropertyToID(
                "_HitReprojectionMaxDistance");
            public static readonly int HistoryClipWeightProperty = Shader.PropertyToID("_HistoryClipWeight");
            public static readonly int HistoryClipStdMultiplierProperty = Shader.PropertyToID(
                "_HistoryClipStdMultiplier");
            public static readonly int HistoryNeighborhoodBlendProperty = Shader.PropertyToID(
                "_HistoryNeighborhoodBlend");
            public static readonly int HistoryRejectionVarianceWeightProperty = Shader.PropertyToID(
                "_HistoryRejectionVarianceWeight");
            public static readonly int TemporalAccumulationMinProperty = Shader.PropertyToID(
                "_TemporalAccumulationMin");
            public static readonly int TemporalAccumulationMaxProperty = Shader.PropertyToID(
                "_TemporalAccumulationMax");
            public static readonly int NoHistorySpatialBlendProperty = Shader.PropertyToID(
                "_NoHistorySpatialBlend");
            public static readonly int SourceTextureProperty = Shader.PropertyToID("_SourceTexture");
            public static readonly int OutputTextureProperty = Shader.PropertyToID("_OutputTexture");
            public static readonly int HistoryTextureProperty = Shader.PropertyToID("_HistoryTexture");
            public static readonly int ReprojectionValidityRTProperty = Shader.PropertyToID(
                "_ReprojectionValidityRT");
            public static readonly int DepthTextureProperty = Shader.PropertyToID("_DepthTexture");
            public static readonly int NormalRTProperty = Shader.PropertyToID("_NormalRT");
            public static readonly int MaterialRTProperty = Shader.PropertyToID("_MaterialRT");
            public static readonly int MotionRTProperty = Shader.PropertyToID("_MotionRT");
        }

        /// <summary>
        /// The temporary spatial texture exists only between the GetTemporaryRT and
        /// ReleaseTemporaryRT commands recorded within one Denoise call.
        /// </summary>
        private static class RenderTextures
        {
            public static readonly int SpatialOutputRT = Shader.PropertyToID("_ReflectionsDenoiser_SpatialOutputRT");
        }

        /// <summary>
        /// TemporalDenoise is looked up in the temporal shader and SpatialDenoise in the spatial
        /// one.
        /// </summary>
        private static class Kernel
        {
            public static readonly string TemporalDenoise = "TemporalDenoise";
            public static readonly string SpatialDenoise = "SpatialDenoise";
        }

        /// <summary>
        /// Set in the constructor and released by Dispose; both must be valid before Denoise is
        /// recorded, which IsCreated checks.
        /// </summary>
        private ComputeKernel _temporalDenoiseKernel;
        private ComputeKernel _spatialDenoiseKernel;

        /// <summary>
        /// Looks up the kernels once rather than per frame; callers learn through IsCreated whether
        /// both lookups produced valid kernels.
        /// </summary>
        public ReflectionsDenoiser()
        {
            _temporalDenoiseKernel = ComputeKernel.TryCreate(
                DrasarioRenderPipeline.FindComputeShader(_DefaultReflectionsTemporalDenoiserShaderName),
                Kernel.TemporalDenoise);
            _spatialDenoiseKernel = ComputeKernel.TryCreate(
                DrasarioRenderPipeline.FindComputeShader(_DefaultReflectionsSpatialDenoiserShaderName),
                Kernel.SpatialDenoise);
        }

        /// <summary>
        /// True only when both kernels are valid; one missing kernel is enough to make the denoiser
        /// unusable.
        /// </summary>
        public bool IsCreated()
        {
            if (!ComputeKernel.IsValid(_temporalDenoiseKernel) || !ComputeKernel.IsValid(_spatialDenoiseKernel))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Releases both kernels through ComputeKernel.Dispose by reference; Denoise relies on
        /// them, so it must not be recorded afterwards.
        /// </summary>
        public void Dispose()
        {
            ComputeKernel.Dispose(ref _temporalDenoiseKernel);
            ComputeKernel.Dispose(ref _spatialDenoiseKernel);
        }

        // return true if output is consumable, hack because temporal output is stored in the history.
        public bool Denoise(CommandBuffer cmdBuffer, DrasarioSRPCamera camera,
            RenderTextureData sourceRenderTexture, RenderTextureData targetRenderTexture, RenderTexture historyRenderTexture,
            int historyFrameIndex, float maximumRoughness, Settings settings,
            RenderTextureData reprojectionValidityRenderTexture,
            RenderTextureData depthRenderTexture, RenderTextureData normalRenderTexture,
            RenderTextureData materialRenderTexture, RenderTextureData motionRenderTexture)
        {
            // Every size comes from the source descriptor, so target, history and the G-buffer
            // inputs are expected at the same resolution.
            int width = sourceRenderTexture.Descriptor.width;
            int height = sourceRenderTexture.Descriptor.height;
            bool useDynamicScale = sourceRenderTexture.Descriptor.useDynamicScale;

            // Textures are allocated at full width and height, and both kernels are dispatched
            // over the size returned here, which accounts for dynamic scaling when useDynamicScale
            // is set.
            Vector2Int drsSize = DynamicResolutionScaler.GetDRSSize(width, height, useDynamicScale);

            cmdBuffer.BeginSample("Spatial");

            // Matches the source's size, color format and dynamic scaling. enableRandomWrite lets
            // the compute kernel write it. The match also matters for CopyTexture below, which
            // needs equal sizes and compatible formats.
            RenderTextureDescriptor spatialOutputDescriptor = new RenderTextureDescriptor(width, height,
                sourceRenderTexture.Descriptor.colorFormat)
            {
                enableRandomWrite = true,
                useDynamicScale = useDynamicScale,
            };

            RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, RenderTextures.SpatialOutputRT,
                spatialOutputDescriptor, false, FilterMode.Trilinear);

            Vector4 texelSize = TextureHelper.GetTextureTexelSize(width, height);

            // Spatial denoiser
            cmdBuffer.SetComputeVectorParam(_spatialDenoiseKernel.ComputeShader, Uniforms.TexelSizeProperty,
                texelSize);
            // Both kernels get the same texel size, a downsample of 1 and the same roughness
            // limit.
            cmdBuffer.SetComputeFloatParam(_spatialDenoiseKernel.ComputeShader, Uniforms.DownsampleProperty, 1);
            cmdBuffer.SetComputeFloatParam(_spatialDenoiseKernel.ComputeShader,
                Uniforms.MaximumRoughnessProperty, maximumRoughness);
            _spatialDenoiseKernel.SetComputeTextureParam(cmdBuffer,
                Uniforms.OutputTextureProperty, RenderTextures.SpatialOutputRT);
            _spatialDenoiseKernel.SetComputeTextureParam(cmdBuffer,
                Uniforms.SourceTextureProperty, sourceRenderTexture.RenderTargetID);
            _spatialDenoiseKernel.SetComputeTextureParam(cmdBuffer,
                Uniforms.DepthTextureProperty, depthRenderTexture.RenderTargetID);
            _spatialDenoiseKernel.SetComputeTextureParam(cmdBuffer,
                Uniforms.NormalRTProperty, normalRenderTexture.RenderTargetID);
            _spatialDenoiseKernel.SetComputeTextureParam(cmdBuffer,
                Uniforms.MaterialRTProperty, materialRenderTexture.RenderTargetID);
            // Reads the noisy source plus depth, normals and material data, and writes only
            // SpatialOutputRT, which the copy or the temporal pass below consumes.
            _spatialDenoiseKernel.CeilDispatch(cmdBuffer, drsSize);

            cmdBuffer.EndSample("Spatial");

            // With historyFrameIndex 0 the history texture is never read: the spatial result alone
            // becomes this frame's output and seeds the history for the next call.
            if (historyFrameIndex == 0)
            {
                cmdBuffer.CopyTexture(RenderTextures.SpatialOutputRT,
                    targetRenderTexture.RenderTargetID);

                // Released only after the copy has been recorded; command order makes the copy run
                // before the texture returns to the pool.
                RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier,
                    RenderTextures.SpatialOutputRT);

                cmdBuffer.BeginSample("Copy to history");
                // Copying from the target rather than SpatialOutputRT lets the release above come
                // first; both hold the same content at this point.
                cmdBuffer.CopyTexture(targetRenderTexture.RenderTargetID, historyRenderTexture);
                cmdBuffer.EndSample("Copy to history");

                return true;
            }
            else
            {
                cmdBuffer.BeginSample("Temporal");

                // Temporal denoiser

                cmdBuffer.SetComputeVectorParam(_temporalDenoiseKernel.ComputeShader, Uniforms.TexelSizeProperty,
                    TextureHelper.GetTextureTexelSize(width, height));
                cmdBuffer.SetComputeFloatParam(_temporalDenoiseKernel.ComputeShader, Uniforms.DownsampleProperty,
                    1);
                cmdBuffer.SetComputeFloatParam(_temporalDenoiseKernel.ComputeShader,
                    Uniforms.MaximumRoughnessProperty, maximumRoughness);
                cmdBuffer.SetComputeFloatParam(_temporalDenoiseKernel.ComputeShader,
                    Uniforms.HistoryClipWeightProperty, settings.historyClipWeight);
                cmdBuffer.SetComputeFloatParam(_temporalDenoiseKernel.ComputeShader,
                    Uniforms.HistoryClipStdMultiplierProperty, settings.historyClipStdMultiplier);
                cmdBuffer.SetComputeFloatParam(_temporalDenoiseKernel.ComputeShader,
                    Uniforms.HistoryNeighborhoodBlendProperty, settings.historyNeighborhoodBlend);
                cmdBuffer.SetComputeFloatParam(_temporalDenoiseKernel.ComputeShader,
                    Uniforms.HistoryRejectionVarianceWeightProperty, settings.historyRejectionVarianceWeight);
                cmdBuffer.SetComputeFloatParam(_temporalDenoiseKernel.ComputeShader,
                    Uniforms.TemporalAccumulationMinProperty, settings.temporalAccumulationMin);
                cmdBuffer.SetComputeFloatParam(_temporalDenoiseKernel.ComputeShader,
                    Uniforms.TemporalAccumulationMaxProperty, settings.temporalAccumulationMax);
                cmdBuffer.SetComputeFloatParam(_temporalDenoiseKernel.ComputeShader,
                    Uniforms.NoHistorySpatialBlendProperty, settings.noHistorySpatialBlend);
                // A zero or negative value falls back to the default. For example, 0 sends 50000,
                // while 200 sends 200.
                cmdBuffer.SetComputeFloatParam(_temporalDenoiseKernel.ComputeShader,
                    Uniforms.HitReprojectionMaxDistanceProperty,
                    settings.hitReprojectionMaxDistance > 0.0f ? settings.hitReprojectionMaxDistance :
                    _DefaultHitReprojectionMaxDistance);
                _temporalDenoiseKernel.SetComputeTextureParam(cmdBuffer,
                    Uniforms.OutputTextureProperty, targetRenderTexture.RenderTargetID);
                // The source is the spatial result, not the raw input, so temporal filtering
                // accumulates samples that are already filtered.
                _temporalDenoiseKernel.SetComputeTextureParam(cmdBuffer,
                    Uniforms.SourceTextureProperty, RenderTextures.SpatialOutputRT);
                // History is read during dispatch and then overwritten by the copy afterwards, so
                // target and history must be distinct textures.
                _temporalDenoiseKernel.SetComputeTextureParam(cmdBuffer,
                    Uniforms.HistoryTextureProperty, historyRenderTexture);
                _temporalDenoiseKernel.SetComputeTextureParam(cmdBuffer,
                    Uniforms.DepthTextureProperty, depthRenderTexture.RenderTargetID);
                _temporalDenoiseKernel.SetComputeTextureParam(cmdBuffer,
                    Uniforms.NormalRTProperty, normalRenderTexture.RenderTargetID);
                _temporalDenoiseKernel.SetComputeTextureParam(cmdBuffer,
                    Uniforms.MaterialRTProperty, materialRenderTexture.RenderTargetID);
                _temporalDenoiseKernel.SetComputeTextureParam(cmdBuffer,
                    Uniforms.MotionRTProperty, motionRenderTexture.RenderTargetID);
                // The validity texture is optional. When its handle is invalid, Unity's built-in
                // white texture is bound instead, so the shader still has a texture in that slot
                // and reads 1 in every channel.
                if (reprojectionValidityRenderTexture.IsValid)
                {
                    _temporalDenoiseKernel.SetComputeTextureParam(cmdBuffer,
                        Uniforms.ReprojectionValidityRTProperty, reprojectionValidityRenderTexture.RenderTargetID);
                }
                else
                {
                    _temporalDenoiseKernel.SetComputeTextureParam(cmdBuffer,
                        Uniforms.ReprojectionValidityRTProperty, Texture2D.whiteTexture);
                }
                _temporalDenoiseKernel.CeilDispatch(cmdBuffer, drsSize);

                // Released after the temporal dispatch, the last command that reads it.
                RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier,
                    RenderTextures.SpatialOutputRT);

                cmdBuffer.BeginSample("Copy to history");
                // The target now holds the temporally filtered result; copying it into history
                // makes it the input to the next call's temporal pass.
                cmdBuffer.CopyTexture(targetRenderTexture.RenderTargetID, historyRenderTexture);
                cmdBuffer.EndSample("Copy to history");

                // Closes Temporal after the nested Copy to history sample, so the profiler markers
                // stay paired.
                cmdBuffer.EndSample("Temporal");
            }

            return true;
        }
    }
}

/*
 * Turns one quality asset's anti-aliasing choice into concrete per-camera settings: MSAA sample
 * count, mip bias, the render-resolution range before upscaling, and a per-frame sub-pixel jitter.
 * GetSupportedMode checks the chosen upscaler's plugin and, if that plugin reports no support,
 * falls back to TAA with a roughly matching quality. GetJitterOffset calls GetSupportedMode first,
 * so a fallback camera gets TAA jitter rather than upscaler jitter. GetPreAAResolutions asks the
 * active upscaler plugin for its resolution limits; any mode or failed query without its own
 * branch ends in the percentage-based path.
 */
using System;
using System.Runtime.InteropServices;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering.RenderGraphModule;

namespace Drasario.Graphics.AntiAliasing
{
    /// <summary>
    /// Stored as a ScriptableObject asset. The serialized fields below are read-only at runtime
    /// through the properties and methods.
    /// </summary>
    [CreateAssetMenu(fileName = "AntiAliasingQuality", menuName = "Drasario/Graphics/SRP/Quality/AntiAliasing Quality", order = 0)]
    public class AntiAliasingQuality : Common.Quality.Quality
    {
        /// <summary>
        /// The requested mode. Callers that need the mode that will actually run should use
        /// GetSupportedMode, not this field.
        /// </summary>
        [SerializeField] AntiAliasingMode _mode;
        /// <summary>
        /// Read only in the last branch of GetPreAAResolutions, which covers None, TAA and any
        /// upscaler whose resolution query fails.
        /// </summary>
        [SerializeField, Range(0.01f, 1f)] float _maximumResolutionPercentage = 1f;
        [SerializeField] TAAQualityMode _taaQuality = TAAQualityMode.High;
        /// <summary>
        /// Ignored unless Mode is MSAA. The enum values are the sample counts themselves.
        /// </summary>
        [SerializeField] MSAA _msaaSamples = MSAA.X2;
        [SerializeField] DLSS.Quality _dlssQuality = DLSS.Quality.Default;
        [SerializeField] XESS.Quality _xessQuality = XESS.Quality.Default;
        [SerializeField] FSR.Quality _fsrQuality = FSR.Quality.Default;
        [SerializeField] Switch2DLSS.Quality _switch2DLSSQuality = Switch2DLSS.Quality.Default;

        public AntiAliasingMode Mode => _mode;
        public TAAQualityMode TAAQuality => _taaQuality;
        public DLSS.Quality DLSSQuality => _dlssQuality;
        public XESS.Quality XESSQuality => _xessQuality;
        public FSR.Quality FSRQuality => _fsrQuality;
        public Switch2DLSS.Quality Switch2Quality => _switch2DLSSQuality;

        /// <summary>
        /// Returns the MSAA sample count for a camera. 1 means multisampling is off.
        /// </summary>
        public int GetMSAASamplesCount(Camera camera)
        {
            // Reflection cameras always render single-sampled, even when the asset selects MSAA.
            if (Mode != AntiAliasingMode.MSAA || camera.cameraType == CameraType.Reflection)
            {
                return 1;
            }
            // Works as a direct cast because each MSAA member's value is its sample count, for
            // example X4 gives 4.
            return (int)_msaaSamples;
        }

        /// <summary>
        /// Example: a render width of 960 shown at 1920 gives log2(0.5) - 0.5 = -1.5. At native
        /// width the result is -0.5.
        /// </summary>
        public float ComputeCameraMipBias(float renderWidth, float displayedWidth)
        {
            return math.log2(renderWidth / displayedWidth) - 0.5f;
        }

        /// <summary>
        /// Each upscaler branch runs only if its plugin query succeeds. On a failed query the later
        /// mode checks don't match, so control reaches the final else.
        /// </summary>
        public void GetPreAAResolutions(int width, int height, out Vector2Int minResolution, out Vector2Int maxResolution, out bool allowCustomDrs)
        {
            if (_mode == AntiAliasingMode.DLSS && Streamline.StreamlinePlugin.GetDLSSResolution(_dlssQuality.mode, _dlssQuality.preset, width, height, out var resolution))
            {
                allowCustomDrs = false;
                minResolution = new Vector2Int(resolution.minimumRenderWidth, resolution.minimumRenderHeight);
                // With dynamic resolution on, the range runs from the plugin's minimum up to its
                // maximum. Otherwise the optimal size is the only upper bound.
                maxResolution = DynamicResolutionScaler.Enabled ? new Vector2Int(resolution.maximumRenderWidth, resolution.maximumRenderHeight) : new Vector2Int(resolution.optimalRenderWidth, resolution.optimalRenderHeight);
            }
            else if (_mode == AntiAliasingMode.XESS && Drasario.Graphics.XESS.XESSPlugin.GetResolution(_xessQuality, width, height, out var w, out var h))
            {
                allowCustomDrs = false;
                minResolution = new Vector2Int(w, h);
                // XeSS and FSR give one size. With dynamic resolution on, the maximum widens to
                // the full output size.
                maxResolution = DynamicResolutionScaler.Enabled ? new Vector2Int(width, height) : new Vector2Int(w, h);
            }
            else if (_mode == AntiAliasingMode.FSR && Drasario.Graphics.FSR.FSRPlugin.GetResolution(_fsrQuality, width, height, out w, out h))
            {
                allowCustomDrs = false;
                minResolution = new Vector2Int(w, h);
                maxResolution = DynamicResolutionScaler.Enabled ? new Vector2Int(width, height) : new Vector2Int(w, h);
            }
            else if (_mode == AntiAliasingMode.Switch_2_DLSS && Drasario.Graphics.Switch2DLSS.Switch2DLSSPlugin.GetDLSSResolution(_switch2DLSSQuality.method, width, height, out resolution))
            {
                allowCustomDrs = false;
                minResolution = new Vector2Int(resolution.minimumRenderWidth, resolution.minimumRenderHeight);
                if (DynamicResolutionScaler.Enabled)
                {
                    maxResolution = new Vector2Int(resolution.maximumRenderWidth, resolution.maximumRenderHeight);
                }
                else if (_switch2DLSSQuality.resolutionMode == Switch2DLSS.ResolutionMode.Optimal)
                {
                    maxResolution = new Vector2Int(resolution.optimalRenderWidth, resolution.optimalRenderHeight);
                }
                else
                {
                    maxResolution = new Vector2Int(resolution.minimumRenderWidth, resolution.minimumRenderHeight);
                }
            }
            else if (_mode == AntiAliasingMode.MSAA)
            {
                // MSAA never upscales, so both bounds are the output size, and custom dynamic
                // resolution is not allowed.
                allowCustomDrs = false;
                minResolution = maxResolution = new Vector2Int(width, height);
            }
            else
            {
                // The only path that allows custom dynamic resolution. Example: 1920x1080 at 0.75
                // gives 1440x810. Flooring makes 1919 at 0.5 give 959.
                allowCustomDrs = true;
                minResolution = maxResolution = new Vector2Int(Mathf.FloorToInt(width * _maximumResolutionPercentage), Mathf.FloorToInt(height * _maximumResolutionPercentage));
            }
        }

        /// <summary>
        /// The checks run in sequence. Once one of them switches mode to TAA, none of the later
        /// checks can match, so at most one fallback applies.
        /// </summary>
        public void GetSupportedMode(out AntiAliasingMode mode, out TAAQualityMode taaQuality)
        {
            mode = _mode;
            taaQuality = _taaQuality;

            if (mode == AntiAliasingMode.DLSS && !Streamline.StreamlinePlugin.IsSupported())
            {
                mode = AntiAliasingMode.TAA;
                // Maps the DLSS mode to a TAA quality of similar cost. Modes with no case keep the
                // asset's own TAA quality.
                switch (_dlssQuality.mode)
                {
                    case Streamline.StreamlinePlugin.DLSSMode.MaxPerformance:
                    case Streamline.StreamlinePlugin.DLSSMode.UltraPerformance:
                        taaQuality = TAAQualityMode.Low;
                        break;
                    case Streamline.StreamlinePlugin.DLSSMode.Balanced:
                        taaQuality = TAAQualityMode.Medium;
                        break;
                    case Streamline.StreamlinePlugin.DLSSMode.MaxQuality:
                    case Streamline.StreamlinePlugin.DLSSMode.DLAA:
                        taaQuality = TAAQualityMode.High;
                        break;
                }
            }
            if (mode == AntiAliasingMode.XESS && !Drasario.Graphics.XESS.XESSPlugin.IsSupported())
            {
                mode = AntiAliasingMode.TAA;
                switch (_xessQuality.mode)
                {
                    case Intel.XeSS.xess_quality_settings_t.Quality:
                    case Intel.XeSS.xess_quality_settings_t.UltraQuality:
                    case Intel.XeSS.xess_quality_settings_t.UltraQualityPlus:
                    case Intel.XeSS.xess_quality_settings_t.AntiAliasing:
                        taaQuality = TAAQualityMode.High;
                        break;
                    case Intel.XeSS.xess_quality_settings_t.Balanced:
                        taaQuality = TAAQualityMode.Medium;
                        break;
                    case Intel.XeSS.xess_quality_settings_t.Performance:
                    case Intel.XeSS.xess_quality_settings_t.UltraPerformance:
                        taaQuality = TAAQualityMode.Low;
                        break;
                }
            }
            if (mode == AntiAliasingMode.FSR && !Drasario.Graphics.FSR.FSRPlugin.IsSupported())
            {
                mode = AntiAliasingMode.TAA;
                switch (_fsrQuality.mode)
                {
                    case Drasario.Graphics.FSR.FSRPlugin.Quality.Quality:
                    case Drasario.Graphics.FSR.FSRPlugin.Quality.NativeAA:
                        taaQuality = TAAQualityMode.High;
                        break;
                    case Drasario.Graphics.FSR.FSRPlugin.Quality.Balanced:
                        taaQuality = TAAQualityMode.Medium;
                        break;
                    case Drasario.Graphics.FSR.FSRPlugin.Quality.Performance:
                    case Drasario.Graphics.FSR.FSRPlugin.Quality.UltraPerformance:
                        taaQuality = TAAQualityMode.Low;
                        break;
                }
            }
            // Switch 2 DLSS has no quality mapping and always falls back to High TAA.
            if (mode == AntiAliasingMode.Switch_2_DLSS && !Drasario.Graphics.Switch2DLSS.Switch2DLSSPlugin.IsSupported())
            {
                mode = AntiAliasingMode.TAA;
                taaQuality = TAAQualityMode.High;
            }
        }

        /// <summary>
        /// Returns the sub-pixel camera offset for this frame. None, MSAA and any unhandled mode
        /// get zero.
        /// </summary>
        public Vector2 GetJitterOffset(DrasarioSRPCamera camera, int renderWidth, int renderHeight, int outputWidth, int outputHeight)
        {
            // Uses the supported mode, so an upscaler that fell back to TAA gets Halton jitter.
            GetSupportedMode(out var aaMode, out _);

            switch (aaMode)
            {
                case AntiAliasingMode.TAA:
                case AntiAliasingMode.DLSS:
                case AntiAliasingMode.Switch_2_DLSS:
                    {
                        // Bases 2 and 3 give the x and y sequences. Both are indexed by the
                        // camera's TAA frame counter plus one and shifted by -0.5 to centre them.
                        var jitterX = HaltonSequence.Get(camera.TAAFrameIndex + 1, 2) - .5f;
                        var jitterY = HaltonSequence.Get(camera.TAAFrameIndex + 1, 3) - .5f;
                        return new Vector2(jitterX, jitterY);
                    }
                case AntiAliasingMode.XESS:
                    {
                        // XeSS sets its own cycle length from the render size and indexes it by
                        // the camera frame counter, not the TAA counter.
                        int jitterPhaseCount = Intel.XeSS.Utility.GetJitterPhaseCount((uint)renderWidth, (uint)renderHeight);
                        Intel.XeSS.Utility.GetJitterOffset(out var jitterX, out var jitterY, (int)camera.CameraFrameIndex, jitterPhaseCount);
                        return new Vector2(jitterX, jitterY);
                    }
                case AntiAliasingMode.FSR:
                    return Drasario.Graphics.FSR.FSRPlugin.GetJitterOffset(renderWidth, outputWidth, (int)camera.CameraFrameIndex);
            }

            return Vector2.zero;
        }

        /// <summary>
        /// Unity serializes this enum by value, so reordering or inserting members would change the
        /// mode stored in existing assets.
        /// </summary>
        public enum AntiAliasingMode
        {
            None,
            MSAA,
            TAA,
            DLSS,
            XESS,
            FSR,
            Switch_2_DLSS,
        }

        public enum MSAA
        {
            X2 = 2,
            X4 = 4,
            X8 = 8,
        }

        public enum TAAQualityMode
        {
            Low,
            Medium,
            High
        }
    }
}

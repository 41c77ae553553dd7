// Stand-in for the Intel XeSS plug-in (Intel.XeSS): not the upscaler; no Intel GPU or driver is here, so the
// feature is unsupported and every call answers XESS_RESULT_ERROR_UNSUPPORTED_DEVICE. The jitter helpers compute
// the usual Halton(2,3) sequence, since callers use them for plain camera jitter.
using System;

namespace Intel
{
    public static partial class XeSS
    {
        public enum xess_quality_settings_t
        {
            XESS_QUALITY_SETTING_ULTRA_PERFORMANCE = 100,
            XESS_QUALITY_SETTING_PERFORMANCE = 101,
            XESS_QUALITY_SETTING_BALANCED = 102,
            XESS_QUALITY_SETTING_QUALITY = 103,
            XESS_QUALITY_SETTING_ULTRA_QUALITY = 104,
            XESS_QUALITY_SETTING_ULTRA_QUALITY_PLUS = 105,
            XESS_QUALITY_SETTING_AA = 106,
            UltraPerformance = XESS_QUALITY_SETTING_ULTRA_PERFORMANCE,
            Performance = XESS_QUALITY_SETTING_PERFORMANCE,
            Balanced = XESS_QUALITY_SETTING_BALANCED,
            Quality = XESS_QUALITY_SETTING_QUALITY,
            UltraQuality = XESS_QUALITY_SETTING_ULTRA_QUALITY,
            UltraQualityPlus = XESS_QUALITY_SETTING_ULTRA_QUALITY_PLUS,
            AntiAliasing = XESS_QUALITY_SETTING_AA,
        }

        public enum xess_result_t
        {
            XESS_RESULT_WARNING_NONEXISTING_FOLDER = 1,
            XESS_RESULT_SUCCESS = 0,
            XESS_RESULT_ERROR_UNSUPPORTED_DEVICE = -1,
            XESS_RESULT_ERROR_UNSUPPORTED_DRIVER = -2,
            XESS_RESULT_ERROR_UNINITIALIZED = -3,
            XESS_RESULT_ERROR_INVALID_ARGUMENT = -4,
            XESS_RESULT_ERROR_UNKNOWN = -1000,
            XESS_RESULT_ERROR_CSHARP_WRAPPER = -2000,
            XESS_RESULT_ERROR_CSHARP_INVALID_ARGUMENT = -2001,
        }

        public enum xess_logging_level_t
        {
            XESS_LOGGING_LEVEL_DEBUG = 0,
            XESS_LOGGING_LEVEL_INFO = 1,
            XESS_LOGGING_LEVEL_WARNING = 2,
            XESS_LOGGING_LEVEL_ERROR = 3,
        }

        public struct xess_coord_t
        {
            public uint x;
            public uint y;
        }

        [Flags]
        public enum xess_init_flags_t : uint
        {
            XESS_INIT_FLAG_NONE = 0,
            XESS_INIT_FLAG_HIGH_RES_MV = 1 << 0,
            XESS_INIT_FLAG_INVERTED_DEPTH = 1 << 1,
            XESS_INIT_FLAG_EXPOSURE_SCALE_TEXTURE = 1 << 2,
            XESS_INIT_FLAG_RESPONSIVE_PIXEL_MASK = 1 << 3,
        }

        public struct xess_2d_t
        {
            public uint x;
            public uint y;
            public xess_2d_t(uint x, uint y) { this.x = x; this.y = y; }
        }

        public struct xess_init_params_t
        {
            public xess_2d_t outputResolution;
            public xess_quality_settings_t qualitySetting;
            public uint initFlags;
            public uint creationNodeMask;
            public uint visibleNodeMask;
        }

        public struct xess_execute_params_t
        {
            public IntPtr colorTexture;
            public IntPtr velocityTexture;
            public IntPtr depthTexture;
            public IntPtr exposureScaleTexture;
            public IntPtr responsivePixelMaskTexture;
            public IntPtr outputTexture;
            public float jitterOffsetX;
            public float jitterOffsetY;
            public float exposureScale;
            public uint resetHistory;
            public uint inputWidth;
            public uint inputHeight;
            public xess_coord_t inputColorBase;
            public xess_coord_t inputMotionVectorBase;
            public xess_coord_t inputDepthBase;
            public xess_coord_t inputResponsiveMaskBase;
            public xess_coord_t reserved0;
            public xess_coord_t outputColorBase;
        }

        /// <summary>A native context handle; none is ever created here.</summary>
        public sealed partial class xess_context_handle_t
        {
            internal IntPtr handle;
        }

        private const xess_result_t Unsupported = xess_result_t.XESS_RESULT_ERROR_UNSUPPORTED_DEVICE;

        /// <summary>No XeSS-capable device here.</summary>
        public static bool IsFeatureSupported() => false;

        /// <summary>
        /// The stub always reports a fixed version string, whereas the real XeSS library reports
        /// the version of the library it has loaded.
        /// </summary>
        public static string xessGetVersion() => "0.0.0";

        public static string xessGetIntelXeFXVersion(xess_context_handle_t context) => "0.0.0.0";

        public static xess_result_t xessCreateContext(ref xess_context_handle_t context) => Unsupported;

        public static xess_result_t xessIsOptimalDriver(xess_context_handle_t context) => Unsupported;

        public static xess_result_t xessGetInputResolution(xess_context_handle_t context, xess_2d_t outputResolution, xess_quality_settings_t qualitySettings, out xess_2d_t inputResolution)
        {
            // The input resolution is the output resolution, unscaled. The real library derives a
            // smaller input resolution from the quality setting, so a caller here renders at full
            // output size. The call still answers XESS_RESULT_ERROR_UNSUPPORTED_DEVICE.
            inputResolution = outputResolution;
            return Unsupported;
        }

        public static class Utility
        {
            /// <summary>The number of jitter phases for a render/output ratio: 8 * ratio^2, as usual.</summary>
            public static int GetJitterPhaseCount(uint renderWidth, uint displayWidth)
            {
                if (renderWidth == 0) return 8;
                float ratio = (float)displayWidth / renderWidth;
                return Math.Max(1, (int)(8.0f * ratio * ratio));
            }

            /// <summary>Halton(2,3) sub-pixel offset in [-0.5, 0.5) for one frame of the phase cycle.</summary>
            public static void GetJitterOffset(out float outX, out float outY, int index, int phaseCount)
            {
                int i = phaseCount > 0 ? ((index % phaseCount) + phaseCount) % phaseCount + 1 : index + 1;
                outX = Halton(i, 2) - 0.5f;
                outY = Halton(i, 3) - 0.5f;
            }

            private static float Halton(int index, int radix)
            {
                float result = 0f, fraction = 1f / radix;
                while (index > 0)
                {
                    result += (index % radix) * fraction;
                    index /= radix;
                    fraction /= radix;
                }
                return result;
            }
        }
    }
}

/*
 * Quality asset, created from the asset menu, that groups the real-time path tracing settings. It
 * holds the indirect lighting mode, separate NRD RELAX and REBLUR settings for direct and indirect
 * light, the ReSTIR DI mode and sample counts, the bounce count, a depth bias and SHaRC
 * radiance-cache parameters. The private constants supply several defaults and slider bounds.
 */
using Drasario.Graphics.Denoisers;
using System;
using UnityEngine;

namespace Drasario.Graphics.Pathtracing
{
    [CreateAssetMenu(fileName = "RealTimePathTracingQuality", menuName = "Drasario/Graphics/SRP/Quality/RealTimePathTracing Quality")]
    public class RealTimePathTracingQuality : Common.Quality.Quality
    {
        public enum IndirectMode
        {
            RadianceCachePathTrace,
            Fallback,
        }

        public enum ReSTIR_DI_Mode
        {
            RISOnly,
            Split,
            Fused
        }

        /// <summary>
        /// Default values and inspector slider limits for the SHaRC fields below.
        /// </summary>
        private const int SHARC_UPDATE_RESOLUTION_FACTOR = 5;
        private const float SHARC_SCENE_SCALE = 10.0f;
        private const int SHARC_ACCUMULATED_FRAME_NUM_MIN = 1;
        private const int SHARC_ACCUMULATED_FRAME_NUM_MAX = 64;
        private const int SHARC_STALE_FRAME_NUM_MIN = 32;

        public IndirectMode indirectMode = IndirectMode.RadianceCachePathTrace;
        public NRDRELAXSettings relaxDirectSettings;
        public NRDRELAXSettings relaxIndirectSettings;
        public NRDREBLURSettings reblurDirectSettings;
        public NRDREBLURSettings reblurIndirectSettings;
        public ReSTIR_DI_Mode restirDiMode = ReSTIR_DI_Mode.Split;

        public uint risInitialSampleCount = 8;
        public bool enableInitialVisibility = true;
        public uint risIndirectSampleCount = 4;

        public uint indirectBounceCount = 4;
        /// <summary>
        /// Offset in scene units, applied where rays are started from surfaces.
        /// </summary>
        public float depthBias = 0.0001f;

        [Range(1, 10)]
        public int sharcUpdateResolutionFactor = SHARC_UPDATE_RESOLUTION_FACTOR;

        [Range(5.0f, 100.0f)]
        public float sharcSceneScale = SHARC_SCENE_SCALE;

        /// <summary>
        /// Slider limits come from the constants (1 to 64), but the default of 5 is written inline.
        /// </summary>
        [Range(SHARC_ACCUMULATED_FRAME_NUM_MIN, SHARC_ACCUMULATED_FRAME_NUM_MAX)]
        public int sharcAccumulationFrameNum = 5;

        /// <summary>
        /// The default equals the accumulation maximum, 64, and the field has no slider bounds.
        /// </summary>
        public int sharcStaleFrameNumMax = SHARC_ACCUMULATED_FRAME_NUM_MAX;
    }
}

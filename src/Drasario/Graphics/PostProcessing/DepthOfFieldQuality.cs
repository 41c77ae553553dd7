/*
 * Quality asset holding depth of field choices: working resolution, ring counts for the main and
 * prefilter sampling, and median filter and prefilter toggles. The values are only stored and read
 * back; nothing here changes them at runtime.
 */
using UnityEngine;

namespace Drasario.Graphics.PostProcessing
{
    [CreateAssetMenu(order = 0, fileName = nameof(DepthOfFieldQuality), menuName = "Drasario/Graphics/SRP/PostProcessQuality/" + nameof(DepthOfFieldQuality))]
    public class DepthOfFieldQuality : PostProcessQuality
    {
        // Note: leave this as it is, as internally used as Downscale ratio factor.
        public enum DepthOfFieldResolution
        {
            /// <summary>
            /// Used as a divisor, so Full keeps the size and Half turns a 1920-wide target into
            /// 960.
            /// </summary>
            Full = 1,
            Half = 2,
        };

        public DepthOfFieldResolution Resolution => _resolution;

        [SerializeField]
        private DepthOfFieldResolution _resolution = DepthOfFieldResolution.Half;
        
        public int SamplesRings => _samplesRings;

        /// <summary>
        /// The Range limit applies only in the inspector; it is not enforced in code.
        /// </summary>
        [SerializeField, Range(1, 5)]
        private int _samplesRings = 3;

        public bool MedianFilter => _medianFilter;

        [SerializeField]
        private bool _medianFilter = true;

        public bool Prefilter => _prefilter;

        [SerializeField]
        private bool _prefilter = true;

        public int PrefilterSamplesRings => _prefilterSamplesRings;

        /// <summary>
        /// Ring count for the prefilter pass, limited to 1 to 3 in the inspector.
        /// </summary>
        [SerializeField, Range(1, 3)]
        private int _prefilterSamplesRings = 1;
    }
}

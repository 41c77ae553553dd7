using UnityEngine;

namespace Drasario.Graphics.PostProcessing
{
    [CreateAssetMenu(order = 0, fileName = nameof(GTAOQuality), menuName = "Drasario/Graphics/SRP/PostProcessQuality/" + nameof(GTAOQuality))]
    public class GTAOQuality : PostProcessQuality
    {
        public enum GTAOResolution
        {
            /// <summary>Standard resolution rendering</summary>
            Full = 0,
            /// <summary>Half-resolution rendering</summary>
            Half
        };

        public enum GTAOMainQuality
        {
            /// <summary>6 samples per pixel, 1 slice</summary>
            Low = 0,
            /// <summary>6 samples per pixel, 2 slices</summary>
            Medium,
            /// <summary>8 samples per pixel, 6 slices</summary>
            High,
            /// <summary>12 samples per pixel, 9 slices</summary>
            Ultra
        }

        public enum GTAODenoiseQuality
        {
            /// <summary>No additional denoising, rendering result is used as-is.</summary>
            Disabled = 0,
            /// <summary>Sharp spatial denoising</summary>
            Sharp,
            /// <summary>Medium-strength spatial denoising</summary>
            Medium,
            /// <summary>Heavy spatial denoising</summary>
            Soft,
            /// <summary>Light spatial denoising plus temporal accumulation between several frames if possible</summary>
            Temporal,
        }

        /// <summary>
        /// The public fields are serialized directly; nothing validates them outside the inspector
        /// ranges.
        /// </summary>
        [SerializeField]
        public GTAOResolution resolution = GTAOResolution.Full;

        [SerializeField]
        public bool useBentNormals = false;
        
        [SerializeField]
        public GTAOMainQuality qualityLevel = GTAOMainQuality.High;
        
        [SerializeField]
        public GTAODenoiseQuality denoisePasses = GTAODenoiseQuality.Soft;

         /// <summary>
         /// Temporal denoising uses accumulation across frames, as the Temporal summary describes.
         /// </summary>
         [SerializeField]
        public bool useTAA = true;

        /// <summary>
        /// Exponent that shapes how the samples are spread, kept between 1 and 3.
        /// </summary>
        [SerializeField, Range(1.0f, 3.0f)]
        public float sampleDistributionPower = 2f;
        
        /// <summary>
        /// Measured in pixels and clamped to the 2 to 6 range.
        /// </summary>
        [SerializeField, Range(2.0f, 6.0f)]
        public float depthMIPSamplingOffset = 3.3f;// in pixels
    }
}

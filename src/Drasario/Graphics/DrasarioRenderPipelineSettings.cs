/*
 * Graphics settings entry for the Drasario pipeline, listed under the General category and
 * available in player builds. It stores the light probe mode, the adaptive probe volume options
 * and a volume profile, and exposes them through read-only properties. DrasarioRenderPipelineAsset
 * reads the mode and the SH bands from it through GraphicsSettings.
 */
using System;
using UnityEngine.Categorization;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    /// <summary>
    /// Settings for the render pipeline.
    /// </summary>
    [SupportedOnRenderPipeline(typeof(DrasarioRenderPipelineAsset))]
    [CategoryInfo(Name = "General", Order = 0)]
    [ElementInfo(Order = 0)]
    public class DrasarioRenderPipelineSettings : IRenderPipelineGraphicsSettings
    {
        [Serializable]
        public struct AdaptiveProbeVolumesSettings
        {
            public ProbeVolumeTextureMemoryBudget memoryBudget;
            public ProbeVolumeSHBands sphericalHarmonicsBands;
            public bool enableMultipleBakes;
            public bool enableBlending;
            public ProbeVolumeBlendingTextureMemoryBudget blendingMemoryBudget;
            public bool enableGPUStreaming;
            public bool enableDiskStreaming;

            /// <summary>
            /// Uses medium memory budgets and L1 spherical harmonics, with multiple bakes, blending
            /// and both streaming options off. A new struct is built on each read.
            /// </summary>
            public static AdaptiveProbeVolumesSettings Defaults
            {
                get
                {
                    return new AdaptiveProbeVolumesSettings
                    {
                        memoryBudget = ProbeVolumeTextureMemoryBudget.MemoryBudgetMedium,
                        sphericalHarmonicsBands = ProbeVolumeSHBands.SphericalHarmonicsL1,
                        enableMultipleBakes = false,
                        enableBlending = false,
                        blendingMemoryBudget = ProbeVolumeBlendingTextureMemoryBudget.MemoryBudgetMedium,
                        enableGPUStreaming = false,
                        enableDiskStreaming = false,
                    };
                }
            }
        }

        public enum LightProbeMode
        {
            None = 0,
            AdaptiveProbeVolumes = 1
        }

        /// <summary>
        /// Defaults to None (value 0), so probe volumes stay unsupported until the mode is set to
        /// AdaptiveProbeVolumes.
        /// </summary>
        [UnityEngine.SerializeField]
        private LightProbeMode _lightProbeMode;

        [UnityEngine.SerializeField]
        private AdaptiveProbeVolumesSettings _adaptiveProbeVolumesSettings = AdaptiveProbeVolumesSettings.Defaults;

        [UnityEngine.SerializeField]
        private VolumeProfile _volumeProfile;

        /// <summary>
        /// Version of this setting.
        /// </summary>
        public int version => 0;

        /// <summary>
        /// The settings are available in a Player build.
        /// </summary>
        public bool isAvailableInPlayerBuild => true;

        /// <summary>
        /// Read by DrasarioRenderPipelineAsset to decide whether probe volumes are supported and
        /// how many SH bands they use.
        /// </summary>
        public LightProbeMode LightProbe => _lightProbeMode;
        /// <summary>
        /// Returns a copy of the struct, so changing fields on the result does not alter the stored
        /// settings.
        /// </summary>
        public AdaptiveProbeVolumesSettings AdaptiveProbeVolumes => _adaptiveProbeVolumesSettings;

        public VolumeProfile VolumeProfile => _volumeProfile;

        /// <summary>
        /// Resets the settings to their default value.
        /// </summary>
        public void Reset()
        {
            // Returns the object to the state of a newly constructed instance: no light probes,
            // default probe volume options and no volume profile.
            _lightProbeMode = LightProbeMode.None;
            _adaptiveProbeVolumesSettings = AdaptiveProbeVolumesSettings.Defaults;
            _volumeProfile = null;
        }

    }
}

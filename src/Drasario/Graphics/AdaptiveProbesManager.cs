/*
 * Connects the render pipeline settings to Unity's Adaptive Probe Volumes runtime,
 * ProbeReferenceVolume and VolumeManager. ApplyAdaptiveProbeVolumesSettings must run first: it
 * records the pipeline settings, tears down any earlier APV state and, when the light probe mode
 * is Adaptive Probe Volumes, initializes the volume stack and the probe system. Prepare then runs
 * per camera to set the L1/L2 shader keywords, stream cells and push shader variables. The last
 * constructed manager is held in a static instance, which lets SetCustomVolumeProfile override the
 * options Prepare uses until Dispose clears it.
 */
using System.Runtime.CompilerServices;
using Drasario.Common;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public class AdaptiveProbesManager
    {
        /// <summary>
        /// Set by the constructor and cleared by Dispose; a newer manager replaces an older one,
        /// and the static members do nothing while this is null.
        /// </summary>
        static AdaptiveProbesManager _Instance = null;

        DrasarioRenderPipelineSettings _settings = null;

        /// <summary>
        /// Options from the pipeline's volume profile, read in ApplyAdaptiveProbeVolumesSettings.
        /// </summary>
        ProbeVolumesOptions _adaptiveProveVolumesOptions = null;
        VolumeProfile _customVolumeProfile = null;
        /// <summary>
        /// Options from the custom profile; when non-null, Prepare uses them instead of the
        /// pipeline options.
        /// </summary>
        ProbeVolumesOptions _customAdaptiveProveVolumesOptions = null;

        public static VolumeProfile CustomVolumeProfile
        {
            get
            {
                if(_Instance == null)
                {
                    return null;
                }

                return _Instance._customVolumeProfile;
            }
        }

        /// <summary>
        /// Ignored when no manager exists or the profile is unchanged. The cached options are
        /// cleared first, so a null profile, or one without ProbeVolumesOptions, makes Prepare fall
        /// back to the pipeline profile's options.
        /// </summary>
        public static void SetCustomVolumeProfile(VolumeProfile profile)
        {
            if(_Instance != null && profile != _Instance._customVolumeProfile)
            {
                _Instance._customVolumeProfile = profile;
                _Instance._customAdaptiveProveVolumesOptions = null;

                if(profile != null)
                {
                    profile.TryGet<ProbeVolumesOptions>(out _Instance._customAdaptiveProveVolumesOptions);
                }
            }
        }

        public AdaptiveProbesManager()
        {
            _Instance = this;
        }

        /// <summary>
        /// Releases APV state only if it was initialized, so without a prior Apply call this just
        /// clears the instance.
        /// </summary>
        public void Dispose()
        {
           if(ProbeReferenceVolume.instance.isInitialized)
           {
                ProbeReferenceVolume.instance.Cleanup();
                VolumeManager.instance.Deinitialize();
           }

            _Instance = null;
        }

        public void ApplyAdaptiveProbeVolumesSettings(DrasarioRenderPipelineAsset renderPipelineAsset)
        {
            _settings = GraphicsSettings.GetRenderPipelineSettings<DrasarioRenderPipelineSettings>();

            // Tearing down existing state first lets this run again after the settings change,
            // without initializing twice.
            if(ProbeReferenceVolume.instance.isInitialized)
            {
                ProbeReferenceVolume.instance.Cleanup();
                VolumeManager.instance.Deinitialize();
            }

            bool enableAPV = _settings != null && _settings.LightProbe == DrasarioRenderPipelineSettings.LightProbeMode.AdaptiveProbeVolumes;
            
            SupportedRenderingFeatures.active.overridesLightProbeSystem = enableAPV;
            SupportedRenderingFeatures.active.skyOcclusion = enableAPV;

            if(enableAPV)
            {
                _adaptiveProveVolumesOptions = null;
                // A missing profile or missing ProbeVolumesOptions is only logged; initialization
                // continues with null options.
                if(_settings.VolumeProfile == null || !_settings.VolumeProfile.TryGet<ProbeVolumesOptions>(out _adaptiveProveVolumesOptions))
                {
                    IDrasarioLogger.LogError<GraphicsLogTag>(GetType().Name, $"Using Adaptive Probe Volumes require to setup a Volume Profile.");
                }

                VolumeManager.instance.Initialize(_settings.VolumeProfile);
                
                var phParameters = new ProbeVolumeSystemParameters();
                phParameters.memoryBudget = _settings.AdaptiveProbeVolumes.memoryBudget;
                phParameters.blendingMemoryBudget = _settings.AdaptiveProbeVolumes.blendingMemoryBudget;
                phParameters.shBands = _settings.AdaptiveProbeVolumes.sphericalHarmonicsBands;
                phParameters.supportScenarios = _settings.AdaptiveProbeVolumes.enableMultipleBakes;
                phParameters.supportScenarioBlending = _settings.AdaptiveProbeVolumes.enableBlending;
                phParameters.supportDiskStreaming = _settings.AdaptiveProbeVolumes.enableDiskStreaming;
                phParameters.supportGPUStreaming = _settings.AdaptiveProbeVolumes.enableGPUStreaming;
                phParameters.sceneData = renderPipelineAsset.globalSettings.GetOrCreateAPVSceneData();

                ProbeReferenceVolume.instance.Initialize(in phParameters);
            }
        }

        public void Prepare(CommandBuffer cmdBuffer, Camera camera, DrasarioSRPCamera srpCamera)
        {
            // Per-camera gate: APV also needs a non-UI camera and an active baking set; otherwise
            // both keywords are turned off below.
            bool enableAPV = _settings != null && _settings.LightProbe == DrasarioRenderPipelineSettings.LightProbeMode.AdaptiveProbeVolumes && !GraphicsHelper.IsUICamera(camera) && ProbeReferenceVolume.instance.currentBakingSet != null;

            // At most one keyword is enabled, matching the configured band count. Setting both on
            // every call clears whichever one a previous camera left on.
            cmdBuffer.SetKeyword(Keywords.AdaptiveProbeVolumesSHL1, enableAPV && _settings.AdaptiveProbeVolumes.sphericalHarmonicsBands == ProbeVolumeSHBands.SphericalHarmonicsL1);
            cmdBuffer.SetKeyword(Keywords.AdaptiveProbeVolumesSHL2, enableAPV && _settings.AdaptiveProbeVolumes.sphericalHarmonicsBands == ProbeVolumeSHBands.SphericalHarmonicsL2);
            
            if(enableAPV)
            {
                ProbeReferenceVolume.instance.PerformPendingOperations();

                // Reflection and preview cameras use what is already resident: they neither drive
                // cell streaming nor draw debug output.
                if (camera.cameraType != CameraType.Reflection && camera.cameraType != CameraType.Preview)
                {
                    ProbeReferenceVolume.instance.UpdateCellStreaming(cmdBuffer, camera);
                }

                ProbeReferenceVolume.instance.BindAPVRuntimeResources(cmdBuffer, true);

                var options =  _customAdaptiveProveVolumesOptions != null ? _customAdaptiveProveVolumesOptions : _adaptiveProveVolumesOptions;
                ProbeReferenceVolume.instance.UpdateShaderVariablesProbeVolumes(cmdBuffer, options, srpCamera.TAAFrameIndex, false);

                if (camera.cameraType != CameraType.Reflection && camera.cameraType != CameraType.Preview)
                {
                    ProbeReferenceVolume.instance.RenderDebug(camera, options, Texture2D.whiteTexture);
                }
            }
        }

        private static class Keywords
        {
            public static readonly GlobalKeyword AdaptiveProbeVolumesSHL1 = GlobalKeyword.Create("PROBE_VOLUMES_L1");
            public static readonly GlobalKeyword AdaptiveProbeVolumesSHL2 = GlobalKeyword.Create("PROBE_VOLUMES_L2");
        }
    }
}

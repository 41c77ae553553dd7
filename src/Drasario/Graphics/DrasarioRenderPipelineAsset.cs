/*
 * Serialized asset that configures the Drasario scriptable render pipeline. Unity calls
 * CreatePipeline to build a DrasarioRenderPipeline that receives this asset. The default material
 * and shader overrides fall back to the base pipeline asset when their fields are unassigned. The
 * toggles, scales and framegraph references are public fields read elsewhere, and
 * GetGlobalShaderDefine turns the two scales into shader defines. Probe volume support is not
 * stored here but is read on every access from the DrasarioRenderPipelineSettings registered in
 * GraphicsSettings.
 */
using Drasario.Graphics.Quality;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    [CreateAssetMenu(fileName = "DrasarioRenderPipeline", menuName = "Drasario/Graphics/SRP/DrasarioRenderPipeline", order = 0)]
    public class DrasarioRenderPipelineAsset : RenderPipelineAsset<DrasarioRenderPipeline>, IProbeVolumeEnabledRenderPipeline
    {
        [SerializeField]
        private Material _defaultUIMaterial;

        [SerializeField]
        private Material _defaultMaterial;

        [SerializeField]
        private Shader _defaultShader;

        [SerializeField]
        private Material _defaultUnityTerrainMaterial;

        /// <summary>
        /// Searched by FindComputeShader using each shader's object name.
        /// </summary>
        [SerializeField]
        private ComputeShader[] _embeddedComputeShaders;

        [SerializeField]
        public bool enableSRPBatcher = true;

        [SerializeField]
        public bool enableLightColorTemperature = true;

        [SerializeField]
        public bool enableLightLinearIntensity = true;

        [SerializeField]
        public GraphicsQualitySettings qualitySettings;

        [SerializeField]
        public DrasarioRenderPipelineSettingsContainer globalSettings;

        /// <summary>
        /// Flags value; the default sets only the roughness bit, so IsMetalnessDecalBlendAffected
        /// and IsAODecalBlendAffected return false until more bits are set.
        /// </summary>
        [SerializeField]
        public DecalBlendMode decalBlendMode = DecalBlendMode.AffectRoughness;

        [SerializeField]
        public GraphicsShaderProperties shaderProperties;

        [SerializeField]
        public float worldScale = 1.0f;

        [SerializeField]
        public float indirectRadianceScale = 1.0f;

        [SerializeField]
        public bool enableDynamicBatching;

        [SerializeField]
        public bool enableShaderQuality;

        [SerializeField]
        public bool enableTexturesQuality;

        [SerializeField]
        public bool enableProfiling;

        [SerializeField]
        public bool enableRayTracing;

        [SerializeField]
        public bool enableUICompositer;

        [SerializeField]
        public bool enableHDROverlay;

        [SerializeField]
        public Framegraph previewFramegraph;

        [SerializeField]
        public Framegraph uiFramegraph;

        [SerializeField]
        public ComputeShader debugRenderTextureShader;

        [SerializeField]
        public Shader debugBlendShader;

        [SerializeField]
        public Shader xrOcclusionMeshShader;

        [SerializeField]
        public Shader xrMirrorViewShader;

        [SerializeField]
        public Framegraph xrOverlayUIFramegraph;

        /// <summary>
        /// Builds a fresh array of two float defines on every call, one for each scale field of the
        /// given asset; with the default field values both defines carry 1.0.
        /// </summary>
        public static GraphicsShaderDefine[] GetGlobalShaderDefine(DrasarioRenderPipelineAsset asset)
        {
            return new GraphicsShaderDefine[]
            {
                new()
                {
                    type = GraphicsShaderDefineType.Float,
                    define = "DRASARIO_INDIRECT_RADIANCE_SCALE",
                    floatValue = asset.indirectRadianceScale,
                },
                new()
                {
                    type = GraphicsShaderDefineType.Float,
                    define = "DRASARIO_WORLD_SCALE",
                    floatValue = asset.worldScale,
                },
            };
        }

        /// <summary>
        /// Each override returns the serialized object when it is assigned and otherwise the base
        /// RenderPipelineAsset value. The three Autodesk Interactive shaders below have no fields
        /// of their own and all reuse _defaultShader.
        /// </summary>
        public override Material defaultMaterial => _defaultMaterial != null ? _defaultMaterial : base.defaultMaterial;
        public override Shader defaultShader => _defaultShader != null ? _defaultShader : base.defaultShader;
        public override Material defaultUIMaterial => _defaultUIMaterial != null ? _defaultUIMaterial : base.defaultUIMaterial;
        public override Material defaultTerrainMaterial => _defaultUnityTerrainMaterial != null ? _defaultUnityTerrainMaterial : base.defaultTerrainMaterial;
        public override Shader autodeskInteractiveShader => _defaultShader != null ? _defaultShader : base.autodeskInteractiveShader;
        public override Shader autodeskInteractiveTransparentShader => _defaultShader != null ? _defaultShader : base.autodeskInteractiveTransparentShader;
        public override Shader autodeskInteractiveMaskedShader => _defaultShader != null ? _defaultShader : base.autodeskInteractiveMaskedShader;


        /// <summary>
        /// Unity calls this to instantiate the pipeline, and passing this gives the pipeline access
        /// to every field above.
        /// </summary>
        protected override RenderPipeline CreatePipeline()
        {
            return new DrasarioRenderPipeline(this);
        }

        public bool IsRayTracingEnabledAndSupported()
        {
            // Requires both the serialized toggle and device support, so enabling the toggle on
            // hardware without ray tracing still returns false.
            return enableRayTracing && SystemInfo.supportsRayTracing;
        }

        public bool IsRoughnessDecalBlendAffected()
        {
            // Each of the three checks masks one bit and tests for a nonzero result. For example,
            // AffectRoughness | AffectAO (value 5) makes roughness and AO true and metalness
            // false. Everything (~0) sets every bit, so all three checks are true.
            return (decalBlendMode & DecalBlendMode.AffectRoughness) > 0;
        }

        public bool IsMetalnessDecalBlendAffected()
        {
            return (decalBlendMode & DecalBlendMode.AffectMetalness) > 0;
        }

        public bool IsAODecalBlendAffected()
        {
            return (decalBlendMode & DecalBlendMode.AffectAO) > 0;
        }

        protected override void EnsureGlobalSettings()
        {
            base.EnsureGlobalSettings();
        }

        public bool supportProbeVolume
        {
            get
            {
                // Resolved through GraphicsSettings on each read rather than cached, so a change
                // to the light probe mode applies at once; a missing settings entry counts as
                // unsupported.
                DrasarioRenderPipelineSettings probeVolumeSettings = GraphicsSettings.GetRenderPipelineSettings<DrasarioRenderPipelineSettings>();
                return probeVolumeSettings != null && probeVolumeSettings.LightProbe == DrasarioRenderPipelineSettings.LightProbeMode.AdaptiveProbeVolumes;
            }
        }

        public ProbeVolumeSHBands maxSHBands
        {
            get
            {
                DrasarioRenderPipelineSettings probeVolumeSettings = GraphicsSettings.GetRenderPipelineSettings<DrasarioRenderPipelineSettings>();
                if (probeVolumeSettings != null && probeVolumeSettings.LightProbe == DrasarioRenderPipelineSettings.LightProbeMode.AdaptiveProbeVolumes)
                {
                    return probeVolumeSettings.AdaptiveProbeVolumes.sphericalHarmonicsBands;
                }
                // Fallback used when no settings entry is registered or the mode is not
                // AdaptiveProbeVolumes.
                return ProbeVolumeSHBands.SphericalHarmonicsL1;
            }
        }
        public ComputeShader FindComputeShader(string name)
        {
            // Linear scan that returns the first entry whose name matches exactly, with case
            // sensitivity, or null when none does.
            foreach (var embeddedComputeShader in _embeddedComputeShaders)
            {
                if (embeddedComputeShader.name == name)
                {
                    return embeddedComputeShader;
                }
            }
            return null;
        }

        /// <summary>
        /// Always null; scene data for probe volumes is held by
        /// DrasarioRenderPipelineSettingsContainer.GetOrCreateAPVSceneData instead.
        /// </summary>
        public ProbeVolumeSceneData probeVolumeSceneData
        {
            get { return null; }
        }


        [System.Flags]
        public enum DecalBlendMode
        {
            None = 0,
            AffectRoughness = 1 << 0,
            AffectMetalness = 1 << 1,
            AffectAO = 1 << 2,
            /// <summary>
            /// ~0 sets all bits, including bits beyond the three defined flags.
            /// </summary>
            Everything = ~0
        }
    }
}

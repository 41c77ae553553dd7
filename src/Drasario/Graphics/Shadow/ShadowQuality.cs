/*
 * Shadow quality asset, created from the asset menu. It holds global switches (enable,
 * screen-space shadows, ray-traced directional shadows, filtering, composition mode) plus detailed
 * settings for directional cascades and spot light shadow atlases. The shadow manager reads the
 * global switches and the directional contact shadow settings directly, and passes the whole asset
 * to its renderers on each quality change.
 */
using Drasario.Graphics.Quality;
using UnityEngine;

namespace Drasario.Graphics.Shadow
{
    [CreateAssetMenu(fileName = "ShadowQuality", menuName = "Drasario/Graphics/SRP/Quality/ShadowQuality", order = 1)]
    public class ShadowQuality : Common.Quality.Quality
    {
        /// <summary>
        /// ShadowRenderer.GetShadowRenderTextureDescriptor maps these to D16_UNorm, D24_UNorm and
        /// D32_SFloat, treating any other value as 16 bits.
        /// </summary>
        public enum DepthBufferFormat
        {
            Depth16Bits = 0,
            Depth24Bits,
            Depth32Bits
        }

        /// <summary>
        /// Settings for the main directional light's shadow cascades. enableContactShadows and
        /// contactShadowsQuality are read directly by the shadow manager.
        /// </summary>
        [System.Serializable]
        public struct DirectionalLightShadowSettings
        {
            public bool enabled;
            public bool useUnityCulling;
            public bool enableContactShadows;
            public ContactShadowQuality contactShadowsQuality;
            public DepthBufferFormat depthBufferFormat;
            public int cascadeResolution;
            public float shadowDistanceInMeter;
            public bool shadowFade;
            [Range(0f, 1f)]
            public float shadowFadeRatio;
            public Vector4 cascadesBlendBorders;
            public Vector4 cascadesNormalBias;
            public float hwDepthBias;
            public float hwSlopeBias;
            public ShadowLayout cascadesLayout;
            public bool automaticCascadeSize;
            [Range(0f, 1f)]
            public float automaticCascadeLambda;
            public Vector3 cascadesSize; // Not used in the shader, used to compute the size if the mode is manual
            public Vector4 nearPlaneOffset;
            public float filteringSize;
        }

        /// <summary>
        /// Settings for spot light shadows, which share one atlas split into square slots.
        /// </summary>
        [System.Serializable]
        public struct SpotlightShadowSettings
        {
            public bool enabled;

            public DepthBufferFormat depthBufferFormat;
            public int atlasResolution;
            public int slotResolution;
            public Vector3 lodRatios;
            public int maximumPerFrame;
            public PunctualShadowsHeuristic heuristic;
            public bool shadowCaching;

            public float normalBias;
            public float hwDepthBias;
            public float hwSlopeBias;

            /// <summary>
            /// Slots along one side of the atlas, found by integer division. The defaults 4096 /
            /// 512 give 8, while a slotResolution of 512 in an atlas of 1000 would give 1. A
            /// slotResolution of 0 throws DivideByZeroException.
            /// </summary>
            public int Split => atlasResolution / slotResolution;
        }

        /// <summary>
        /// Passed to the contact shadow renderer as its quality level.
        /// </summary>
        public enum ContactShadowQuality
        {
            Low = 0,
            Medium,
            High
        }

        /// <summary>
        /// Weights, each limited to 0 to 1 in the inspector, for the punctual shadows heuristic.
        /// </summary>
        [System.Serializable]
        public struct PunctualShadowsHeuristic
        {
            [Range(0f, 1f)]
            public float distance;
            [Range(0f, 1f)]
            public float age;
            [Range(0f, 1f)]
            public float dynamism;
        }

        [SerializeField]
        private bool _enabled = true;
        public bool Enabled => _enabled;

        /// <summary>
        /// A public field read directly by the shadow manager. Turning it off also skips validation
        /// of the screen-space compute kernel.
        /// </summary>
        [SerializeField]
        public bool useScreenSpaceShadow = true;

        [SerializeField]
        private float _globalShadowDistance = 300f;
        public float GlobalShadowDistance => _globalShadowDistance;

        /// <summary>
        /// Only takes effect when the pipeline asset also reports ray tracing as enabled and
        /// supported.
        /// </summary>
        [SerializeField]
        private bool _rayTracedShadows = false;
        public bool RayTracedDirectionalLightShadows => _rayTracedShadows;

        /// <summary>
        /// Filtering the manager enables around the screen-space shadow dispatch and disables right
        /// after it.
        /// </summary>
        [SerializeField]
        private ShadowMapFiltering _screenSpaceShadowsFiltering = ShadowMapFiltering.BlueNoise;
        public ShadowMapFiltering ScreenSpaceShadowsFiltering => _screenSpaceShadowsFiltering;

        /// <summary>
        /// Read by shaders through drasarioGlobal_ShadowCompositionMode as an int, so keep these
        /// values stable.
        /// </summary>
        public enum ShadowCompositionMode
        {
            Blend = 0,
            Min,
        }
        [SerializeField] private ShadowCompositionMode _compositionMode = ShadowCompositionMode.Blend;
        public ShadowCompositionMode CompositionMode => _compositionMode;

        /// <summary>
        /// Directional defaults: four cascades at 1024, a 250 m shadow distance, automatic cascade
        /// sizing with lambda 0.2, and contact shadows off.
        /// </summary>
        [Space(20)]
        [SerializeField]
        private DirectionalLightShadowSettings _directionalLightShadowSettings = new DirectionalLightShadowSettings
        {
            enabled = true,
            useUnityCulling = false,
            enableContactShadows = false,
            contactShadowsQuality = ContactShadowQuality.Medium,
            depthBufferFormat = DepthBufferFormat.Depth24Bits,
            cascadeResolution = 1024,
            shadowDistanceInMeter = 250.0f,
            shadowFade = true,
            shadowFadeRatio = 0.9f,
            cascadesNormalBias = new Vector4(0.015f, 0.015f, 0.015f, 0.015f),
            cascadesBlendBorders = new Vector4(0.2f, 0.2f, 0.2f, 0.2f),
            hwDepthBias = 1.0f,
            hwSlopeBias = 3.0f,
            cascadesLayout = ShadowLayout.FourCascades,
            automaticCascadeSize = true,
            automaticCascadeLambda = 0.2f,
            cascadesSize = new Vector3(0.05f, 0.2f, 0.5f),
            nearPlaneOffset = new Vector4(500.0f, 500.0f, 500.0f, 500.0f),
            filteringSize = 2.0f
        };
        public DirectionalLightShadowSettings DirectionalShadowSettings => _directionalLightShadowSettings;

        /// <summary>
        /// Spot defaults: a 4096 atlas with 512 slots (a split of 8), maximumPerFrame 32, 16-bit
        /// depth, and all heuristic weights at 1.
        /// </summary>
        [Space(20)]
        [SerializeField]
        private SpotlightShadowSettings _spotlightShadowSettings = new SpotlightShadowSettings
        {
            enabled = true,

            depthBufferFormat = DepthBufferFormat.Depth16Bits,
            atlasResolution = 4096,
            slotResolution = 512,
            lodRatios = new Vector3(0.75f, 0.5f, 0.2f),
            maximumPerFrame = 32,
            heuristic = new PunctualShadowsHeuristic
            {
                distance = 1.0f,
                age = 1.0f,
                dynamism = 1.0f
            },

            normalBias = 0.2f,
            hwDepthBias = 1.0f,
            hwSlopeBias = 3.0f
        };
        public SpotlightShadowSettings SpotShadowSettings => _spotlightShadowSettings;
    }
}

/*
 * Declares shader property IDs and global keywords shared by the reflection passes, plus the
 * serializable quality structs that HQReflectionsQuality stores, each with a Default preset.
 */
using Drasario.Graphics.Denoisers;
using UnityEngine;

namespace Drasario.Graphics.Reflections
{
    /// <summary>
    /// Serves only as a container for nested static classes; each class resolves its IDs and
    /// keywords once on first use.
    /// </summary>
    public struct Globals
    {
        public static class Uniforms
        {
            public static readonly int GlobalReflectionsProperty = Shader.PropertyToID("drasario_GlobalReflectionsTexture");
            public static readonly int GlobalReflectionsTransparentValidityProperty = Shader.PropertyToID("drasario_GlobalReflectionsTransparentValidityTexture");

            public static readonly int RaysBufferProperty = Shader.PropertyToID("_RaysTexture");

            public static readonly int BaseColorRTProperty = Shader.PropertyToID("_BaseColorRT");
            public static readonly int MaterialRTProperty = Shader.PropertyToID("_MaterialRT");
            public static readonly int CustomDataRTProperty = Shader.PropertyToID("_CustomDataRT");
            public static readonly int MotionRTProperty = Shader.PropertyToID("_MotionRT");
        }

        public static class Keywords
        {
            /// <summary>
            /// HQReflectionsModule enables ReflectionsEnabled only after a successful denoise.
            /// </summary>
            public static readonly UnityEngine.Rendering.GlobalKeyword ReflectionsEnabled = UnityEngine.Rendering.GlobalKeyword.Create("DRASARIO_REFLECTIONS_ENABLED");
            public static readonly UnityEngine.Rendering.GlobalKeyword ReflectionsTransparentEnabled = UnityEngine.Rendering.GlobalKeyword.Create("DRASARIO_REFLECTIONS_TRANSPARENT_ENABLED");
        }
    }

    [System.Serializable]
    public struct RaytracedReflectionsQuality
    {
        /// <summary>
        /// At run time both flags also need pipeline ray-tracing support and an acceleration
        /// structure input; by default reflections are ray traced and shadows are not.
        /// </summary>
        [SerializeField] public bool enabled;
        [SerializeField] public bool raytracedShadows;

        public static RaytracedReflectionsQuality Default
        {
            get {
                return new RaytracedReflectionsQuality()
                {
                    enabled = true,
                    raytracedShadows = false
                };
            }
        }
    }

    [System.Serializable]
    public struct ReflectionsQuality
    {
        /// <summary>
        /// Values equal the matching RenderTextureFormat members, which lets the module cast format
        /// straight to RenderTextureFormat.
        /// </summary>
        public enum ReflectionFormat
        {
            RGB111110Float = (int)UnityEngine.RenderTextureFormat.RGB111110Float,
            ARGBHalf = (int)UnityEngine.RenderTextureFormat.ARGBHalf,
            ARGBFloat = (int)UnityEngine.RenderTextureFormat.ARGBFloat,
        }

        /// <summary>
        /// The value is the divisor applied to width and height: Quarter turns 1920x1080 into
        /// 480x270.
        /// </summary>
        public enum ReflectionsResolution
        {
            Full = 1,
            Half = 2,
            Quarter = 4
        }

        [SerializeField] public ReflectionFormat format;
        [SerializeField] public ReflectionsResolution resolution;
        /// <summary>
        /// Shared by ray generation, ray marching and ray tracing; the inspector limits it to 0
        /// through 0.1.
        /// </summary>
        [SerializeField, Range(0, 0.1f)] public float depthBias;
        /// <summary>
        /// Passed as _MaximumRoughness to the SSR and ray-tracing shaders; the inspector limits it
        /// to 0 through 1.
        /// </summary>
        [SerializeField, Range(0, 1)] public float maximumRoughness;

        public static ReflectionsQuality Default
        {
            get
            {
                return new ReflectionsQuality()
                {
                    format = ReflectionFormat.ARGBHalf,
                    resolution = ReflectionsResolution.Half,
                    depthBias = 0.01f,
                    maximumRoughness = 0.5f
                };
            }
        }
    }
}

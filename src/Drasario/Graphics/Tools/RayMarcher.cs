/*
 * Sets up and records a Hi-Z ray-marching compute pass. CreateKeywords builds the quality keyword
 * objects for one compute shader, and Trace must then receive that same struct, because it reads
 * the array and turns on the variant whose index equals the quality value. Trace records
 * everything on the command buffer: keywords, texel sizes, the depth and Hi-Z textures, the tuning
 * values, then the dispatch. The shader property IDs are hashed once into static fields and reused
 * on every call.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.Tools
{
    public static class RayMarcher
    {
        /// <summary>
        /// These IDs are computed once, when the class is first used. The compute shader must
        /// declare these exact names for the values set in Trace to reach it.
        /// </summary>
        public static class Uniforms
        {
            public static readonly int HiZProperty = Shader.PropertyToID("_HiZ");
            public static readonly int HiZTexelSizeProperty = Shader.PropertyToID("_HiZTexelSize");
            public static readonly int HiZMipmapCountProperty = Shader.PropertyToID("_HiZMipmapCount");

            public static readonly int DepthBufferThicknessProperty = Shader.PropertyToID("_DepthBufferThickness");
            public static readonly int VignettingProperty = Shader.PropertyToID("_Vignetting");
            public static readonly int RayBiasProperty = Shader.PropertyToID("_RayBias");

            public static readonly int DepthTextureProperty = Shader.PropertyToID("_DepthTexture");
            public static readonly int NormalRTProperty = Shader.PropertyToID("_NormalRT");
            
            public static readonly int GBufferTexelSizeProperty = Shader.PropertyToID("_GBufferTexelSize");
            /// <summary>
            /// GBufferTexelSize comes from the full depth size and TexelSize from the downsampled
            /// one. For example, downsample 2 on 1920x1080 gives 960x540 before dynamic-resolution
            /// scaling.
            /// </summary>
            public static readonly int TexelSizeProperty = Shader.PropertyToID("_TexelSize");

            public static readonly int DownsampleProperty = Shader.PropertyToID("_Downsample");
            public static readonly int DepthBiasProperty = Shader.PropertyToID("_DepthBias");
        }

        public static class Keywords
        {
            /// <summary>
            /// Each name's position is what Trace compares against the quality value. Reordering
            /// these names therefore changes which variant each quality selects.
            /// </summary>
            public static readonly string[] Qualities = {
                "QUALITY_LOW", "QUALITY_MEDIUM", "QUALITY_HIGH", "QUALITY_VERY_HIGH"
            };
        }

        public struct LocalKeywords
        {
            /// <summary>
            /// Stays null until CreateKeywords fills it, so calling Trace with a default struct
            /// throws when it reads Length.
            /// </summary>
            public LocalKeyword[] qualities;
        }

        /// <summary>
        /// Builds one LocalKeyword per quality name, in the same order as RayMarchingQuality,
        /// because Trace matches them by index.
        /// </summary>
        public static void CreateKeywords(ref LocalKeywords localKeywords, ComputeShader computeShader)
        {
            // Replaces the whole struct, so any keywords built earlier, even for another shader,
            // are dropped.
            localKeywords = new LocalKeywords();

            int qualityCount = Keywords.Qualities.Length;
            localKeywords.qualities = new LocalKeyword[qualityCount];

            for (var i = 0; i < qualityCount; i++)
                localKeywords.qualities[i] = new LocalKeyword(computeShader, Keywords.Qualities[i]);
        }

        /// <summary>
        /// Binds depth, Hi-Z and tuning parameters, then dispatches over the downsampled
        /// resolution. downsample must be at least 1, or the division throws.
        /// </summary>
        public static void Trace(CommandBuffer cmdBuffer, ref ComputeKernel kernel, ref RayMarcherQuality raymarcherQuality,
            ref LocalKeywords localKeywords, ref RenderTextureData depthRenderTexture, ref RenderTextureData hizRenderTexture, int downsample, float depthBias)
        {
            // Exactly one quality keyword is enabled: the one whose index equals the enum value.
            int qualityCount = localKeywords.qualities.Length;
            for (int i = 0; i < qualityCount; i++)
                cmdBuffer.SetKeyword(kernel.ComputeShader, ref localKeywords.qualities[i], (int)raymarcherQuality.quality == i);

            // This one flag from the depth descriptor decides scaling for both the full and the
            // downsampled sizes below.
            var useDRS = depthRenderTexture.Descriptor.useDynamicScale;

            // Integer division truncates, e.g. 1919 / 2 = 959.
            int downscaledWidth = depthRenderTexture.Descriptor.width / downsample;
            int downscaledHeight = depthRenderTexture.Descriptor.height / downsample;

            // The sizes account for dynamic resolution scaling, so texel sizes match the region
            // actually rendered, not the full allocation.
            var gBufferSizeXY = DynamicResolutionScaler.GetDRSSize(depthRenderTexture.Descriptor.width,
                                        depthRenderTexture.Descriptor.height, useDRS);

            var downsampledSizeXY = DynamicResolutionScaler.GetDRSSize(downscaledWidth,
                                        downscaledHeight, useDRS);
            
            // The Hi-Z size is taken from its own descriptor, so its texel size can differ from
            // the depth buffer's.
            var hizBufferSizeXY = DynamicResolutionScaler.GetDRSSize(hizRenderTexture.Descriptor);

            cmdBuffer.SetComputeVectorParam(kernel.ComputeShader, Uniforms.GBufferTexelSizeProperty,
                    gBufferSizeXY.GetTextureTexelSize());

            cmdBuffer.SetComputeVectorParam(kernel.ComputeShader, Uniforms.TexelSizeProperty,
                    downsampledSizeXY.GetTextureTexelSize());
                
            // The textures are bound through the kernel, while the vectors and floats are set on
            // the compute shader as a whole.
            kernel.SetComputeTextureParam(cmdBuffer, Uniforms.DepthTextureProperty, depthRenderTexture.RenderTargetID);
            kernel.SetComputeTextureParam(cmdBuffer, Uniforms.HiZProperty, hizRenderTexture.RenderTargetID);

            cmdBuffer.SetComputeVectorParam(kernel.ComputeShader, Uniforms.HiZTexelSizeProperty,
                hizBufferSizeXY.GetTextureTexelSize());
            
            // The mip count is sent as a float, not as an int.
            cmdBuffer.SetComputeFloatParam(kernel.ComputeShader, Uniforms.HiZMipmapCountProperty,
                hizRenderTexture.Descriptor.mipCount);
            
            cmdBuffer.SetComputeFloatParam(kernel.ComputeShader, Uniforms.DepthBufferThicknessProperty,
                raymarcherQuality.depthBufferThickness);
            cmdBuffer.SetComputeFloatParam(kernel.ComputeShader, Uniforms.VignettingProperty,
                raymarcherQuality.vignetting);
            cmdBuffer.SetComputeIntParam(kernel.ComputeShader, Uniforms.DownsampleProperty, downsample);
            cmdBuffer.SetComputeFloatParam(kernel.ComputeShader, Uniforms.DepthBiasProperty, depthBias);
            // Every tuning value except depthBias comes from raymarcherQuality. depthBias is
            // supplied by the caller on each call.
            cmdBuffer.SetComputeFloatParam(kernel.ComputeShader, Uniforms.RayBiasProperty, raymarcherQuality.rayBias);
            // The dispatch is rounded up to cover every downsampled pixel, even when the size is
            // not a multiple of the thread group.
            kernel.CeilDispatch(cmdBuffer, downsampledSizeXY);
        }
    }
}

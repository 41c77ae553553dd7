/*
 * Denoises a shadow buffer on the GPU, recording a spatial compute pass followed by a temporal one
 * into a command buffer. The constructor builds both kernels from named compute shaders, and
 * IsCreated reports whether both are valid. DenoiseDirectional derives an unprojection factor from
 * the projection matrix via DecomposeProjection, which uses MvpToPlanes to pull frustum planes
 * from the matrix columns. The spatial result goes to a temporary two-channel half-float texture.
 * The temporal pass then blends it with the previous history into the target, and the target is
 * copied into the current history slot.
 */
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using static Unity.Mathematics.math;

namespace Drasario.Graphics.Denoisers
{
    /// <summary>
    /// Has no settings and no first-frame path: every DenoiseDirectional call runs both passes and
    /// reads the previous history.
    /// </summary>
    public class ShadowsDenoiser
    {
        private static readonly string Identifier = "ShadowsDenoiser";

        private static readonly string DefaultTemporalShadowDenoiserComputeShaderName =
            "ShadowDenoiser_Temporal";
        private static readonly string DefaultSpatialShadowDenoiserComputeShaderName =
            "ShadowDenoiser_Spatial";

        private static class Uniforms
        {
            public static readonly int TexelSizeProperty = Shader.PropertyToID("_TexelSize");
            public static readonly int UnprojectProperty = Shader.PropertyToID("_Unproject");
            public static readonly int SourceTextureProperty = Shader.PropertyToID("_SourceTexture");
            public static readonly int OutputTextureProperty = Shader.PropertyToID("_OutputTexture");
            public static readonly int HistoryTextureProperty = Shader.PropertyToID("_HistoryTexture");
            public static readonly int DepthTextureProperty = Shader.PropertyToID("_DepthTexture");
            public static readonly int NormalRTProperty = Shader.PropertyToID("_NormalRT");
            public static readonly int MotionRTProperty = Shader.PropertyToID("_MotionRT");
        }

        private static class RenderTextures
        {
            public static readonly int SpatialOutputRT = Shader.PropertyToID("_ShadowsDenoiser_SpatialOutputRT");
        }

        private static class Kernel
        {
            public static readonly string TemporalDenoise = "TemporalDenoise";
            public static readonly string SpatialDenoise = "SpatialDenoise";
        }

        private ComputeKernel _temporalDenoiseKernel;
        private ComputeKernel _spatialDenoiseKernel;

        public ShadowsDenoiser()
        {
            _temporalDenoiseKernel = ComputeKernel.TryCreate(
                DrasarioRenderPipeline.FindComputeShader(DefaultTemporalShadowDenoiserComputeShaderName),
                Kernel.TemporalDenoise);
            _spatialDenoiseKernel = ComputeKernel.TryCreate(
                DrasarioRenderPipeline.FindComputeShader(DefaultSpatialShadowDenoiserComputeShaderName),
                Kernel.SpatialDenoise);
        }

        public bool IsCreated()
        {
            if (!ComputeKernel.IsValid(_temporalDenoiseKernel) || !ComputeKernel.IsValid(_spatialDenoiseKernel))
            {
                return false;
            }

            return true;
        }

        public bool DenoiseDirectional(CommandBuffer cmdBuffer, Matrix4x4 projectionMatrix,
            RenderTextureData sourceRenderTexture, RenderTextureData targetRenderTexture,
            HistoryRenderTexture historyRenderTexture,
            RenderTextureData depthRenderTexture, RenderTextureData normalRenderTexture,
            RenderTextureData motionRenderTexture)
        {
            int width = sourceRenderTexture.Descriptor.width;
            int height = sourceRenderTexture.Descriptor.height;
            bool useDynamicScale = sourceRenderTexture.Descriptor.useDynamicScale;

            Vector2Int drsSize = DynamicResolutionScaler.GetDRSSize(width, height, useDynamicScale);

            cmdBuffer.BeginSample("Spatial");

            // Uses two half-precision channels whatever the source format is; enableRandomWrite
            // lets the spatial kernel write it.
            RenderTextureDescriptor spatialOutputDescriptor = new RenderTextureDescriptor(width, height,
                RenderTextureFormat.RGHalf)
            {
                enableRandomWrite = true
            };

            RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, RenderTextures.SpatialOutputRT,
                spatialOutputDescriptor, false, FilterMode.Trilinear);

            // Converts Unity's Matrix4x4 to a Mathematics float4x4, so the column accessors c0 to
            // c3 are available below.
            float4x4 proj = projectionMatrix;
            Vector4 texelSize = TextureHelper.GetTextureTexelSize(width, height);

            // Spatial denoiser
            float[] proj3;
            DecomposeProjection(proj, out proj3);
            // Only the vertical scale proj3[1] is used. For example, texelSize.w = 1080 and
            // proj3[1] = 2 give unproject = 1 / (0.5 * 1080 * 2) = 1/1080.
            float unproject = 1.0f / (0.5f * texelSize.w * proj3[1]);

            cmdBuffer.SetComputeVectorParam(_spatialDenoiseKernel.ComputeShader, Uniforms.TexelSizeProperty,
                texelSize);
            cmdBuffer.SetComputeFloatParam(_spatialDenoiseKernel.ComputeShader, Uniforms.UnprojectProperty,
                unproject);
            _spatialDenoiseKernel.SetComputeTextureParam(cmdBuffer,
                Uniforms.OutputTextureProperty, RenderTextures.SpatialOutputRT);
            _spatialDenoiseKernel.SetComputeTextureParam(cmdBuffer,
                Uniforms.SourceTextureProperty, sourceRenderTexture.RenderTargetID);
            _spatialDenoiseKernel.SetComputeTextureParam(cmdBuffer,
                Uniforms.DepthTextureProperty, depthRenderTexture.RenderTargetID);
            _spatialDenoiseKernel.SetComputeTextureParam(cmdBuffer,
                Uniforms.NormalRTProperty, normalRenderTexture.RenderTargetID);
            _spatialDenoiseKernel.CeilDispatch(cmdBuffer, drsSize);

            cmdBuffer.EndSample("Spatial");

            cmdBuffer.BeginSample("Temporal");

            // Temporal denoiser
            cmdBuffer.SetComputeVectorParam(_temporalDenoiseKernel.ComputeShader, Uniforms.TexelSizeProperty, TextureHelper.GetTextureTexelSize(width, height));
            _temporalDenoiseKernel.SetComputeTextureParam(cmdBuffer,
                Uniforms.OutputTextureProperty, targetRenderTexture.RenderTargetID);
            _temporalDenoiseKernel.SetComputeTextureParam(cmdBuffer,
                Uniforms.SourceTextureProperty, RenderTextures.SpatialOutputRT);
            // The temporal pass reads history.previous, and the copy below writes history.current,
            // so the two slots must be different textures; which one counts as previous on the
            // next frame is managed outside this method.
            _temporalDenoiseKernel.SetComputeTextureParam(cmdBuffer,
                Uniforms.HistoryTextureProperty, historyRenderTexture.previous);
            _temporalDenoiseKernel.SetComputeTextureParam(cmdBuffer,
                Uniforms.DepthTextureProperty, depthRenderTexture.RenderTargetID);
            _temporalDenoiseKernel.SetComputeTextureParam(cmdBuffer,
                Uniforms.NormalRTProperty, normalRenderTexture.RenderTargetID);
            _temporalDenoiseKernel.SetComputeTextureParam(cmdBuffer,
                Uniforms.MotionRTProperty, motionRenderTexture.RenderTargetID);
            _temporalDenoiseKernel.CeilDispatch(cmdBuffer, drsSize);


            // Released after the temporal dispatch, the last command that reads it.
            RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, RenderTextures.SpatialOutputRT);

            cmdBuffer.BeginSample("Copy to history");
            cmdBuffer.CopyTexture(targetRenderTexture.RenderTargetID,
                historyRenderTexture.current);
            cmdBuffer.EndSample("Copy to history");

            cmdBuffer.EndSample("Temporal");

            // Every call returns true.
            return true;
        }

        // Internals

        private bool MvpToPlanes(uint ucNdcDepth, float4x4 m, out float4[] pvPlane6)
        {
            // Builds six plane vectors by adding or subtracting matrix columns: c3 ± c0 for left
            // and right, c3 ± c1 for bottom and top, and c3 - c2 and c2 for the depth pair.
            // Returns whether the depth pair was swapped.
            float4x4 mx = m;

            // no need to handle depth equalization as HDRP doesn't seem to equalize the depth on OpenGL
            // Extract each plane
            float4 nnp = mx.c3 + mx.c0; // Left
            float4 pnp = mx.c3 - mx.c0; // Right
            float4 npn = mx.c3 + mx.c1; // Bottom
            float4 pnn = mx.c3 - mx.c1; // Top
            float4 pp_nn = mx.c3 - mx.c2; // Near/far
            float4 np_nn = mx.c2;

            // Normalize
            nnp *= rsqrt(dot(nnp, nnp));
            // The four side planes are scaled by the reciprocal of their full four-component
            // length, w included, not just xyz.
            pnp *= rsqrt(dot(pnp, pnp));
            npn *= rsqrt(dot(npn, npn));
            pnn *= rsqrt(dot(pnn, pnn));
            np_nn /= max(sqrt(dot(np_nn, np_nn)), float.MinValue);
            pp_nn /= max(sqrt(dot(pp_nn, pp_nn)), float.MinValue);

            // From my experiments with Unity:
            // row 2 represents the near plane in the DX case,
            // row 3 represents the near plane in the OpenGL case.
            // However near plane can map to either row 2 or row 3,
            // thus we have to figure out which row is actually
            // holding the near plane.
            bool infinite = abs(np_nn.w) > abs(pp_nn.w);

            // When c2's |w| exceeds that of c3 - c2, the depth planes trade places, so index 4
            // ends up holding the plane whose |w| is not the larger of the two.
            if (infinite)
            {
                // swap the planes.
                float4 tmp = np_nn;
                np_nn = pp_nn;
                pp_nn = tmp;
            }

            if (dot(pp_nn, pp_nn) <= float.MinValue)
            {
                pp_nn = new float4(-np_nn.x, -np_nn.y, -np_nn.z, pp_nn.w);
            }

            // Order is left, right, bottom, top, then the two depth planes; DecomposeProjection
            // reads only indices 0 to 3.
            pvPlane6 = new float4[6];
            pvPlane6[0] = nnp;
            pvPlane6[1] = pnp;
            pvPlane6[2] = npn;
            pvPlane6[3] = pnn;
            pvPlane6[4] = np_nn;
            pvPlane6[5] = pp_nn;

            return infinite;
        }

        /// <summary>
        /// Turns the side planes into frustum extents. pfProject3[0] = |2/(right-left)|, [1] =
        /// |2/(top-bottom)|, and [2] is 1 for orthographic or 0 otherwise.
        /// </summary>
        private void DecomposeProjection(float4x4 proj, out float[] pfProject3)
        {
            float4[] planes;
            MvpToPlanes(0, proj, out planes);

            // Orthographic only when the bottom-right element is exactly 1; a perspective matrix
            // holds 0 there.
            bool isOrtho = (proj.c3.w == 1.0f);
            float nl, nr, nb, nt;

            if (isOrtho) // ortho planes
            {
                // Orthographic extents come from the planes' w terms after normalization, so the
                // four-component scaling in MvpToPlanes affects these values.
                nl = -planes[0].w;
                nr = planes[1].w;
                nb = -planes[2].w;
                nt = planes[3].w;
            }
            else // perspective
            {
                // Perspective extents are ratios of two components of the same plane, so the
                // common normalization factor cancels.
                nl = planes[0].z / planes[0].x;
                nr = planes[1].z / planes[1].x;
                nb = planes[2].z / planes[2].y;
                nt = planes[3].z / planes[3].y;
            }

            // For example, nt = 0.5 and nb = -0.5 give bt = 2 / 1.0 = 2; the abs below keeps the
            // result positive if a pair comes out reversed.
            float lr = 2.0f / (nr - nl);
            float bt = 2.0f / (nt - nb);

            pfProject3 = new float[3];
            pfProject3[0] = math.abs(lr);
            pfProject3[1] = math.abs(bt);
            pfProject3[2] = isOrtho ? 1 : 0;
        }
    }
}

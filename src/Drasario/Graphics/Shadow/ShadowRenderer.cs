/*
 * Static helpers shared by the shadow renderers. They prepare and draw one shadow view described
 * by a ShadowRenderParameters value, and build the depth-only texture array descriptor used for
 * shadow maps. Drawing computes the shadow matrix, points the buffer at the view's matrices and
 * pixel rectangle, then draws Unity's casters when asked and the additional shadow renderers.
 */
using Drasario.Graphics.Quality;

using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace Drasario.Graphics.Shadow
{
    public static class ShadowRenderer
    {
        public static void PrepareShadows(ref ScriptableRenderContext context, in CullingResults cullingResults, CommandBuffer commandBuffer, in ShadowRenderParameters parameters)
        {
            ShadowUtility.PrepareAdditionalShadowRenderers(commandBuffer, parameters);
        }

        /// <summary>
        /// The result carries only the shadow matrix. Matrices and viewport are set before both
        /// draws, so Unity casters and additional renderers use the same view. The additional
        /// renderers are drawn whether or not drawUnityShadows is set.
        /// </summary>
        public static ShadowRenderResult DrawShadows(ref ScriptableRenderContext context, in CullingResults cullingResults, CommandBuffer commandBuffer, in ShadowRenderParameters parameters)
        {
            ShadowRenderResult result = new ShadowRenderResult();
            ShadowUtility.GetShadowMatrix(parameters.projectionMatrix, parameters.viewMatrix, parameters.viewport, out result.shadowMatrix);

            var shadowDrawingSettings = new ShadowDrawingSettings(cullingResults, parameters.unityLightIndex)
            {
                useRenderingLayerMaskTest = parameters.useRenderingLayerMaskTest,
                objectsFilter = parameters.objectFilter,
                splitData = parameters.splitData
            };

            commandBuffer.SetViewProjectionMatrices(parameters.viewMatrix, parameters.projectionMatrix);
            commandBuffer.SetViewport(parameters.pixelRect);
            if (parameters.drawUnityShadows)
            {
                RendererList shadowsRendererList = context.CreateShadowRendererList(ref shadowDrawingSettings);
                commandBuffer.DrawRendererList(shadowsRendererList);
            }
            ShadowUtility.DrawAdditionalShadowRenderers(commandBuffer, parameters);

            return result;
        }

        /// <summary>
        /// Builds a depth-only descriptor with no colour format as a 2D array of the given slice
        /// count, without mips. For example, 2048 by 2048 with 4 slices and Depth24Bits gives a
        /// four-layer D24_UNorm array.
        /// </summary>
        public static RenderTextureDescriptor GetShadowRenderTextureDescriptor(int width, int height, int slices = 1, ShadowQuality.DepthBufferFormat depthBufferFormat = ShadowQuality.DepthBufferFormat.Depth16Bits)
        {
            GraphicsFormat depthStencilFormat = depthBufferFormat == (ShadowQuality.DepthBufferFormat.Depth32Bits) ? GraphicsFormat.D32_SFloat :
                                                depthBufferFormat == (ShadowQuality.DepthBufferFormat.Depth24Bits) ? GraphicsFormat.D24_UNorm : GraphicsFormat.D16_UNorm;
            
            RenderTextureDescriptor descriptor = new RenderTextureDescriptor(width, height)
            {
                depthStencilFormat = depthStencilFormat,
                graphicsFormat = GraphicsFormat.None,
                dimension = TextureDimension.Tex2DArray,
                volumeDepth = slices,
                useMipMap = false,
                autoGenerateMips = false
            };

            return descriptor;
        }
    }
}

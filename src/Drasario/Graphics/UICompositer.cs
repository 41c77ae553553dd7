/*
 * Renders the overlay UI into a screen-sized temporary texture on a command buffer, optionally
 * after blurring the backbuffer into a mip chain that shaders can read globally. AllocateUITexture
 * reserves the colour target and hands out its identifier, ComposeUITexture draws the UI into it
 * with a temporary depth-stencil buffer, and ReleaseUITexture frees the colour target afterwards.
 * The blur compute created by Init is held statically and shared by every call until Release frees
 * it, so Init must run before any frame that draws the blur.
 */
using Drasario.Graphics.PostProcessing;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;

namespace Drasario.Graphics
{
    public class UICompositer
    {
        private static readonly string Identifier = "UICompositer";

        private static BlurCompute _blurCompute;

        /// <summary>
        /// The blur runs at a quarter of the screen size in each direction: a 1920x1080 screen
        /// gives a 480x270 blur texture.
        /// </summary>
        private const int BlurDownscaleFactor = 4;
        private const int BlurMaxMipCount = 5;

        private static class Uniforms
        {
            public static readonly int OverlayUITextureProperty = Shader.PropertyToID("_OverlayUITexture");
            public static readonly int OverlayUIDepthTextureProperty = Shader.PropertyToID("_OverlayUIDepthTexture");
            public static readonly int GlobalUIBlurTexProperty = Shader.PropertyToID("drasario_GlobalUIBlurTex");
        }

        public static void Init()
        {
            _blurCompute = BlurCompute.Create();
        }

        public static void Release()
        {
            BlurCompute.Release(ref _blurCompute);
        }

        public static void AllocateUITexture(out RenderTargetIdentifier uiTarget, CommandBuffer cmdBuffer)
        {
            // With HDR output the UI target uses half-float channels; otherwise it is 8-bit sRGB.
            var colorFormat = HDROutputUtility.IsHDROutputAvailableAndEnabled
                ? GraphicsFormat.R16G16B16A16_SFloat
                : GraphicsFormat.R8G8B8A8_SRGB;

            var desc = new RenderTextureDescriptor(Screen.width, Screen.height, colorFormat, 0);

            // The texture is reached through its property ID, which is what uiTarget wraps, so the
            // allocation must stay alive until ReleaseUITexture is recorded.
            RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, Uniforms.OverlayUITextureProperty, desc,
                false, FilterMode.Trilinear);
            uiTarget = new RenderTargetIdentifier(Uniforms.OverlayUITextureProperty);
        }

        public static void ComposeUITexture(RenderTargetIdentifier uiTarget, RenderTargetIdentifier temporaryBackbuffer,
            ScriptableRenderContext context, Camera dummyCamera, CommandBuffer cmdBuffer)
        {
            cmdBuffer.BeginSample("UI Compositer");
            
            if (UIBlurManager.ShouldDrawUIBlur)
            {
                int uiBlurWidth = Screen.width / BlurDownscaleFactor;
                int uiBlurHeight = Screen.height / BlurDownscaleFactor;
                // Uses the smaller of the mip chain length for the blur size and BlurMaxMipCount.
                int mipCount = Mathf.Min(uiBlurWidth.GetTextureMipmapsCount(uiBlurHeight), BlurMaxMipCount);

                var colorFormat = HDROutputUtility.IsHDROutputAvailableAndEnabled
                    ? GraphicsFormat.R16G16B16A16_SFloat
                    : GraphicsFormat.R8G8B8A8_UNorm;

                // Random write is enabled for the compute blur, and automatic mip generation is
                // off because BlurCompute is given the mip count to fill.
                RenderTextureDescriptor blurredUIDesc = new RenderTextureDescriptor(uiBlurWidth, uiBlurHeight,
                    colorFormat, GraphicsFormat.None)
                {
                    useMipMap = true,
                    mipCount = mipCount,
                    autoGenerateMips = false,
                    enableRandomWrite = true
                };

                RenderTargetIdentifier uiBlurTex = new RenderTargetIdentifier(Uniforms.GlobalUIBlurTexProperty);
                RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, Uniforms.GlobalUIBlurTexProperty,
                    blurredUIDesc, false, FilterMode.Trilinear);

                // Blurs the current contents of temporaryBackbuffer into the mip chain of
                // uiBlurTex.
                BlurCompute.Execute(cmdBuffer, ref _blurCompute, uiBlurTex, temporaryBackbuffer, blurredUIDesc,
                    mipCount);
                // Published globally so shaders drawn in the UI list below can sample it; it is
                // released only after that draw has been recorded.
                cmdBuffer.SetGlobalTexture(Uniforms.GlobalUIBlurTexProperty, uiBlurTex);
            }
            
            GraphicsFormat uiDepthformat = GraphicsFormat.D16_UNorm_S8_UInt;
            // A depth-only target with 16-bit depth and 8-bit stencil and no colour, matching the
            // screen size of the UI colour target.
            RenderTextureDescriptor uiDepthRTDesc = new RenderTextureDescriptor(Screen.width, Screen.height, GraphicsFormat.None, uiDepthformat);
            RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, Uniforms.OverlayUIDepthTextureProperty,
            uiDepthRTDesc, false, FilterMode.Trilinear);

            cmdBuffer.SetRenderTarget(uiTarget, new RenderTargetIdentifier(Uniforms.OverlayUIDepthTextureProperty));
            // Colour is cleared to transparent, so the UI composites over the scene through
            // alpha. Depth and stencil are cleared as well.
            cmdBuffer.ClearRenderTarget(true, true, Color.clear);
            // The list is built from dummyCamera and recorded into cmdBuffer, so the UI is drawn
            // when that buffer executes.
            RendererList rendererList = context.CreateUIOverlayRendererList(dummyCamera);
            cmdBuffer.DrawRendererList(rendererList);
            
            // Depth is only needed while drawing, so it is released straight away; the colour
            // target stays allocated for the caller.
            RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, Uniforms.OverlayUIDepthTextureProperty);
            
            // Must take the same branch as the earlier check so the blur texture is released only
            // when it was allocated.
            if (UIBlurManager.ShouldDrawUIBlur)
            {
                RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, Uniforms.GlobalUIBlurTexProperty);
            }

            cmdBuffer.EndSample("UI Compositer");
        }

        public static void ReleaseUITexture(CommandBuffer cmdBuffer)
        {
            RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, Uniforms.OverlayUITextureProperty);
        }
    }
}

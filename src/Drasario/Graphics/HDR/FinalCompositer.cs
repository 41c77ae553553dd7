/*
 * Draws the final frame to the camera target by blitting one full-screen mesh with a lazily
 * created material that combines the scene color texture and a UI overlay texture. Each call first
 * picks shader keywords for the display's color gamut and transfer curve from HDROutputUtility. It
 * then sets global paper-white, maximum-brightness and screen-size values, binds both textures as
 * globals, and records the draw into the given command buffer. The material and its keyword
 * handles are static, built once on first use and shared by every later call. Nothing reaches the
 * GPU until the caller executes the buffer.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.HDR
{
    using Logger = Common.IDrasarioLogger;

    public class FinalCompositer
    {
        static readonly string Identifier = "FinalCompositer";

        const string DefaultShaderName = "Drasario/SRP/PostProcess/FinalOutputCompositer";
        
        /// <summary>
        /// Stays null while the shader cannot be found, so each call retries Shader.Find and logs
        /// again until it succeeds.
        /// </summary>
        static Material _colorBlitMaterial = null;
        /// <summary>
        /// Keyword handles bound to the shader the material was made from; they are filled in the
        /// same step as _colorBlitMaterial and only make sense together with it.
        /// </summary>
        static LocalKeywords _localKeywords; 
        
        public static void ComposeFinalBackbuffer(RenderTargetIdentifier temporaryBackbuffer, RenderTargetIdentifier uiTextureRTID, ScriptableRenderContext context, Camera dummyCamera, CommandBuffer cmdBuffer)
        {
            if(_colorBlitMaterial == null)
            {
                Shader shader = Shader.Find(DefaultShaderName); 

                if(shader == null)
                {
                    Logger.LogError<GraphicsLogTag>(nameof(FinalCompositer), "Impossible to find shader \"Drasario/SRP/PostProcess/FinalOutputCompositer\" !");
                    // Returning here records nothing into the buffer, so the camera target gets no
                    // composited frame from this call.
                    return;
                }

                _colorBlitMaterial = new Material(shader);
                _localKeywords = new LocalKeywords
                {
                    outputGamutRec709 = new LocalKeyword(shader, Keywords.OutputGamutRec709),
                    outputGamutRec2020 = new LocalKeyword(shader, Keywords.OutputGamutRec2020),
                    outputGamutDCIP3 = new LocalKeyword(shader, Keywords.OutputGamutDCIP3),
                    outputCurveLinear = new LocalKeyword(shader, Keywords.OutputCurveLinear),
                    outputCurveST2084 = new LocalKeyword(shader, Keywords.OutputCurveST2084),
                };
            }

            var outputGamut = HDROutputUtility.DisplayColorGamut;

            // A gamut outside the listed values, DolbyHDR for example, turns off all three gamut
            // keywords.
            cmdBuffer.SetKeyword(_colorBlitMaterial, ref _localKeywords.outputGamutRec709, outputGamut == ColorGamut.sRGB || outputGamut == ColorGamut.Rec709);
            cmdBuffer.SetKeyword(_colorBlitMaterial, ref _localKeywords.outputGamutRec2020, outputGamut == ColorGamut.HDR10 || outputGamut == ColorGamut.Rec2020);
            cmdBuffer.SetKeyword(_colorBlitMaterial, ref _localKeywords.outputGamutDCIP3, outputGamut == ColorGamut.DisplayP3);

            // DolbyHDR counts as HDR here, but DisplayP3 and Rec2020 do not. Linear and ST2084
            // are always set as a pair, so exactly one curve keyword is active.
            var needHDROutput = outputGamut == ColorGamut.HDR10 || outputGamut == ColorGamut.DolbyHDR;
            cmdBuffer.SetKeyword(_colorBlitMaterial, ref _localKeywords.outputCurveLinear, !needHDROutput);
            cmdBuffer.SetKeyword(_colorBlitMaterial, ref _localKeywords.outputCurveST2084, needHDROutput);

            // If HDR output is enabled then we use PaperWhite to adujst the sublighting
            float paperWhite = 100;
            // This test is independent of the gamut check above, so the curve keyword and the
            // paper-white value come from different sources; when HDR output is not both available
            // and enabled, paper white stays at 100.
            if(HDROutputUtility.IsHDROutputAvailableAndEnabled)
            {
                paperWhite = HDROutputUtility.PaperWhiteValue; 
            }

            cmdBuffer.SetGlobalFloat(Uniforms.PaperWhiteProperty, paperWhite);
            cmdBuffer.SetGlobalFloat(Uniforms.DisplayMaximumBrightnessProperty, HDROutputUtility.DisplayMaxBrightness);

            // Uses the window size, not the size of either input texture.
            cmdBuffer.SetGlobalVector(Uniforms.ScreenDimensionsProperty, new Vector2(Screen.width, Screen.height));

            //:;:: Apply the final Composition
            cmdBuffer.SetGlobalTexture(Uniforms.ColorTextureProperty, temporaryBackbuffer);

            
            //:;:: Compose the Overlay texture
            cmdBuffer.SetGlobalTexture(Uniforms.OverlayUITextureProperty, uiTextureRTID);

            // The globals above must be set before this draw is recorded, because the command
            // buffer replays commands in order; the full-screen viewport and disabled scissor let
            // the draw cover the whole target.
            cmdBuffer.SetRenderTarget(new RenderTargetIdentifier(BuiltinRenderTextureType.CameraTarget));
            cmdBuffer.SetViewport(new Rect(0, 0, Screen.width, Screen.height));
            cmdBuffer.DisableScissorRect();
            // Draws with an identity matrix, submesh 0 and shader pass 0, so the mesh's own vertex
            // positions decide the area covered.
            cmdBuffer.DrawMesh(GraphicsHelper.GetBlitMesh(true), Matrix4x4.identity, _colorBlitMaterial, 0, 0);
        }

        /// <summary>
        /// Property IDs are hashed once in the static initializer rather than on every call.
        /// </summary>
        static class Uniforms
        {
            public static readonly int DepthTextureProperty = Shader.PropertyToID("_DepthTexture");
            public static readonly int ColorTextureProperty = Shader.PropertyToID("_SourceTexture");
            public static readonly int OverlayUITextureProperty = Shader.PropertyToID("_OverlayUITexture");
            public static readonly int OverlayUIDepthTextureProperty = Shader.PropertyToID("_OverlayUIDepthTexture");
            public static readonly int ScreenDimensionsProperty = Shader.PropertyToID("_ScreenDimensions");
            public static readonly int PaperWhiteProperty = Shader.PropertyToID("_PaperWhite");
            public static readonly int DisplayMaximumBrightnessProperty = Shader.PropertyToID("drasario_GlobalDisplayMaximumBrightness");
        }

        private static class Keywords
        {
            public static readonly string OutputGamutRec709 = "OUTPUT_GAMUT_REC709";
            public static readonly string OutputGamutRec2020 = "OUTPUT_GAMUT_REC2020";
            public static readonly string OutputGamutDCIP3 = "OUTPUT_GAMUT_DCIP3";
            public static readonly string OutputCurveLinear = "OUTPUT_CURVE_LINEAR";
            public static readonly string OutputCurveST2084 = "OUTPUT_CURVE_ST2084";
        }

        /// <summary>
        /// Held in a static field; its fields are passed by ref to SetKeyword, so the stored
        /// handles themselves are used rather than copies.
        /// </summary>
        private struct LocalKeywords
        {
            public LocalKeyword outputGamutRec709;
            public LocalKeyword outputGamutRec2020;
            public LocalKeyword outputGamutDCIP3;
            public LocalKeyword outputCurveLinear;
            public LocalKeyword outputCurveST2084;
        }
    }
}

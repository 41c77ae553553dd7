/*
 * Self-typed GraphicsModuleDebugger subclass exposing a single marker string nested under
 * PostProcessing.
 */
namespace Drasario.Graphics
{
    public class BackgroundBlurPostProcessDebugger : GraphicsModuleDebugger<BackgroundBlurPostProcessDebugger>
    {
        public static readonly string MarkerName = "PostProcessing/Background Blur";
    }
}

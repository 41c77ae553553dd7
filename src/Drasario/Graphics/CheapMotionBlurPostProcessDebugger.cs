/*
 * Self-typed GraphicsModuleDebugger subclass exposing a single marker string nested under
 * PostProcessing.
 */
namespace Drasario.Graphics
{
    public class CheapMotionBlurPostProcessDebugger : GraphicsModuleDebugger<CheapMotionBlurPostProcessDebugger>
    {
        public static readonly string MarkerName = "PostProcessing/Cheap Motion Blur";
    }
}

/*
 * Self-typed GraphicsModuleDebugger subclass with one marker string under PostProcessing.
 */
namespace Drasario.Graphics
{
    public class MotionBlurPostProcessDebugger : GraphicsModuleDebugger<MotionBlurPostProcessDebugger>
    {
        public static readonly string MarkerName = "PostProcessing/Motion Blur";
    }
}

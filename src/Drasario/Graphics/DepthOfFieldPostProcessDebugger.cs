/*
 * Self-typed GraphicsModuleDebugger subclass exposing a single marker string nested under
 * PostProcessing.
 */
namespace Drasario.Graphics
{
    public class DepthOfFieldPostProcessDebugger : GraphicsModuleDebugger<DepthOfFieldPostProcessDebugger>
    {
        public static readonly string MarkerName = "PostProcessing/Depth Of Field";
    }
}

/*
 * Self-typed GraphicsModuleDebugger subclass with one marker string under PostProcessing.
 */
namespace Drasario.Graphics
{
    public class LensFlarePostProcessDebugger : GraphicsModuleDebugger<LensFlarePostProcessDebugger>
    {
        public static readonly string MarkerName = "PostProcessing/Lens Flare";
    }
}

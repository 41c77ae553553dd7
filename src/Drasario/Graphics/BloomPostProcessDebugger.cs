/*
 * Self-typed GraphicsModuleDebugger subclass with one marker string under PostProcessing.
 */
namespace Drasario.Graphics
{
    public class BloomPostProcessDebugger : GraphicsModuleDebugger<BloomPostProcessDebugger>
    {
        public static readonly string MarkerName = "PostProcessing/Bloom";
    }
}

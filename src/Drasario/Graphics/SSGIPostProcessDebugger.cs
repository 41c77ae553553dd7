/*
 * Self-typed GraphicsModuleDebugger subclass with one marker string under PostProcessing.
 */
namespace Drasario.Graphics
{
    public class SSGIPostProcessDebugger : GraphicsModuleDebugger<SSGIPostProcessDebugger>
    {
        public static readonly string MarkerName = "PostProcessing/SSGI";
    }
}

/*
 * Self-typed GraphicsModuleDebugger subclass with one marker string under PostProcessing.
 */
namespace Drasario.Graphics
{
    public class OutlinePostProcessDebugger : GraphicsModuleDebugger<OutlinePostProcessDebugger>
    {
        public static readonly string MarkerName = "PostProcessing/Outline";
    }
}

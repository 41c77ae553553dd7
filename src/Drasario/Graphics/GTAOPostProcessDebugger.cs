/*
 * Self-typed GraphicsModuleDebugger subclass with one marker string under PostProcessing.
 */
namespace Drasario.Graphics
{
    public class GTAOPostProcessDebugger : GraphicsModuleDebugger<GTAOPostProcessDebugger>
    {
        public static readonly string MarkerName = "PostProcessing/GTAO";
    }
}

/*
 * Self-typed GraphicsModuleDebugger subclass with one slash-nested marker string under
 * PostProcessing.
 */
namespace Drasario.Graphics
{
    public class AutoExposureDebugger : GraphicsModuleDebugger<AutoExposureDebugger>
    {
        public static readonly string MarkerName = "PostProcessing/Auto Exposure";
    }
}

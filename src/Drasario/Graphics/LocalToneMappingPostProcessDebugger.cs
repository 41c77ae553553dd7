/*
 * Self-typed GraphicsModuleDebugger subclass exposing a single marker string nested under
 * PostProcessing.
 */
namespace Drasario.Graphics
{
    public class LocalToneMappingPostProcessDebugger : GraphicsModuleDebugger<LocalToneMappingPostProcessDebugger>
    {
        public static readonly string MarkerName = "PostProcessing/Local Tone Mapping";
    }
}

/*
 * Self-typed GraphicsModuleDebugger subclass with two PostProcessing marker strings; the second
 * repeats the first path with Transparent appended.
 */
namespace Drasario.Graphics
{
    public class CheapReflectionsPostProcessDebugger : GraphicsModuleDebugger<CheapReflectionsPostProcessDebugger>
    {
        public static readonly string MarkerName = "PostProcessing/Cheap Reflections";
        public static readonly string TransparentMarkerName = "PostProcessing/Cheap Reflections Transparent";
    }
}

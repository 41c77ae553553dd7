/*
 * Self-typed GraphicsModuleDebugger subclass exposing one top-level marker string.
 */
namespace Drasario.Graphics
{
    public class DeferredRenderDebugger : GraphicsModuleDebugger<DeferredRenderDebugger>
    {
        public static readonly string MarkerName = "Deferred Render";
    }
}

/*
 * Self-typed GraphicsModuleDebugger subclass exposing one top-level marker string.
 */
namespace Drasario.Graphics
{
    public class RenderModuleDebugger : GraphicsModuleDebugger<RenderModuleDebugger>
    {
        public static readonly string MarkerName = "Render Module";
    }
}

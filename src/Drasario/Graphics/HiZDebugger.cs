/*
 * Self-typed GraphicsModuleDebugger subclass exposing one top-level marker string.
 */
namespace Drasario.Graphics
{
    public class HiZDebugger : GraphicsModuleDebugger<HiZDebugger>
    {
        public static readonly string MarkerName = "HiZ Pyramid";
    }
}

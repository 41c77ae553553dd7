/*
 * Self-typed GraphicsModuleDebugger subclass exposing one top-level marker string.
 */
namespace Drasario.Graphics
{
    public class ReflectionProbeDebugger : GraphicsModuleDebugger<ReflectionProbeDebugger>
    {
        public static readonly string MarkerName = "Reflection Probes";
    }
}

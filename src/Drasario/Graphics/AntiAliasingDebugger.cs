/*
 * Declares a self-typed GraphicsModuleDebugger subclass holding one public marker string.
 */
namespace Drasario.Graphics
{
    public class AntiAliasingDebugger : GraphicsModuleDebugger<AntiAliasingDebugger>
    {
        public static readonly string MarkerName = "AntiAliasing";
    }
}

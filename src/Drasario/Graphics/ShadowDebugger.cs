/*
 * Self-typed GraphicsModuleDebugger subclass with five marker strings under the Shadows prefix:
 * directional, punctual, contact, screen space and RT shadows.
 */
namespace Drasario.Graphics
{
    public class ShadowDebugger : GraphicsModuleDebugger<ShadowDebugger>
    {
        public static readonly string MarkerDirectionalName = "Shadows/Directional";
        public static readonly string MarkerPunctualName = "Shadows/Punctual";
        public static readonly string MarkerContactShadowsName = "Shadows/Contact";
        public static readonly string MarkerScreenSpaceShadowsName = "Shadows/Screen Space Shadows";
        public static readonly string MarkerRTShadowsName = "Shadows/RT Shadows";
    }
}

/*
 * Self-typed GraphicsModuleDebugger subclass with a root marker string and a frustum-culling
 * marker nested beneath it.
 */
namespace Drasario.Graphics
{
    public class LightDebugger : GraphicsModuleDebugger<LightDebugger>
    {
        public static readonly string MarkerName = "Update Light Buffer";
        public static readonly string MarkerFrustumCullingName = "Update Light Buffer/Frustum Culling";
    }
}

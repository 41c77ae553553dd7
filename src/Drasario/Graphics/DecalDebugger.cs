/*
 * Self-typed GraphicsModuleDebugger subclass with four marker strings sharing the Deferred Decals
 * prefix: cull, projected render, blend and manager; the field names and the string paths do not
 * match word for word.
 */
namespace Drasario.Graphics
{
    public class DecalDebugger : GraphicsModuleDebugger<DecalDebugger>
    {
        public static readonly string MarkerDecalManagerCullName = "Deferred Decals/Cull Decals";
        public static readonly string MarkerDeferredProjectedDecalRenderName = "Deferred Decals/Render Projected Decals";
        public static readonly string MarkerDeferredDecalBlendName = "Deferred Decals/Blend";
        public static readonly string MarkerManagerName = "Deferred Decals/Manager";
    }
}

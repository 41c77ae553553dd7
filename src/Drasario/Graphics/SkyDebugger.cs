/*
 * Self-typed GraphicsModuleDebugger subclass with seven marker strings. Two sit under the Sky
 * prefix; the five fields named with Local use the separate Aerial Perspective and Clouds prefixes
 * instead.
 */
namespace Drasario.Graphics
{
    public class SkyDebugger : GraphicsModuleDebugger<SkyDebugger>
    {
        public static readonly string MarkerPrepareName = "Sky/Prepare";
        public static readonly string MarkerRenderName = "Sky/Render";
        public static readonly string LocalMarkerAerialPerspectiveRenderName = "Aerial Perspective/Render";
        public static readonly string LocalMarkerAerialPerspectiveRenderShadowsName = "Aerial Perspective/Render Shadows";
        public static readonly string LocalMarkerCloudsPrepareName = "Clouds/Prepare";
        public static readonly string LocalMarkerCloudsRenderShadowsName = "Clouds/Render Shadows";
        public static readonly string LocalMarkerCloudsRenderName = "Clouds/Render";
    }
}

/*
 * Holds process-wide, mutable LOD bias and maximum LOD level values, kept separately for regular
 * geometry and for shadows.
 */
namespace Drasario.Graphics
{
    public static class DrasarioGraphicsQualitySettings
    {
        public static float lodBias = 1.0f;
        public static int maximumLODLevel = 0;

        public static float shadowLODBias = 1.0f;
        public static int shadowMaximumLODLevel = 0;
    }
}

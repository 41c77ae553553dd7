/*
 * Typed float wrapper for a heatmap distance, keeping it apart from other floats.
 */
namespace Drasario.Ai.DOTS
{
    public struct HeatMapDistance
    {
        public float value;
    }
}

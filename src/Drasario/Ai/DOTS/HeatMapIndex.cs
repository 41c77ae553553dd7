/*
 * Typed byte wrapper for a heatmap index, so the index ranges from 0 to 255.
 */
namespace Drasario.Ai.DOTS
{
    public struct HeatMapIndex
    {
        public byte value;
    }
}

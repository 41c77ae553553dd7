/*
 * Interface exposing a heatmap element's value as an unsigned 16-bit number.
 */
namespace Drasario.Ai.DOTS
{
    public interface IHeatmapElement
    {
        ushort value { get; }
    }
}

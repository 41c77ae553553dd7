/*
 * Byte widths, from two through twelve, for packing a unit 3D vector.
 */
namespace Drasario.Common.RealTimeNetwork
{
    public enum UnitVector3PackingSize
    {
        Bytes2 = 2,
        Bytes3 = 3,
        Bytes4 = 4,
        Bytes6 = 6,
        Bytes8 = 8,
        Bytes12 = 12,
    }
}

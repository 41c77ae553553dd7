/*
 * Byte widths for packing a float, where each value equals its byte count.
 */
namespace Drasario.Common.RealTimeNetwork
{
    public enum FloatPackingSize
    {
        Byte1 = 1,
        Bytes2 = 2,
        Bytes4 = 4
    }
}

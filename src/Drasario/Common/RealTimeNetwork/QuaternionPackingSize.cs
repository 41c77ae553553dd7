/*
 * Byte widths for packing a quaternion: 4, 8 or 16 bytes.
 */
namespace Drasario.Common.RealTimeNetwork
{
    public enum QuaternionPackingSize
    {
        Bytes4 = 4,
        Bytes8 = 8,
        Bytes16 = 16
    }
}

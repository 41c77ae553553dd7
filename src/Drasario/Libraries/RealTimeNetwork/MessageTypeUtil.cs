/*
 * Packs and unpacks the reliability flag in the top bit of a type byte. Example: type 12 becomes
 * 140 when made reliable, and 140 masks back to 12.
 */
namespace Drasario.Libraries.RealTimeNetwork
{
    /// <summary>
    /// Gets message type in a raw message
    /// </summary>
    internal class MessageTypeUtil
    {
        public static byte ToReliable(byte messageType)
        {
            return (byte)(messageType | 128);
        }

        public static bool IsReliable(byte prefixedMessageType)
        {
            return (prefixedMessageType & 128) == 128;
        }

        public static byte ToMessageType(byte prefixedMessageType)
        {
            return (byte)(prefixedMessageType & 127);
        }
    }
}

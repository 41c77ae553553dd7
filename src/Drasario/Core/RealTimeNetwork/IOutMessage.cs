/*
 * Outgoing message contract: a one-byte type plus its serialized bytes.
 */
namespace Drasario.Core.RealTimeNetwork
{
    public interface IOutMessage
    {
        byte Type();

        byte[] ToBytes();
    }
}

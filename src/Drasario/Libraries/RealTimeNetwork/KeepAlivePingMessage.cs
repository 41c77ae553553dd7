/*
 * Keep-alive ping. The client sends it stamped with its own time, and a ping received from the
 * server is answered with a pong carrying the same time.
 */
namespace Drasario.Libraries.RealTimeNetwork
{
    /// <summary>
    /// A keep alive ping message used for RTT evaluation and disconnection
    /// </summary>
    internal class KeepAlivePingMessage : AbstractKeepAliveMessage
    {
        public override byte Type
        {
            get
            {
                return MessageType.KeepAlivePing;
            }
        }

        public KeepAlivePingMessage(byte[] data) : base(data)
        {
        }

        public KeepAlivePingMessage(ulong localTime) : base(localTime)
        {
        }
    }
}

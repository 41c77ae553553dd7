/*
 * Keep-alive pong. A pong received by the client echoes the time of its own earlier ping, and
 * KeepAliveAndRTTManager derives a round-trip sample from it.
 */
namespace Drasario.Libraries.RealTimeNetwork
{
    /// <summary>
    /// A keep alive pong message used for RTT evaluation and disconnection
    /// </summary>
    internal class KeepAlivePongMessage : AbstractKeepAliveMessage
    {
        public override byte Type
        {
            get
            {
                return MessageType.KeepAlivePong;
            }
        }

        public KeepAlivePongMessage(byte[] data) : base(data)
        {
        }

        public KeepAlivePongMessage(ulong localTime) : base(localTime)
        {
        }
    }
}

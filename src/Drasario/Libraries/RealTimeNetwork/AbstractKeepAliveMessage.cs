/*
 * Shared base for keep-alive ping and pong, which carry one 64-bit time. The time is either read
 * from a received payload or set from a local clock, and it is serialized back as its eight bytes.
 */
namespace Drasario.Libraries.RealTimeNetwork
{
    using System;

    /// <summary>
    /// A keep-alive message, payload is a local time sent to calculate RTT
    /// </summary>
    internal abstract class AbstractKeepAliveMessage : InMessage, OutMessage
    {
        public ulong Time
        {
            get
            {
                return _time;
            }
        }

        private ulong _time;

        public AbstractKeepAliveMessage(byte[] data)
        {
            // Reads bytes 0 to 7 in machine byte order.
            _time = BitConverter.ToUInt64(data, 0);
        }

        public AbstractKeepAliveMessage(ulong localTime)
        {
            _time = localTime;
        }

        public byte[] Serialize()
        {
            return NoGarbageBitConverter.GetBytes(_time);
        }
    }
}

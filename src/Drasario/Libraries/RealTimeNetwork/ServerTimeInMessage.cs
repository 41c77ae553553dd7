/*
 * Server's reply to a time request, carrying the client's original local creation time and the
 * server time. Both are ulong values in machine byte order, read from bytes 0 to 7 and 8 to 15.
 */
namespace Drasario.Libraries.RealTimeNetwork
{
    using System;

    /// <summary>
    /// A server time message from server to client
    /// </summary>
    internal class ServerTimeInMessage : InMessage
    {
        public override byte Type
        {
            get
            {
                return MessageType.ServerTime;
            }
        }

        public ulong LocalCreationTime
        {
            get
            {
                return _localCreationTime;
            }
        }

        public ulong ServerTime
        {
            get
            {
                return _serverTime;
            }
        }

        private ulong _localCreationTime;

        private ulong _serverTime;

        public ServerTimeInMessage(byte[] rawData)
        {
            if (rawData.Length < 8)
            {
                throw new ArgumentException("Invalid message size");
            }

            _localCreationTime = BitConverter.ToUInt64(rawData, 0);
            _serverTime = BitConverter.ToUInt64(rawData, 8);
        }
    }
}

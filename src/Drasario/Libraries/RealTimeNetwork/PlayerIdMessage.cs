/*
 * Server reply to the connection message, assigning the local player id in its first content byte.
 * It is always built as reliable, and its sequence number seeds MessageOrderManager before time
 * synchronization starts.
 */
namespace Drasario.Libraries.RealTimeNetwork
{
    using System;

    /// <summary>
    /// A player id message from server to client
    /// </summary>
    internal class PlayerIdMessage : InMessage
    {
        public override byte Type
        {
            get
            {
                return MessageType.PlayerId;
            }
        }

        public byte PlayerId
        {
            get
            {
                return _playerId;
            }
        }

        private byte _playerId;

        public PlayerIdMessage(uint remoteSequenceNumber, byte[] rawMessage) : base(remoteSequenceNumber)
        {
            if (rawMessage.Length < 1)
            {
                throw new ArgumentException("Invalid message size");
            }
            _playerId = rawMessage[0];
        }
    }
}

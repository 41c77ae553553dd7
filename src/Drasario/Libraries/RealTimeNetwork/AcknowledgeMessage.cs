/*
 * Acknowledgement carrying the 32-bit sequence number of a received reliable message. It is built
 * from that number when replying, or parsed from the first four bytes of an incoming payload.
 */
namespace Drasario.Libraries.RealTimeNetwork
{
    using System;

    /// <summary>
    /// An acknowledge message used for packet loss detection
    /// </summary>
    internal class AcknowledgeMessage : InMessage, OutMessage
    {
        public override byte Type
        {
            get
            {
                return MessageType.Acknowledge;
            }
        }

        public uint SequenceNumber
        {
            get
            {
                return _sequenceNumber;
            }
        }

        private uint _sequenceNumber;

        public AcknowledgeMessage(byte[] rawMessage)
        {
            // Rejects payloads under four bytes before BitConverter reads bytes 0 to 3.
            if (rawMessage.Length < 4)
            {
                throw new ArgumentException("Invalid message size");
            }
            _sequenceNumber = BitConverter.ToUInt32(rawMessage, 0);
        }

        public AcknowledgeMessage(uint remoteSequenceNumber)
        {
            _sequenceNumber = remoteSequenceNumber;
        }

        public byte[] Serialize()
        {
            // The four converted bytes are copied into an array taken from ByteArrayPools rather
            // than returned directly.
            byte[] rawMessage = TrueSingleton<ByteArrayPools>.Instance.Get(4);
            Array.Copy(NoGarbageBitConverter.GetBytes(_sequenceNumber), rawMessage, 4);
            return rawMessage;
        }
    }
}

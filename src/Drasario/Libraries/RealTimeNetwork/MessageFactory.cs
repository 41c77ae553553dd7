/*
 * Turns a received datagram into a typed InMessage. The first byte holds the type, with the top
 * bit as the reliability flag. Reliable packets then carry a four-byte sequence number, and the
 * remaining bytes become the content passed to the matching message constructor. Returns null for
 * empty data or for an internal type with no handler.
 */
namespace Drasario.Libraries.RealTimeNetwork
{
    using Drasario.Common;
    using System;

    /// <summary>
    /// Used to parse received messages. 
    /// Messages are raw byte buffer with a first byte for the message type and (for reliable message) 
    /// a four bytes sequence number
    /// </summary>
    internal class MessageFactory
    {
        public static InMessage Parse(byte[] data)
        {
            if (data.Length == 0)
            {
                return null;
            }
            byte prefixedMessageType = data[0];
            int currentOffset = 1;

            bool reliable = MessageTypeUtil.IsReliable(prefixedMessageType);
            // Example: a first byte of 140 is reliable type 12, so bytes 1 to 4 are read as the
            // sequence number and the content starts at offset 5.
            byte messageType = MessageTypeUtil.ToMessageType(prefixedMessageType);

            uint sequenceNumber = 0;
            if (reliable)
            {
                sequenceNumber = BitConverter.ToUInt32(data, currentOffset);
                currentOffset += 4;
            }

            // The content is copied into a buffer taken from ByteArrayPools, separate from the
            // received array.
            byte[] content = TrueSingleton<ByteArrayPools>.Instance.Get(data.Length - currentOffset);
            Array.Copy(data, currentOffset, content, 0, data.Length - currentOffset);

            switch (messageType)
            {
                case MessageType.Acknowledge:
                    // A reliability mismatch is only logged; the message is still built and
                    // returned.
                    if (reliable)
                    {
                        Logger.LogError(typeof(MessageFactory).Name, "Received reliable Acknowledge message");
                    }
                    return new AcknowledgeMessage(content);
                case MessageType.PlayerId:
                    if (!reliable)
                    {
                        Logger.LogError(typeof(MessageFactory).Name, "Received unreliable PlayerId message");
                    }
                    return new PlayerIdMessage(sequenceNumber, content);
                case MessageType.ServerTime:
                    return new ServerTimeInMessage(content);
                case MessageType.KeepAlivePing:
                    return new KeepAlivePingMessage(content);
                case MessageType.KeepAlivePong:
                    return new KeepAlivePongMessage(content);

                // Application message
                default:
                    // Types 5 to 10 fall between the internal types and the application range, so
                    // they are logged and dropped here.
                    if (messageType < RealTimeClient.APPLICATION_MESSAGE_TYPE_LOWER_BOUND)
                    {
                        Logger.LogError(typeof(MessageFactory).Name, string.Format("Unknown message type {0}", messageType));
                        return null;
                    }

                    if (reliable)
                    {
                        return new ApplicationInMessage(messageType, content, sequenceNumber);
                    }
                    return new ApplicationInMessage(messageType, content);
            }
        }
    }
}

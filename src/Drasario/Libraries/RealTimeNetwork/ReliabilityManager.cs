/*
 * Makes outgoing messages reliable with sequence numbers, acknowledgements and timed resends. Send
 * frames a message with the next local sequence number, stores it with a retry time and sends it.
 * AcknowlegdeReceived drops the entry from the pending table. Tick, run every 20 ms by
 * RealTimeClient, resends each pending message whose retry time has passed, using a growing delay,
 * and disconnects once a message exceeds the configured retry limit. Retry delays scale with the
 * RTT measured by KeepAliveAndRTTManager.
 */
namespace Drasario.Libraries.RealTimeNetwork
{
    using Drasario.Common;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Manages reliability of the Real Time Client
    /// 
    /// <para>
    /// Each outgoing message is given a sequence number, and the remote send back an acknowegment (ACK) that contains
    /// the sequence number of the received message.
    /// </para>
    /// 
    /// <para>
    /// If a message is not received by remote client, it is resent with the same sequence number and it will be sent
    /// back in a new ACK.
    /// </para>
    /// </summary>
    internal class ReliabilityManager : IDeletable
    {
        /// <summary>
        /// Period between each retry attempt for sending a message
        /// <para>
        /// As RTT < 50ms will be common for LAN and around 150 - 200 ms for use by public cloud, 
        /// retry interval should remain fairly low to avoid deferring message reception when needed.
        /// </para>
        /// 
        /// Retry shoudl be done 4 or 5 times, so it should remain below 600ms to  account for this case.
        /// </summary>
        internal const ulong INITIAL_RETRY_INTERVAL_MS = 500;

        /// <summary>
        /// Sequence number size in bytes
        /// </summary>
        private const int SEQUENCE_NUMBER_SIZE_BYTES = 4;
        /// <summary>
        /// <para>
        /// We consider that < 50ms RTTs are fairly common today, so it should be the first to try for retry interval
        /// </para>
        /// </summary>
        private const ulong MINIMUM_RTT_FOR_RETRY_DELAY_EVALUATION_MS = 50;

        /// <summary>
        /// Maximum delay between retries
        /// </summary>
        private const ulong MAXIMUM_RETRY_DELAY_MS = 1200;

        private RealTimeClient _realTimeClient;

        /// <summary>
        /// Local sequence numebr of sent packets
        /// </summary>
        private uint _localSequenceNumber;
        
        /// <summary>
        /// Non acknowledged packets stored as message number -> message type , message content 
        /// </summary>
        private Dictionary<uint, ReliableMessage> _nonAcknowledgedMessages;

        /// <summary>
        /// Send takes both locks, sequence lock first, so numbering and insertion stay paired; Tick
        /// and acknowledgements take only the table lock.
        /// </summary>
        private object _localSequenceNumberLock;
        private object _nonAcknowledgedMessagesLock;

        public ReliabilityManager(RealTimeClient realTimeClient)
        {
            _realTimeClient = realTimeClient;
            _nonAcknowledgedMessages = new Dictionary<uint, ReliableMessage>();
            _localSequenceNumberLock = new object();
            _nonAcknowledgedMessagesLock = new object();
        }

        public void Send(OutMessage outMessage)
        {
            // Build reliable message
            byte[] rawMessage;
            // The sequence lock spans both building and storing, so two concurrent sends cannot
            // interleave between incrementing the number and adding the entry.
            lock (_localSequenceNumberLock)
            {
                rawMessage = BuildReliableMessage(outMessage.Type, outMessage.Serialize());

                lock (_nonAcknowledgedMessagesLock)
                {
                    // The first retry waits RetryTime(0). Example: with an RTT of 100, that is
                    // min(2*100, 1200) = 200 ms after now.
                    _nonAcknowledgedMessages.Add(_localSequenceNumber, new ReliableMessage(RetryTime(0, _realTimeClient.RTT), 0, rawMessage));
                }
            }

            // Sent outside the locks; the packet already holds the flagged type byte and the
            // sequence number.
            _realTimeClient.SendUnreliable(rawMessage);
        }

        /// <summary>
        /// Received message was acknoweldeged, remove it from non-acknowledged
        /// </summary>
        public void AcknowlegdeReceived(AcknowledgeMessage message)
        {
            lock (_nonAcknowledgedMessagesLock)
            {
                // Removing an unknown or already removed number does nothing, so duplicate
                // acknowledgements are harmless.
                _nonAcknowledgedMessages.Remove(message.SequenceNumber);
            }
        }

        /// <summary>
        /// Check which non-acknowleged messages are to be re-sent
        /// </summary>
        public void Tick()
        {
            lock (_nonAcknowledgedMessagesLock)
            {
                // Iterates over a copy of the keys because entries are overwritten inside the
                // loop.
                foreach (var key in new List<uint>(_nonAcknowledgedMessages.Keys))
                {
                    ReliableMessage message = _nonAcknowledgedMessages[key];

                    // Resend the message
                    if (message.RetryTime <= _realTimeClient.InternalTimeMs)
                    {
                        // Example: with MaximumRetries 5, the fifth resend goes out, and at the
                        // next due time retryCount becomes 6, which disconnects the client.
                        ushort retryCount = (ushort)(message.RetryCount + 1);
                        if (retryCount > _realTimeClient.Configuration.MaximumRetries)
                        {
                            Logger.Log(this.GetType().Name, string.Format("Reliable message could not be sent after {0} tries, connection lost", message.RetryCount));
                            // Disconnect tears down the client and this manager, so the loop
                            // returns at once.
                            _realTimeClient.Disconnect();
                            return;
                        }
                        // The same bytes, and therefore the same sequence number, are resent; only
                        // the retry time and count change.
                        _nonAcknowledgedMessages[key] = new ReliableMessage(RetryTime(retryCount, _realTimeClient.RTT), retryCount, message.Message);
                        _realTimeClient.SendUnreliable(message.Message);
                    }
                }
            }
        }

        public void Acknowledge(InMessage inMessage)
        {
            // The acknowledgement echoes the remote sequence number and is itself sent unreliably.
            AcknowledgeMessage message = new AcknowledgeMessage(inMessage.RemoteSequenceNumber);
            _realTimeClient.SendUnreliable(message);
        }

        public void Delete()
        {
            _realTimeClient = null;
            if (_nonAcknowledgedMessages != null)
            {
                lock (_nonAcknowledgedMessagesLock)
                {
                    _nonAcknowledgedMessages.Clear();
                }
                _nonAcknowledgedMessages = null;
            }
            _localSequenceNumberLock = null;
            _nonAcknowledgedMessagesLock = null;
        }

        /// <summary>
        /// Message structure
        /// {1 byte (MessageType)}{4 bytes (Sequence number)}{N bytes (content}
        /// </summary>
        private byte[] BuildReliableMessage(byte messageType, byte[] content)
        {
            // Framing adds five bytes of overhead: the type byte and the four-byte sequence
            // number.
            int rawMessageSize = RealTimeClient.MESSAGE_TYPE_SIZE_BYTES + SEQUENCE_NUMBER_SIZE_BYTES + content.Length;
            byte[] rawMessage = TrueSingleton<ByteArrayPools>.Instance.Get(rawMessageSize);

            int currentIndex = 0;

            byte reliableMessageType = MessageTypeUtil.ToReliable(messageType);
            rawMessage[currentIndex] = reliableMessageType;
            currentIndex++;

            // Pre-increment means the first message sent gets number 1.
            _localSequenceNumber++;
            byte[] sequenceNumberBytes = NoGarbageBitConverter.GetBytes(_localSequenceNumber);
            System.Array.Copy(sequenceNumberBytes, 0, rawMessage, currentIndex, sequenceNumberBytes.Length);
            currentIndex += sequenceNumberBytes.Length;

            System.Array.Copy(content, 0, rawMessage, currentIndex, content.Length);

            return rawMessage;
        }

        /// <summary>
        /// <para>
        /// @See MINIMUM_RTT_FOR_RETRY_DELAY_EVALUATION_MS
        /// </para>
        /// </summary>
        private ulong RetryTime(ushort retryCount, ulong rtt)
        {
            // The RTT is floored at 50 ms, multiplied by the retry factor and capped at 1200 ms.
            // Example: an RTT of 30 gives a base of 50, so retries 0 to 4 wait 100, 100, 200, 400
            // and 800 ms, and later ones wait 1200.
            ulong retryDelay = Math.Max(MINIMUM_RTT_FOR_RETRY_DELAY_EVALUATION_MS, rtt);
            ulong evaluatedRetryDelay = Math.Min(RetryFactor(retryCount) * retryDelay, MAXIMUM_RETRY_DELAY_MS);
            return _realTimeClient.InternalTimeMs + evaluatedRetryDelay;
        }

        /// <summary>
        /// Starts at 2 for the first send and the first retry, doubles from the second retry on,
        /// and stops at 32.
        /// </summary>
        private ulong RetryFactor(ushort retryCount)
        {
            switch (retryCount)
            {
                case 0:
                case 1:
                    return 2;
                case 2:
                    return 4;
                case 3:
                    return 8;
                case 4:
                    return 16;
                default:
                    return 32;
            }
        }
    }

    /// <summary>
    /// Pending entry: the absolute InternalTimeMs of the next resend, the number of resends so far,
    /// and the full framed packet.
    /// </summary>
    internal struct ReliableMessage
    {
        public ulong RetryTime;
        public ushort RetryCount;
        public byte[] Message;

        public ReliableMessage(ulong retryTime, ushort retryCount, byte[] message)
        {
            RetryTime = retryTime;
            RetryCount = retryCount;
            Message = message;
        }
    }
}

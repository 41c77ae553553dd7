/*
 * Restores the sender's order for reliable application messages. RealTimeClient seeds the last
 * delivered sequence number from the PlayerId message, then passes each reliable application
 * message to Add, which returns every message now deliverable in sequence. Early arrivals wait in
 * a dictionary keyed by sequence number, along with their receive time. OldestMessageDelay reports
 * that time so DisconnectionManager can time out a gap that never fills. Add and
 * OldestMessageDelay share one lock because the receive loop and the timer tick run on different
 * threads.
 */
namespace Drasario.Libraries.RealTimeNetwork
{
    using Drasario.Common;
    using System.Collections.Generic;

    /// <summary>
    /// Ensures that a packet is sent only if the previous packet is already
    /// processed
    /// 
    /// <para>
    /// This manager is also in charge of the messages timeout.
    /// </para>
    /// </summary>
    internal class MessageOrderManager : IDeletable
    {
        private RealTimeClient _realTimeClient;

        /// <summary>
        /// Last sequence number delivered to application
        /// </summary>
        private uint _lastDeliveredSequenceNumber;

        /// <summary>
        /// Non-sequenced messages kept in buffer
        /// </summary>
        private Dictionary<uint, BufferedMessage> _buffer;

        private List<BufferedMessage> _messagesToDeliver;

        private object _bufferLockObject = new object();

        public MessageOrderManager(RealTimeClient realTimeClient)
        {
            _realTimeClient = realTimeClient;
            _buffer = new Dictionary<uint, BufferedMessage>();
            _messagesToDeliver = new List<BufferedMessage>();
        }

        /// <summary>
        /// Must run before the first Add. Seeding with the PlayerId message's sequence number makes
        /// the next reliable message expected the one after it.
        /// </summary>
        public void Initialize(uint initialSequenceNumber)
        {
            _lastDeliveredSequenceNumber = initialSequenceNumber;
        }

        /// <summary>
        /// <para>
        /// WARNING : the output list will be modified when method is called again : you can NOT
        /// keep the returned list values out of this method
        /// </para>
        /// </summary>
        public List<BufferedMessage> Add(byte messageType, uint remoteSequenceNumber, byte[] rawMessage)
        {
            lock (_bufferLockObject)
            {
                // 1. Build the list of messages ready to go
                _messagesToDeliver.Clear();

                // Example: if the last delivered number is 7, then 8 is expected; a 5 is
                // discarded, a 10 is buffered, and an 8 is delivered.
                uint nextSequenceNumber = _lastDeliveredSequenceNumber + 1;
                // 1.1 Just ignore this messgae if it is older than the latest received message
                if (remoteSequenceNumber < nextSequenceNumber)
                {
                    return _messagesToDeliver;
                }
                // 1.2 Buffer messages that are too recent
                else if (remoteSequenceNumber > nextSequenceNumber)
                {
                    // Indexing rather than Add keeps only the latest copy when a resend of the
                    // same number arrives.
                    _buffer[remoteSequenceNumber] = new BufferedMessage(messageType, rawMessage, _realTimeClient.InternalTimeMs);
                    return _messagesToDeliver;
                }

                // 1.3 Mark message ready to go
                _messagesToDeliver.Add(new BufferedMessage(messageType, rawMessage, 0));
                _lastDeliveredSequenceNumber = nextSequenceNumber;
                _buffer.Remove(remoteSequenceNumber);

                // 2. Add following messages in buffer
                while (_buffer.ContainsKey(_lastDeliveredSequenceNumber + 1))
                {
                    // Drains consecutive buffered numbers. Example: with 9 and 10 buffered and 11
                    // missing, delivering 8 returns 8, 9 and 10 and leaves the last delivered
                    // number at 10.
                    nextSequenceNumber = _lastDeliveredSequenceNumber + 1;
                    _messagesToDeliver.Add(_buffer[nextSequenceNumber]);
                    _buffer.Remove(nextSequenceNumber);
                    _lastDeliveredSequenceNumber = nextSequenceNumber;
                }

                return _messagesToDeliver;
            }
        }

        public ulong OldestMessageDelay()
        {
            lock (_bufferLockObject)
            {
                ulong now = _realTimeClient.InternalTimeMs;
                // Starting from now makes an empty buffer report a delay of 0.
                ulong oldest = now;
                foreach (var element in _buffer)
                {
                    if (element.Value.ReceiveTime < oldest)
                    {
                        oldest = element.Value.ReceiveTime;
                    }
                }
                return now - oldest;
            }
        }

        public void Delete()
        {
            _realTimeClient = null;
            if (_buffer != null)
            {
                _buffer.Clear();
                _buffer = null;
            }
            _bufferLockObject = null;
            if (_messagesToDeliver != null)
            {
                _messagesToDeliver.Clear();
            }
            _messagesToDeliver = null;
        }
    }

    /// <summary>
    /// Message waiting for delivery; ReceiveTime is the InternalTimeMs at which it was buffered.
    /// </summary>
    internal struct BufferedMessage
    {
        public byte MessageType;
        public byte[] RawMessage;
        public ulong ReceiveTime;

        public BufferedMessage(byte messageType, byte[] rawMessage, ulong receiveTime)
        {
            MessageType = messageType;
            RawMessage = rawMessage;
            ReceiveTime = receiveTime;
        }
    }
}

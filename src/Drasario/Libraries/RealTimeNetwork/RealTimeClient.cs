/*
 * Reliable UDP client that owns the socket, a millisecond stopwatch and five managers. Connect
 * opens the socket, starts a background receive loop and a 20 ms timer, then sends the reliable
 * connection message. The receive loop parses each datagram, acknowledges reliable ones and routes
 * them by type: handshake, keep-alive, acknowledgements and application messages. Application
 * messages reach MessageReceived either directly or in order through MessageOrderManager. The
 * timer drives retries every tick and the other managers every fifth tick. Delete tears everything
 * down, and Disconnect reaches it on timeout, retry exhaustion or read failure.
 */
namespace Drasario.Libraries.RealTimeNetwork
{
    using Drasario.Common;
    using System;
    using System.Diagnostics;
    using System.Net.Sockets;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Timers;
    using Timer = System.Timers.Timer;

    /// <summary>
    /// Reliable UDP client
    /// 
    /// <para>
    /// This client tries to deliver messages in order, up to a certain time out.
    /// It also handles time stamping of packets, RTT evaluation, time synchronization and disconnection.
    /// </para>
    /// </summary>
    public class RealTimeClient : IDeletable
    {
        // Internal time here is based on a stopwatch, resulting in a Ms granularity

        private RealTimeClientConfiguration _configuration;

        /// <summary>
        /// Token that will be given to Thread
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        private UdpClient _udpClient;

        // Managers
        private ReliabilityManager _reliabilityManager;
        private MessageOrderManager _messageOrderManager;
        private TimeSyncManager _timeSyncManager;
        private KeepAliveAndRTTManager _keepAliveAndRTTManager;
        private DisconnectionManager _disconnectionManager;

        // Tick policy
        private Timer _timer;
        private Stopwatch _stopwatch;
        private byte _localPlayerId;

        private bool _connected;

        /// <summary>
        /// _connected is set on the first server keep-alive ping; _hasBeenConnected keeps Connected
        /// from being raised a second time.
        /// </summary>
        private bool _hasBeenConnected;

        /// <summary>
        /// Tick counter, used to slow down non reliability managers
        /// </summary>
        private int _tickCounter;

        /// <summary>
        /// Size of a the UDP buffer for receive and send buffers of UDP client
        /// </summary>
        private const int UDP_BUFFER_SIZE_BYTES = 65535;

        internal const int MAXIMUM_MESSAGE_SIZE_BYTES = 512;

        internal const int MESSAGE_TYPE_SIZE_BYTES = 1;

        /// <summary>
        /// Reliability manager tick interval
        /// </summary>
        private const int RELIABILITY_TICK_MS = 20;

        /// <summary>
        /// For slow managers, their tick will be equal to RELIABILITY_TICK * NON_RELIABILITY_TICK_FACTOR
        /// </summary>
        private const int NON_RELIABILITY_TICK_FACTOR = 5;

        /// <summary>
        /// Types 0 to 10 are reserved for internal messages; 127 is the largest value the seven
        /// bits below the reliability flag can hold.
        /// </summary>
        internal const byte APPLICATION_MESSAGE_TYPE_LOWER_BOUND = 11;
        internal const byte APPLICATION_MESSAGE_TYPE_UPPER_BOUND = 127;

        public bool IsConnected
        {
            get
            {
                return _connected;
            }
        }

        public byte LocalPlayerId
        {
            get
            {
                return _localPlayerId;
            }
        }

        public ulong RTT
        {
            get
            {
                // Returns 0 before Connect and after Delete, when the manager is null.
                if (_keepAliveAndRTTManager == null)
                {
                    return 0;
                }

                return _keepAliveAndRTTManager.RTT;
            }
        }

        /// <summary>
        /// Evaluated server time
        /// </summary>
        public ulong ServerTime
        {
            get
            {
                if (_timeSyncManager == null)
                {
                    return 0;
                }
                return _timeSyncManager.ServerTime;
            }
        }

        /// <summary>
        /// Milliseconds for a client timeout
        /// </summary>
        public int ClientTimeoutMs
        {
            get
            {
                // Convert.ToInt32 throws OverflowException if the configured value exceeds
                // int.MaxValue.
                return Convert.ToInt32(_configuration.TimeoutMs);
            }
        }

        /// <summary>
        /// Internal time in ms
        /// </summary>
        internal ulong InternalTimeMs
        {
            get
            {
                // Before Connect and after Delete, time reads 0.
                if (_stopwatch == null)
                {
                    return 0;
                }
                // All manager timestamps are milliseconds since Connect started this stopwatch.
                return (ulong)_stopwatch.ElapsedMilliseconds;
            }
        }

        internal RealTimeClientConfiguration Configuration
        {
            get
            {
                return _configuration;
            }
        }

        #region Events
        /// <summary>
        /// Occurs when a connection has been made
        /// </summary>
        private Action _connectedEvent;
        /// <summary>
        /// Occurs when a message is received
        /// </summary>
        private Action<byte, byte[]> _messageReceivedEvent;
        /// <summary>
        /// Occurs when the client is disconnected
        /// </summary>
        private Action _disconnectedEvent;

        public event Action Connected
        {
            add
            {
                // Removing before adding keeps a handler from being subscribed twice, so it runs
                // at most once per raise.
                _connectedEvent -= value;
                _connectedEvent += value;
            }
            remove
            {
                _connectedEvent -= value;
            }
        }

        public event Action<byte, byte[]> MessageReceived
        {
            add
            {
                _messageReceivedEvent -= value;
                _messageReceivedEvent += value;
            }
            remove
            {
                _messageReceivedEvent -= value;
            }
        }

        public event Action Disconnected
        {
            add
            {
                _disconnectedEvent -= value;
                _disconnectedEvent += value;
            }
            remove
            {
                _disconnectedEvent -= value;
            }
        }
        #endregion

        public RealTimeClient(RealTimeClientConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Tries to connect with Udp client, starts forwarding
        /// </summary>
        public void Connect(string host, int port, string applicationId, string userId)
        {
            // Each Connect creates a fresh stopwatch and cancellation source, so internal time
            // restarts at 0.
            _stopwatch = new Stopwatch();
            _stopwatch.Start();
            _cancellationTokenSource = new CancellationTokenSource();
            try
            {
                // UdpClient(host, port) connects the socket to one remote endpoint, so later sends
                // need no address.
                _udpClient = new UdpClient(host, port);
                _udpClient.Client.ReceiveBufferSize = UDP_BUFFER_SIZE_BYTES;
                _udpClient.Client.SendBufferSize = UDP_BUFFER_SIZE_BYTES;
            }
            catch (SocketException e)
            {
                Logger.LogError(this.GetType().Name, string.Format("Error connecting : error code : {0}, socket error code : {1}, message : {2}", e.ErrorCode, e.SocketErrorCode, e.Message));
                // On failure, Disconnect raises Disconnected and Delete clears what exists so far;
                // no managers have been created yet.
                Disconnect();
                return;
            }

            // The managers are created before the read task and timer start, because both use
            // them.
            _reliabilityManager = new ReliabilityManager(this);
            _messageOrderManager = new MessageOrderManager(this);
            _timeSyncManager = new TimeSyncManager(this);
            _keepAliveAndRTTManager = new KeepAliveAndRTTManager(this);
            _disconnectionManager = new DisconnectionManager(this);

            // Start read task
            Task.Run(ReadUdpMessages, _cancellationTokenSource.Token);

            // Start the "tick" timer
            _tickCounter = 0;
            // Each 20 ms tick runs retries, and NON_RELIABILITY_TICK_FACTOR makes the other
            // managers run every 100 ms. AutoReset makes the timer fire repeatedly, raising
            // Elapsed on thread-pool threads.
            _timer = new Timer(RELIABILITY_TICK_MS);
            _timer.Elapsed += Tick;
            _timer.AutoReset = true;
            _timer.Start();

            // Send connection message
            ConnectionMessage connectionMessage = new ConnectionMessage(applicationId, userId);
            // The connection message is sent reliably, so it is resent until it is acknowledged or
            // the retries run out.
            SendReliable(connectionMessage);
            // Marked after sending, so the handshake timeout counts from this point.
            _disconnectionManager.ConnectionStarted();
        }

        /// <summary>
        /// Sends a reliable message
        /// </summary>
        /// <param name="messageType">Message type, valid range is from 11 to 127</param>
        /// <param name="content">Raw byte content</param>
        public void SendReliable(byte messageType, byte[] content)
        {
            // Rejects internal types 0 to 10 and any value with the reliability bit set.
            if (messageType < APPLICATION_MESSAGE_TYPE_LOWER_BOUND || messageType > APPLICATION_MESSAGE_TYPE_UPPER_BOUND)
            {
                Logger.LogError(this.GetType().Name, string.Format("Invalid message type {0}, message type should be between {1} and {2}", messageType, APPLICATION_MESSAGE_TYPE_LOWER_BOUND, APPLICATION_MESSAGE_TYPE_UPPER_BOUND));
                return;
            }

            ApplicationOutMessage applicationMessage = new ApplicationOutMessage(messageType, content);
            SendReliable(applicationMessage);
        }

        /// <summary>
        /// Sends an unreliable message
        /// </summary>
        /// <param name="messageType">Message type, valid range is from 11 to 127</param>
        /// <param name="content">Raw byte content</param>
        public void SendUnreliable(byte messageType, byte[] content)
        {
            // Same range rule as SendReliable.
            if (messageType < APPLICATION_MESSAGE_TYPE_LOWER_BOUND || messageType > APPLICATION_MESSAGE_TYPE_UPPER_BOUND)
            {
                Logger.LogError(this.GetType().Name, string.Format("Invalid message type {0}, message type should be between {1} and {2}", messageType, APPLICATION_MESSAGE_TYPE_LOWER_BOUND, APPLICATION_MESSAGE_TYPE_UPPER_BOUND));
                return;
            }

            ApplicationOutMessage applicationMessage = new ApplicationOutMessage(messageType, content);
            SendUnreliable(applicationMessage);
        }

        public void Disconnect()
        {
            // Subscribers are told before Delete clears the handler list.
            _disconnectedEvent?.Invoke();
            Delete();
        }

        public void Delete()
        {
            _messageReceivedEvent = null;
            _disconnectedEvent = null;
            _connected = false;
            // The disconnection manager goes first, then the timer, then the read loop and socket,
            // and then the remaining managers; later Tick calls see null managers and skip them.
            if (_disconnectionManager != null)
            {
                _disconnectionManager.Delete();
                _disconnectionManager = null;
            }
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Elapsed -= Tick;
                _timer.Close();
                _timer.Dispose();
                _timer = null;
            }
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource = null;
            }
            if (_udpClient != null)
            {
                _udpClient.Close();
                _udpClient = null;
            }
            if (_reliabilityManager != null)
            {
                _reliabilityManager.Delete();
                _reliabilityManager = null;
            }
            if (_messageOrderManager != null)
            {
                _messageOrderManager.Delete();
                _messageOrderManager = null;
            }
            if (_timeSyncManager != null)
            {
                _timeSyncManager.Delete();
                _timeSyncManager = null;
            }
            if (_keepAliveAndRTTManager != null)
            {
                _keepAliveAndRTTManager.Delete();
                _keepAliveAndRTTManager = null;
            }
            if (_stopwatch != null)
            {
                _stopwatch.Stop();
                _stopwatch = null;
            }
            TrueSingleton<ByteArrayPools>.Nullify();
        }

        /// <summary>
        /// Sends a reliable message
        /// </summary>
        internal void SendReliable(OutMessage message)
        {
            // After Delete the manager is null, and reliable sends are dropped without any error.
            if (_reliabilityManager == null)
            {
                return;
            }
            _reliabilityManager.Send(message);
        }

        /// <summary>
        /// Message structure without sequence number
        /// {1 byte (MessageType)}{N bytes (content)}
        /// </summary>
        internal void SendUnreliable(OutMessage message)
        {
            // Unreliable frames have no sequence number: the type byte is written without the
            // reliability bit, followed by the content. Example: type 12 with 3 content bytes
            // gives a 4-byte frame starting with 12.
            byte[] messageContent = message.Serialize();
            byte[] rawMessage = TrueSingleton<ByteArrayPools>.Instance.Get(MESSAGE_TYPE_SIZE_BYTES + messageContent.Length);
            rawMessage[0] = message.Type;
            Array.Copy(messageContent, 0, rawMessage, MESSAGE_TYPE_SIZE_BYTES, messageContent.Length);
            SendUnreliable(rawMessage);
        }

        /// <summary>
        /// Bytes are sent exactly as given. Both framed unreliable messages and prebuilt reliable
        /// packets from ReliabilityManager pass through here.
        /// </summary>
        internal void SendUnreliable(byte[] content)
        {
            if (_udpClient == null)
            {
                return;
            }
            try
            {
                // The returned task is not awaited, so this call returns once the send has been
                // started.
                _udpClient.SendAsync(content, content.Length);
            }
            catch (SocketException e)
            {
                Logger.LogError(this.GetType().Name, string.Format("Error sending to UDP socket : error code : {0}, socket error code : {1}, message : {2}", e.ErrorCode, e.SocketErrorCode, e.Message));
            }
        }

        /// <summary>
        /// Starts keep-alive pings, using the given RTT as the initial estimate.
        /// </summary>
        internal void TimeSynchronized(ulong rtt)
        {
            if (_keepAliveAndRTTManager == null)
            {
                return;
            }
            _keepAliveAndRTTManager.Start(rtt);
        }

        private void Tick(object source, ElapsedEventArgs e)
        {
            // Example: ticks 5, 10 and 15 run the slow managers, which is every 100 ms; all other
            // ticks run only retries.
            _tickCounter++;

            if (_reliabilityManager != null)
            {
                _reliabilityManager.Tick();
            }

            if (_tickCounter % NON_RELIABILITY_TICK_FACTOR != 0)
            {
                return;
            }

            if (_timeSyncManager != null)
            {
                _timeSyncManager.Tick();
            }

            if (_disconnectionManager != null)
            {
                // Without an order manager the delay stays 0, so only the keep-alive timeouts can
                // trigger a disconnect.
                ulong oldestMessageDelay = 0;
                if (_messageOrderManager != null)
                {
                    oldestMessageDelay = _messageOrderManager.OldestMessageDelay();
                }
                _disconnectionManager.Tick(oldestMessageDelay);
            }
            
            if (_keepAliveAndRTTManager != null)
            {
                _keepAliveAndRTTManager.Tick();
            }

        }

        /// <summary>
        /// Main read task
        /// </summary>
        private async Task ReadUdpMessages()
        {
            try
            {
                // Loops until cancellation; each iteration awaits one datagram.
                while (!_cancellationTokenSource.IsCancellationRequested)
                {
                    await ReadUdpMessage();
                }
            }
            catch (Exception e)
            {
                if (_cancellationTokenSource.IsCancellationRequested)
                {
                    Logger.Log(this.GetType().Name, string.Format("Exception in UDP read task with cancellation requested : {0}", e.ToString()));
                }
                else
                {
                    // Unexpected errors disconnect the client and are rethrown, which faults the
                    // task started by Task.Run.
                    Logger.LogError(this.GetType().Name, string.Format("Exception in UDP read task : {0}", e.ToString()));
                    Disconnect();
                    throw e;
                }
            }
            finally
            {
                Logger.Log(this.GetType().Name, "UDP read thread ended");
            }
        }

        /// <summary>
        /// Reads a UDP message and process it
        /// </summary>
        private async Task ReadUdpMessage()
        {
            if (_udpClient == null)
            {
                return;
            }
            // Receive a message
            byte[] data = null;
            try
            {
                data = await NoGarbageUDPReader.ReceiveAsync(_udpClient, _cancellationTokenSource.Token);
            }
            catch (SocketException e)
            {
                // A socket error skips only this datagram; the loop keeps reading.
                Logger.LogError(this.GetType().Name, string.Format("Error receiving from UDP Socket : error code : {0}, socket error code : {1}, message : {2}", e.ErrorCode, e.SocketErrorCode, e.Message));
                return;
            }


            // Parse the received message
            InMessage inMessage = MessageFactory.Parse(data);
            // Parse returns null for empty data or unknown internal types; such datagrams are
            // dropped.
            if (inMessage == null)
            {
                return;
            }

            // Reliable mesages are acknowledged
            if (inMessage.Reliable)
            {
                // Every reliable message is acknowledged on arrival, including duplicates already
                // delivered, so a lost acknowledgement only leads to another acknowledgement.
                _reliabilityManager.Acknowledge(inMessage);
            }

            switch (inMessage.Type)
            {
                case MessageType.Acknowledge:
                    // Removes the matching entry from the resend table.
                    _reliabilityManager.AcknowlegdeReceived((AcknowledgeMessage)inMessage);
                    break;
                case MessageType.PlayerId:
                    // Stores the player id, seeds ordering with this message's sequence number and
                    // starts time synchronization, in that order.
                    _localPlayerId = ((PlayerIdMessage)inMessage).PlayerId;
                    _messageOrderManager.Initialize(inMessage.RemoteSequenceNumber);
                    _timeSyncManager.StartSync();
                    break;
                case MessageType.ServerTime:
                    _timeSyncManager.Received((ServerTimeInMessage)inMessage);
                    break;
                case MessageType.KeepAlivePing:
                    // The first server ping marks the connection as up and raises Connected once;
                    // later pings only refresh the keep-alive timeout.
                    if (!_connected && !_hasBeenConnected)
                    {
                        _hasBeenConnected = true;
                        _connected = true;
                        _connectedEvent?.Invoke();
                    }
                    _disconnectionManager.ServerKeepAliveReceived();
                    // The ping's time is echoed unchanged in an unreliable pong.
                    ulong sequenceNumber = ((KeepAlivePingMessage)inMessage).Time;
                    SendUnreliable(new KeepAlivePongMessage(sequenceNumber));
                    break;
                case MessageType.KeepAlivePong:
                    _keepAliveAndRTTManager.ReceivedPong((KeepAlivePongMessage)inMessage);
                    break;
                // Application message
                default:
                    // Only application types reach this branch, because MessageFactory returns
                    // null for other unknown types.
                    ApplicationInMessage message = (ApplicationInMessage)inMessage;
                    if (message.Reliable)
                    {
                        // Add returns zero or more messages in sequence, and they must be
                        // delivered before the next Add reuses the list.
                        foreach (var toDeliver in _messageOrderManager.Add(message.Type, message.RemoteSequenceNumber, message.Content))
                        {
                            DeliverMessage(toDeliver.MessageType, toDeliver.RawMessage);
                        }
                    }
                    else
                    {
                        // Unreliable messages are delivered immediately, with no ordering or
                        // duplicate check.
                        DeliverMessage(message.Type, message.Content);
                    }
                    break;
            }
        }

        internal void DeliverMessage(byte messageType, byte[] content)
        {
            // Handlers run inside the read loop, so a slow handler delays further receives.
            _messageReceivedEvent?.Invoke(messageType, content);
        }
    }
}

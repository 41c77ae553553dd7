/*
 * Decides when the client must drop the connection, driven by RealTimeClient's slow tick. Connect
 * calls ConnectionStarted after sending the connection message, and each server keep-alive ping
 * stamps the receive time. Tick compares these stamps, and the age of the oldest buffered reliable
 * message, against the configured timeouts. When one is exceeded it calls Disconnect on the
 * client. All times are RealTimeClient.InternalTimeMs values.
 */
namespace Drasario.Libraries.RealTimeNetwork
{
    using Drasario.Common;

    /// <summary>
    /// Disconnection manager that uses a simple timeout mechanism
    /// </summary>
    internal class DisconnectionManager : IDeletable
    {
        private RealTimeClient _realTimeClient;

        private bool _connectionProcessStarted;

        /// <summary>
        /// Connection start time provided by real-time client
        /// </summary>
        private ulong _connectionStartTime;

        /// <summary>
        /// Last received keep-alive time, in RealTimeClient internal ms time
        /// </summary>
        private ulong _lastReceivedServerKeepAliveTime;

        public DisconnectionManager(RealTimeClient realTimeClient)
        {
            _realTimeClient = realTimeClient;
        }

        /// <summary>
        /// Starts the process that checks disconnection conditions
        /// </summary>
        public void ConnectionStarted()
        {
            _connectionProcessStarted = true;
            _connectionStartTime = _realTimeClient.InternalTimeMs;
        }

        public void ServerKeepAliveReceived()
        {
            _lastReceivedServerKeepAliveTime = _realTimeClient.InternalTimeMs;
        }

        /// <summary>
        /// Checks if delay of reliable messages is superior to timeout,
        /// if a keep alive was received in the timeout period and if connection has started 
        /// in the timeout period.
        /// </summary>
        public void Tick(ulong oldestReliableMessageDelay)
        {
            // This check runs before the started flag, so a reliable message waiting in the order
            // buffer longer than TimeoutMs disconnects the client even before ConnectionStarted.
            if (oldestReliableMessageDelay > _realTimeClient.Configuration.TimeoutMs)
            {
                Logger.Log(this.GetType().Name, "Disconnected due to a timeout (reliable messages), message delay was: " + 
                  oldestReliableMessageDelay
                  + ". Last server keepAliveTime was " + 
                  _lastReceivedServerKeepAliveTime
                  + ". RealTimeClient internal time in Ms is " + 
                  _realTimeClient.InternalTimeMs);
                _realTimeClient.Disconnect();
                return;
            }

            // Tick not reached connection process start yet
            if (!_connectionProcessStarted)
            {
                return;
            }

            // Keep-Alive was received and is not too old
            if (_realTimeClient.InternalTimeMs - _lastReceivedServerKeepAliveTime < _realTimeClient.Configuration.TimeoutMs)
            {
                // The subtraction is unsigned. While no keep-alive has arrived the stamp is 0, so
                // the difference is the whole elapsed time, and this return only happens in the
                // first TimeoutMs after Connect.
                return;
            }

            // Never received a Keep-Alive, but we are still within the connection timeout
            if (_lastReceivedServerKeepAliveTime == 0 && _realTimeClient.InternalTimeMs - _connectionStartTime < _realTimeClient.Configuration.ConnectionTimeoutMs)
            {
                // Gives the handshake ConnectionTimeoutMs from ConnectionStarted instead of
                // TimeoutMs. Example: with TimeoutMs 3000, ConnectionTimeoutMs 10000, a start at
                // 100 and no ping yet, at time 5000 the keep-alive check fails, but 5000-100 <
                // 10000 keeps the connection.
                return;
            }

            Logger.Log(this.GetType().Name, "Disconnected due to a timeout. Last server keepAliveTime was " + 
            _lastReceivedServerKeepAliveTime
            + ". RealTimeClient internal time in Ms is " + 
            _realTimeClient.InternalTimeMs);
            _realTimeClient.Disconnect();
        }

        /// <summary>
        /// Stops tick checking
        /// </summary>
        public void Delete()
        {
            _realTimeClient = null;
        }
    }
}

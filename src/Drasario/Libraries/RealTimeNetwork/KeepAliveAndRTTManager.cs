/*
 * Measures round-trip time by sending keep-alive pings stamped with local time and smoothing the
 * delay of each matching pong. RealTimeClient calls Start once time synchronization reports an
 * RTT, calls Tick on its slow tick, and routes received pongs to ReceivedPong. Until Start is
 * called, no pings go out and RTT stays at the reliability manager's initial retry interval. The
 * lock guards the smoothed RTT between the receive loop and Start.
 */
namespace Drasario.Libraries.RealTimeNetwork
{
    using Drasario.Common;
    using System;

    /// <summary>
    /// Keep alive and Round Trip Time manager, sends ping messages, receives pong messages
    /// and evaluates RTT
    /// </summary>
    internal class KeepAliveAndRTTManager : IDeletable
    {
        /// <summary>
        /// Ping send interval
        /// </summary>
        private const ulong SEND_INTERVAL_MS = 250;

        /// <summary>
        /// Minimum possible RTT, used to not always end-up with a 0ms RTT on loopback UDP connections
        /// </summary>
        private const ulong MINIMUM_RTT = 1;

        /// <summary>
        /// RTT deviation factor
        /// </summary>
        private const ulong RTT_DEVIATION_FACTOR_PERCENT = 25;

        public ulong RTT
        {
            get
            {
                return _rtt;
            }
        }

        private RealTimeClient _realTimeClient;

        private bool _started;

        private ulong _latestSendTime;

        /// <summary>
        /// Latest received pong's keep alive time
        /// </summary>
        private ulong _latestReceivedKeepAliveTime;

        /// <summary>
        /// Evaluated RTT
        /// </summary>
        private ulong _rtt = ReliabilityManager.INITIAL_RETRY_INTERVAL_MS;

        private object _rttEvaluationLock = new object();

        public KeepAliveAndRTTManager(RealTimeClient realTimeClient)
        {
            _realTimeClient = realTimeClient;
        }

        public void Start(ulong initialRtt)
        {
            _started = true;
            lock(_rttEvaluationLock)
            {
                _rtt = Math.Max(MINIMUM_RTT, initialRtt);
            }
        }

        /// <summary>
        /// Sends a keep alive ping if needed
        /// </summary>
        public void Tick()
        {
            // A ping goes out only once more than 250 ms have passed since the last one. With the
            // caller's 100 ms slow tick, that is roughly every third tick.
            if (!_started || (_realTimeClient.InternalTimeMs - _latestSendTime <= SEND_INTERVAL_MS))
            {
                return;
            }

            ulong currentTimeMs = _realTimeClient.InternalTimeMs;
            _latestSendTime = currentTimeMs;
            _realTimeClient.SendUnreliable(new KeepAlivePingMessage(currentTimeMs));
        }

        /// <summary>
        /// Processed a pong, uses the pong's keepAlive time to evaluate RTT
        /// </summary>
        public void ReceivedPong(KeepAlivePongMessage message)
        {
            ulong now = _realTimeClient.InternalTimeMs;
            // A pong carrying an older time than one already used is out of order and ignored, so
            // the average is only fed non-decreasing times.
            if (_latestReceivedKeepAliveTime > message.Time)
            {
                return;
            }
            lock (_rttEvaluationLock)
            {
                _latestReceivedKeepAliveTime = message.Time;
                ulong rtt = now - message.Time;
                // Weighted average keeping 75% of the old RTT and 25% of the new sample, in
                // integer math. Example: an old RTT of 500 and a sample of 100 give (75*500 +
                // 25*100)/100 = 400.
                ulong evaluatedRtt = ((100 - RTT_DEVIATION_FACTOR_PERCENT) * _rtt + RTT_DEVIATION_FACTOR_PERCENT * rtt) / 100;
                _rtt = Math.Max(MINIMUM_RTT, evaluatedRtt);
            }
        }

        /// <summary>
        /// Stops processing
        /// </summary>
        public void Delete()
        {
            _started = false;
            _realTimeClient = null;
            _rttEvaluationLock = null;
        }
    }
}

using System.Diagnostics;
using System.Text;
using Drasario.Common;

namespace Drasario.Core.Profiling
{
    /// <summary>
    /// Class to profile a chunk of code spread over multiple methods, like a frame. Alt to SLPerfTimer
    /// which should be preferred when the profiling is done inside a method.
    /// </summary>
    public class PerfTimer
    {
        /// <summary>
        /// A reusable timer whose start and stop may be called from different methods. There is one
        /// timing at a time, and Start discards any timing in progress.
        /// </summary>
        private Stopwatch _stopwatch;
        private StringBuilder _message = new StringBuilder();
        private bool _started;

        public PerfTimer()
        {
            _stopwatch = new Stopwatch();
        }

        /// <summary>
        /// Start a new timing, nested call are not allowed, stop the previous one if necessary.
        /// </summary>
        public void Start(string message = null)
        {
            _started = true;
            // A null message gives an empty builder. The Reset call clears any earlier elapsed
            // time, so calling Start twice simply restarts.
            _message = new StringBuilder(message);
            _stopwatch.Reset();
            _stopwatch.Start();
        }

        /// <summary>
        /// Stop the ongoing timing, nested call are not allowed. 
        /// </summary>
        public void Stop(string endMessage = null)
        {
            // This does not check _started, so Stop without a matching Start logs whatever time
            // the stopwatch holds and an empty message.
            _stopwatch.Stop();
            _message.AppendFormat(" : {0} ms.", _stopwatch.ElapsedMilliseconds);
            if (endMessage != null)
            {
                _message.AppendFormat(" End message : {0}", endMessage);
            }

            Logger.Log("[PROFILING]", _message.ToString());
            _started = false;
            // The message is cleared after logging, so a second Stop logs only the time suffix.
            _message.Clear();
        }
    }
}

using System;
using System.Diagnostics;
using Drasario.Common;

namespace Drasario.Core.Profiling
{
    /// <summary>
    /// Just put this using statement around method you want to profile and as soon as 
    /// this method ends, the timing and the message will be printed to the console.
    /// </summary>
    public class SLPerfTimer : IDisposable
    {
        /// <summary>
        /// Logs the elapsed milliseconds when disposed. It is meant to be wrapped in a using block
        /// around one scope.
        /// </summary>
        private Stopwatch _stopwatch;
        private string _message = string.Empty;

        public SLPerfTimer(string message = null)
        {
            _stopwatch = new Stopwatch();
            _stopwatch.Start();
            // A null message prints as empty text, since string concatenation treats null as an
            // empty string.
            _message = message;
        }

        public void Dispose()
        {
            _stopwatch.Stop();
            // ElapsedMilliseconds truncates, so any scope shorter than 1 ms logs 0 ms.
            Logger.Log("[PROFILING]", _message + " : " + _stopwatch.ElapsedMilliseconds.ToString() + " ms");
        }
    }
}

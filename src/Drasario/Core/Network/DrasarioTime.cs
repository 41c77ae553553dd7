/*
 * Keeps a process-wide UTC clock that can be anchored to a server time. The lazily created
 * singleton stores a reference in Unix milliseconds and a stopwatch restarted at that moment, so
 * the current time is the reference plus the elapsed milliseconds. Until it is anchored, UtcNow
 * falls back to the system clock, while reading the milliseconds first anchors the clock to the
 * system time. Subscribers to ReferenceInitialized are notified each time the reference is set.
 */
using System;
using System.Diagnostics;
using Debug = UnityEngine.Debug;

namespace Drasario.Core.Network
{
    public sealed class DrasarioTime
    {
        public static DrasarioTime Instance { get { return lazy.Value; } }
        public static DateTime UtcNow => Instance.InternUtcNow;
        public static long UtcNowAsUnixMilliseconds => Instance.InternUtcNowAsUnixMillis;

        private static readonly Lazy<DrasarioTime> lazy = new Lazy<DrasarioTime>(() => new DrasarioTime());
        /// <summary>
        /// Captured when the class's static fields are initialized, so RealtimeSinceStartup counts
        /// from that moment and not from Unity's own start.
        /// </summary>
        static float _startTime = UnityEngine.Time.realtimeSinceStartup;
        private bool _initialized = false;
        private long _startReferenceDateMS;
        private Stopwatch _stopwatch = new Stopwatch();

        private static event Action _referenceInitialized;
        
        public static event Action ReferenceInitialized
        {
            add
            {
                // Removing before adding keeps one subscription per delegate, so the same handler
                // added twice still fires once per initialization.
                _referenceInitialized -= value;
                _referenceInitialized += value;
            }
            remove
            {
                _referenceInitialized -= value;
            }
        }
        
        private DrasarioTime()
        {
        }
        
        public static DateTime Min(DateTime date1, DateTime date2)
        {
            // Comparing raw ticks ignores DateTimeKind, and the result is built with Unspecified
            // kind whatever kind the inputs had.
            var smaller = Math.Min(date1.Ticks, date2.Ticks);
            return new DateTime(smaller);
        }
        
        public static DateTime Max(DateTime date1, DateTime date2)
        {
            var bigger = Math.Max(date1.Ticks, date2.Ticks);
            return new DateTime(bigger);
        }

        /// <summary>
        /// Initialize time reference.
        /// </summary>
        /// <param name="referenceTime">An UTC datetime</param>
        public void _InitializeReference(DateTime referenceTime)
        {
            // The DateTimeOffset constructor takes its offset from the value's Kind: a Utc value
            // converts with zero offset, while a Local or Unspecified one is shifted by the local
            // offset.
            var referenceTimeUnixTimeStamp = new DateTimeOffset(referenceTime);
            _InitializeReference(referenceTimeUnixTimeStamp.ToUnixTimeMilliseconds());
        }

        /// <summary>
        /// Initialize time reference.
        /// </summary>
        /// <param name="unixMillisReferenceTime">A server time reference in milliseconds unix time</param>
        public void _InitializeReference(long unixMillisReferenceTime)
        {
            _startReferenceDateMS = unixMillisReferenceTime;
            _initialized = true;

            // Restarting the stopwatch ties elapsed time to the new reference; anchoring again
            // discards the time counted against the old one.
            _stopwatch.Restart();

            _referenceInitialized?.Invoke();
        }

        private long InternUtcNowAsUnixMillis
        {
            get
            {
                if (!_initialized)
                {
                    // InternUtcNow still returns the system clock here because the flag is false,
                    // so the first read anchors the clock to the system UTC time.
                    _InitializeReference(InternUtcNow);
                }

                // Example: a reference of 1,000,000 ms read 250 ms after anchoring gives
                // 1,000,250.
                return _startReferenceDateMS + _stopwatch.ElapsedMilliseconds;
            }
        }
        
        private DateTime InternUtcNow
        {
            get
            {
                if (!_initialized)
                {
                    return DateTime.UtcNow;
                }

                // Once anchored, GetTime goes back through UtcNowAsUnixMilliseconds, which skips
                // anchoring again because the flag is now set.
                return GetTime();
            }
        }

        /// <summary>
        ///     Return the current UTC time computed from the time reference.
        /// </summary>
        public DateTime GetTime()
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(UtcNowAsUnixMilliseconds).UtcDateTime;
        }

        /// <summary>
        /// Returns a value in seconds corresponding to the realtime since Unity initialization.
        /// It does not reflect the actual progress of the game. (See Time.realTimeSinceStartup)
        /// </summary>
        public static float RealtimeSinceStartup => UnityEngine.Time.realtimeSinceStartup - _startTime;
        
    }
}

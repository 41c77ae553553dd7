/*
 * Sliding-window request limiter in which each recorded request holds a slot until its period
 * expires. Reading RemainingRequestCount, and through it CanRequest and NextRequestAllowed, first
 * drops expired entries, so the counts reflect the current time.
 */
using System;
using System.Collections.Generic;

namespace Drasario.Store.Leaderboard
{
    public class RequestLimiter
    {
        public bool CanRequest => RemainingRequestCount != 0;
        /// <summary>
        /// When blocked, the next request is allowed one tick after the oldest entry expires.
        /// Example: with a period of 60s and a maximum of 3, requests at 0s, 10s and 20s expire at
        /// 60s, 70s and 80s; at 30s none remain and this returns 60s plus one tick.
        /// </summary>
        public DateTime NextRequestAllowed => CanRequest ? DateTime.UtcNow : _recordedRequestsExpirationTimes.Peek() + new TimeSpan(1);
        public uint RemainingRequestCount
        {
            get
            {
                UpdateRecordedRequest();
                return _maxRequestAllowed - (uint)_recordedRequestsExpirationTimes.Count;
            }
        }

        private Queue<DateTime> _recordedRequestsExpirationTimes = new Queue<DateTime>();
        private uint _maxRequestAllowed;
        private TimeSpan _periode;
        
        public RequestLimiter(TimeSpan periode, uint maxRequestAllowed)
        {
            _periode = periode;
            _maxRequestAllowed = maxRequestAllowed;
        }

        public void RecordRequest()
        {
            // Recording does not consult the limit, so callers check CanRequest before calling
            // this.
            _recordedRequestsExpirationTimes.Enqueue(DateTime.UtcNow + _periode);
        }

        private void UpdateRecordedRequest()
        {
            if (_recordedRequestsExpirationTimes.Count < 1)
                return;

            bool continueLoop = true;
            DateTime result;
            // Every entry adds the same period to its recording time, so the queue is ordered
            // oldest-first and the loop stops at the first unexpired head; at 65s in the example
            // above it drops only the 60s entry, leaving one request available.
            while (continueLoop)
            {
                if (_recordedRequestsExpirationTimes.TryPeek(out result) && result < DateTime.UtcNow)
                {
                    _recordedRequestsExpirationTimes.Dequeue();
                }
                else
                {
                    continueLoop = false;
                }
            }
        }
    }
}

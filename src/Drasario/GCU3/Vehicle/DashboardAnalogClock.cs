/*
 * Drives an hour hand and a minute hand from the local wall clock, either of which may be left
 * unassigned. Initialize captures the local UTC offset and each hand's starting rotation. OnUpdate
 * polls once per second, rebuilds local time from DateTime.UtcNow plus that offset, and rotates
 * the hands only when the minute index changes. Dispose puts both hands back to their starting
 * rotations.
 */
using System;
using UnityEngine;

namespace Drasario.GCU3.Vehicle
{
    /// <summary>
    /// Two-hand analog clock: a hand is reoriented only when the displayed minute actually changes.
    /// Both hands turn clockwise from the rotation they had at initialization.
    /// </summary>
    public sealed class DashboardAnalogClock : MonoBehaviour, IDashboardComponent, IDisposable
    {
        private const float POLL_INTERVAL = 1f;

        [SerializeField]
        private RectTransform _hourHand;
        [SerializeField]
        private RectTransform _minuteHand;

        public bool HasUpdate => true;

        private TimeSpan _utcOffset = TimeSpan.Zero;
        private int _displayedMinute = -1;
        private float _pollTimer;
        private Quaternion _hourRest = Quaternion.identity;
        private Quaternion _minuteRest = Quaternion.identity;

        public void Initialize(DashboardDirector director)
        {
            // The offset is read only once, so a later change of the local offset is not shown
            // until Initialize runs again.
            _utcOffset = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);
            _pollTimer = 0f;
            _displayedMinute = -1;
            _hourRest = _hourHand != null ? _hourHand.localRotation : Quaternion.identity;
            _minuteRest = _minuteHand != null ? _minuteHand.localRotation : Quaternion.identity;
        }

        public void OnUpdate(float deltaTime)
        {
            // The timer starts at zero, so the first call already passes and sets the hands at
            // once.
            _pollTimer -= deltaTime;
            if (_pollTimer > 0f)
            {
                return;
            }

            _pollTimer = POLL_INTERVAL;

            DateTime now = DateTime.UtcNow + _utcOffset;
            int minute = now.Hour * 60 + now.Minute;
            if (minute == _displayedMinute)
            {
                return;
            }

            _displayedMinute = minute;
            if (_hourHand != null)
            {
                // The hour angle is 30 degrees per hour plus the minute fraction: at 15:30 this
                // gives (3 + 0.5) × 30 = 105 degrees, and the minute hand gets 30 × 6 = 180
                // degrees.
                _hourHand.localRotation = _hourRest * Quaternion.Euler(0f, 0f, -(now.Hour % 12 + now.Minute / 60f) * 30f);
            }
            if (_minuteHand != null)
            {
                _minuteHand.localRotation = _minuteRest * Quaternion.Euler(0f, 0f, -now.Minute * 6f);
            }
        }

        public void Dispose()
        {
            if (_hourHand != null)
            {
                _hourHand.localRotation = _hourRest;
            }
            if (_minuteHand != null)
            {
                _minuteHand.localRotation = _minuteRest;
            }
            _displayedMinute = -1;
        }
    }
}

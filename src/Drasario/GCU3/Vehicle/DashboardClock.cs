/*
 * Formats hours and minutes digit by digit into a five-character buffer and the date into a
 * ten-character buffer, handing each to TMP_Text.SetCharArray. Initialize resets the cached
 * minute, day and period to -1 so that the first poll writes everything. Dispose resets them
 * again, so the next poll after it rewrites all fields. The date and time parts update
 * independently, so a date text alone works without a time text.
 */
using System;
using TMPro;
using UnityEngine;

namespace Drasario.GCU3.Vehicle
{
    /// <summary>
    /// Writes the wall clock into a text field once per minute, with an optional AM / PM period text
    /// and an optional date text. The offset to the device timezone is resolved once at initialization
    /// and then applied to DateTime.UtcNow on a slow timer; the characters are written into reused
    /// buffers and the text fields are set only when the minute or the day actually changes.
    /// </summary>
    public sealed class DashboardClock : MonoBehaviour, IDashboardComponent, IDisposable
    {
        private const float POLL_INTERVAL = 1f;

        [SerializeField]
        private TMP_Text _text;
        [SerializeField, Tooltip("12-hour time (1:45), AM / PM written to the period text.")]
        private bool _twelveHour;
        [SerializeField]
        private TMP_Text _periodText;
        [SerializeField] private string _amLabel = "AM";
        [SerializeField] private string _pmLabel = "PM";
        [SerializeField, Tooltip("Optional date text: dd.MM.yyyy, or MM/dd/yyyy when month first.")]
        private TMP_Text _dateText;
        [SerializeField]
        private bool _monthFirst;

        public bool HasUpdate => true;

        // Reused buffers: at most five characters ("23:45"); no string built per poll.
        private readonly char[] _characters = new char[5];
        private readonly char[] _dateCharacters = new char[10];
        private TimeSpan _utcOffset = TimeSpan.Zero;
        private int _displayedMinute = -1;
        private int _displayedDay = -1;
        private int _displayedPeriod = -1;
        private float _pollTimer;

        public void Initialize(DashboardDirector director)
        {
            _utcOffset = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);
            _pollTimer = 0f;
            _displayedMinute = -1;
            _displayedDay = -1;
            _displayedPeriod = -1;
        }

        public void OnUpdate(float deltaTime)
        {
            _pollTimer -= deltaTime;
            // Because this return comes before the timer reset, each frame rechecks the fields for
            // as long as both are unassigned.
            if (_pollTimer > 0f
                || (_text == null && _dateText == null))
            {
                return;
            }

            _pollTimer = POLL_INTERVAL;

            DateTime now = DateTime.UtcNow + _utcOffset;
            int minute = now.Hour * 60 + now.Minute;
            // The date is rewritten when the day of the year changes, and it is checked before the
            // time so that a missing time text does not skip it.
            if (_dateText != null && now.DayOfYear != _displayedDay)
            {
                _displayedDay = now.DayOfYear;
                WriteDate(now);
            }
            if (minute == _displayedMinute || _text == null)
            {
                return;
            }

            _displayedMinute = minute;

            int hour = now.Hour;
            int length = 0;
            if (_twelveHour)
            {
                // The period text is written only on an AM / PM switch, and only when a period
                // text is assigned.
                int period = hour < 12 ? 0 : 1; // 0 = AM, 1 = PM
                if (_periodText != null && period != _displayedPeriod)
                {
                    _displayedPeriod = period;
                    _periodText.SetText(period == 0 ? _amLabel : _pmLabel);
                }
                // Maps 0 to 12 and 13–23 to 1–11: at 13:05 the text becomes "1:05" with length 4,
                // and the period is PM.
                hour = hour % 12 == 0 ? 12 : hour % 12;
            }

            // A leading hour digit is written only from 10 up, so 9:07 stays four characters,
            // while the minute always keeps two digits.
            if (hour >= 10)
            {
                _characters[length++] = (char)('0' + hour / 10);
            }
            _characters[length++] = (char)('0' + hour % 10);
            _characters[length++] = ':';
            _characters[length++] = (char)('0' + now.Minute / 10);
            _characters[length++] = (char)('0' + now.Minute % 10);
            _text.SetCharArray(_characters, 0, length);
        }

        private void WriteDate(DateTime now)
        {
            // Day-first order uses '.' as the separator and month-first order uses '/'; day and
            // month are each padded to two digits.
            int first = _monthFirst ? now.Month : now.Day;
            int second = _monthFirst ? now.Day : now.Month;
            char separator = _monthFirst ? '/' : '.';
            _dateCharacters[0] = (char)('0' + first / 10);
            _dateCharacters[1] = (char)('0' + first % 10);
            _dateCharacters[2] = separator;
            _dateCharacters[3] = (char)('0' + second / 10);
            _dateCharacters[4] = (char)('0' + second % 10);
            _dateCharacters[5] = separator;
            // The year digits come from repeated division, from year / 1000 % 10 for the thousands
            // down to year % 10 for the units, so the year is always written as exactly four
            // digits.
            _dateCharacters[6] = (char)('0' + now.Year / 1000 % 10);
            _dateCharacters[7] = (char)('0' + now.Year / 100 % 10);
            _dateCharacters[8] = (char)('0' + now.Year / 10 % 10);
            _dateCharacters[9] = (char)('0' + now.Year % 10);
            _dateText.SetCharArray(_dateCharacters, 0, 10);
        }

        public void Dispose()
        {
            // Clearing the caches makes the next poll rewrite the time, the period and the date
            // even if none of them changed.
            _displayedMinute = -1;
            _displayedDay = -1;
            _displayedPeriod = -1;
        }
    }
}

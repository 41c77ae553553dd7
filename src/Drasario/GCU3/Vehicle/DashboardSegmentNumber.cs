using System;
using UnityEngine;

namespace Drasario.GCU3.Vehicle
{
    /// <summary>
    /// The number of a DashboardSegmentText display: a sensor value printed in decimal notation, decimal point included, optionally padded with zeros to the width of the display.
    /// </summary>
    public sealed class DashboardSegmentNumber : IDashboardSimpleComponent
    {
        private const int MAX_CHARACTERS = 16;

        [SerializeField] private DashboardSegmentText _display;
        [SerializeField, Tooltip("Sensor value multiplier.")]
        private float _scale = 1f;
        [SerializeField, Range(0, 3)]
        private int _decimals;
        [SerializeField, Tooltip("Pad with zeros up to the display width (odometer style) instead of blanks.")]
        private bool _leadingZeros;

        private readonly char[] _characters = new char[MAX_CHARACTERS];
        /// <summary>
        /// long.MinValue can never equal the absolute value computed below, so the first update
        /// always prints.
        /// </summary>
        private long _displayedValue = long.MinValue;

        public override void Initialize(DashboardDirector director)
        {
            base.Initialize(director);
            _displayedValue = long.MinValue;
        }

        public override void OnUpdate(float deltaTime)
        {
            base.OnUpdate(deltaTime);

            if (Sensor == null || _display == null)
            {
                return;
            }

            // The value becomes a fixed-point integer: 12.34 with 1 decimal gives 123. The cast
            // truncates, and the sign is dropped because the display has no minus.
            long value = (long)Mathf.Abs(Sensor.RetrieveValue() * _scale * Pow10(_decimals));

            if (value != _displayedValue)
            {
                _displayedValue = value;
                // With leading zeros the minimum width is the display width, so 42 on a 5-cell
                // display prints 00042.
                int length = Format(value, _decimals, _leadingZeros ? _display.CharacterCount : 0, _characters);
                _display.SetCharacters(_characters, length);
            }
        }

        /// <summary>
        /// Writes the fixed point digits least significant first from the buffer end, the decimal point in place, then moves them to the buffer start.
        /// Returns the number of characters.
        /// </summary>
        public static int Format(long fixedPoint, int decimals, int minimumDigits, char[] buffer)
        {
            int cursor = buffer.Length;
            int digits = 0;

            do
            {
                // The point goes in once the decimals are written, so 123 with 1 decimal gives
                // "12.3" and 5 with 2 decimals gives "0.05".
                if (digits == decimals && decimals > 0)
                {
                    buffer[--cursor] = '.';
                }

                buffer[--cursor] = (char)('0' + fixedPoint % 10);
                fixedPoint /= 10;
                digits++;

                // Stops when the number is used up, at least one integer digit follows the
                // decimals and the minimum width is met.
                if (fixedPoint <= 0 && digits > decimals && digits >= minimumDigits)
                {
                    break;
                }
            }
            while (cursor > 1);

            int length = buffer.Length - cursor;
            // The digits are moved to the buffer start so the caller reads them from index 0.
            Array.Copy(buffer, cursor, buffer, 0, length);
            return length;
        }

        private static float Pow10(int exponent)
        {
            float result = 1f;
            for (int i = 0; i < exponent; i++)
            {
                result *= 10f;
            }
            return result;
        }
    }
}

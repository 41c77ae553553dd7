/*
 * Writes numbers and time counters into existing strings in place through unsafe pointers, so the
 * caller's string instance changes and no new string is allocated. A caller first creates a string
 * of the needed length, for instance with AllocateNewTimeCounterMMSSUUU, then calls a Format
 * method on each update. FormatDigits splits a value into the static _buffer, and the digits are
 * mapped to characters through DIGIT_CHARS. Positions that are not needed are filled with
 * EMPTY_CHAR instead of being removed, because the string length cannot change. All methods share
 * that one buffer, so calls must not overlap across threads.
 */
using UnityEngine;
using TMPro;
using System;
using Drasario.Common;

namespace Drasario.Core.UI
{
    public static class NoAllocStringHelper
    {
        /// <summary>
        /// Zero-width space used as filler, so padded positions keep the string length but take no
        /// visible room.
        /// </summary>
        public static readonly char EMPTY_CHAR = '\u200B';

        private static readonly char[] DIGIT_CHARS = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };

        private static readonly int BUFFER_SIZE = 10;
        /// <summary>
        /// Scratch space for up to ten digits, enough for any int magnitude; decimal counts above
        /// ten are clamped to this size in FormatNumber.
        /// </summary>
        private static int[] _buffer = new int[BUFFER_SIZE];

        /// <summary>
        /// Overwrites every character with EMPTY_CHAR and keeps the length, so the same instance
        /// can be reused and shows as blank.
        /// </summary>
        public static unsafe void EmptyString(ref string str)
        {
            fixed (char* raw = str)
            {
                int size = str.Length;
                for (int i = 0; i < size; ++i)
                {
                    raw[i] = EMPTY_CHAR;
                }
            }
        }

        /// <summary>
        /// The pointer write has no bounds check, so index must lie inside the string.
        /// </summary>
        public static unsafe void ReplaceChar(ref string str, int index, char newChar)
        {
            fixed (char* raw = str)
            {
                raw[index] = newChar;
            }
        }

        // Return the number of digits for the absolute value of the given integer value
        // except for the value 0. The minimum value is 1.
        public static int ComputeNbDigits(int value)
        {
            // Example: -4521 has absolute value 4521, which passes the tests for 10, 100 and 1000
            // but not 10000, so the result is 4.
            int absValue = Mathf.Abs(value);
            if (absValue >= 10)
            {
                if (absValue >= 100)
                {
                    if (absValue >= 1000)
                    {
                        if (absValue >= 10000)
                        {
                            if (absValue >= 100000)
                            {
                                if (absValue >= 1000000)
                                {
                                    if (absValue >= 10000000)
                                    {
                                        if (absValue >= 100000000)
                                        {
                                            if (absValue >= 1000000000)
                                            {
                                                return 10;
                                            }

                                            return 9;
                                        }

                                        return 8;
                                    }

                                    return 7;
                                }

                                return 6;
                            }

                            return 5;
                        }

                        return 4;
                    }

                    return 3;
                }

                return 2;
            }

            return 1;
        }

        /// <summary>
        /// Example: 12.34 with 2 decimals gives integerPart 12, pow 100, decimalPart 34 and
        /// nbDigits 2 + 2 + 1 = 5, so the first five characters become "12.34". Characters after
        /// nbDigits are left as they were, no sign is written, and because FormatDigits clamps each
        /// digit to 0–9 a negative value comes out as zeros. The return value is nbDigits even when
        /// the string was too short to hold them all.
        /// </summary>
        public static unsafe int FormatNumber(ref string str, float value, int nbDecimals)
        {
            int integerPart = (int)value;
            float floatPart = value - integerPart;

            float pow = Exp(10, nbDecimals);
            // Truncates instead of rounding, once the float error (at most 2^-23 of the value and
            // of the product) is added back, so 1.3 with 1 decimal gives 3, not 2.
            int decimalPart = (int)(floatPart * pow + (Mathf.Abs(value) + 1f) * pow * 1.2e-7f);

            int nbIntegerDigits = ComputeNbDigits(integerPart);
            int nbDecimalDigits = Mathf.Clamp(nbDecimals, 0, BUFFER_SIZE);
            int nbDigits = nbIntegerDigits + (nbDecimals > 0 ? nbDecimalDigits + 1 : 0);
            // Only warns; the writes below stop at the string's length.
            if (nbDigits > str.Length)
            {
                Drasario.Common.Logger.LogWarning("NoAllocStringHelper", $"The string is not long enough for the given integer value.");
            }

            FormatDigits(integerPart, ref _buffer, nbIntegerDigits);

            fixed (char* raw = str)
            {
                for (int i = 0; i < nbIntegerDigits && i < str.Length; ++i)
                {
                    raw[i] = DIGIT_CHARS[_buffer[i]];
                }
                if (nbDecimals > 0 && nbIntegerDigits < str.Length)
                {
                    raw[nbIntegerDigits] = '.';
                }
            }

            // This reuses _buffer, which is why the integer digits had to be copied into the
            // string before this call.
            FormatDigits(decimalPart, ref _buffer, nbDecimalDigits);
            fixed (char* raw = str)
            {
                for (int i = nbIntegerDigits + 1; i < nbDigits && i < str.Length; ++i)
                {
                    raw[i] = DIGIT_CHARS[_buffer[i - nbIntegerDigits - 1]];
                }
            }

            return nbDigits;
        }

        public static unsafe int FormatNumber(ref string str, int value)
        {
            int nbDigits = ComputeNbDigits(value);
            int strLength = str.Length;
            if (nbDigits > strLength)
            {
                Drasario.Common.Logger.LogWarning("NoAllocStringHelper", $"The string is not long enough for the given integer value.");
            }

            FormatDigits(value, ref _buffer, nbDigits);

            fixed (char* raw = str)
            {
                for (int i = 0; i < strLength; ++i)
                {
                    // Right-aligns the digits and fills the left side with EMPTY_CHAR. Example: 42
                    // in a 5-character string gives three fillers followed by "42". If the number
                    // is longer than the string, the offset becomes negative and the leading
                    // digits are dropped, so 12345 in a 3-character string shows "345".
                    raw[i] = strLength - i <= nbDigits ? DIGIT_CHARS[_buffer[i - (strLength - nbDigits)]] : EMPTY_CHAR;
                }
            }

            return nbDigits;
        }

        public static string AllocateNewTimeCounterMMSSUUU(string prefix = "", bool emptyTime = false)
        {
            string time = emptyTime ? "--:--.---" : "00:00.000";

            // The copy matters because with an empty prefix the concatenation can return the
            // literal itself, and the in-place writes would then alter that shared literal
            // wherever it is used.
            return string.Copy($"{prefix}{ time }");
        }

        /// <summary>
        /// Writes the time into the "MM:SS.UUU" that ends the string (any prefix before it is kept).
        /// </summary>
        public static void FormatTimeCounterMMSSUUU(ref string timeStr, TimeSpan time)
        {
            int length = timeStr.Length;
            // Example: "Lap 00:00.000" has length 13, so minutes go at 4, seconds at 7 and
            // milliseconds at 10; this relies on the string ending in the 9-character pattern.
            FormatTimeCounterMMSSUUU(ref timeStr, time, length - 9, length - 6, length - 3);
        }

        /// <summary>
        /// Only the Minutes, Seconds and Milliseconds components are written, so hours are dropped:
        /// 1 h 02 min 03.004 s shows as 02:03.004. Separators are not written and must already be
        /// in the string.
        /// </summary>
        public static unsafe void FormatTimeCounterMMSSUUU(ref string timeStr, TimeSpan time, int minutesIndex = 0, int secondsIndex = 3, int millithsIndex = 6)
        {
            FormatDigits(time.Minutes, ref _buffer, digitCount: 2);
            fixed (char* raw = timeStr)
            {
                raw[minutesIndex    ] = DIGIT_CHARS[_buffer[0]];
                raw[minutesIndex + 1] = DIGIT_CHARS[_buffer[1]];
            }

            FormatDigits(time.Seconds, ref _buffer, digitCount: 2);
            fixed (char* raw = timeStr)
            {
                raw[secondsIndex    ] = DIGIT_CHARS[_buffer[0]];
                raw[secondsIndex + 1] = DIGIT_CHARS[_buffer[1]];
            }

            FormatDigits(time.Milliseconds, ref _buffer, digitCount: 3);
            fixed (char* raw = timeStr)
            {
                raw[millithsIndex    ] = DIGIT_CHARS[_buffer[0]];
                raw[millithsIndex + 1] = DIGIT_CHARS[_buffer[1]];
                raw[millithsIndex + 2] = DIGIT_CHARS[_buffer[2]];
            }
        }

        public static unsafe void FormatTimeCounterMMSSHH(ref string timeStr, TimeSpan time, int minutesIndex, int secondsIndex, int hundredthsIndex)
        {
            FormatDigits(time.Minutes, ref _buffer, digitCount: 2);
            fixed (char* raw = timeStr)
            {
                raw[minutesIndex    ] = DIGIT_CHARS[_buffer[0]];
                raw[minutesIndex + 1] = DIGIT_CHARS[_buffer[1]];
            }

            FormatDigits(time.Seconds, ref _buffer, digitCount: 2);
            fixed (char* raw = timeStr)
            {
                raw[secondsIndex    ] = DIGIT_CHARS[_buffer[0]];
                raw[secondsIndex + 1] = DIGIT_CHARS[_buffer[1]];
            }

            // Hundredths are rounded here. 995 ms rounds to 100, which FormatDigits clamps to 99
            // with no carry into the seconds.
            FormatDigits(Mathf.RoundToInt((float)time.Milliseconds / 10), ref _buffer, digitCount: 2);
            fixed (char* raw = timeStr)
            {
                raw[hundredthsIndex    ] = DIGIT_CHARS[_buffer[0]];
                raw[hundredthsIndex + 1] = DIGIT_CHARS[_buffer[1]];
            }
        }

        /// <summary>
        /// Milliseconds are ignored, so the seconds are truncated and never rounded up.
        /// </summary>
        public static unsafe void FormatTimeCounterMMSS(ref string timeStr, TimeSpan time, int minutesIndex, int secondsIndex)
        {
            FormatDigits(time.Minutes, ref _buffer, digitCount: 2);
            fixed (char* raw = timeStr)
            {
                raw[minutesIndex    ] = DIGIT_CHARS[_buffer[0]];
                raw[minutesIndex + 1] = DIGIT_CHARS[_buffer[1]];
            }

            FormatDigits(time.Seconds, ref _buffer, digitCount: 2);
            fixed (char* raw = timeStr)
            {
                raw[secondsIndex    ] = DIGIT_CHARS[_buffer[0]];
                raw[secondsIndex + 1] = DIGIT_CHARS[_buffer[1]];
            }
        }

        public static unsafe void FormatPartialTimeCounter(ref string timeStr, TimeSpan time, int secondsDigits)
        {
            // Minutes are folded into a total second count (hours are dropped) and right-aligned
            // in the first three characters, with fillers on the left. Example: 1 min 05.678 s
            // with secondsDigits 2 gives 65, so the string reads filler, "65", ".", "67" using
            // truncated hundredths. A total too large for secondsDigits clamps its digits, so 125
            // s in two digits shows 99. The string needs at least six characters.
            FormatDigits((time.Minutes * 60) + time.Seconds, ref _buffer, secondsDigits);
            fixed (char* raw = timeStr)
            {
                for (int i = 0; i < 3; ++i)
                {
                    raw[i] = 3 - i <= secondsDigits ? DIGIT_CHARS[_buffer[i - (3 - secondsDigits)]] : EMPTY_CHAR;
                }
            }

            FormatDigits(time.Milliseconds / 10, ref _buffer, digitCount: 2);
            fixed (char* raw = timeStr)
            {
                raw[3] = '.';
                raw[4] = DIGIT_CHARS[_buffer[0]];
                raw[5] = DIGIT_CHARS[_buffer[1]];
            }
        }

        public static unsafe void FormatUnsignedPartialTimeCounter(ref string timeStr, float sign, TimeSpan time, int secondsDigits)
        {
            FormatDigits((time.Minutes * 60) + time.Seconds, ref _buffer, secondsDigits);
            fixed (char* raw = timeStr)
            {
                for (int i = 0; i < 4; ++i)
                {
                    // The sign goes just left of the digits. Example: secondsDigits 2, a negative
                    // sign and 7.25 s give filler, "-", "07", ".", "25". Leading zeros are kept
                    // because FormatDigits pads to secondsDigits.
                    if (4 - i == secondsDigits + 1)
                    {
                        raw[i] = sign < 0 ? '-' : '+';
                    }
                    else if (4 - i <= secondsDigits)
                    {
                        raw[i] = DIGIT_CHARS[_buffer[i - (4 - secondsDigits)]];
                    }
                    else
                    {
                        raw[i] = EMPTY_CHAR;
                    }
                }
            }

            FormatDigits(Mathf.RoundToInt((float)time.Milliseconds / 10), ref _buffer, digitCount: 2);
            fixed (char* raw = timeStr)
            {
                raw[4] = '.';
                raw[5] = DIGIT_CHARS[_buffer[0]];
                raw[6] = DIGIT_CHARS[_buffer[1]];
            }
        }

        public static unsafe void FormatUnsignedTimeCounter(ref string timeStr, float sign, TimeSpan time, int signIndex, int minutesIndex, int secondsIndex, int hundredthsIndex)
        {
            fixed (char* raw = timeStr)
            {
                // Zero and positive signs both print '+'; hundredths below are truncated rather
                // than rounded as in FormatTimeCounterMMSSHH.
                if (sign < 0)
                {
                    raw[signIndex] = '-';
                }
                else
                {
                    raw[signIndex] = '+';
                }
            }

            FormatDigits(time.Minutes, ref _buffer, digitCount: 2);
            fixed (char* raw = timeStr)
            {
                raw[minutesIndex    ] = DIGIT_CHARS[_buffer[0]];
                raw[minutesIndex + 1] = DIGIT_CHARS[_buffer[1]];
            }

            FormatDigits(time.Seconds, ref _buffer, digitCount: 2);
            fixed (char* raw = timeStr)
            {
                raw[secondsIndex    ] = DIGIT_CHARS[_buffer[0]];
                raw[secondsIndex + 1] = DIGIT_CHARS[_buffer[1]];
            }

            FormatDigits(time.Milliseconds / 10, ref _buffer, digitCount: 2);
            fixed (char* raw = timeStr)
            {
                raw[hundredthsIndex    ] = DIGIT_CHARS[_buffer[0]];
                raw[hundredthsIndex + 1] = DIGIT_CHARS[_buffer[1]];
            }
        }

        public static unsafe void FormatSpeedCounter(ref string speedStr, int speedValue, int startIndex = 0)
        {
            // Always three digits with leading zeros, e.g. 7 gives "007". Larger values saturate:
            // 1234 gives 9, then 334 gives 9, then 244 gives 9, so the result is "999".
            FormatDigits(speedValue, ref _buffer, digitCount: 3);
            fixed (char* raw = speedStr)
            {
                raw[startIndex] = DIGIT_CHARS[_buffer[0]];
                raw[startIndex + 1] = DIGIT_CHARS[_buffer[1]];
                raw[startIndex + 2] = DIGIT_CHARS[_buffer[2]];
            }
        }

        public static unsafe void FormatPositivePercentage(ref string percentageString, int percentageValue, string percentageSymbol, int percentagePattern)
        {
            int nbDigits = ComputeNbDigits(percentageValue);
            int size = percentageString.Length;
            int symbolLength = percentageSymbol.Length;
            int nbDigitsAndSymbol = nbDigits + symbolLength;

            FormatDigits(percentageValue, ref _buffer, nbDigits);

            // Patterns 0 and 1 place the symbol after the digits and any other value places it
            // before. Example: 75 with "%" in a 5-character string gives "75%" plus two fillers
            // for pattern 0, and "%75" plus two fillers for pattern 2. Anything past the string's
            // length is dropped.
            bool percentageOnTheRight = percentagePattern == 0 || percentagePattern == 1;

            fixed (char* rawSymbol = percentageSymbol, rawStr = percentageString)
            {
                for (int i = 0; i < size; ++i)
                {
                    if (percentageOnTheRight)
                    {
                        if (i < nbDigits)
                        {
                            rawStr[i] = DIGIT_CHARS[_buffer[i]];
                        }
                        else if (i < nbDigitsAndSymbol)
                        {
                            rawStr[i] = rawSymbol[i - nbDigits];
                        }
                        else
                        {
                            rawStr[i] = EMPTY_CHAR;
                        }
                    }
                    else
                    {
                        if (i < symbolLength)
                        {
                            rawStr[i] = rawSymbol[i];
                        }
                        else if (i < nbDigitsAndSymbol)
                        {
                            rawStr[i] = DIGIT_CHARS[_buffer[i - symbolLength]];
                        }
                        else
                        {
                            rawStr[i] = EMPTY_CHAR;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Integer power by repeated multiplication. exp 0 gives 1, and a negative exp skips the
        /// loop and returns value itself.
        /// </summary>
        private static int Exp(int value, int exp)
        {
            if (exp == 0)
            {
                return 1;
            }

            int result = value;
            for (int i = 0; i < exp - 1; ++i)
            {
                result *= value;
            }

            return result;
        }

        /// <summary>
        /// Fills digitCount entries most significant first and zero-pads on the left, e.g. 7 with
        /// count 3 gives 0, 0, 7. Each digit is clamped to 0–9, so a value too large for the count
        /// saturates instead of overflowing into the next position.
        /// </summary>
        private static void FormatDigits(int value, ref int[] digits, int digitCount)
        {
            for (int i = 0; i < digitCount; ++i)
            {
                int digitBasedExp = Exp(10, digitCount - (i + 1));
                digits[i] = Mathf.Clamp(value / digitBasedExp, 0, 9);
                value -= digits[i] * digitBasedExp;
            }
        }
    }
}

/*
 * Converts a TimeSpan's whole days to approximate years or months using average Gregorian lengths.
 */
using System;

namespace Drasario.Common
{
    public static class DateExtensions
    {
        public static int Years(this TimeSpan timespan)
        {
            double days = timespan.Days;
            // The cast truncates toward zero: 400 days gives 1, -400 gives -1.
            return (int) (days / 365.2425);
        }

        public static int Months(this TimeSpan timespan)
        {
            double days = timespan.Days;
            return (int) (days / 30.436875);
        }
    }
}

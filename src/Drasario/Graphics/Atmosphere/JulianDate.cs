using System;

namespace Drasario.Graphics.Atmosphere
{
    // Condensed version of http://www.cookbook-r.com/Numbers/Converting_between_Julian_and_Gregorian_dates/

    public class JulianDate
    {
        // Start by defining a function that will tell us whether a given date was Julian or Gregorian - note that
        // the result will be the same regardless of whether we determine it based on the original Julian date, or
        // the new proleptic Gregorian date
        /// <summary>
        /// Test if the given date is a Julian vs a Gregorian date. For example January, 1980 (year=1980, month=1) would
        /// return false (this date is not in the Julian Calendar, as the Gregorian Calendar was adopted in both USA and Britian
        /// in 1752.  October, 1000 (year=1000, month=10) would return True.
        /// </summary>
        /// <param name="year">Year to test.</param>
        /// <param name="month">Month to test.</param>
        /// <param name="day">Day to test.</param>
        /// <returns>
        /// A boolean where true means the date is in the Julian Calendar, and false means the
        /// date is the Gregorian calendar.
        /// </returns>
        public static bool isJulianDate(int year, int month, int day)
        {
            // Dates are compared year, month, then day against the Gregorian switch in October
            // 1582.
            if (year < 1582){return true; }else if (year > 1582){return false;}
            if(month < 10){return true;}else if (month > 10){ return false;}
            // 5 to 14 October 1582 were skipped at the switch, so those dates throw.
            if (day < 5){ return true;}else if (day > 14) {return false;}
            throw new ArgumentOutOfRangeException("This date is not valid as it does not exist in either the Julian or " +
                  "the Gregorian calendars.");
        }



        // Next define functions to calculate the Julian Day (days elapsed since Noon on January 1, 4713 BC) as
        // either a "floor" (midpoint is 12:00 PM, half-integer) or a "ceiling" (midpoint is 12:00 AM, integer)
        /// <summary>
        /// Calculate the Julian Day (days elapsed since Noon on January 1, 4713 BC)
        /// </summary>
        /// <param name="year">Year to calculate for.</param>
        /// <param name="month">Month to calculate for.</param>
        /// <param name="day">Day to calculate for.</param>
        /// <param name="hour">A number 0-23, indicating the UTC hour the user wishes to use.</param>
        /// <param name="minute">A number 0-60, indicating the minute the user wishes to use.</param>
        /// <param name="second">A number 0-60, indicating the second the user wishes to use.</param>
        /// <param name="millisecond">A number ranging 0-1000, indicating the millisecond the user wishes to use.</param>
        /// <returns>Floating point number of the Julian Day (days elapsed since Noon on January 1, 4713 BC).</returns>
        static double DateToJD(int year, int month, int day, int hour, int minute, int second, int millisecond)
        {
            bool isJulianDateBool = isJulianDate(year, month, day);
            // January and February count as months 13 and 14 of the previous year so the leap day
            // falls at year end.
            int adjustedMonth = month > 2 ? month : month + 12;
            int adjustedYear = month > 2 ? year : year - 1;
            // Day plus fractional day, not milliseconds; e.g. day 1 at 18:00 gives 1.75.
            double timeInMs = day + hour / 24.0 + minute / 1440.0 + (second + millisecond / 1000.0) / 86400.0;
            // Gregorian century correction, zero for Julian dates; e.g. adjusted year 2000 gives 2
            // - 20 + 5 = -13.
            int alpha = isJulianDateBool ? 0: 2 - adjustedYear / 100 + (adjustedYear / 100) / 4;

            // Integer truncation of both terms is part of the formula; 1 January 2000 at 12:00
            // gives 2451545.0.
            return (int)(365.25 * (adjustedYear + 4716)) + (int)(30.6001 * (adjustedMonth + 1)) + timeInMs + alpha - 1524.5;
        }

        /// <summary>
        /// Returns the Julian Day from UTC parameters.
        /// </summary>
        /// <param name="year">Year to calculate for.</param>
        /// <param name="month">Month to calculate for.</param>
        /// <param name="day">Day to calculate for.</param>
        /// <param name="hour">A number 0-23, indicating the UTC hour the user wishes to use.</param>
        /// <param name="minute">A number 0-60, indicating the minute the user wishes to use.</param>
        /// <param name="second">A number 0-60, indicating the second the user wishes to use.</param>
        /// <param name="millisecond">A number ranging 0-1000, indicating the millisecond the user wishes to use.</param>
        /// <returns>Floating point number of the Julian Day (days elapsed since Noon on January 1, 4713 BC).</returns>
        public static double JD(int year, int month, int day, int hour, int minute, int second, int millisecond)
        {
            return DateToJD(year, month, day, hour, minute, second, millisecond);
        }

        /// <summary>
        /// Returns the Julian Day, given a DateTime object.
        /// </summary>
        /// <param name="date">A DateTime object specifying time in UTC.</param>
        /// <returns>Floating point number of the Julian Day (days elapsed since Noon on January 1, 4713 BC).</returns>
        public static double JD(DateTime date)
        {
            return DateToJD(date.Year, date.Month, date.Day, date.Hour, date.Minute, date.Second, date.Millisecond);
        }
    }
}

/*
 * Turns a DateTime and a latitude and longitude into sun and moon angles in degrees and a sky
 * rotation quaternion driven by approximate sidereal time. It also adds conversions between
 * DateTime and milliseconds since the 1970 UTC epoch.
 */
using Drasario.Common;
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.Atmosphere
{
    public static class SkyHelpers
    {
        /// <summary>
        /// Days before each month in a non-leap year, indexed by month minus 1. Leap days are
        /// ignored.
        /// </summary>
        static readonly int[] _SumOfDaysArray = { 0, 31, 59, 90, 120, 151, 181, 212, 243, 273, 304, 334 };
        /// <summary>
        /// 6955200 seconds is 80.5 days, and 31536000 seconds is 365 days.
        /// </summary>
        static readonly int _SecondsJanToEquinox = 6955200;
        static readonly int _SecondsInAYear = 31536000;
        static readonly float _SiderealTime = 1.0027397f;

        static public void ComputeRotations(out Vector3 sunRotation, out Vector3 moonRotation, out Quaternion spaceRotation, DateTime time, float latitude, float longitude)
        {
            // A non-UTC time is only logged; the computation still proceeds with that value.
            if (time.Kind != DateTimeKind.Utc)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>($"{nameof(SkyHelpers)}", $"DateTime requires to be stored as UTC value");
            }

            sunRotation = GetSunRotation(time, latitude, longitude);
            moonRotation = GetMoonRotation(time, latitude, longitude);
            spaceRotation = GetSpaceRotation(time, latitude, longitude);
        }

        /// <summary>
        /// The inputs are expected in radians. Theta becomes x and phi becomes y, so callers get
        /// altitude in x and azimuth in y, with z left at 0.
        /// </summary>
        static private Vector3 GetAngles(float theta, float phi)
        {
            return new Vector3
            {
                // Those two conversion might be unnecessary and may be accelerated
                x = theta * Mathf.Rad2Deg,
                y = phi * Mathf.Rad2Deg
            };
        }

        static public Vector3 GetSunRotation(DateTime time, double latitude, double longitude)
        {
            SunMoonCalcs.SunCalc.AzAlt sunInfo = SunMoonCalcs.SunCalc.GetPosition(time, latitude, longitude);
             return GetAngles((float)sunInfo.altitude, (float)sunInfo.azimuth);
        }

        static public Vector3 GetMoonRotation(DateTime time, double latitude, double longitude)
        {
            SunMoonCalcs.MoonCalc.MoonAzAltDistPa moonInfo = SunMoonCalcs.MoonCalc.GetMoonPosition(time, latitude, longitude);
             return GetAngles((float)moonInfo.altitude, (float)moonInfo.azimuth);
        }
        static public Quaternion GetSpaceRotation(DateTime time, double latitude, double longitude)
        {
            int monthIndex = time.Month - 1;
            // The year, milliseconds and leap days are ignored. For example, March 22 at 12:00
            // gives (59+21)*86400+43200 = 6955200, and subtracting the equinox offset leaves 0,
            // which yields a Y rotation of -180 degrees.
            double secondsSinceVernalEquinox = (monthIndex < 0 || monthIndex >= _SumOfDaysArray.Length ? 0 :
            (_SumOfDaysArray[monthIndex] + time.Day - 1) * 24 * 60 * 60 +
            time.Hour * 60 * 60 + time.Minute * 60
            + time.Second) - _SecondsJanToEquinox;
            if (secondsSinceVernalEquinox < 0) { secondsSinceVernalEquinox += _SecondsInAYear; }
            double normalizedSiderealTime = secondsSinceVernalEquinox * _SiderealTime / (24 * 60 * 60);
            // Only the fractional part of the sidereal day is kept, which is then scaled to
            // degrees in the range 0 to 360.
            normalizedSiderealTime = (normalizedSiderealTime - Mathf.Floor((float)normalizedSiderealTime)) * 360;

            var rotTime = Quaternion.Euler(0, -180.0f - (float)normalizedSiderealTime, 0);

            Vector3 axis = Vector3.forward;
            Vector3 planeNormal = Vector3.up;
            // Forward crossed with up is (-1,0,0), so the negated result is Vector3.right.
            Vector3 rotAxis = -Vector3.Cross(axis, planeNormal);
            Quaternion rotPitch = Quaternion.AngleAxis(-(float)longitude, Vector3.up) * Quaternion.AngleAxis((float)latitude - 90, rotAxis);
            return rotTime * rotPitch;
        }

    }

    public static class DateTimeJavaScriptExt
    {
        /// <summary>
        /// Local times are converted to UTC first, while Unspecified values are treated as UTC
        /// unchanged. Dates before 1970 give negative values.
        /// </summary>
        public static double ValueOf(this DateTime dt)
        {
            dt = dt.Kind == DateTimeKind.Local ? dt.ToUniversalTime() : dt;
            return (dt - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        /// <summary>
        /// The receiver is ignored. The result always has Utc kind.
        /// </summary>
        public static DateTime FromJScriptValue(this DateTime dt, double ms)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(ms);
        }
    }
}

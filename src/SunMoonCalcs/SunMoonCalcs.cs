/*
 * Computes approximate sun and moon positions in the sky for a given time and a latitude and
 * longitude in degrees. Both take the time as days since J2000 and build ecliptic coordinates from
 * terms linear in those days plus periodic corrections. They turn these into right ascension and
 * declination with a fixed obliquity, then form the hour angle from sidereal time before
 * converting to azimuth and altitude. Angles come back in radians, and the moon also gets a
 * distance, a parallactic angle and an altitude corrected for refraction.
 */
using System;

namespace SunMoonCalcs
{
    /// <summary>
    /// Shared astronomy helpers (angles in radians, time in days since the J2000 epoch).
    /// </summary>
    internal static class Astro
    {
        /// <summary>
        /// Multiplying degrees by this gives radians.
        /// </summary>
        public const double Rad = Math.PI / 180.0;
        private const double J1970 = 2440588.0;
        private const double J2000 = 2451545.0;
        private const double Obliquity = Rad * 23.4397;

        /// <summary>
        /// Local times are converted to UTC, and Unspecified ones are taken as UTC. For example,
        /// the Unix epoch itself gives 0 - 0.5 + 2440588 - 2451545 = -10957.5 days.
        /// </summary>
        public static double ToDays(DateTime time)
        {
            DateTime utc = time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : time;
            double julian = (utc - DateTime.UnixEpoch).TotalDays - 0.5 + J1970;
            return julian - J2000;
        }

        public static double RightAscension(double l, double b) =>
            Math.Atan2(Math.Sin(l) * Math.Cos(Obliquity) - Math.Tan(b) * Math.Sin(Obliquity), Math.Cos(l));

        public static double Declination(double l, double b) =>
            Math.Asin(Math.Sin(b) * Math.Cos(Obliquity) + Math.Cos(b) * Math.Sin(Obliquity) * Math.Sin(l));

        /// <summary>
        /// Azimuth counts from south towards west. With h = 0 and phi above dec, the atan2 receives
        /// a zero sine term and a positive cosine term and returns 0; a positive h, after transit,
        /// gives positive values.
        /// </summary>
        public static double Azimuth(double h, double phi, double dec) =>
            Math.Atan2(Math.Sin(h), Math.Cos(h) * Math.Sin(phi) - Math.Tan(dec) * Math.Cos(phi));

        public static double Altitude(double h, double phi, double dec) =>
            Math.Asin(Math.Sin(phi) * Math.Sin(dec) + Math.Cos(phi) * Math.Cos(dec) * Math.Cos(h));

        /// <summary>
        /// lw is minus the longitude, so places further east get a larger sidereal time and hour
        /// angle.
        /// </summary>
        public static double SiderealTime(double d, double lw) => Rad * (280.16 + 360.9856235 * d) - lw;
    }

    /// <summary> Sun position seen from a place on Earth. </summary>
    public static class SunCalc
    {
        public struct AzAlt
        {
            public double azimuth;
            public double altitude;
        }

        public static AzAlt GetPosition(DateTime time, double latitude, double longitude)
        {
            double lw  = Astro.Rad * -longitude;
            double phi = Astro.Rad * latitude;
            double d   = Astro.ToDays(time);

            double m   = Astro.Rad * (357.5291 + 0.98560028 * d);
            double c   = Astro.Rad * (1.9148 * Math.Sin(m) + 0.02 * Math.Sin(2 * m) + 0.0003 * Math.Sin(3 * m));
            double l   = m + c + Astro.Rad * 102.9372 + Math.PI;
            // The sun is taken to lie on the ecliptic, so its ecliptic latitude is 0.
            double dec = Astro.Declination(l, 0);
            double ra  = Astro.RightAscension(l, 0);

            // The hour angle is zero when the sidereal time equals the right ascension, that is,
            // with the body on the local meridian.
            double h = Astro.SiderealTime(d, lw) - ra;
            // No refraction is added to the sun's altitude, unlike the moon's.
            return new AzAlt { azimuth = Astro.Azimuth(h, phi, dec), altitude = Astro.Altitude(h, phi, dec) };
        }
    }

    /// <summary> Moon position seen from a place on Earth. </summary>
    public static class MoonCalc
    {
        public struct MoonAzAltDistPa
        {
            public double azimuth;
            public double altitude;
            /// <summary> Distance to the moon in kilometres. </summary>
            public double distance;
            public double parallacticAngle;
        }

        public static MoonAzAltDistPa GetMoonPosition(DateTime time, double latitude, double longitude)
        {
            double lw  = Astro.Rad * -longitude;
            double phi = Astro.Rad * latitude;
            double d   = Astro.ToDays(time);

            double ml  = Astro.Rad * (218.316 + 13.176396 * d);
            double mm  = Astro.Rad * (134.963 + 13.064993 * d);
            double mf  = Astro.Rad * (93.272 + 13.229350 * d);
            double l   = ml + Astro.Rad * 6.289 * Math.Sin(mm);
            double b   = Astro.Rad * 5.128 * Math.Sin(mf);
            // In kilometres, ranging from 385001 - 20905 = 364096 at cos(mm) = 1 to 405906 at
            // cos(mm) = -1.
            double dist = 385001 - 20905 * Math.Cos(mm);
            double ra  = Astro.RightAscension(l, b);
            double dec = Astro.Declination(l, b);

            double h   = Astro.SiderealTime(d, lw) - ra;
            double alt = Astro.Altitude(h, phi, dec);
            double pa  = Math.Atan2(Math.Sin(h), Math.Tan(phi) * Math.Cos(dec) - Math.Sin(dec) * Math.Cos(h));
            // Refraction is added after the parallactic angle is computed, since that angle does
            // not use the altitude.
            alt += Refraction(alt);

            return new MoonAzAltDistPa { azimuth = Astro.Azimuth(h, phi, dec), altitude = alt, distance = dist, parallacticAngle = pa };
        }

        /// <summary>
        /// Returns the lift in radians to add to an altitude h in radians. At h = 0 it is 0.0002967
        /// / tan(0.0351), about 0.0084 rad, roughly half a degree.
        /// </summary>
        private static double Refraction(double h)
        {
            // Altitudes below the horizon use the horizon value, which keeps the divisor away from
            // the pole of the formula at h = -0.089.
            if (h < 0) h = 0;
            return 0.0002967 / Math.Tan(h + 0.00312536 / (h + 0.08901179));
        }
    }
}

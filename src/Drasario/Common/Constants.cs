using UnityEngine;

namespace Drasario.Common
{
    /// <summary>
    /// Shared math, unit and physics values; conversions are multipliers, for example 100 km/h
    /// times KmphToMps gives about 27.78 m/s.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// DO NOT USE THIS
        /// </summary>
        public static readonly float Epsilon = 1.1754944e-38f;
        public static readonly float Pi = Mathf.PI;
        public static readonly float _2Pi = 2f * Mathf.PI;
        public static readonly float Pi_2 = 0.5f * Mathf.PI;
        public static readonly float Pi_4 = 0.25f * Mathf.PI;
        public static readonly float Inv90Deg = 1f / 90f;
        public static readonly float Inv180Deg = 1f / 180f;
        /// <summary>
        /// 360/(2π), about 57.2958 degrees per radian.
        /// </summary>
        public static readonly float RadToDeg = 360f / (Mathf.PI * 2f);
        public static readonly float DegToRad = (Mathf.PI * 2f) / 360f;
        /// <summary>
        /// To convert in rpm : rad/s -> *60/2π
        /// </summary>
        public static readonly float RpsToRpm = 60f / (Mathf.PI * 2f);
        /// <summary>
        /// To convert in rad/s : rpm -> *2π/60
        /// </summary>
        public static readonly float RpmToRps = (Mathf.PI * 2f) / 60f;
        /// <summary>
        /// To convert in km/h
        /// </summary>
        public static readonly float MpsToKmph = 3600f / 1000f;
        /// <summary>
        /// To convert in mph
        /// </summary>
        public static readonly float MpsToMph = 2.23694f;
        /// <summary>
        /// To convert in m/s
        /// </summary>
        public static readonly float KmphToMps = 1000f / 3600f;
        /// <summary>
        /// To convert in kmh
        /// </summary>
        public static readonly float MphToKmph = 1609.344f / 1000f;
        /// <summary>
        /// To convert in mph
        /// </summary>
        public static readonly float KmphToMph = 1000f / 1609.344f;
        /// <summary>
        /// To convert in horsepower
        /// </summary>
        public static readonly float WattToHp = 1f / 745.699872f;
        /// <summary>
        /// To convert in watts
        /// </summary>
        public static readonly float HpTowatt = 745.699872f;

        /// <summary>
        /// About 1.618; its inverse below equals GoldenRatio minus one, about 0.618.
        /// </summary>
        public static readonly float GoldenRatio = (1.0f + Mathf.Sqrt(5)) / 2.0f;
        public static readonly float _1_GoldenRatio = 2.0f / (1.0f + Mathf.Sqrt(5f));
        /// <summary>
        /// Based on an ambiant temperature of 25°C.
        /// </summary>
        public static readonly float AirDensity = 1.184f;
        /// <summary>
        /// In m.s-²
        /// </summary>
        public static readonly float G = 9.80665f;
        /// <summary>
        /// In s².m-¹
        /// </summary>
        public static readonly float InvG = 0.10197f;
        public static readonly float InchToCm = 2.54f;
        public static readonly float CmToInch = 1f / 2.54f;
        public static readonly float MeterToYard = 1.09361f;
        public static readonly float YardToMeter = 0.9144f;
        public static readonly float MeterToFeet = 3.28084f;
        public static readonly float FeetToMeter = 0.3048f;
        public static readonly float MileToMeter = 1609.344f;
        public static readonly float MileToKm = 1.60934f;
        public static readonly float KmToMile = 0.621371f;
        /// <summary>
        /// A quarter mile, 402.336 m.
        /// </summary>
        public static readonly float Mile_4 = MileToMeter / 4;

        /// <summary>
        /// 60 mph, about 96.56 km/h.
        /// </summary>
        public static readonly float Us60MphInKmph = 60f * MphToKmph;
        public static readonly float SToMS = 1000f;
        public static readonly float MSToS = 1f / 1000f;
        public static readonly float SoundVelocity = 340.29f;
        /// <summary>
        /// Memory size multipliers, in binary units: 1 KB is 1024 bytes.
        /// </summary>
        public static readonly float BytesToKilobyte = 1f / 1024f;
        public static readonly float BytesToMegabyte = 1f / (1024f * 1024f);
        public static readonly float BytesToGigabyte = 1f / (1024f * 1024f * 1024f);
        /// <summary>
        /// Wheels on one axle: left and right.
        /// </summary>
        public const int NbWheelsInAxle = 2;

        public static class Int
        {
            public const int Five = 5;
        }
    }
}

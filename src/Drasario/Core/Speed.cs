using System;
using System.Diagnostics;
using Drasario.Core.Localization;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Core
{
    /// <summary>
    /// Value type holding a speed as a single float in meters per second. Conversions, operators
    /// and comparisons all work on that stored value.
    /// </summary>
    [Serializable]
    [DebuggerDisplay("_value = {_value}")]
    public struct Speed
    {
        [SerializeField]
        [DtdSerializeField]
        private float _value;

        /// <summary>
        /// 1 m/s is exactly 3.6 km/h, so 10 m/s gives 36 km/h.
        /// </summary>
        public const float MS_TO_KMH = 3.6f;
        /// <summary>
        /// This is 1/3.6 rounded to float, so converting from km/h and back can drift in the last
        /// digits.
        /// </summary>
        public const float KMH_TO_MS = 0.2777778f;
        /// <summary>
        /// 1 m/s is about 2.2369363 mph. It is the reciprocal of MPH_TO_MS, rounded.
        /// </summary>
        public const float MS_TO_MPH = 2.2369363f;
        /// <summary>
        /// 1 mph is exactly 0.44704 m/s, by the definition of the mile and the hour.
        /// </summary>
        public const float MPH_TO_MS = 0.44704f;

        /// <summary>
        /// Get a Speed object representing 0.
        /// </summary>
        public static Speed Zero => ZERO;

        /// <summary>
        /// Cached once so that Zero never builds a new instance.
        /// </summary>
        private static readonly Speed ZERO = new Speed(0f);

        /// <summary>
        /// Unit in which values are considered to be stored. <br/>
        /// The getter and setter that doesn't specify a unit are always using this unit. 
        /// </summary>
        public const SpeedUnit REFERENCE_UNIT = SpeedUnit.MS;

        /// <summary>
        /// Create a new instance of <see cref="Speed"/> object,
        /// from another <see cref="Speed"/> object.
        /// </summary>
        /// <param name="other"> Object from which we take its value.</param>
        public Speed(Speed other)
        {
            _value = other._value;
        }

        /// <summary>
        /// Create a new instance of <see cref="Speed"/> object, from a value.
        /// </summary>
        /// <param name="value"> Value of the new object. </param>
        private Speed(float value)
        {
            _value = value;
        }

        /// <summary>
        /// Get the value of this object in the given unit.
        /// </summary>
        /// <param name="unit"> Unit in which the result is expressed. </param>
        /// <returns> Value in the given unit </returns>
        public float ToUnit(SpeedUnit unit)
        {
            // Units other than KMH, MPH and MS throw, and FromUnit, UnitToString and ToString must
            // keep the same set of cases.
            switch (unit)
            {
                case SpeedUnit.KMH:
                    return ToKmh();

                case SpeedUnit.MPH:
                    return ToMph();

                case SpeedUnit.MS:
                    return ToMs();

                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Get the value of this object in a given system of unit.
        /// </summary>
        /// <param name="system"> System of unit used to compute the value. </param>
        /// <returns> Value in the given system of unit. </returns>
        public float ToDefaultUnit(SystemOfUnits system)
        {
            // The result follows the system's default speed unit, which is km/h for SI and mph for
            // Imperial.
            return ToUnit(system.DefaultSpeedUnit);
        }

        /// <summary>
        /// Get the value of this object in the current system of unit.
        /// </summary>
        /// <returns> Value in the current system of unit. </returns>
        public float ToDefaultUnit()
        {
            // This reads the static CurrentSystem on every call, so the result changes when the
            // system is switched.
            return ToDefaultUnit(SystemOfUnits.CurrentSystem);
        }

        /// <summary>
        /// Create a new instance of <see cref="Speed"/>, from a value in a given unit.
        /// </summary>
        /// <param name="unit"> Unit in which the value is expressed. </param>
        /// <param name="value"> Value of the new object. </param>
        /// <returns> New instance of <see cref="Speed"/> object. </returns>
        public static Speed FromUnit(SpeedUnit unit, float value)
        {
            switch (unit)
            {
                case SpeedUnit.KMH:
                    return FromKmh(value);

                case SpeedUnit.MPH:
                    return FromMph(value);

                case SpeedUnit.MS:
                    return FromMs(value);

                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Create a new instance of <see cref="Speed"/> from a speed in kilometers per hour.
        /// </summary>
        /// <param name="kmh"> Speed in kilometers per hour.f </param>
        /// <returns> New instance of <see cref="Speed"/> object. </returns>
        public static Speed FromKmh(float kmh)
        {
            // 36 km/h gives 36 × 0.2777778, which is about 10 m/s.
            return new Speed(kmh * KMH_TO_MS);
        }

        /// <summary>
        /// Create a new instance of <see cref="Speed"/> from a speed in meters per second.
        /// </summary>
        /// <param name="ms"> Speed in meters per second.f </param>
        /// <returns> New instance of <see cref="Speed"/> object. </returns>
        public static Speed FromMs(float ms)
        {
            return new Speed(ms);
        }

        /// <summary>
        /// Create a new instance of <see cref="Speed"/> from the <see cref="REFERENCE_UNIT"/>.
        /// </summary>
        /// <param name="value"> Value of the new object. </param>
        /// <returns> New instance of <see cref="Speed"/> object. </returns>
        public static Speed FromReferenceUnit(float value)
        {
            // REFERENCE_UNIT is MS, so this stores the value unchanged.
            return FromUnit(REFERENCE_UNIT, value);
        }


        /// <summary>
        /// Create a new instance of <see cref="Speed"/> from a speed in miles per hour.
        /// </summary>
        /// <param name="mph"> Speed in miles per hour.f </param>
        /// <returns> New instance of <see cref="Speed"/> object. </returns>
        public static Speed FromMph(float mph)
        {
            // 60 mph is stored as about 26.8224 m/s.
            return new Speed(mph * MPH_TO_MS);
        }

        /// <summary>
        /// Get the speed in kilometers per hour.
        /// </summary>
        /// <returns> The speed in kilometers per hour. </returns>
        public float ToKmh()
        {
            // 10 m/s returns 36 km/h.
            return _value * MS_TO_KMH;
        }

        /// <summary>
        /// Get the speed in meters per second.
        /// </summary>
        /// <returns> The speed in meters per second. </returns>
        public float ToMs()
        {
            return _value;
        }

        /// <summary>
        /// Get the speed in the <see cref="REFERENCE_UNIT"/>.
        /// </summary>
        /// <returns> The speed in <see cref="REFERENCE_UNIT"/>. </returns>
        public float ToReferenceUnit()
        {
            return ToUnit(REFERENCE_UNIT);
        }

        /// <summary>
        /// Get the speed in miles per hour.
        /// </summary>
        /// <returns> The speed in miles per hour. </returns>
        public float ToMph()
        {
            // 26.8224 m/s returns about 60 mph.
            return _value * MS_TO_MPH;
        }

        #region Operators

        /// <summary>
        /// Check the equality of two <see cref="Speed"/> objects.
        /// </summary>
        /// <param name="a"> First object. </param>
        /// <param name="b"> Second object. </param>
        /// <returns> true if both objects are equals. false otherwise.
        /// </returns>
        public static bool operator ==(Speed a, Speed b)
        {
            // Equality compares the raw floats exactly, so a value that has gone through a km/h
            // round trip may not equal the original.
            return a.Equals(b);
        }

        /// <summary>
        /// Check the difference of two <see cref="Speed"/> objects.
        /// </summary>
        /// <param name="a"> First object. </param>
        /// <param name="b"> Second object. </param>
        /// <returns> true if both objects are different. false otherwise. </returns>
        public static bool operator !=(Speed a, Speed b)
        {
            return !a.Equals(b);
        }

        /// <summary>
        /// Negates the value of the given object.
        /// </summary>
        /// <param name="a"> Initial object. </param>
        /// <returns> The opposite of the value of the given object. </returns>
        public static Speed operator -(Speed a)
        {
            return new Speed(-a._value);
        }

        /// <summary>
        /// Add two <see cref="Speed"/> objects.
        /// </summary>
        /// <param name="a"> First object. </param>
        /// <param name="b"> Second object. </param>
        /// <returns> Sum of the two <see cref="Speed"/> objects. </returns>
        public static Speed operator +(Speed a, Speed b)
        {
            return new Speed(a._value + b._value);
        }

        /// <summary>
        /// Subtract two <see cref="Speed"/> objects.
        /// </summary>
        /// <param name="a"> First object. </param>
        /// <param name="b"> Second object. </param>
        /// <returns> Difference of the two <see cref="Speed"/> objects. </returns>
        public static Speed operator -(Speed a, Speed b)
        {
            return new Speed(a._value - b._value);
        }

        /// <summary>
        /// Multiply a <see cref="Speed"/> object and a float.
        /// </summary>
        /// <param name="a"> <see cref="Speed"/> object. </param>
        /// <param name="b"> Float value. </param>
        /// <returns> Product of the two values. </returns>
        public static Speed operator *(Speed a, float b)
        {
            return new Speed(a._value * b);
        }

        /// <summary>
        /// Multiply a <see cref="Speed"/> object and a float.
        /// </summary>
        /// <param name="a"> Float value. </param>
        /// <param name="b"> <see cref="Speed"/> object. </param>
        /// <returns> Product of the two values. </returns>
        public static Speed operator *(float a, Speed b)
        {
            return new Speed(a * b._value);
        }

        /// <summary>
        /// Divide a <see cref="Speed"/> object and a float.
        /// </summary>
        /// <param name="a"> <see cref="Speed"/> object. </param>
        /// <param name="b"> Float value. </param>
        /// <returns> Division of the two values. </returns>
        /// <exception cref="DivideByZeroException"> 
        /// Exception raised when trying to divide with a zero value. 
        /// </exception>
        public static Speed operator /(Speed a, float b)
        {
            // An exact zero divisor throws instead of producing an infinite or NaN speed.
            if (b == 0)
            {
                throw new DivideByZeroException();
            }

            return new Speed(a._value / b);
        }

        /// <summary>
        /// Comparison Lesser than for <see cref="Speed"/> objects.
        /// </summary>
        /// <param name="a"> First object. </param>
        /// <param name="b"> Second object. </param>
        /// <returns> true if first object is lesser than second one. false otherwise. </returns>
        public static bool operator <(Speed a, Speed b)
        {
            return a._value < b._value;
        }

        /// <summary>
        /// Comparison Greater than for <see cref="Speed"/> objects.
        /// </summary>
        /// <param name="a"> First object. </param>
        /// <param name="b"> Second object. </param>
        /// <returns> true if first object is greater than second one. false otherwise. </returns>
        public static bool operator >(Speed a, Speed b)
        {
            return a._value > b._value;
        }

        /// <summary>
        /// Comparison Lesser than or equal to for <see cref="Speed"/> objects.
        /// </summary>
        /// <param name="a"> First object. </param>
        /// <param name="b"> Second object. </param>
        /// <returns> true if first object is lesser than or equal to second one. false otherwise. </returns>
        public static bool operator <=(Speed a, Speed b)
        {
            return a._value <= b._value;
        }

        /// <summary>
        /// Comparison Greater than or equal to for <see cref="Speed"/> objects.
        /// </summary>
        /// <param name="a"> First object. </param>
        /// <param name="b"> Second object. </param>
        /// <returns> true if first object is greater than or equal to second one. false otherwise. </returns>
        public static bool operator >=(Speed a, Speed b)
        {
            return a._value >= b._value;
        }

        #endregion
        
        #region Lerp

        /// <summary>
        /// Performs an inverse Lerp between two <see cref="Speed"/> objects.
        /// </summary>
        /// <param name="a">The first <see cref="Speed"/> object.</param>
        /// <param name="b">The second <see cref="Speed"/> object.</param>
        /// <param name="value">The input value.</param>
        /// <returns>The inverse Lerp result.</returns>
        public static float InverseLerp(Speed a, Speed b, Speed value)
        {
            // Mathf.InverseLerp clamps the result to 0..1 and returns 0 when a equals b.
            return Mathf.InverseLerp(a._value, b._value, value._value);
        }

        /// <summary>
        /// Performs a Lerp between two <see cref="Speed"/> objects.
        /// </summary>
        /// <param name="a">The first <see cref="Speed"/> object.</param>
        /// <param name="b">The second <see cref="Speed"/> object.</param>
        /// <param name="ratio">The ratio value.</param>
        /// <returns>The Lerp result.</returns>
        public static Speed Lerp(Speed a, Speed b, float ratio)
        {
            // Mathf.Lerp clamps the ratio to 0..1.
            return new Speed(Mathf.Lerp(a._value, b._value, ratio));
        }
        
        #endregion

        #region Equality

        /// <summary>
        /// Determine whether the specified object is equal to the current object. 
        /// </summary>
        /// <param name="obj"> The object to compare with the current object.</param>
        /// <returns> true if the specified object is equal to the current object; otherwise, false. </returns>
        public override bool Equals(object obj)
        {
            // Any object that is not a boxed Speed, null included, is unequal.
            if (obj is Speed)
            {
                var other = (Speed)obj;
                return _value == other._value;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the hash code for this instance.
        /// </summary>
        /// <returns> A 32-bit signed integer that is the hash code for this instance. </returns>
        public override int GetHashCode()
        {
            var hashCode = -1939223833;
            hashCode = hashCode + _value.GetHashCode();
            return hashCode;
        }

        #endregion
        
        #region String Conversions
        
        /// <summary>
        /// Get the string corresponding to the given unit.
        /// </summary>
        /// <param name="unit"> The unit we want the string representation of. </param>
        /// <returns> A string representing the given unit. </returns>
        public static string UnitToString(SpeedUnit unit)
        {
            // These are fixed unit symbols. ToString uses the localized form instead.
            switch (unit)
            {
                case SpeedUnit.KMH:
                    return "km/h";

                case SpeedUnit.MPH:
                    return "mph";

                case SpeedUnit.MS:
                    return "m/s";

                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Convert value to a string, in a given unit, localized.
        /// </summary>
        /// <param name="unit"> Unit. </param>
        /// <returns> String representing the value in the given unit, localized. </returns>
        public string ToString(SpeedUnit unit)
        {
            // The unit label comes from localization, while the number is formatted to two
            // decimals in the current culture.
            string unitString = LocalizationTools.GetSpeedUnit(unit);
            
            switch (unit)
            {
                case SpeedUnit.KMH:
                    return $"{ToKmh():0.00} {unitString}";

                case SpeedUnit.MPH:
                    return $"{ToMph():0.00} {unitString}";

                case SpeedUnit.MS:
                    return $"{ToMs():0.00} {unitString}";
                default:
                    throw new NotImplementedException();
            }
        }

        /// <inheritdoc />
        public override string ToString()
        {
            // The default text is always in m/s, whatever the current system of units.
            return ToString(REFERENCE_UNIT);
        }
        
        #endregion
    }
}

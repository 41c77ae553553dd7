using System;
using System.Diagnostics;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Core
{
    /// <summary>
    /// Value type holding a distance as a single float in meters. Every conversion, operator and
    /// comparison works on that stored value, so two instances compare equal only when their meter
    /// values match exactly.
    /// </summary>
    [Serializable]
    [DebuggerDisplay("_value = {_value}")]
    public struct Distance
    {
        [SerializeField]
        [DtdSerializeField]
        private float _value;
        
        /// <summary>
        /// Get a Distance object representing 0.
        /// </summary>
        public static Distance Zero => ZERO;

        /// <summary>
        /// Cached once so that Zero never builds a new instance; because the struct is a value
        /// type, callers always receive a copy of it.
        /// </summary>
        private static readonly Distance ZERO = new Distance(0f);

        /// <summary>
        /// These four factors are the legal definitions of the imperial units in meters. Float
        /// storage still rounds them to the nearest representable value.
        /// </summary>
        public const float INCH_TO_METER = 0.0254f; // exact
        public const float FOOT_TO_METER = 0.3048f; // exact
        public const float YARD_TO_METER = 0.9144f; // exact
        public const float MILE_TO_METER = 1609.344f; // exact
        
        // Values are rounded to the suitable scale.
        public const float METER_TO_INCH = 39.37008f;
        /// <summary>
        /// One meter is 3.28084 feet, so 10 m gives about 32.8084 ft. This factor is rounded, so
        /// converting to feet and back can drift in the last digits.
        /// </summary>
        public const float METER_TO_FOOT = 3.28084f;
        public const float METER_TO_YARD = 1.0936133f;
        /// <summary>
        /// One meter is 0.0006213712 miles, so 1609.344 m gives 1 mile within float precision.
        /// </summary>
        public const float METER_TO_MILE = 0.0006213712f;
        
        /// <summary>
        /// Unit in which values are considered to be stored.<br/>
        /// The getter and setter that doesn't specify a unit are always using this unit.
        /// </summary>
        public const DistanceUnit REFERENCE_UNIT = DistanceUnit.Meter;


        /// <summary>
        /// Create a new instance of <see cref="Distance"/> object,
        /// from another <see cref="Distance"/> object.
        /// </summary>
        /// <param name="other"> Object from which we take its value.</param>
        public Distance(Distance other)
        {
            _value = other._value;
        }

        /// <summary>
        /// Create a new instance of <see cref="Distance"/> object, from a value.
        /// </summary>
        /// <param name="value"> Value of the new object. </param>
        private Distance(float value)
        {
            _value = value;
        }

        /// <summary>
        /// Get the value of this object in the given unit.
        /// </summary>
        /// <param name="unit"> Unit in which the result is expressed. </param>
        /// <returns> Value in the given unit </returns>
        public float ToUnit(DistanceUnit unit)
        {
            // Centimeters and millimeters have no case here, so any unit outside the six listed
            // throws NotImplementedException rather than returning a value.
            switch (unit)
            {
                case DistanceUnit.Meter:
                    return ToMeters();
                case DistanceUnit.Kilometer:
                    return ToKilometers();
                case DistanceUnit.Inch:
                    return ToInches();
                case DistanceUnit.Foot:
                    return ToFeet();
                case DistanceUnit.Yard:
                    return ToYards();
                case DistanceUnit.Mile:
                    return ToMiles();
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
            // The result follows the system's default distance unit, which is meters for SI and
            // feet for Imperial.
            return ToUnit(system.DefaultDistanceUnit);
        }

        /// <summary>
        /// Get the value of this object in the current system of unit.
        /// </summary>
        /// <returns> Value in the current system of unit. </returns>
        public float ToDefaultUnit()
        {
            // This reads the static CurrentSystem on every call, so the same Distance can return a
            // different number after the system is switched.
            return ToDefaultUnit(SystemOfUnits.CurrentSystem);
        }

        /// <summary>
        /// Create a new instance of <see cref="Distance"/>, from a value in a given unit.
        /// </summary>
        /// <param name="unit"> Unit in which the value is expressed. </param>
        /// <param name="value"> Value of the new object. </param>
        /// <returns> New instance of <see cref="Distance"/> object. </returns>
        public static Distance FromUnit(DistanceUnit unit, float value)
        {
            // Kept in step with ToUnit: every unit accepted here must also be handled there, or
            // round trips fail.
            switch (unit)
            {
                case DistanceUnit.Meter:
                    return FromMeters(value);
                case DistanceUnit.Kilometer:
                    return FromKilometers(value);
                case DistanceUnit.Inch:
                    return FromInches(value);
                case DistanceUnit.Foot:
                    return FromFeet(value);
                case DistanceUnit.Yard:
                    return FromYards(value);
                case DistanceUnit.Mile:
                    return FromMiles(value);
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Create a new instance of <see cref="Distance"/> from the distance in kilometers.
        /// </summary>
        /// <param name="kilometers"> Distance in kilometers. </param>
        /// <returns> New instance of <see cref="Distance"/> object. </returns>
        public static Distance FromKilometers(float kilometers)
        {
            // 1.5 km is stored as 1500 m.
            return new Distance(kilometers * 1000f);
        }

        /// <summary>
        /// Create a new instance of <see cref="Distance"/> from the distance in meters.
        /// </summary>
        /// <param name="meters"> Distance in meters. </param>
        /// <returns> New instance of <see cref="Distance"/> object. </returns>
        public static Distance FromMeters(float meters)
        {
            return new Distance(meters);
        }

        /// <summary>
        /// Create a new instance of <see cref="Distance"/> from a distance in centimeters.
        /// </summary>
        /// <param name="centimeters"> Distance in centimeters. </param>
        /// <returns> New instance of <see cref="Distance"/> object. </returns>
        public static Distance FromCentimeters(float centimeters)
        {
            return new Distance(centimeters * 0.01f);
        }

        /// <summary>
        /// Create a new instance of <see cref="Distance"/> from a distance in millimeters.
        /// </summary>
        /// <param name="millimeters"> Distance in millimeters. </param>
        /// <returns> New instance of <see cref="Distance"/> object. </returns>
        public static Distance FromMillimeters(float millimeters)
        {
            return new Distance(millimeters * 0.001f);
        }

        /// <summary>
        /// Create a new instance of <see cref="Distance"/> from the <see cref="REFERENCE_UNIT"/>.
        /// </summary>
        /// <param name="value"> Value of the new object. </param>
        /// <returns> New instance of <see cref="Distance"/> object. </returns>
        public static Distance FromReferenceUnit(float value)
        {
            // This goes through FromUnit using Meter, which must stay equal to REFERENCE_UNIT for
            // the stored value to be interpreted correctly.
            return FromUnit(DistanceUnit.Meter, value);
        }

        /// <summary>
        /// Create a new instance of <see cref="Distance"/> from the distance in inches.
        /// </summary>
        /// <param name="inches"> Distance in inches. </param>
        /// <returns> New instance of <see cref="Distance"/> object. </returns>
        public static Distance FromInches(float inches)
        {
            return new Distance(inches * INCH_TO_METER);
        }

        /// <summary>
        /// Create a new instance of <see cref="Distance"/> from the distance in feet.
        /// </summary>
        /// <param name="feet"> Distance in feet. </param>
        /// <returns> New instance of <see cref="Distance"/> object. </returns>
        public static Distance FromFeet(float feet)
        {
            return new Distance(feet * FOOT_TO_METER);
        }

        /// <summary>
        /// Create a new instance of <see cref="Distance"/> from the distance in yards.
        /// </summary>
        /// <param name="yards"> Distance in yards. </param>
        /// <returns> New instance of <see cref="Distance"/> object. </returns>
        public static Distance FromYards(float yards)
        {
            return new Distance(yards * YARD_TO_METER);
        }

        /// <summary>
        /// Create a new instance of <see cref="Distance"/> from the distance in miles.
        /// </summary>
        /// <param name="miles"> Distance in miles. </param>
        /// <returns> New instance of <see cref="Distance"/> object. </returns>
        public static Distance FromMiles(float miles)
        {
            return new Distance(miles * MILE_TO_METER);
        }

        /// <summary>
        /// Get the distance in kilometers.
        /// </summary>
        /// <returns> Distance in kilometers. </returns>
        public float ToKilometers()
        {
            // 2500 m returns 2.5 km. The reciprocal is a constant, so the work is a multiplication
            // rather than a division.
            return _value * (1f / 1000f);
        }

        /// <summary>
        /// Get the distance in meters.
        /// </summary>
        /// <returns> Distance in meters. </returns>
        public float ToMeters()
        {
            return _value;
        }

        /// <summary>
        /// Get the distance in centimeters.
        /// </summary>
        /// <returns> Distance in centimeters. </returns>
        public float ToCentimeters()
        {
            // 1f / 0.01f is 100 within float precision, so 0.25 m gives about 25 cm.
            return _value * (1f / 0.01f);
        }

        /// <summary>
        /// Get the distance in millimeters.
        /// </summary>
        /// <returns> Distance in millimeters. </returns>
        public float ToMillimeters()
        {
            // 1f / 0.001f is 1000 within float precision, so 0.5 m gives about 500 mm.
            return _value * (1f / 0.001f);
        }

        /// <summary>
        /// Get the distance in the <see cref="REFERENCE_UNIT"/>.
        /// </summary>
        /// <returns> Distance in <see cref="REFERENCE_UNIT"/>. </returns>
        public float ToReferenceUnit()
        {
            return ToUnit(REFERENCE_UNIT);
        }

        /// <summary>
        /// Get the distance in inches.
        /// </summary>
        /// <returns> Distance in inches. </returns>
        public float ToInches()
        {
            // Both operands are float, so the product needs no cast. 1 m gives 39.37008 in.
            return _value * METER_TO_INCH;
        }

        
        /// <summary>
        /// Get the distance in feets.
        /// </summary>
        /// <returns> Distance in feets. </returns>
        public float ToFeet()
        {
            return _value * METER_TO_FOOT;
        }

        /// <summary>
        /// Get the distance in yards.
        /// </summary>
        /// <returns> Distance in yards. </returns>
        public float ToYards()
        {
            return _value * METER_TO_YARD;
        }

        /// <summary>
        /// Get the distance in miles.
        /// </summary>
        /// <returns> Distance in miles. </returns>
        public float ToMiles()
        {
            return _value * METER_TO_MILE;
        }
        
        #region Operators

        /// <summary>
        /// Check the equality of two <see cref="Distance"/> objects.
        /// </summary>
        /// <param name="a"> First object. </param>
        /// <param name="b"> Second object. </param>
        /// <returns> true if both objects are equals. false otherwise.
        /// </returns>
        public static bool operator ==(Distance a, Distance b)
        {
            // Equality compares the raw floats exactly, so values that differ only by conversion
            // rounding are not equal.
            return a.Equals(b);
        }

        /// <summary>
        /// Check the difference of two <see cref="Distance"/> objects.
        /// </summary>
        /// <param name="a"> First object. </param>
        /// <param name="b"> Second object. </param>
        /// <returns> true if both objects are different. false otherwise. </returns>
        public static bool operator !=(Distance a, Distance b)
        {
            return !a.Equals(b);
        }
        

        /// <summary>
        /// Negates the value of the given object.
        /// </summary>
        /// <param name="a"> Initial object. </param>
        /// <returns> The opposite of the value of the given object. </returns>
        public static Distance operator -(Distance a)
        {
            return new Distance(-a._value);
        }

        /// <summary>
        /// Add two <see cref="Distance"/> objects.
        /// </summary>
        /// <param name="a"> First object. </param>
        /// <param name="b"> Second object. </param>
        /// <returns> Sum of the two <see cref="Distance"/> objects. </returns>
        public static Distance operator +(Distance a, Distance b)
        {
            // Both operands are already in meters, so addition needs no conversion.
            return new Distance(a._value + b._value);
        }

        /// <summary>
        /// Subtract two <see cref="Distance"/> objects.
        /// </summary>
        /// <param name="a"> First object. </param>
        /// <param name="b"> Second object. </param>
        /// <returns> Difference of the two <see cref="Distance"/> objects. </returns>
        public static Distance operator -(Distance a, Distance b)
        {
            return new Distance(a._value - b._value);
        }

        /// <summary>
        /// Multiply a <see cref="Distance"/> object and a float.
        /// </summary>
        /// <param name="a"> <see cref="Distance"/> object. </param>
        /// <param name="b"> Float value. </param>
        /// <returns> Product of the two values. </returns>
        public static Distance operator *(Distance a, float b)
        {
            return new Distance(a._value * b);
        }

        /// <summary>
        /// Multiply a <see cref="Distance"/> object and a float.
        /// </summary>
        /// <param name="a"> Float value. </param>
        /// <param name="b"> <see cref="Distance"/> object. </param>
        /// <returns> Product of the two values. </returns>
        public static Distance operator *(float a, Distance b)
        {
            return new Distance(a * b._value);
        }

        /// <summary>
        /// Multiply a <see cref="Distance"/> object and a <see cref="Vector3"/>.
        /// </summary>
        /// <param name="a"> <see cref="Distance"/> object. </param>
        /// <param name="b"> <see cref="Vector3"/> value. </param>
        /// <returns> <see cref="Vector3"/> object deforming the initial vector. </returns>
        public static Vector3 operator *(Distance a, Vector3 b)
        {
            // The vector is scaled by the distance in meters. A 2 m Distance times (0, 1, 0) gives
            // (0, 2, 0).
            float y = a.ToMeters();
            return y * b;
        }

        /// <summary>
        /// Multiply a <see cref="Distance"/> object and a <see cref="Vector3"/>.
        /// </summary>
        /// <param name="a"> <see cref="Vector3"/> value. </param>
        /// <param name="b"> <see cref="Distance"/> object. </param>
        /// <returns> <see cref="Vector3"/> object deforming the initial vector. </returns>
        public static Vector3 operator *(Vector3 a, Distance b)
        {
            float y = b.ToMeters();
            return a * y;
        }

        /// <summary>
        /// Divide a <see cref="Distance"/> object and a float.
        /// </summary>
        /// <param name="a"> <see cref="Distance"/> object. </param>
        /// <param name="b"> Float value. </param>
        /// <returns> Division of the two values. </returns>
        /// <exception cref="DivideByZeroException"> 
        /// Exception raised when trying to divide with a zero value. 
        /// </exception>
        public static Distance operator /(Distance a, float b)
        {
            // An exact zero divisor throws instead of producing an infinite or NaN distance. Very
            // small nonzero divisors still pass.
            if (b == 0)
            {
                throw new DivideByZeroException();
            }

            return new Distance(a._value / b);
        }

        /// <summary>
        /// Comparison Lesser than for <see cref="Distance"/> objects.
        /// </summary>
        /// <param name="a"> First object. </param>
        /// <param name="b"> Second object. </param>
        /// <returns> true if first object is lesser than second one. false otherwise. </returns>
        public static bool operator <(Distance a, Distance b)
        {
            return a._value < b._value;
        }

        /// <summary>
        /// Comparison Greater than for <see cref="Distance"/> objects.
        /// </summary>
        /// <param name="a"> First object. </param>
        /// <param name="b"> Second object. </param>
        /// <returns> true if first object is greater than second one. false otherwise. </returns>
        public static bool operator >(Distance a, Distance b)
        {
            return a._value > b._value;
        }

        /// <summary>
        /// Comparison Lesser than or equal to for <see cref="Distance"/> objects.
        /// </summary>
        /// <param name="a"> First object. </param>
        /// <param name="b"> Second object. </param>
        /// <returns> true if first object is lesser than or equal to second one. false otherwise. </returns>
        public static bool operator <=(Distance a, Distance b)
        {
            return a._value <= b._value;
        }

        /// <summary>
        /// Comparison Greater than or equal to for <see cref="Distance"/> objects.
        /// </summary>
        /// <param name="a"> First object. </param>
        /// <param name="b"> Second object. </param>
        /// <returns> true if first object is greater than or equal to second one. false otherwise. </returns>
        public static bool operator >=(Distance a, Distance b)
        {
            return a._value >= b._value;
        }
        #endregion
        
        #region Lerp
        
        /// <summary>
        /// Performs an inverse Lerp between two <see cref="Distance"/> objects.
        /// </summary>
        /// <param name="a">The first <see cref="Distance"/> object.</param>
        /// <param name="b">The second <see cref="Distance"/> object.</param>
        /// <param name="value">The input value.</param>
        /// <returns>The inverse Lerp result.</returns>
        public static float InverseLerp(Distance a, Distance b, Distance value)
        {
            // Mathf.InverseLerp clamps the result to 0..1 and returns 0 when a equals b. For a = 0
            // m, b = 10 m and value = 2.5 m, it returns 0.25.
            return Mathf.InverseLerp(a._value, b._value, value._value);
        }

        /// <summary>
        /// Performs a Lerp between two <see cref="Distance"/> objects.
        /// </summary>
        /// <param name="a">The first <see cref="Distance"/> object.</param>
        /// <param name="b">The second <see cref="Distance"/> object.</param>
        /// <param name="ratio">The ratio value.</param>
        /// <returns>The Lerp result.</returns>
        public static Distance Lerp(Distance a, Distance b, float ratio)
        {
            // Mathf.Lerp clamps the ratio to 0..1, so a ratio of 1.5 returns b rather than
            // extrapolating past it.
            return new Distance(Mathf.Lerp(a._value, b._value, ratio));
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
            // Any object that is not a boxed Distance, null included, is unequal.
            if (obj is Distance)
            {
                var other = (Distance)obj;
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
            // Adding a constant offset keeps equal values with equal hashes, which is consistent
            // with Equals. Note that 0f and -0f are equal under == but their float hash codes are
            // not guaranteed to match.
            var hashCode = -1939223833;
            hashCode = hashCode + _value.GetHashCode();
            return hashCode;
        }

        #endregion
        
        #region String Conversions

        /// <summary>
        /// Convert value to a string, in a given unit.
        /// </summary>
        /// <param name="unit"> Unit. </param>
        /// <returns> String representing the value in the given unit. </returns>
        public string ToString(DistanceUnit unit)
        {
            // Values are formatted to two decimals using the current culture and an abbreviation
            // that is not localized. 1234.567 m formats as "1234.57 m".
            switch (unit)
            {
                case DistanceUnit.Foot:
                    return $"{ToFeet():0.00} ft";
                case DistanceUnit.Inch:
                    return $"{ToInches():0.00} in";
                case DistanceUnit.Kilometer:
                    return $"{ToKilometers():0.00} km";
                case DistanceUnit.Meter:
                    return $"{ToMeters():0.00} m";
                case DistanceUnit.Mile:
                    return $"{ToMiles():0.00} mi";
                case DistanceUnit.Yard:
                    return $"{ToYards():0.00} yd";
                default:
                    throw new NotImplementedException();
            }
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            // The default text is always in meters, regardless of the current system of units.
            return ToString(REFERENCE_UNIT);
        }

        #endregion
    }
}

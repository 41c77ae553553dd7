using System;
using System.Diagnostics;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Core
{
    /// <summary>
    /// Value type holding a weight as a single float in grams. Conversions, operators and
    /// comparisons all work on that stored value.
    /// </summary>
    [Serializable]
    [DebuggerDisplay("_value = {_value}")]
    public struct Weight
    {
        [SerializeField]
        [DtdSerializeField]
        private float _value;
        
        /// <summary>
        /// Get a Weight object representing 0.
        /// </summary>
        public static Weight Zero => ZERO;

        /// <summary>
        /// Cached once so that Zero never builds a new instance.
        /// </summary>
        private static readonly Weight ZERO = new Weight(0f);

        /// <summary>
        /// Float has a 24-bit mantissa, so a weight in grams above about 16.7 t loses whole-gram
        /// precision.
        /// </summary>
        public const float TONNE_TO_GRAM = 1000000f; // exact
        public const float KILOGRAM_TO_GRAM = 1000f; // exact
        public const float MILLIGRAM_TO_GRAM = 0.001f; // exact
        public const float GRAM_TO_TONNE = 0.000001f; // exact

        public const float GRAM_TO_KILOGRAM = 0.001f; // exact
        // Values are rounded to the suitable scale.
        public const float GRAM_TO_MILLIGRAM = 999.99994f;
        
        /// <summary>
        /// 1 oz is 28.349524 g, so 16 oz gives about 453.59 g, which is one pound.
        /// </summary>
        public const float OUNCE_TO_GRAM = 28.349524f;
        public const float POUND_TO_GRAM = 453.59238f;
        /// <summary>
        /// This is the long ton of 2240 lb, not the metric tonne. It is not used by any conversion
        /// here.
        /// </summary>
        public const float TON_TO_KILOGRAM = 1016.047f;
        
        /// <summary>
        /// One long ton is 1016047 g, so 2 tons are stored as 2032094 g.
        /// </summary>
        public const float TON_TO_GRAM = 1016047.0f;
        public const float GRAM_TO_OUNCE = 0.03527396f;
        public const float GRAM_TO_POUND = 0.0022046226f;
        /// <summary>
        /// 1016047 g returns about 1 ton.
        /// </summary>
        public const float GRAM_TO_TON = 0.0000009842064f;

        /// <summary>
        /// Unit in which values are considered to be stored.<br/>
        /// The getter and setter that doesn't specify a unit are always using this unit.
        /// </summary>
        public const WeightUnit REFERENCE_UNIT = WeightUnit.Gram;


        /// <summary>
        /// Create a new instance of <see cref="Weight"/> object,
        /// from another <see cref="Weight"/> object.
        /// </summary>
        /// <param name="other"> Object from which we take its value.</param>
        public Weight(Weight other)
        {
            _value = other._value;
        }

        /// <summary>
        /// Create a new instance of <see cref="Weight"/> object, from a value.
        /// </summary>
        /// <param name="value"> Value of the new object. </param>
        private Weight(float value)
        {
            _value = value;
        }

        /// <summary>
        /// Get the value of this object in the given unit.
        /// </summary>
        /// <param name="unit"> Unit in which the result is expressed. </param>
        /// <returns> Value in the given unit </returns>
        public float ToUnit(WeightUnit unit)
        {
            // Centimeters and millimeters have no counterpart here. Any unit outside the seven
            // listed throws.
            switch (unit)
            {
                case WeightUnit.Milligram:
                    return ToMilligrams();
                case WeightUnit.Gram:
                    return ToGrams();
                case WeightUnit.Kilogram:
                    return ToKilograms();
                case WeightUnit.Tonne:
                    return ToTonnes();
                case WeightUnit.Ounce:
                    return ToOunces();
                case WeightUnit.Pound:
                    return ToPounds();
                case WeightUnit.Ton:
                    return ToTons();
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
            // The result follows the system's default weight unit, which is kilograms for SI and
            // pounds for Imperial.
            return ToUnit(system.DefaultWeightUnit);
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
        /// Create a new instance of <see cref="Weight"/>, from a value in a given unit.
        /// </summary>
        /// <param name="unit"> Unit in which the value is expressed. </param>
        /// <param name="value"> Value of the new object. </param>
        /// <returns> New instance of <see cref="Weight"/> object. </returns>
        public static Weight FromUnit(WeightUnit unit, float value)
        {
            // Kept in step with ToUnit, so that every unit converts in both directions.
            switch (unit)
            {
                case WeightUnit.Milligram:
                    return FromMilligrams(value);
                case WeightUnit.Gram:
                    return FromGrams(value);
                case WeightUnit.Kilogram:
                    return FromKilograms(value);
                case WeightUnit.Tonne:
                    return FromTonnes(value);
                case WeightUnit.Ounce:
                    return FromOunces(value);
                case WeightUnit.Pound:
                    return FromPounds(value);
                case WeightUnit.Ton:
                    return FromTons(value);
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Create a new instance of <see cref="Weight"/> from the weight in tonnes.
        /// </summary>
        /// <param name="t"> Weight in tonnes. </param>
        /// <returns> New instance of <see cref="Weight"/> object. </returns>
        public static Weight FromTonnes(float t)
        {
            // 1.5 t is stored as 1,500,000 g.
            return new Weight(t * TONNE_TO_GRAM);
        }

        /// <summary>
        /// Create a new instance of <see cref="Weight"/> from the weight in kilograms.
        /// </summary>
        /// <param name="kg"> Weight in kilograms. </param>
        /// <returns> New instance of <see cref="Weight"/> object. </returns>
        public static Weight FromKilograms(float kg)
        {
            // 2 kg is stored as 2000 g.
            return new Weight(kg * KILOGRAM_TO_GRAM);
        }

        /// <summary>
        /// Create a new instance of <see cref="Weight"/> from the weight in grams.
        /// </summary>
        /// <param name="g"> Weight in grams. </param>
        /// <returns> New instance of <see cref="Weight"/> object. </returns>
        public static Weight FromGrams(float g)
        {
            return new Weight(g);
        }

        /// <summary>
        /// Create a new instance of <see cref="Weight"/> from the weight in milligrams.
        /// </summary>
        /// <param name="mg"> Weight in milligrams. </param>
        /// <returns> New instance of <see cref="Weight"/> object. </returns>
        public static Weight FromMilligrams(float mg)
        {
            return new Weight(mg * MILLIGRAM_TO_GRAM);
        }

        /// <summary>
        /// Create a new instance of <see cref="Weight"/> from the <see cref="REFERENCE_UNIT"/>.
        /// </summary>
        /// <param name="value"> Value of the new object. </param>
        /// <returns> New instance of <see cref="Weight"/> object. </returns>
        public static Weight FromReferenceUnit(float value)
        {
            // This must stay equal to REFERENCE_UNIT so that the stored value is interpreted as
            // grams.
            return FromUnit(WeightUnit.Gram, value);
        }

        /// <summary>
        /// Create a new instance of <see cref="Weight"/> from the weight in ounces.
        /// </summary>
        /// <param name="oz"> Weight in ounces. </param>
        /// <returns> New instance of <see cref="Weight"/> object. </returns>
        public static Weight FromOunces(float oz)
        {
            return new Weight(oz * OUNCE_TO_GRAM);
        }

        /// <summary>
        /// Create a new instance of <see cref="Weight"/> from the weight in pounds.
        /// </summary>
        /// <param name="lb"> Weight in pounds. </param>
        /// <returns> New instance of <see cref="Weight"/> object. </returns>
        public static Weight FromPounds(float lb)
        {
            // 1 lb is stored as 453.59238 g.
            return new Weight(lb * POUND_TO_GRAM);
        }

        /// <summary>
        /// Create a new instance of <see cref="Weight"/> from the weight in tons.
        /// </summary>
        /// <param name="t"> Weight in tons. </param>
        /// <returns> New instance of <see cref="Weight"/> object. </returns>
        public static Weight FromTons(float t)
        {
            return new Weight(t * TON_TO_GRAM);
        }

        /// <summary>
        /// Get the value of this object in tonnes.
        /// </summary>
        /// <returns> Value in tonnes. </returns>
        public float ToTonnes()
        {
            return _value * GRAM_TO_TONNE;
        }

        /// <summary>
        /// Get the value of this object in kilograms.
        /// </summary>
        /// <returns> Value in kilograms. </returns>
        public float ToKilograms()
        {
            // 2500 g returns 2.5 kg.
            return _value * (1 / KILOGRAM_TO_GRAM);
        }

        /// <summary>
        /// Get the value of this object in grams.
        /// </summary>
        /// <returns> Value in grams. </returns>
        public float ToGrams()
        {
            return _value;
        }

        /// <summary>
        /// Get the value of this object in milligrams.
        /// </summary>
        /// <returns> Value in milligrams. </returns>
        public float ToMilligrams()
        {
            // This multiplies by the rounded factor, so the result can be a few ulps under the
            // exact milligram count.
            return _value * GRAM_TO_MILLIGRAM;
        }

        /// <summary>
        /// Get the value of this object in the <see cref="REFERENCE_UNIT"/>.
        /// </summary>
        /// <returns> Value in the <see cref="REFERENCE_UNIT"/>. </returns>
        public float ToReferenceUnit()
        {
            return ToUnit(REFERENCE_UNIT);
        }

        /// <summary>
        /// Get the value of this object in ounces.
        /// </summary>
        /// <returns> Value in ounces. </returns>
        public float ToOunces()
        {
            return _value * GRAM_TO_OUNCE;
        }

        /// <summary>
        /// Get the value of this object in pounds.
        /// </summary>
        /// <returns> Value in pounds. </returns>
        public float ToPounds()
        {
            // 453.59238 g returns about 1 lb.
            return _value * GRAM_TO_POUND;
        }

        /// <summary>
        /// Get the value of this object in tons.
        /// </summary>
        /// <returns> Value in tons. </returns>
        public float ToTons()
        {
            return _value * GRAM_TO_TON;
        }


        #region Operators

        /// <summary>
        /// Check the equality of two <see cref="Weight"/> objects.
        /// </summary>
        /// <param name="a"> First object. </param>
        /// <param name="b"> Second object. </param>
        /// <returns> true if both objects are equals. false otherwise.
        /// </returns>
        public static bool operator ==(Weight a, Weight b)
        {
            // Equality compares the raw floats exactly, so conversion round trips may break it.
            return a.Equals(b);
        }

        /// <summary>
        /// Check the difference of two <see cref="Weight"/> objects.
        /// </summary>
        /// <param name="a"> First object. </param>
        /// <param name="b"> Second object. </param>
        /// <returns> true if both objects are different. false otherwise. </returns>
        public static bool operator !=(Weight a, Weight b)
        {
            return !a.Equals(b);
        }

        /// <summary>
        /// Negates the value of the given object.
        /// </summary>
        /// <param name="a"> Initial object. </param>
        /// <returns> The opposite of the value of the given object. </returns>
        public static Weight operator -(Weight a)
        {
            return new Weight(-a._value);
        }

        /// <summary>
        /// Add two <see cref="Weight"/> objects.
        /// </summary>
        /// <param name="a"> First object. </param>
        /// <param name="b"> Second object. </param>
        /// <returns> Sum of the two <see cref="Weight"/> objects. </returns>
        public static Weight operator +(Weight a, Weight b)
        {
            return new Weight(a._value + b._value);
        }

        /// <summary>
        /// Subtract two <see cref="Weight"/> objects.
        /// </summary>
        /// <param name="a"> First object. </param>
        /// <param name="b"> Second object. </param>
        /// <returns> Difference of the two <see cref="Weight"/> objects. </returns>
        public static Weight operator -(Weight a, Weight b)
        {
            return new Weight(a._value - b._value);
        }

        /// <summary>
        /// Multiply a <see cref="Weight"/> object and a float.
        /// </summary>
        /// <param name="a"> <see cref="Weight"/> object. </param>
        /// <param name="b"> Float value. </param>
        /// <returns> Product of the two values. </returns>
        public static Weight operator *(Weight a, float b)
        {
            return new Weight(a._value * b);
        }

        /// <summary>
        /// Multiply a <see cref="Weight"/> object and a float.
        /// </summary>
        /// <param name="a"> Float value. </param>
        /// <param name="b"> <see cref="Weight"/> object. </param>
        /// <returns> Product of the two values. </returns>
        public static Weight operator *(float a, Weight b)
        {
            return new Weight(a * b._value);
        }

        /// <summary>
        /// Divide a <see cref="Weight"/> object and a float.
        /// </summary>
        /// <param name="a"> <see cref="Weight"/> object. </param>
        /// <param name="b"> Float value. </param>
        /// <returns> Division of the two values. </returns>
        /// <exception cref="DivideByZeroException"> 
        /// Exception raised when trying to divide with a zero value. 
        /// </exception>
        public static Weight operator /(Weight a, float b)
        {
            // An exact zero divisor throws instead of producing an infinite or NaN weight.
            if (b == 0)
            {
                throw new DivideByZeroException();
            }

            return new Weight(a._value / b);
        }

        /// <summary>
        /// Comparison Lesser than for <see cref="Weight"/> objects.
        /// </summary>
        /// <param name="a"> First object. </param>
        /// <param name="b"> Second object. </param>
        /// <returns> true if first object is lesser than second one. false otherwise. </returns>
        public static bool operator <(Weight a, Weight b)
        {
            return a._value < b._value;
        }

        /// <summary>
        /// Comparison Greater than for <see cref="Weight"/> objects.
        /// </summary>
        /// <param name="a"> First object. </param>
        /// <param name="b"> Second object. </param>
        /// <returns> true if first object is greater than second one. false otherwise. </returns>
        public static bool operator >(Weight a, Weight b)
        {
            return a._value > b._value;
        }

        /// <summary>
        /// Comparison Lesser than or equal to for <see cref="Weight"/> objects.
        /// </summary>
        /// <param name="a"> First object. </param>
        /// <param name="b"> Second object. </param>
        /// <returns> true if first object is lesser than or equal to second one. false otherwise. </returns>
        public static bool operator <=(Weight a, Weight b)
        {
            return a._value <= b._value;
        }

        /// <summary>
        /// Comparison Greater than or equal to for <see cref="Weight"/> objects.
        /// </summary>
        /// <param name="a"> First object. </param>
        /// <param name="b"> Second object. </param>
        /// <returns> true if first object is greater than or equal to second one. false otherwise. </returns>
        public static bool operator >=(Weight a, Weight b)
        {
            return a._value >= b._value;
        }

        #endregion
        
        #region Lerp

        /// <summary>
        /// Performs a inverse Lerp between two <see cref="Weight"/> objects.
        /// </summary>
        /// <param name="a">The first <see cref="Weight"/> object.</param>
        /// <param name="b">The second <see cref="Weight"/> object.</param>
        /// <param name="value">The input value.</param>
        /// <returns>The inverse Lerp result.</returns>
        public static float InverseLerp(Weight a, Weight b, Weight value)
        {
            // Mathf.InverseLerp clamps the result to 0..1 and returns 0 when a equals b.
            return Mathf.InverseLerp(a._value, b._value, value._value);
        }

        /// <summary>
        /// Performs a Lerp between two <see cref="Weight"/> objects.
        /// </summary>
        /// <param name="a">The first <see cref="Weight"/> object.</param>
        /// <param name="b">The second <see cref="Weight"/> object.</param>
        /// <param name="ratio">The ratio value.</param>
        /// <returns>The Lerp result.</returns>
        public static Weight Lerp(Weight a, Weight b, float ratio)
        {
            // Mathf.Lerp clamps the ratio to 0..1.
            return new Weight(Mathf.Lerp(a._value, b._value, ratio));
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
            // Any object that is not a boxed Weight, null included, is unequal.
            if (obj is Weight)
            {
                var other = (Weight)obj;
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
        /// Convert value to a string, in a given unit.
        /// </summary>
        /// <param name="unit"> Unit. </param>
        /// <returns> String representing the value in the given unit. </returns>
        public string ToString(WeightUnit unit)
        {
            // Values are formatted to two decimals. Milligram results carry the rounding of
            // GRAM_TO_MILLIGRAM, but two decimals usually hide it.
            switch (unit)
            {
                case WeightUnit.Gram:
                    return $"{ToGrams():0.00} g";
                case WeightUnit.Kilogram:
                    return $"{ToKilograms():0.00} kg";
                case WeightUnit.Milligram:
                    return $"{ToMilligrams():0.00} mg";
                case WeightUnit.Ounce:
                    return $"{ToOunces():0.00} oz";
                case WeightUnit.Pound:
                    return $"{ToPounds():0.00} lb";
                case WeightUnit.Ton:
                    return $"{ToTons():0.00} tons";
                case WeightUnit.Tonne:
                    return $"{ToTonnes():0.00} t";
                default:
                    throw new NotImplementedException();
            }
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            // The default text is always in grams, whatever the current system of units.
            return ToString(REFERENCE_UNIT);
        }

        #endregion
    }
}

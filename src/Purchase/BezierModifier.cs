/*
 * Maps an input value onto an output range through a cubic Bezier curve over four scalar control
 * values. Before the curve is applied, the input is clamped to an input range, normalised to 0..1
 * and raised to an exponent. Round applies a modulo-based rounding helper. One, Zero and Linear
 * are presets rebuilt on every get, so changing a returned instance never affects a later one.
 * PriceField pairs an amount with its Consumable currency and is the unit that price modifiers
 * receive and return.
 */
#region Using Directives

using System;
using UnityEngine;

using Drasario.Common;
using Drasario.Serialization;
using Drasario.Core.Purchase;

#endregion //Using Directives

namespace Purchase
{
    [Serializable]
    public class BezierModifier
    {
        #region Properties

        /// <summary>
        /// These three have no initializer and start at 0; with the defaults under Fields, the
        /// parameterless constructor yields the Linear curve with an empty name.
        /// </summary>
        [DtdSerializeField][HideInInspector]
        private float               _p1;
        [DtdSerializeField][HideInInspector]
        private float               _inputMin;
        [DtdSerializeField][HideInInspector]
        private float               _outputMin;

        public static BezierModifier One
        {
            get
            {
                // All four control values are 1, so the curve is flat and Compute returns 1 × |1 −
                // 0| + 0 = 1 for every input.
                return new BezierModifier("One", 1f, 1f, 1f, 1f, 1f, 0f, 1f, 0f, 1f, 1f);
            }
        }

        public static BezierModifier Zero
        {
            get
            {
                // All control values are 0, so Compute always returns _outputMin, here 0.
                return new BezierModifier("Zero", 1f, 0, 0, 0, 0, 0f, 1f, 0f, 1f, 1f);
            }
        }

        public static BezierModifier Linear
        {
            get
            {
                // Evenly spaced control values keep the curve close to a straight line: at t = 0.5
                // Compute returns 0 + 0.12375 + 0.2475 + 0.125 = 0.49625.
                return new BezierModifier("Linear", 1f, 0, 0.33f, 0.66f, 1f, 0f, 1f, 0f, 1f, 1f);
            }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        #endregion // Properties

        #region Fields

        [DtdSerializeField][HideInInspector]    private string              _name = "";
        [DtdSerializeField][HideInInspector]    private float               _exponent = 1f;
        [DtdSerializeField][HideInInspector]    private float               _p2 = 0.33f;
        [DtdSerializeField][HideInInspector]    private float               _p3 = 0.66f;
        [DtdSerializeField][HideInInspector]    private float               _p4 = 1;
        [DtdSerializeField][HideInInspector]    private float               _inputMax = 1;
        [DtdSerializeField][HideInInspector]    private float               _outputMax = 1;
        [DtdSerializeField][HideInInspector]    private float               _modulo = 1f;

        #endregion //Fields

        #region Constructors

        public BezierModifier(string name, float exponent, float p1, float p2, float p3, float p4, float inputMin, float inputMax, float outputMin, float outputMax, float modulo)
        {
            _name = name;
            _exponent = exponent;
            _p1 = p1;
            _p2 = p2;
            _p3 = p3;
            _p4 = p4;
            _inputMin = inputMin;
            _inputMax = inputMax;
            _outputMin = outputMin;
            _outputMax = outputMax;
            _modulo = modulo;
        }

        public BezierModifier(string name)
        {
            _name = name;
        }

        public BezierModifier()
        {
        }

        /// <summary>
        /// Field-by-field copy, so the result compares Equal to other; a null other throws.
        /// </summary>
        public BezierModifier(BezierModifier other)
        {
            _name               = other._name;
            _exponent           = other._exponent;
            _p1                 = other._p1;
            _p2                 = other._p2;
            _p3                 = other._p3;
            _p4                 = other._p4;
            _inputMin           = other._inputMin;
            _inputMax           = other._inputMax;
            _outputMin          = other._outputMin;
            _outputMax          = other._outputMax;
            _modulo             = other._modulo;
        }

        #endregion //Constructors

        #region Methods

        public float Round(float value)
        {
            // Delegates to the RoundWithDeviation extension, passing this instance's _modulo.
            return value.RoundWithDeviation(_modulo);
        }

        public float Compute(float t)
        {
            // Clamping first keeps the normalised value within 0..1; for example, with inputs
            // 0..10, t = 15 becomes 10 and then 1.
            t = Mathf.Clamp(t, _inputMin, _inputMax);
            t = (t - _inputMin) / Mathf.Abs(_inputMax - _inputMin);
            // With a positive exponent, 0 and 1 map to themselves, so only the middle of the curve
            // bends; exponent 2 turns 0.5 into 0.25.
            t = Mathf.Pow(t, _exponent);
            // Blends _p1.._p4 with the cubic Bernstein weights (1−t)³, 3t(1−t)², 3t²(1−t) and t³,
            // which sum to 1. The result is then scaled by the output span and offset by
            // _outputMin; with outputs 10..20, a curve value of 0.5 gives 15.
            return (Mathf.Pow(1 - t, 3) * _p1 + 3 * t * Mathf.Pow(1 - t, 2) * _p2 + 3 * Mathf.Pow(t, 2) * (1 - t) * _p3 + Mathf.Pow(t, 3) * _p4) * Mathf.Abs(_outputMax - _outputMin) + _outputMin;
        }

        public override bool Equals(object obj)
        {
            // Requires the exact same runtime type, so a subclass instance never equals a base
            // instance.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            BezierModifier comparison = obj as BezierModifier;
            // Every field, the name included, is compared exactly; floats differing only by
            // rounding count as unequal.
            if (_name != comparison._name)
                return false;
            if (_exponent != comparison._exponent)
                return false;
            if (_p1 != comparison._p1)
                return false;
            if (_p2 != comparison._p2)
                return false;
            if (_p3 != comparison._p3)
                return false;
            if (_p4 != comparison._p4)
                return false;
            if (_inputMin != comparison._inputMin)
                return false;
            if (_inputMax != comparison._inputMax)
                return false;
            if (_outputMin != comparison._outputMin)
                return false;
            if (_outputMax != comparison._outputMax)
                return false;
            if (_modulo != comparison._modulo)
                return false;

            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        #endregion // Methods
    }

    /// <summary>
    /// Value type; PurchaseDescription copies each price into one of these before handing the list
    /// to a modifier.
    /// </summary>
    public struct PriceField
    {
        [DtdSerializeField]
        public float        Value;
        [DtdSerializeField]
        public Consumable   Currency;
        
        public PriceField(Consumable currency, float value)
        {
            Value = value;
            Currency = currency;
        }

        public override string ToString()
        {
            // Produces text such as "5 Gold"; the number is formatted with the current culture.
            return Value.ToString() + " " + Currency.ToString();
        }
    }
}

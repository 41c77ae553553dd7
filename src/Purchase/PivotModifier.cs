/*
 * Computes a cost from a power curve anchored at two points: a caller-supplied base unit cost at
 * one unit, and _pivotUnitCost at _pivotUnitNeeded units. Round and Ceil delegate to modulo-based
 * helpers keyed by _modulo. Default is a preset rebuilt on each get, and Equals requires the same
 * runtime type and compares all four fields, name included.
 */
#region Using Directives

using System;
using UnityEngine;

using Drasario.Common;
using Drasario.Serialization;

#endregion //Using Directives

namespace Purchase
{
    [Serializable]
    public class PivotModifier
    {
        #region Properties

        public static PivotModifier Default
        {
            get
            {
                return new PivotModifier("Default", 1f, 1f, 1f);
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
        [DtdSerializeField][HideInInspector]    private float               _pivotUnitCost = 1f;
        [DtdSerializeField][HideInInspector]    private float               _pivotUnitNeeded = 1f;
        [DtdSerializeField][HideInInspector]    private float               _modulo = 1f;
        #endregion //Fields

        #region Constructors

        public PivotModifier(string name, float pivotUnitCost, float pivotUnitNeeded, float modulo)
        {
            _name = name;
            _pivotUnitCost = pivotUnitCost;
            _pivotUnitNeeded = pivotUnitNeeded;
            _modulo = modulo;
        }

        public PivotModifier(string name)
        {
            _name = name;
        }

        public PivotModifier()
        {
        }

        /// <summary>
        /// Field-by-field copy; a null other throws.
        /// </summary>
        public PivotModifier(PivotModifier other)
        {
            _name               = other._name;
            _pivotUnitCost      = other._pivotUnitCost;
            _pivotUnitNeeded    = other._pivotUnitNeeded;
            _modulo             = other._modulo;
        }

        #endregion //Constructors

        #region Methods

        public float Round(float value)
        {
            return value.RoundWithDeviation(_modulo);
        }
        public float Ceil(float value)
        {
            // Same as Round but through the ceiling helper, also keyed by _modulo.
            return value.CeilWithDeviation(_modulo);
        }

        public float Compute(float t, float baseUnitCost)
        {
            // Returns baseUnitCost × t^k with k = 1 − ln(baseUnitCost·N/C)/ln N, where C is
            // _pivotUnitCost and N is _pivotUnitNeeded. This makes t = 1 give baseUnitCost and t =
            // N give C. Example: base 2, C = 10 and N = 4 give k ≈ 1.161, so t = 4 yields 2 ×
            // 4^1.161 ≈ 10.
            return baseUnitCost * Mathf.Pow(t, -(Mathf.Log(baseUnitCost / (_pivotUnitCost / _pivotUnitNeeded)) / Mathf.Log(_pivotUnitNeeded)) + 1);
        }

        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            PivotModifier comparison = obj as PivotModifier;
            if (_name               != comparison._name)                return false;
            if (_pivotUnitCost      != comparison._pivotUnitCost)       return false;
            if (_pivotUnitNeeded    != comparison._pivotUnitNeeded)     return false;
            if (_modulo             != comparison._modulo)              return false;

            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            // Default prints as "Pivot[Default, 1, 1, 1]".
            return "Pivot[" + _name + ", " + _pivotUnitCost + ", " + _pivotUnitNeeded + ", " + _modulo + "]";
        }
        #endregion // Methods
    }
}

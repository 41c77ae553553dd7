/*
 * Maps an incoming float to an output value, chosen by the serialized type. Constants interpolates
 * linearly between two configured input/output pairs, and Curve evaluates an editable
 * AnimationCurve. As a ScriptableObject, its settings are serialized into an asset rather than set
 * in code.
 */
using Drasario.Core;
using UnityEngine;

namespace Drasario.Core.Maths
{

    public class Interpolator : ScriptableObject
    {
        public enum InterpolatorType
        {
            Constants,
            Curve
        }

        [SerializeField] private InterpolatorType _type;

        public InterpolatorType Type
        {
            get { return _type; }
            set
            {
                // Only a change away from Curve resets the curve. Setting the same type, or
                // switching into Curve, keeps it. The reset restores the field's default keys
                // (0,0) and (1,10).
                if (value != _type)
                {
                    if (_type == InterpolatorType.Curve)
                    {
                        // Reset the curve when leaving curve interpolation
                        _curve = new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 10));
                    }
                }

                _type = value;
            }       
        }

        // Constant data
        [SerializeField] private float _minIncomingValue;
        [SerializeField] private float _maxIncomingValue = 1f;
        [SerializeField] private float _outcomeForMinIncome;
        [SerializeField] private float _outcomeForMaxIncome = 1f;

        public float MinIncomingValue
        {
            get { return _minIncomingValue; }
            set { _minIncomingValue = value; }
        }
        public float MaxIncomingValue
        {
            get { return _maxIncomingValue; }
            set { _maxIncomingValue = value; }
        }
        public float OutcomeForMinIncome
        {
            get { return _outcomeForMinIncome; }
            set { _outcomeForMinIncome = value; }
        }
        public float OutcomeForMaxIncome
        {
            get { return _outcomeForMaxIncome; }
            set { _outcomeForMaxIncome = value; }
        }

        // Curve data
        [SerializeField] private AnimationCurve _curve = new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 10));

        public AnimationCurve Curve
        {
            get { return _curve; }
        }

        public float GetInterpolatedValue(float incomeValue)
        {
            // NaN is rejected before either branch runs. The error log names the current type, and
            // 0 is returned.
            if (float.IsNaN(incomeValue))
            {
                Debug.LogError("Incoming value is Nan " + _type.ToString());
                return 0.0f;
            }

            switch (_type)
            {
                case InterpolatorType.Constants:
                    {
                        // We know the 2 income values that give us the 2 out values
                        // So that we can interpolate on them with LERP
                        float rate = Mathf.InverseLerp(_minIncomingValue, _maxIncomingValue, incomeValue);
                        // InverseLerp clamps the rate to [0,1], so inputs outside the min/max
                        // range give the end outputs. With the default 0..1 to 0..1 settings, an
                        // income of 2 yields 1. If min equals max, InverseLerp returns 0, giving
                        // the outcome for the min income.
                        return Mathf.Lerp(_outcomeForMinIncome, _outcomeForMaxIncome, rate);
                    }
                case InterpolatorType.Curve:
                    {
                        // The curve is evaluated on the raw income, so its time axis uses the same
                        // units as incoming values. Past its keys, the curve's wrap modes decide
                        // the result.
                        return _curve.Evaluate(incomeValue);
                    }
                default:
                    {
                        // Reached only by a value outside the two enum members, such as an integer
                        // cast to the enum.
                        Debug.LogError("Interpolator behavior undefined for type " + _type.ToString());
                        return 0.0f;
                    }
            }
        }
    }
}

/*
 * Drives one float parameter of a linked Animator from the sensor: each update reads the sensor,
 * maps the reading through an interval lerper and writes the result by parameter hash. Initialize
 * must run first, since it turns the parameter name into that hash.
 */
using UnityEngine;
using Drasario.Core.Maths;

namespace Drasario.GCU3.Vehicle
{
    public sealed class DashboardFloatAnimator : IDashboardSimpleComponent
    {
        [Tooltip("Linked animator")]
        [SerializeField]
        private Animator _animator = null;

        [Tooltip("Linked animator")]
        [SerializeField]
        private string _floatParameterName = "";

        [Tooltip("The lerper converting input (the sensor value) the float parameter given to the animator")]
        [SerializeField]
        private IntervalLerper _valueToParameterLerper = new IntervalLerper(intervalMinValue: 0.0f, intervalMaxValue: 1.0f, outputAtMinValue: 2.0f, outputAtMaxValue: 30.0f);

        /// <summary>
        /// Stays int.MinValue until Initialize hashes the parameter name.
        /// </summary>
        private int _floatParameterHash = int.MinValue;

        public override void Initialize(DashboardDirector director)
        {
            base.Initialize(director);

            _floatParameterHash = Animator.StringToHash(_floatParameterName);
        }

        public override void OnUpdate(float deltaTime)
        {
            base.OnUpdate(deltaTime);

            float sensorValue = Sensor.RetrieveValue();
            float parameterValue = _valueToParameterLerper.ComputeIntervalLerpValue(sensorValue);

            SetParameter(parameterValue);
        }

        private void SetParameter(float parameterValue)
        {
            // An animator that is missing, inactive or disabled receives no value for this frame.
            if (_animator?.isActiveAndEnabled == true)
            {
                _animator.SetFloat(_floatParameterHash, parameterValue);
            }
        }
    }
}

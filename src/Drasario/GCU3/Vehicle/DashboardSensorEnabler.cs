/*
 * Activates or deactivates one GameObject by comparing a sensor reading against a fixed value with
 * the chosen operator. Initialization hides the object first so the stored state matches it. Each
 * update then calls SetActive only when the comparison result differs from that stored state.
 */
using Drasario.Common;
using Drasario.Core.Tools;
using UnityEngine;

namespace Drasario.GCU3.Vehicle
{
    /// <summary>
    /// Simple dashboard component that shows/hides a GameObject depending on a sensor value.
    /// </summary>
    public sealed class DashboardSensorEnabler : IDashboardSimpleComponent
    {
        [SerializeField] private GameObject _element;
        [SerializeField] private float _comparaisonValue;
        [SerializeField] private ComparisonOperator _comparaisonOperator = ComparisonOperator.Equal;

        private bool _isEnable = false;

        /// <summary>
        /// With no element set, Initialize logs and returns before the base initialization, and
        /// this property reports false.
        /// </summary>
        public override bool HasUpdate => _element != null;

        #region Initialize / Dispose

        public override void Initialize(DashboardDirector director)
        {
            if (_element == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.Vehicle>(GetType().Name, "No GameObject have been set");
                return;
            }

            // Forces a known starting state: the object begins hidden and _isEnable is false, so
            // the first update that evaluates true shows it.
            EnableComponent(false);
            base.Initialize(director);
        }

        #endregion

        #region OnUpdate

        public override void OnUpdate(float deltaTime)
        {
            // Retrieve sensor value
            base.OnUpdate(deltaTime);
            float value = Sensor.RetrieveValue();

            // Compare sensor value to the comparison value
            bool shouldEnableComponent = EvaluateOperator(value);

            // Only enable component if previous state differ
            if (shouldEnableComponent != _isEnable)
            {
                EnableComponent(shouldEnableComponent);
            }
        }

        #endregion

        /// <summary>
        /// Keeps _isEnable in step with the object's active state; OnUpdate relies on it to skip
        /// redundant SetActive calls.
        /// </summary>
        private void EnableComponent(bool isEnable)
        {
            _element.SetActive(isEnable);
            _isEnable = isEnable;
        }

        private bool EvaluateOperator(float value)
        {
            switch (_comparaisonOperator)
            {
                case ComparisonOperator.Less:
                    return value < _comparaisonValue;

                case ComparisonOperator.LessOrEqual:
                    return value <= _comparaisonValue;

                case ComparisonOperator.Equal:
                    // Exact float equality is used, so Equal and NotEqual fit integer-like
                    // sensor values such as flags or gears, not continuous readings.
                    return value == _comparaisonValue;

                case ComparisonOperator.GreaterOrEqual:
                    return value >= _comparaisonValue;

                case ComparisonOperator.Greater:
                    return value > _comparaisonValue;

                case ComparisonOperator.NotEqual:
                    return value != _comparaisonValue;

                // An unhandled operator logs on each evaluation and yields false, which hides the
                // element.
                default:
                    IDrasarioLogger.LogError<GCU3Tags.Vehicle>(GetType().Name, $"{_comparaisonOperator} is not a handled Comparaison Operator");
                    return false;
            }
        }
    }
}

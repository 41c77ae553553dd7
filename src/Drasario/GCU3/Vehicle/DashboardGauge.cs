/*
 * Base for gauge components: each update reads the sensor, reshapes it through an editable curve
 * and passes the result to the subclass's SetGauge.
 */
using Drasario.Common;
using UnityEngine;

namespace Drasario.GCU3.Vehicle
{
    /// <summary>
    /// Abstract class meant to linked a <see cref="DashboardDirector"/> with a gauge-like object
    /// (e.g. a needle, a sprite-swapper).
    /// <summary>
    public abstract class DashboardGauge: IDashboardSimpleComponent
    {
        [Tooltip("The curve making the proportion between the input (e.g. the velocity) and the output (e.g. the needle rotation)")]
        [SerializeField]
        private AnimationCurve _valueCurve = new AnimationCurve(new Keyframe(0.0f, 0.0f), new Keyframe(1.0f, 1.0f));

        protected abstract void SetGauge(float value);

        public override void OnUpdate(float deltaTime)
        {
            base.OnUpdate(deltaTime);

            if (Director.OwnerDynamics != null)
            {
                float rawValue = Sensor.RetrieveValue();
                // With the default straight curve from (0,0) to (1,1), a raw 0.4 reaches SetGauge
                // as 0.4.
                float gaugeValue = _valueCurve.Evaluate(rawValue);
                SetGauge(gaugeValue);
            }
            else
            {
                // Without owner dynamics the sensor is not read at all.
                SetGauge(_valueCurve.GetMinValue());
            }
        }
    }
}

/*
 * Enables or disables a target Behaviour from a sensor value using hysteresis. A disabled
 * behaviour is enabled once the value reaches the enabling bound, and an enabled one is disabled
 * once the value falls to the disabling bound; between the two bounds its state is kept.
 * LateUpdate re-reads the behaviour's enabled flag every frame, so changes made elsewhere are
 * respected.
 */
using UnityEngine;

namespace Drasario.Racing.Race.UI
{
	public class UIRacerMetricsEnabler : UIRacerMetricsBehaviour
	{
		[SerializeField] 
		private Behaviour _behaviour;
		[SerializeField] 
		private DynamicSensor _sensor;
		[SerializeField, Tooltip("Upper bound of the hystheresis. Over that, enables.")] 
		private float _enablingValue = 1.0f;
		[SerializeField, Tooltip("Lower bound of the hystheresis. Under that, disables.")] 
		private float _disablingValue = 0.0f;

		private bool _behaviourEnabled;

		private void OnEnable()
		{
			if (_behaviour != null)
			{
				_behaviourEnabled = _behaviour.enabled;
			}
		}

		private void LateUpdate()
		{
			if (_behaviour != null)
			{
				_behaviourEnabled = _behaviour.enabled;
				bool shouldBeEnabled = ShouldBeEnabled(_behaviourEnabled);
				if (_behaviourEnabled != shouldBeEnabled)
				{
					_behaviour.enabled = shouldBeEnabled;
				}
			}
		}

		/// <summary>
		/// With bounds 1 and 0, a value of 0.5 keeps the current state, 1 enables the behaviour and
		/// 0 disables it.
		/// </summary>
		private bool ShouldBeEnabled(bool actualEnabling)
        {
			float sensorValue = UIRacerMetricsSensors.RetrieveDynamicsValue(Actor, _sensor);

			if (actualEnabling)
			{
				if (sensorValue <= _disablingValue)
				{
					return (false);
				}
			}
			else
			{
				if (sensorValue >= _enablingValue)
				{
					return (true);
				}
			}

			return (actualEnabling);
        }
	}
}

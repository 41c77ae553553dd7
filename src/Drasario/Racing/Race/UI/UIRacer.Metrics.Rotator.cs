/*
 * Rotates a transform about its local Z axis according to a sensor value. At racer-view
 * initialization it builds a lerper from 0 up to the max-sensor value (read once) onto the output
 * range. Each LateUpdate that output is used as degrees for Quaternion.AngleAxis. Nothing moves
 * until the lerper exists and a transform is assigned.
 */
using Drasario.Core;
using Drasario.Core.Maths;
using Drasario.Racing.Racer;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.Racing.Race.UI
{
	public class UIRacerMetricsRotator : UIRacerMetricsBehaviour
	{
		[SerializeField]
		private DynamicSensor _sensor = DynamicSensor.RPM;
		[SerializeField]
		private DynamicSensor _maxSensorValue = DynamicSensor.MaxRpm;

		[SerializeField]
		private Transform _rotatingTransform;
		[SerializeField]
		private float _outputAtMinValue;
		[SerializeField]
		private float _outputAtMaxValue;

		private IntervalLerper _intervalLerper;

		protected override void OnDestroy()
		{
			_intervalLerper = null;
			base.OnDestroy();
		}

		protected override void RacerViewInitialized(RacerView racerView)
		{
			_intervalLerper = new IntervalLerper(0.0f, UIRacerMetricsSensors.RetrieveDynamicsValue(Actor, _maxSensorValue), _outputAtMinValue, _outputAtMaxValue);
		}

		private void LateUpdate()
		{
			if (_rotatingTransform != null && _intervalLerper != null)
			{
				float sensorValue = UIRacerMetricsSensors.RetrieveDynamicsValue(Actor, _sensor);
				float lerpedValue = _intervalLerper.ComputeIntervalLerpValue(sensorValue);
				// The rotation is assigned rather than accumulated, so the angle depends only on
				// the current sensor value.
				_rotatingTransform.localRotation = Quaternion.AngleAxis(lerpedValue, Vector3.forward);
			}
		}
	}
}

/*
 * Drives an Image's fill amount from a sensor. At racer-view initialization it builds an interval
 * lerper that maps 0 up to the max-sensor value (for example max RPM) onto the configured output
 * range. Each LateUpdate it maps the current sensor value and can invert the result. With
 * update-once set, it writes the fill a single time and then stops updating.
 */
using Drasario.Core;
using Drasario.Core.Maths;
using Drasario.Racing.Racer;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.Racing.Race.UI
{
	public class UIRacerMetricsGauge : UIRacerMetricsBehaviour
	{
		[SerializeField]
		private DynamicSensor _sensor = DynamicSensor.RPM;
		[SerializeField]
		private DynamicSensor _maxSensorValue = DynamicSensor.MaxRpm;

		[SerializeField]
		private Image _fillableImage;
		[SerializeField]
		private float _outputAtMinValue;
		[SerializeField]
		private float _outputAtMaxValue;
		[SerializeField]
		private bool _invertFillRatio;
		[SerializeField]
		private bool _updateOnce;

		private IntervalLerper _intervalLerper;
		private bool _canUpdate = true;

		protected override void OnDestroy()
		{
			_intervalLerper = null;
			base.OnDestroy();
		}

		protected override void RacerViewInitialized(RacerView racerView)
		{
			// The maximum is read only once here, so later changes to it are not reflected in the
			// gauge.
			_intervalLerper = new IntervalLerper(0.0f, UIRacerMetricsSensors.RetrieveDynamicsValue(Actor, _maxSensorValue), _outputAtMinValue, _outputAtMaxValue);
		}

		private void LateUpdate()
		{
			if (_canUpdate && _fillableImage != null && _intervalLerper != null)
			{
				float sensorValue = UIRacerMetricsSensors.RetrieveDynamicsValue(Actor, _sensor);
				float lerpedValue = _intervalLerper.ComputeIntervalLerpValue(sensorValue);
				if (_invertFillRatio)
				{
					// Inversion also clamps the value to 0..1, e.g. 0.3 becomes 0.7; without
					// inversion, the lerper's output is written unchanged.
					lerpedValue = Mathf.Clamp01(1.0f - lerpedValue);
				}
				_fillableImage.fillAmount = lerpedValue;
				if (_updateOnce)
				{
					_canUpdate = false;
				}
			}
		}
	}
}

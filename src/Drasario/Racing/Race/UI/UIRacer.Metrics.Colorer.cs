/*
 * Each LateUpdate, reads the configured sensor for the actor, maps it through an interval color
 * lerper and writes the result to the graphic's color. Nothing happens while no graphic is
 * assigned.
 */
using Drasario.Core.UI;
using Drasario.CoreUI;
using Drasario.Racing.Actor.VehicleActor;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.Racing.Race.UI
{
	public class UIRacerMetricsColorer : UIRacerMetricsBehaviour
	{
		[SerializeField]
		private DynamicSensor _sensor = DynamicSensor.HandBrake;
		[SerializeField]
		private IntervalColorLerper _intervalLerper = new IntervalColorLerper();

		[SerializeField]
		private Graphic _graphic;

		private void LateUpdate()
		{
			if (_graphic != null)
			{
				float sensorValue = UIRacerMetricsSensors.RetrieveDynamicsValue(Actor, _sensor);
				Color lerpedValue = _intervalLerper.ComputeIntervalLerpValue(sensorValue);
				_graphic.color = lerpedValue;
			}
		}
	}
}

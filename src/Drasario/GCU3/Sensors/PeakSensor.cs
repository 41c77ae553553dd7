using Drasario.Common;
using Drasario.GCU3.Sensors.Attributes;
using Drasario.Game.Actor;
using UnityEngine;

namespace Drasario.GCU3.Sensors
{
	/// <summary>
	/// Holds a running peak of another sensor; the input sensor is shared through the actor's
	/// SensorsActorModule.
	/// </summary>
	[RegisterForAsset(typeof(PeakSensorAsset), typeof(PeakSensor))]
	public sealed class PeakSensor : ISensor
	{
		#region Properties
		#endregion
		#region Members
		private PeakSensorAsset _sensorAsset = default;
		private ISensor _inputSensor = default;

		
		private float _peak = default;
		private int _updatedFrame = int.MinValue;
		
		#endregion
		#region Methods 
		
		public void Dispose()
		{
			_sensorAsset = null;
			_inputSensor = null;
		}

		public void Setup(ISensorAsset sensorAsset, IActor actor)
		{
			_sensorAsset = (PeakSensorAsset)sensorAsset;
			
			// The return value is ignored, so an actor without a SensorsActorModule leaves the
			// module null and the next line throws.
			actor.TryGetFirstModule(out SensorsActorModule sensorsActorModule);
			
			
			_inputSensor = sensorsActorModule.RetrieveSensor(_sensorAsset.InputSensorAsset);

			// Starting at zero means a peak never drops below zero; with only negative inputs it
			// stays 0.
			_peak = 0;
		}

		public float RetrieveValue()
		{
			// Evaluate the input sensor at most once per frame
			int currentFrame = Time.frameCount;
	
			// Several gauges reading the same peak in one frame sample the input only once.
			if (currentFrame != _updatedFrame)
			{
				_updatedFrame = currentFrame;
				
				// For output with minimum peak, we reverse the input sensor value (+ will be - and - will be +)
				float sensorValue = _sensorAsset.IsMinimum
					? -_inputSensor.RetrieveValue()
					: _inputSensor.RetrieveValue();
				
				// Hold the highest (or lowest) value ever achieved
				_peak = Mathf.Max(_peak, sensorValue);
			}

			return _peak;
		}
		
		#endregion 
	}
}

/*
 * Base ScriptableObject for vehicle rating schemes, giving subclasses the clamp bounds and a
 * helper that turns a SubPIConfiguration into a straight line.
 */
using System.Collections.Generic;
using Drasario.Vehicle.DOTS;
using UnityEngine;


namespace Drasario.Racing.Vehicle.Statistics
{
	public abstract class IVehicleStatisticsConfiguration : ScriptableObject
	{
		[SerializeField]
		protected float _minPI;

		[SerializeField]
		protected float _maxPI = float.MaxValue;

		public abstract float ComputePI(TelemetryGenerationComponent telemetryData, ref List<float> SubPIs);

		public abstract float GetHandlingSubPI(in List<float> SubPIs);

		/// <summary>
		/// Builds the line through (MinValue, MinSubPI) and (MaxValue, MaxSubPI): MinValue 10,
		/// MaxValue 20, MinSubPI 0 and MaxSubPI 100 give slope 10 and intercept -100, so input 15
		/// rates 50.
		/// </summary>
		protected static void ComputeSubIPCoefficients(in SubPIConfiguration subIPConfiguration, out float slope, out float intercept)
		{
			slope = (subIPConfiguration.MaxSubPI - subIPConfiguration.MinSubPI) / (subIPConfiguration.MaxValue - subIPConfiguration.MinValue);
			intercept = (subIPConfiguration.MaxValue * subIPConfiguration.MinSubPI - subIPConfiguration.MinValue * subIPConfiguration.MaxSubPI) / (subIPConfiguration.MaxValue - subIPConfiguration.MinValue);
		}
	}
}

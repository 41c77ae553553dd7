/*
 * Rates a vehicle from its telemetry by mapping three measurements onto sub-ratings with the
 * straight lines built by the base class's ComputeSubIPCoefficients, then blending them.
 * Acceleration uses the time to 150 km/h, braking uses the distance at 200 km/h, and handling uses
 * the mean of the sharp, medium and wide curve top speeds. ComputePI writes the three results into
 * slots 0, 1 and 2 of the caller's list, which must already hold three entries, and
 * GetHandlingSubPI reads slot 2 back.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Vehicle.DOTS;
using UnityEngine;


namespace Drasario.Racing.Vehicle.Statistics
{
	public class DefaultVehicleStatisticsConfiguration : IVehicleStatisticsConfiguration
	{
		[SerializeField]
		private SubPIConfiguration _acceleration;
		
		[SerializeField]
		private SubPIConfiguration _braking;
		
		[SerializeField]
		private SubPIConfiguration _handling;

		public override float ComputePI(TelemetryGenerationComponent telemetryComponent, ref List<float> subIPs)
		{
			ComputeSubIPCoefficients(in _acceleration, out float accelerationSlope, out float accelerationIntercept);
			float accelerationIP = accelerationSlope * telemetryComponent.NativeTelemetryAccelerationData.TimeTo150Kmph + accelerationIntercept;
			subIPs[0] = accelerationIP;
			
			ComputeSubIPCoefficients(in _braking, out float brakingSlope, out float brakingIntercept);
			float brakingIP = brakingSlope * telemetryComponent.NativeTelemetryBrakingData.DistanceAt200Kmph + brakingIntercept;
			subIPs[1] = brakingIP;

			ComputeSubIPCoefficients(in _handling, out float curveSlope, out float curveIntercept);
			float curveAverageSpeed = (telemetryComponent.NativeTelemetryMaxCurveVelocitiesData.SharpCurve.MaxVelocity + telemetryComponent.NativeTelemetryMaxCurveVelocitiesData.MediumCurve.MaxVelocity + telemetryComponent.NativeTelemetryMaxCurveVelocitiesData.WideCurve.MaxVelocity) / 3;
			float curvingIP = curveSlope * curveAverageSpeed + curveIntercept;
			subIPs[2] = curvingIP;

			// This is a weighted mean, then a clamp: sub-ratings 60, 40 and 80 with weights 1, 1
			// and 2 give (60 + 40 + 160) / 4 = 65 before clamping to _minPI.._maxPI.
			float computedIP = Mathf.Clamp((accelerationIP * _acceleration.Weight + brakingIP * _braking.Weight + curvingIP * _handling.Weight) / (_acceleration.Weight + _braking.Weight + _handling.Weight), _minPI, _maxPI);
			
			IDrasarioLogger.LogDebug<ActorTags.Telemetry>($"New vehicle IP: {computedIP}, \n- ipAcc: {accelerationIP}\n- ipBra: {brakingIP}\n- ipCur: {curvingIP}");
			return computedIP;
		}

		public override float GetHandlingSubPI(in List<float> subIPs)
		{
			return subIPs[2];
		}
	}
}

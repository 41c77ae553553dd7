/*
 * Rates a vehicle with the same three-part scheme as the default configuration, except that the
 * acceleration sub-rating comes from a combined value of specific power and top speed over
 * acceleration time. Braking uses the raw distance at 200 km/h and handling uses the mean of the
 * three curve top speeds, each mapped by the base class's line. The three results fill slots 0 to
 * 2 of the caller's list, and slot 2 is returned as handling.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Vehicle.DOTS;
using UnityEngine;


namespace Drasario.Racing.Vehicle.Statistics
{
	public class PowerBasedVehicleStatisticsConfiguration : IVehicleStatisticsConfiguration
	{
		[SerializeField]
		private SubPIConfiguration _combinedRatio;
		
		[SerializeField]
		private SubPIConfiguration _braking;
		
		[SerializeField]
		private SubPIConfiguration _handling;

		public override float ComputePI(TelemetryGenerationComponent telemetryComponent, ref List<float> subIPs)
		{
			float specificPower = telemetryComponent.NativeTelemetryAccelerationData.MaxSpecificPowerInHp;
			// Top speed 250 km/h and 5 s to 100 km/h give 250 / 500 = 0.5; with specific power 0.3
			// the combined value is (0.3 + 0.5) × 100 = 80, which then goes through the
			// _combinedRatio line.
			float powerOverTime = (telemetryComponent.NativeTelemetryMaxVelocityData.MaxVelocityInKmph / (telemetryComponent.NativeTelemetryAccelerationData.TimeTo100Kmph * 100));
			float accelerationValue = (specificPower + powerOverTime) * 100;
			
			ComputeSubIPCoefficients(in _combinedRatio, out float accelerationSlope, out float accelerationIntercept);
			float accelerationIP = accelerationSlope * accelerationValue + accelerationIntercept;
			subIPs[0] = accelerationIP;
			
			ComputeSubIPCoefficients(in _braking, out float brakingSlope, out float brakingIntercept);
			// There is no negative-value fallback here, unlike the improved scheme, so the
			// distance goes to the line as it is.
			float brakingIP = brakingSlope * telemetryComponent.NativeTelemetryBrakingData.DistanceAt200Kmph + brakingIntercept;
			subIPs[1] = brakingIP;

			ComputeSubIPCoefficients(in _handling, out float curveSlope, out float curveIntercept);
			// The mean of the three curve speeds, for example (60 + 90 + 120) / 3 = 90.
			float curveAverageSpeed = (telemetryComponent.NativeTelemetryMaxCurveVelocitiesData.SharpCurve.MaxVelocity + telemetryComponent.NativeTelemetryMaxCurveVelocitiesData.MediumCurve.MaxVelocity + telemetryComponent.NativeTelemetryMaxCurveVelocitiesData.WideCurve.MaxVelocity) / 3;
			float curvingIP = curveSlope * curveAverageSpeed + curveIntercept;
			subIPs[2] = curvingIP;

			float computedIP = Mathf.Clamp((accelerationIP * _combinedRatio.Weight + brakingIP * _braking.Weight + curvingIP * _handling.Weight) / (_combinedRatio.Weight + _braking.Weight + _handling.Weight), _minPI, _maxPI);
			
			IDrasarioLogger.LogDebug<ActorTags.Telemetry>($"New vehicle IP: {computedIP}, \n- ipAcc: {accelerationIP}\n- ipBra: {brakingIP}\n- ipCur: {curvingIP}");
			return computedIP;
		}

		public override float GetHandlingSubPI(in List<float> subIPs)
		{
			return subIPs[2];
		}
	}
}

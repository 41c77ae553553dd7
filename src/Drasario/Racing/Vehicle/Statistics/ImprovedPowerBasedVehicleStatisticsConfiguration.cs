/*
 * Rates a vehicle from seven telemetry measurements: time to 200 km/h, top speed, specific power,
 * braking distance from 200 km/h, and top speed in sharp, medium and wide curves. Each goes
 * through ComputeSubPIRatio, the base class's straight line for its own SubPIConfiguration, and
 * the time, braking and curve inputs first pass GetRelevantAbscissa. ComputePI returns the
 * weighted mean of all seven, clamped to _minPI.._maxPI, but stores only the three curve ratings
 * in the caller's list. GetHandlingSubPI blends those three with the same curve weights.
 */
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Vehicle.DOTS;
using UnityEngine;


namespace Drasario.Racing.Vehicle.Statistics
{
	public class ImprovedPowerBasedVehicleStatisticsConfiguration : IVehicleStatisticsConfiguration
	{
		/// <remarks>
		/// Min abscissa corresponds to largest time, max abscissa to lowest one
		/// </remarks>
		[SerializeField, Tooltip("Min abscissa corresponds to largest time, max abscissa to lowest one")]
		private SubPIConfiguration _timeTo200Kmph;

		[SerializeField]
		private SubPIConfiguration _maxVelocityInKmph;

		[SerializeField]
		private SubPIConfiguration _maxSpecificPowerInHP;

		/// <remarks>
		/// Min abscissa corresponds to largest distance, max abscissa to lowest one
		/// </remarks>
		[SerializeField, Tooltip("Min abscissa corresponds to largest distance, max abscissa to lowest one")]
		private SubPIConfiguration _brakingDistanceFrom200Kmph;

		[SerializeField]
		private SubPIConfiguration _velocitySharp;

		[SerializeField]
		private SubPIConfiguration _velocityMedium;

		[SerializeField]
		private SubPIConfiguration _velocityLarge;

		public override float ComputePI(TelemetryGenerationComponent telemetryData, ref List<float> subPIs)
		{
			float ipAcc200Kmph = ComputeTimeTo200KmphPI(telemetryData);
			float ipMaxSpeedInKmph = ComputeMaxVelocityInKmphPI(telemetryData);
			float ipSpecificPower = ComputeMaxSpecificPowerInHPPI(telemetryData);
			float ipBraking = ComputeBrakingDistanceFrom200KmphPI(telemetryData);
			float ipVelocitySharp = ComputeVelocitySharp(telemetryData);
			float ipVelocityMedium = ComputeVelocityMedium(telemetryData);
			float ipVelocityLarge = ComputeVelocityLarge(telemetryData);
			
			// Slots 0, 1 and 2 must already exist and must hold sharp, medium and wide in that
			// order, because GetHandlingSubPI pairs each slot with its weight by position.
			subPIs[0] = ipVelocitySharp;
			subPIs[1] = ipVelocityMedium;
			subPIs[2] = ipVelocityLarge;

			return Mathf.Clamp((ipAcc200Kmph * _timeTo200Kmph.Weight + ipMaxSpeedInKmph * _maxVelocityInKmph.Weight + ipSpecificPower * _maxSpecificPowerInHP.Weight + ipBraking * _brakingDistanceFrom200Kmph.Weight + ipVelocitySharp * _velocitySharp.Weight + ipVelocityMedium * _velocityMedium.Weight + ipVelocityLarge * _velocityLarge.Weight) / (_timeTo200Kmph.Weight + _maxVelocityInKmph.Weight + _maxSpecificPowerInHP.Weight + _brakingDistanceFrom200Kmph.Weight + _velocitySharp.Weight + _velocityMedium.Weight + _velocityLarge.Weight), _minPI, _maxPI);
		}


		public override float GetHandlingSubPI(in List<float> subPIs)
		{
			// Unclamped weighted mean of the curve ratings: 50, 70 and 90 with weights 1, 1 and 2
			// give (50 + 70 + 180) / 4 = 75.
			return (subPIs[0] * _velocitySharp.Weight + subPIs[1] * _velocityMedium.Weight + subPIs[2] * _velocityLarge.Weight) / (_velocitySharp.Weight + _velocityMedium.Weight + _velocityLarge.Weight);
		}

		/// <summary>
		/// ratio and corellation are the line's slope and intercept. No clamp is applied per
		/// measurement, so inputs beyond MinValue..MaxValue extrapolate past MinSubPI..MaxSubPI,
		/// and only ComputePI's final clamp bounds the result.
		/// </summary>
		private float ComputeSubPIRatio(in SubPIConfiguration configuration, float abscissa)
		{
			ComputeSubIPCoefficients(in configuration, out float ratio, out float corellation);
			return ratio * abscissa + corellation;
		}

		/// <summary>
		/// A negative telemetry value is replaced by MinValue, the input value whose rating is
		/// MinSubPI.
		/// </summary>
		private float GetRelevantAbscissa(in SubPIConfiguration configuration, float abscissa)
		{
			// Zero and positive values pass through unchanged; only strictly negative ones are
			// replaced.
			if (abscissa < 0f)
			{
				return configuration.MinValue;
			}
			return abscissa;
		}

		private float ComputeTimeTo200KmphPI(TelemetryGenerationComponent telemetryData)
		{
			// With the scale inverted as the tooltip says, for example MinValue 20 s rated 0 and
			// MaxValue 5 s rated 100, the slope is 100 / -15 ≈ -6.67 and the intercept ≈ 133.3, so
			// 8 s rates 80.
			float abscissa = GetRelevantAbscissa(_timeTo200Kmph, telemetryData.NativeTelemetryAccelerationData.TimeTo200Kmph);
			return ComputeSubPIRatio(_timeTo200Kmph, abscissa);
		}

		private float ComputeMaxVelocityInKmphPI(TelemetryGenerationComponent telemetryData)
		{
			// Top speed and specific power skip GetRelevantAbscissa, so a negative value is fed to
			// the line as it is.
			return ComputeSubPIRatio(_maxVelocityInKmph, telemetryData.NativeTelemetryMaxVelocityData.MaxVelocityInKmph);
		}

		private float ComputeMaxSpecificPowerInHPPI(TelemetryGenerationComponent telemetryData)
		{
			return ComputeSubPIRatio(_maxSpecificPowerInHP, telemetryData.NativeTelemetryAccelerationData.MaxSpecificPowerInHp);
		}

		private float ComputeBrakingDistanceFrom200KmphPI(TelemetryGenerationComponent telemetryData)
		{
			float abscissa =
				GetRelevantAbscissa(_brakingDistanceFrom200Kmph,
				                    telemetryData.NativeTelemetryBrakingData.DistanceAt200Kmph);
			return ComputeSubPIRatio(_brakingDistanceFrom200Kmph, abscissa);
		}


		private float ComputeVelocitySharp(TelemetryGenerationComponent telemetryData)
		{
			float abscissa =
				GetRelevantAbscissa(_velocitySharp, telemetryData.NativeTelemetryMaxCurveVelocitiesData.SharpCurve.MaxVelocity);
			return ComputeSubPIRatio(_velocitySharp, abscissa);
		}

		private float ComputeVelocityMedium(TelemetryGenerationComponent telemetryData)
		{
			float abscissa =
				GetRelevantAbscissa(_velocityMedium, telemetryData.NativeTelemetryMaxCurveVelocitiesData.MediumCurve.MaxVelocity);
			return ComputeSubPIRatio(_velocityMedium, abscissa);
		}

		private float ComputeVelocityLarge(TelemetryGenerationComponent telemetryData)
		{
			float abscissa =
				GetRelevantAbscissa(_velocityLarge, telemetryData.NativeTelemetryMaxCurveVelocitiesData.WideCurve.MaxVelocity);
			return ComputeSubPIRatio(_velocityLarge, abscissa);
		}
	}
}

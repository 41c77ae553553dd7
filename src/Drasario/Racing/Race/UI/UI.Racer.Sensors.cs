using Drasario.Core;
using Drasario.Core.Maths;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Vehicle;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UIRacer = Drasario.Racing.Race.UI.UIRacerMetricsBehaviour;

namespace Drasario.Racing.Race.UI
{
	public enum DynamicSensor
	{
		// ================= General
		IsAlive,                        // 1 bool
		/// <summary>
		/// Readings listed without a case in RetrieveDynamicsValue return 0.
		/// </summary>
		LocalSpeed,                     // 1	float    World translation speed without taking into account the downward drift (high speed is not considered as reverse speed)
		HorsePower,                     // 2	float    The Engine's horsepower    
    
		// ================= Engine
		RPM,                       // 0	float    Current rpm of the engine
		MaxRpm,                    // 0	float    Max rpm of the engine

		// Primary Wheel Collier
		// GearBox
		GearIndex,               // 2	int      The gear the wheel would be actioned at 
		GearRatio,               // 2	float    The gear ratio the wheel would be actioned at 

		// ================= Long
		LongSpeed,              // 0	float    Longitudinal speed of the wheel in direction of the wheels axis

		HandBrake,
        DeltaYaw,                // 1	float    Delta Yaw between the car orientation (fwd) and the Car's velocity direction (except downward drift)
		Speed,                   // 1	float    World translation speed with downward drift component (high speed is not considered as reverse speed)
		NormalizedLocalSpeed,    // 1	float    Normalized world translation speed 0 = stopped, 1 = max speed of the vehicle (high speed is not considered as reverse speed)
		PerceivedCentrifugalForce,	// 1	float    As perceived by the player chasing level of understeering
		BoostLevel,
		HeadingDot,

		RacingLineProgression,   // 0	float    How far along the RacingLine the vehicle is
		RacingLineOffsetOnLeft,  // 0	float    Offset from the racinge line. On left = negative on right = positive.
		RacingLineYawDelta,      // 0	float    Delta yaw compared to the Optimal Yaw of the RacingLine
		RacingLineCurveDirection,// 1	float    -1 left, 1 right

		// ================= Tiretemperatures
		TireTempAvg_FL,
		TireTempAvg_FR,
		TireTempAvg_RL,
		TireTempAvg_RR,

		// ============ Slipping
		Slipping_FL, 
		Slipping_FR,
		Slipping_RL,
		Slipping_RR,

		// ================= Inputs
		UserThrottle,
		UserSteering,
		UserHandBrake,
		UserBrake,
		InactiveControl,
		
		NOS_Timer,

		DamageLevel,
	}

	/// <summary>
	/// Setup for your HUD to get sensor inputs
	/// </summary>
	public abstract class UIRacerMetricsSensors
	{
		public static float RetrieveDynamicsValue(IVehicleActor actor, DynamicSensor actorSensor)
		{
			float sensePerRefresh = 0;

			switch (actorSensor)
			{
				// General
				case DynamicSensor.LocalSpeed:
					// The factor 3.6 converts m/s to km/h.
					sensePerRefresh = actor.DynamicsModule.Dynamics.LocalVehicleSpeed * 3.6f; // to km/h
					break;
				case DynamicSensor.HorsePower:
					// Assumes a CommonPowertrainModule; any other powertrain type makes the cast
					// null and the access throws.
					sensePerRefresh = (actor.PowertrainModule as Module.CommonPowertrainModule).PowertrainState.MechanicalPower;
					// Multiplied by 60 and divided by 5252, the torque-to-horsepower constant.
					sensePerRefresh = sensePerRefresh * 60.0f / 5252.0f;
					break;

				// Engine
				case DynamicSensor.RPM:
					sensePerRefresh = (actor.PowertrainModule as Module.CommonPowertrainModule).PowertrainState.EngineSimulationState.EngineRpm;
					break;
				case DynamicSensor.MaxRpm:
					sensePerRefresh = (actor.PowertrainModule as Module.CommonPowertrainModule).Powertrain.EngineSettings.MaxEngineRpm;
					break;

				// Gear
				case DynamicSensor.GearIndex:
					sensePerRefresh = (actor.PowertrainModule as Module.CommonPowertrainModule).PowertrainState.GearBoxSimulationState.GearActive;
					break;
				case DynamicSensor.GearRatio:
					sensePerRefresh = (actor.PowertrainModule as Module.CommonPowertrainModule).PowertrainState.GearBoxSimulationState.GearboxRatio;
					break;

				// ================= Long
				case DynamicSensor.LongSpeed:
					{
						Dynamics dynamics = actor.DynamicsModule.Dynamics;
						float longitudinalSpeed = 0;
						VehicleParametersUtils.GetLongSpeedArray(dynamics, out longitudinalSpeed, out _);
						sensePerRefresh = longitudinalSpeed * 3.6f; // in Km/h
						break;
					}
				
				case DynamicSensor.HeadingDot:
				{
					Dynamics dynamics = actor.DynamicsModule.Dynamics;
					sensePerRefresh = dynamics.HeadingDot;
					break;
				}

				// Tire Temperature
				case DynamicSensor.TireTempAvg_FL:
					// Wheel indices 0 to 3 follow the FL, FR, RL, RR order of the enum.
					sensePerRefresh = actor.DynamicsModule.Dynamics.WheelThermalState[0].AverageTemp;
					break;
				case DynamicSensor.TireTempAvg_FR:
					sensePerRefresh = actor.DynamicsModule.Dynamics.WheelThermalState[1].AverageTemp;
					break;
				case DynamicSensor.TireTempAvg_RL:
					sensePerRefresh = actor.DynamicsModule.Dynamics.WheelThermalState[2].AverageTemp;
					break;
				case DynamicSensor.TireTempAvg_RR:
					sensePerRefresh = actor.DynamicsModule.Dynamics.WheelThermalState[3].AverageTemp;
					break;
			}

			return sensePerRefresh;
		}
	}
}

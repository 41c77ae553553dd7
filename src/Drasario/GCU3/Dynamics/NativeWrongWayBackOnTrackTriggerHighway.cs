using Drasario.Core;
using Drasario.GCU3.Catalogs;
using Drasario.RacingLine.DOTS;
using Drasario.Vehicle.DOTS;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;

namespace Drasario.GCU3.Dynamics
{
	/// <summary>
	/// Puts the player back on track, facing the racing line, when it stays too long in the air,
	/// going the wrong way or too slow; not while a highway zone forbids it.
	/// </summary>
	public unsafe struct NativeWrongWayBackOnTrackTriggerHighway
	{
		public float MaxAirDuration;
		public float MinCosAngleWithRacingLineToBeWrongTurn;
		public float MaxWrongTurnDuration;
		public float MaxVelocityToBeTooSlow;
		public float MaxTooSlowDuration;
		public float BackOnTrackLongitudinalVelocity;

		private struct State
		{
			public float ElapsedAirTime;
			public float ElapsedWrongTurnTime;
			public float ElapsedTooSlowTime;
			public bool IsBackOnTrackForbidden;
		}

		// The timers and the flag live in shared native memory (freed with the domain), so every
		// copy of this struct, such as the component that GetComponentData returns, reads and resets
		// the same ones.
		[NativeDisableUnsafePtrRestriction] private State* _state;

		public float ElapsedAirTime { get => _state->ElapsedAirTime; set => _state->ElapsedAirTime = value; }
		public float ElapsedWrongTurnTime { get => _state->ElapsedWrongTurnTime; set => _state->ElapsedWrongTurnTime = value; }
		public float ElapsedTooSlowTime { get => _state->ElapsedTooSlowTime; set => _state->ElapsedTooSlowTime = value; }

		/// <summary>
		/// Raised by the highway zones the player is in; read and cleared by each update.
		/// </summary>
		public bool IsBackOnTrackForbidden { get => _state->IsBackOnTrackForbidden; set => _state->IsBackOnTrackForbidden = value; }

		internal NativeWrongWayBackOnTrackTriggerHighway(WrongWayBackOnTrackTriggerHighwayData wrongWayBackOnTrackTriggerHighwayData)
		{
			MaxAirDuration = wrongWayBackOnTrackTriggerHighwayData.MaxAirDuration;
			// A heading at least this angle off the racing line has a cosine at most this value.
			MinCosAngleWithRacingLineToBeWrongTurn = math.cos(math.radians(wrongWayBackOnTrackTriggerHighwayData.MinAngleInDegWithRacingLineToBeWrongTurn));
			MaxWrongTurnDuration = wrongWayBackOnTrackTriggerHighwayData.MaxWrongTurnDuration;
			MaxVelocityToBeTooSlow = wrongWayBackOnTrackTriggerHighwayData.MaxVelocityInKmphToBeTooSlow * Speed.KMH_TO_MS;
			MaxTooSlowDuration = wrongWayBackOnTrackTriggerHighwayData.MaxTooSlowDuration;
			BackOnTrackLongitudinalVelocity = wrongWayBackOnTrackTriggerHighwayData.BackOnTrackLongitudinalVelocityInKmph * Speed.KMH_TO_MS;
			_state = (State*)UnsafeUtility.Malloc(sizeof(State), UnsafeUtility.AlignOf<State>(), Allocator.Domain);
			ElapsedAirTime = 0.0f;
			ElapsedWrongTurnTime = 0.0f;
			ElapsedTooSlowTime = 0.0f;
			IsBackOnTrackForbidden = false;
		}

		public void Reset()
		{
			ElapsedAirTime = 0.0f;
			ElapsedWrongTurnTime = 0.0f;
			ElapsedTooSlowTime = 0.0f;
			IsBackOnTrackForbidden = false;
		}

		internal void Update(
			ref NativeBackOnTrackExecutionContext nativeBackOnTrackExecutionContext,
			in NativeCarDynamics nativeCarDynamics,
			in NativeVehicleDynamics nativeVehicleDynamics,
			in RacingLineContainer racingLineContainer,
			in RacingLineRegistrationData racingLineRegistrationData,
			float deltaTime)
		{
			bool isBackOnTrackForbidden = IsBackOnTrackForbidden;
			IsBackOnTrackForbidden = false;

			// Paused or motion-locked frames neither advance nor clear the timers.
			if (nativeVehicleDynamics.IsSimulationPaused
			    || nativeVehicleDynamics.IsMotionLocked)
			{
				return;
			}

			// A recovery already in progress, or a zone that forbids it, restarts every count.
			if (isBackOnTrackForbidden || nativeBackOnTrackExecutionContext.NativeContext.State != ContextState.Disabled)
			{
				Reset();
				return;
			}

			float3 normal = RacingLineHelpers.GetNormal(racingLineContainer.racingLine, racingLineRegistrationData);
			bool isInTheAir = nativeCarDynamics.IsInTheAir();
			bool isWrongTurn = math.dot(nativeVehicleDynamics.Forward, normal) <= MinCosAngleWithRacingLineToBeWrongTurn;
			bool isTooSlow = !isInTheAir && nativeVehicleDynamics.LongitudinalVelocity < MaxVelocityToBeTooSlow;

			ElapsedAirTime = isInTheAir ? ElapsedAirTime + deltaTime : 0.0f;
			ElapsedWrongTurnTime = isWrongTurn ? ElapsedWrongTurnTime + deltaTime : 0.0f;
			ElapsedTooSlowTime = isTooSlow ? ElapsedTooSlowTime + deltaTime : 0.0f;

			if (ElapsedAirTime > MaxAirDuration || ElapsedWrongTurnTime > MaxWrongTurnDuration || ElapsedTooSlowTime > MaxTooSlowDuration)
			{
				NativeDistanceBackOnTrackTriggerHighway.RequestBackOnTrack(ref nativeBackOnTrackExecutionContext, in racingLineContainer, in racingLineRegistrationData,
					BackOnTrackLongitudinalVelocity);
			}
		}
	}
}

using Drasario.Core;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.RacingLine;
using Drasario.RacingLine.DOTS;
using Drasario.Vehicle.DOTS;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.GCU3.Dynamics
{
	/// <summary>
	/// Puts the player back on track when it stays in the air too long, or when it falls more than
	/// the authorized distance behind its opponent: then it is brought to the opponent's place on
	/// the racing line and takes over the opponent's checkpoint and lap progress.
	/// </summary>
	public unsafe struct NativeDistanceBackOnTrackTriggerHighway
	{
		public Entity OpponentEntity;
		public float MaxAirDuration;
		public float MaxDistanceBetweenPlayers;
		public float BackOnTrackLongitudinalVelocity;

		// The timer lives in shared native memory (freed with the domain), so every copy of this
		// struct, such as the component that GetComponentData returns, advances and resets the same one.
		[NativeDisableUnsafePtrRestriction] private float* _elapsedAirTime;
		public float ElapsedAirTime { get => *_elapsedAirTime; set => *_elapsedAirTime = value; }

		internal NativeDistanceBackOnTrackTriggerHighway(DistanceBackOnTrackTriggerHighwayData distanceBackOnTrackTriggerHighwayData, Entity opponentEntity)
		{
			OpponentEntity = opponentEntity;
			MaxAirDuration = distanceBackOnTrackTriggerHighwayData.MaxAirDuration;
			MaxDistanceBetweenPlayers = distanceBackOnTrackTriggerHighwayData.MaxDistanceBetweenPlayers;
			BackOnTrackLongitudinalVelocity = distanceBackOnTrackTriggerHighwayData.BackOnTrackLongitudinalVelocityInKmph * Speed.KMH_TO_MS;
			_elapsedAirTime = (float*)UnsafeUtility.Malloc(sizeof(float), UnsafeUtility.AlignOf<float>(), Allocator.Domain);
			ElapsedAirTime = 0.0f;
		}

		public void Reset()
		{
			ElapsedAirTime = 0.0f;
		}

		internal void Update(
			ref NativeBackOnTrackExecutionContext nativeBackOnTrackExecutionContext,
			in NativeCarDynamics nativeCarDynamics,
			in NativeVehicleDynamics nativeVehicleDynamics,
			in RacingLineContainer racingLineContainer,
			in RacingLineRegistrationData racingLineRegistrationData,
			in RacingLineRegistrationData opponentRacingLineRegistrationData,
			ref CrossedCheckpoint crossedCheckpoint,
			in CrossedCheckpoint opponentCrossedCheckpoint,
			ref RacingLineLap racingLineLap,
			in RacingLineLap opponentRacingLineLap,
			float distanceBehindOpponentMetres,
			float deltaTime)
		{
			// Paused or motion-locked frames neither advance nor clear the timer.
			if (nativeVehicleDynamics.IsSimulationPaused
			    || nativeVehicleDynamics.IsMotionLocked)
			{
				return;
			}

			// A recovery already in progress restarts the count and raises nothing.
			if (nativeBackOnTrackExecutionContext.NativeContext.State != ContextState.Disabled)
			{
				ElapsedAirTime = 0.0f;
				return;
			}

			ElapsedAirTime = nativeCarDynamics.IsInTheAir() ? ElapsedAirTime + deltaTime : 0.0f;

			if (OpponentEntity != Entity.Null && distanceBehindOpponentMetres > MaxDistanceBetweenPlayers)
			{
				// Collisions are rejected while the context is active, so the player can be placed
				// where the opponent is.
				crossedCheckpoint = opponentCrossedCheckpoint;
				racingLineLap = opponentRacingLineLap;
				RequestBackOnTrack(ref nativeBackOnTrackExecutionContext, in racingLineContainer, in opponentRacingLineRegistrationData, BackOnTrackLongitudinalVelocity);
			}
			else if (ElapsedAirTime > MaxAirDuration)
			{
				RequestBackOnTrack(ref nativeBackOnTrackExecutionContext, in racingLineContainer, in racingLineRegistrationData, BackOnTrackLongitudinalVelocity);
			}
		}

		/// <summary>The car is put back on the racing line's lane centre, facing along it, at the given forward speed
		/// (the highway triggers' shared request).</summary>
		internal static void RequestBackOnTrack(ref NativeBackOnTrackExecutionContext nativeBackOnTrackExecutionContext, in RacingLineContainer racingLineContainer,
			in RacingLineRegistrationData racingLineRegistrationData, float backOnTrackLongitudinalVelocity)
		{
			nativeBackOnTrackExecutionContext.IsBackOnTrackRequired = true;
			nativeBackOnTrackExecutionContext.BackOnTrackPosition = GCU3RacingLineHelpers.GetRacingLineLaneCenterPosition(
				in racingLineContainer.racingLine,
				in racingLineRegistrationData,
				0,
				1);

			float3 normal = RacingLineHelpers.GetNormal(racingLineContainer.racingLine, racingLineRegistrationData);
			float3 up = RacingLineHelpers.GetUp(racingLineContainer.racingLine, racingLineRegistrationData);
			nativeBackOnTrackExecutionContext.BackOnTrackRotation = quaternion.LookRotation(normal, up);
			nativeBackOnTrackExecutionContext.BackOnTrackLongitudinalVelocity = backOnTrackLongitudinalVelocity;
		}
	}
}

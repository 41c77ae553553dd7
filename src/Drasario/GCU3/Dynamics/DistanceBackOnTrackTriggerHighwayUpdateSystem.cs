/*
 * Each update, works out for every active vehicle with highway back-on-track trigger data how far
 * it sits from its opponent along the shared racing line, in metres. It then hands that gap,
 * together with both cars' registration, checkpoint and lap state, to the trigger's own Update,
 * which writes into the car's back-on-track execution context. OnCreate builds the vehicle query
 * and read-only lookups once. OnUpdate refreshes the lookups, reads the fixed delta time singleton
 * and schedules the job. Attributes place it first in ContextSystemGroup and ahead of
 * BackOnTrackExecutionUpdateSystem.
 */
using Drasario.DOTS;
using Drasario.RacingLine.DOTS;
using Drasario.Vehicle.DOTS;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

namespace Drasario.GCU3.Dynamics
{
	[BurstCompile]
	[UpdateInGroup(typeof(ContextSystemGroup), OrderFirst = true)]
	[UpdateBefore(typeof(BackOnTrackExecutionUpdateSystem))]
	public partial struct DistanceBackOnTrackTriggerHighwayUpdateSystem : ISystem
	{
		/// <summary>
		/// Matches only entities carrying every listed component; through RequireForUpdate below,
		/// the system is skipped entirely while nothing matches.
		/// </summary>
		private EntityQuery _vehicleQuery;
		
		/// <summary>
		/// Lookups reach components on entities other than the one being iterated, such as the
		/// opponent, so they are created once here and refreshed every update.
		/// </summary>
		private ComponentLookup<LocalToWorld> _localToWorldFromEntityRO;
		private ComponentLookup<RacingLineRegistration> _racingLineRegistrationFromEntityRO;
		private ComponentLookup<CrossedCheckpoint> _crossedCheckpointFromEntityRO;
		private ComponentLookup<RacingLineLap> _racingLineLapFromEntityRO;

		public void OnCreate(ref SystemState systemState)
		{
			_vehicleQuery = systemState.GetEntityQuery(
				ComponentType.ReadOnly<ActivateTag>(),
				ComponentType.ReadWrite<DistanceBackOnTrackTriggerHighwayComponentData>(),
				ComponentType.ReadWrite<BackOnTrackExecutionContextComponentData>(),
				ComponentType.ReadWrite<CrossedCheckpoint>(),
				ComponentType.ReadWrite<RacingLineLap>(),
				ComponentType.ReadOnly<CarDynamicsComponentData>(),
				ComponentType.ReadOnly<VehicleDynamicsComponentData>(),
				ComponentType.ReadOnly<RacingLineContainer>(),
				ComponentType.ReadOnly<RacingLineRegistration>()
			);
			
			_localToWorldFromEntityRO = systemState.GetComponentLookup<LocalToWorld>(true);
			_racingLineRegistrationFromEntityRO = systemState.GetComponentLookup<RacingLineRegistration>(true);
			// CrossedCheckpoint and RacingLineLap are also query components that the job writes
			// through ref parameters; these read-only lookups serve only to fetch the opponent's
			// copies.
			_crossedCheckpointFromEntityRO = systemState.GetComponentLookup<CrossedCheckpoint>(true);
			_racingLineLapFromEntityRO = systemState.GetComponentLookup<RacingLineLap>(true);

			systemState.RequireForUpdate(_vehicleQuery);
			// GetSingleton in OnUpdate would fail without this singleton, so the update waits
			// until it exists.
			systemState.RequireForUpdate<FixedDeltaTimeComponentData>();
		}
		
		[BurstCompile]
		public void OnUpdate(ref SystemState systemState)
		{
			FixedDeltaTimeComponentData fixedDeltaTimeComponentData = SystemAPI.GetSingleton<FixedDeltaTimeComponentData>();
			
			// Lookups hold per-frame type data and must be refreshed before being copied into the
			// job, or they go stale.
			_localToWorldFromEntityRO.Update(ref systemState);
			_racingLineRegistrationFromEntityRO.Update(ref systemState);
			_crossedCheckpointFromEntityRO.Update(ref systemState);
			_racingLineLapFromEntityRO.Update(ref systemState);

			DistanceBackOnTrackTriggerHighwayUpdateJob job = new DistanceBackOnTrackTriggerHighwayUpdateJob
			{
				LocalToWorldFromEntityRO = _localToWorldFromEntityRO,
				RacingLineRegistrationFromEntityRO = _racingLineRegistrationFromEntityRO,
				CrossedCheckpointFromEntityRO = _crossedCheckpointFromEntityRO,
				RacingLineLapFromEntityRO = _racingLineLapFromEntityRO,
				DeltaTime = fixedDeltaTimeComponentData.DeltaTime
			};
			// This is scheduled on a single thread, because each car writes its own components
			// while the opponent's copies of them are read through the lookups.
			systemState.Dependency = job.Schedule(_vehicleQuery, systemState.Dependency);
		}

		[BurstCompile]
		private partial struct DistanceBackOnTrackTriggerHighwayUpdateJob : IJobEntity
		{
			[ReadOnly] internal ComponentLookup<LocalToWorld> LocalToWorldFromEntityRO;
			[ReadOnly] internal ComponentLookup<RacingLineRegistration> RacingLineRegistrationFromEntityRO;
			/// <summary>
			/// The safety restriction is lifted because the job writes these same component types
			/// through ref on the iterated entity. Without it, reading them here would be rejected
			/// as aliasing.
			/// </summary>
			[ReadOnly, NativeDisableContainerSafetyRestriction] internal ComponentLookup<CrossedCheckpoint> CrossedCheckpointFromEntityRO;
			[ReadOnly, NativeDisableContainerSafetyRestriction] internal ComponentLookup<RacingLineLap> RacingLineLapFromEntityRO;
			
			/// <summary>
			/// Copied per update from the fixed delta time singleton and passed straight into the
			/// trigger's Update.
			/// </summary>
			[ReadOnly] internal float DeltaTime;
			
			[BurstCompile]
			public void Execute(
				Entity playerEntity, 
				ref DistanceBackOnTrackTriggerHighwayComponentData backOnTrackTriggerHighwayComponentData, 
				ref BackOnTrackExecutionContextComponentData backOnTrackExecutionContextComponentData, 
				ref CrossedCheckpoint crossedCheckpoint,
				ref RacingLineLap racingLineLap,
				in CarDynamicsComponentData carDynamicsComponentData,
				in VehicleDynamicsComponentData vehicleDynamicsComponentData,
				in RacingLineContainer racingLineContainer)
			{
				// The player's registration is read through the lookup, since Execute takes no
				// parameter for it even though the query requires it.
				RacingLineRegistration playerRacingLineRegistration = RacingLineRegistrationFromEntityRO[playerEntity];
				
				Entity opponentEntity = backOnTrackTriggerHighwayComponentData.NativeBackOnTrackTriggerHighway.OpponentEntity;

				// These default values, and a gap of 0, are what Update receives when no opponent
				// entity is set.
				RacingLineRegistration opponentRacingLineRegistration = new RacingLineRegistration();
				CrossedCheckpoint opponentCrossedCheckpoint = new CrossedCheckpoint();
				RacingLineLap opponentRacingLineLap = new RacingLineLap();

				float distanceBehindOpponentMetres = 0.0f;
				if (opponentEntity != Entity.Null)
				{
					opponentRacingLineRegistration = RacingLineRegistrationFromEntityRO[opponentEntity];
					opponentCrossedCheckpoint = CrossedCheckpointFromEntityRO[opponentEntity];
					opponentRacingLineLap = RacingLineLapFromEntityRO[opponentEntity];

					// Each car's lap counter is added, so the start line's wrap from 1 back to 0 is no gap.
					float playerNormalizedDistance = racingLineLap.CurrentLapIndex + RacingLineHelpers.GetNormalizedDistance(playerRacingLineRegistration.value, racingLineContainer.racingLine);
					float opponentNormalizedDistance = opponentRacingLineLap.CurrentLapIndex + RacingLineHelpers.GetNormalizedDistance(opponentRacingLineRegistration.value, racingLineContainer.racingLine);

					// For example, a player at lap 1 plus 0.30 gives 1.30 and an opponent at 1.25,
					// so the result is +0.05. It turns negative when the opponent's summed value
					// is larger.
					float normalizedDistanceBehindOpponent = playerNormalizedDistance - opponentNormalizedDistance;
					
					// This scales the gap to metres by the main route length, so 0.05 on a 4000 m
					// route is 200 m.
					distanceBehindOpponentMetres = normalizedDistanceBehindOpponent * racingLineContainer.racingLine.GetMainRouteLength();
				}
				
				// The player's crossedCheckpoint and racingLineLap go in by ref, so Update may
				// change them, while the opponent's copies are passed by value as read.
				backOnTrackTriggerHighwayComponentData.NativeBackOnTrackTriggerHighway.Update(
					ref backOnTrackExecutionContextComponentData.NativeBackOnTrackExecutionContext,
					in carDynamicsComponentData.NativeCarDynamics,
					in vehicleDynamicsComponentData.NativeVehicleDynamics,
					in racingLineContainer,
					in playerRacingLineRegistration.value,
					in opponentRacingLineRegistration.value,
					ref crossedCheckpoint,
					in opponentCrossedCheckpoint,
					ref racingLineLap,
					in opponentRacingLineLap,
					distanceBehindOpponentMetres,
					DeltaTime);
			}
		}
	}
}

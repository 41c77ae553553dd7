/*
 * Sets accelerator and brake targets each update for every entity that carries ActivateTag and the
 * AI speed-control components. The system builds its entity query and a read-only vehicle dynamics
 * lookup once, refreshes the lookup every update, then schedules a parallel job chained onto the
 * system dependency. The job reads the dynamics of the linked vehicle entity and either runs the
 * shared speed controller or applies full brake when motion is locked.
 */
using Drasario.Ai.DOTS;
using Drasario.DOTS;
using Drasario.Vehicle.DOTS;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Drasario.GCU3.Ai.DOTS {

	// Use this system if you want to follow a specific racingline and the optimal speed computed in path visualization data
	[UpdateInGroup(typeof(AiTacticalLayerSystemGroup), OrderLast = true)]
	[BurstCompile]
	public partial struct ComputeFollowSpeedControlTargetsSystem : ISystem {
		private EntityQuery _aiBehavioursEntityQuery;
		private ComponentLookup<VehicleDynamicsComponentData> _vehicleDynamicsComponentDataFromEntityRO;

		public void OnCreate(ref SystemState state) {

			_aiBehavioursEntityQuery = state.GetEntityQuery(
				new ComponentType[] {
						ComponentType.ReadOnly<ActivateTag>(),

						ComponentType.ReadOnly<MotionDataContainer>(),
						ComponentType.ReadOnly<SteeringTargetData>(),						
						ComponentType.ReadOnly<AiBehaviourDynamicsEntity>(),
						ComponentType.ReadOnly<AiFollowSpeedComponentData>(),
						ComponentType.ReadOnly<DrivingSettingsBlobContainer>(),
						ComponentType.ReadWrite<PathFollowingControlTargets>()
				}
			);

			// The system does not update at all while no entity matches this query.
			state.RequireForUpdate(_aiBehavioursEntityQuery);

			_vehicleDynamicsComponentDataFromEntityRO = state.GetComponentLookup<VehicleDynamicsComponentData>(true);
		}

		public void OnDestroy(ref SystemState state) {
		}

		[BurstCompile]
		public void OnUpdate(ref SystemState state) {
			// The lookup must be refreshed every update before being passed to a job, otherwise it
			// carries stale type handles from the previous frame.
			_vehicleDynamicsComponentDataFromEntityRO.Update(ref state);
			// Passing the query restricts the job to matching entities, including the ActivateTag
			// filter that Execute itself does not name.
			state.Dependency = new ComputeFollowSpeedControlTargetsJob() {
				VehicleDynamicsComponentDataFromEntityRO = _vehicleDynamicsComponentDataFromEntityRO
			}.ScheduleParallel(_aiBehavioursEntityQuery, state.Dependency);
		}

		[BurstCompile]
		private partial struct ComputeFollowSpeedControlTargetsJob : IJobEntity {
			/// <summary>
			/// Marked read-only so parallel workers can read other entities' dynamics without write
			/// conflicts.
			/// </summary>
			[ReadOnly] public ComponentLookup<VehicleDynamicsComponentData> VehicleDynamicsComponentDataFromEntityRO;

			public void Execute(ref PathFollowingControlTargets pathFollowingControlTargets, ref MotionDataContainer motionDataContainer
				, in SteeringTargetData steeringTargetData, in AiFollowSpeedComponentData behaviourFollowSpeedComponentData
				, in AiBehaviourDynamicsEntity movementBehaviourEntity
				, in DrivingSettingsBlobContainer settingsAccelerationBlobContainer) {

				// The external override flags are cleared on every run, so only the accelerator
				// and brake values written below drive the vehicle.
				pathFollowingControlTargets.enableExternalBrake = false;
				pathFollowingControlTargets.enableExternalTorqueMotor = false;
				pathFollowingControlTargets.enableExternalTorqueBrakes = false;


				// Dynamics come from the entity referenced by AiBehaviourDynamicsEntity, not from
				// the entity being processed.
				var dynamicData = VehicleDynamicsComponentDataFromEntityRO[movementBehaviourEntity.value];


				float acceleratorRef = 0;
				float brake = 0;

				// A car whose motion is locked (held still) skips the speed controller and is
				// held with full brake and no throttle.
				if (!dynamicData.NativeVehicleDynamics.IsMotionLocked) {
					float maxSpeedKph = 0; // pas de typo
					AiBehaviourHelper.ComputeSpeedControlWithTargetSpeed(
										behaviourFollowSpeedComponentData.SpeedProportionReference,
										behaviourFollowSpeedComponentData.MotionOption,
										in motionDataContainer, in steeringTargetData, in settingsAccelerationBlobContainer,
										ref maxSpeedKph,
										out acceleratorRef,
										out brake);
				} else {
					//desirable speed is 0
					acceleratorRef = 0;
					brake = 1.0f;
				}
				// Both targets are overwritten on every run, whichever branch set them.
				pathFollowingControlTargets.accelerator = acceleratorRef;
				pathFollowingControlTargets.brake = brake;
			}


		}
	}
}

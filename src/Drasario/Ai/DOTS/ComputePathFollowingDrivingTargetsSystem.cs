/*
 * For every active AI entity, computes steering, throttle and brake control targets on each
 * tactical-layer update. OnCreate builds the entity query and a read-only lookup of vehicle
 * dynamics data. OnUpdate refreshes that lookup and schedules a parallel job over the query. The
 * job derives throttle and brake from the current longitudinal velocity and the near velocity
 * target, and turns the steering angle into a clamped position. When the linked dynamics entity
 * has vehicle dynamics data, the steering comes from the vehicle's own angle mapping instead and
 * is corrected using slip angle and grip safety. The braking strategy then clears throttle, brake
 * or both before the result is written to PathFollowingControlTargets.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Burst.Intrinsics;

using Drasario.Common;
using Drasario.DOTS;
using Drasario.Vehicle.DOTS;

namespace Drasario.Ai.DOTS {
    

    #region SYSTEM

    [UpdateInGroup(typeof(AiTacticalLayerSystemGroup))]
    [BurstCompile]
    public partial struct ComputePathFollowingDrivingTargetsSystem : ISystem {

        /// <summary>
        /// The job is scheduled on this query, so the components listed here must cover the job's
        /// Execute parameters.
        /// </summary>
        EntityQuery _aiBehavioursEntityQuery;
        ComponentLookup<VehicleDynamicsComponentData> _vehicleDynamicsComponentDataFromEntityRO;

        #region API SYSTEM

        public void OnCreate(ref SystemState state) {

            _aiBehavioursEntityQuery = state.GetEntityQuery(

                ComponentType.ReadOnly<ActivateTag>(),

                ComponentType.ReadWrite<PathFollowingControlTargets>(),
                ComponentType.ReadWrite<MotionDataContainer>(),
                ComponentType.ReadOnly<BroadVelocityTarget>(),
                ComponentType.ReadOnly<SteeringTargetData>(),
                ComponentType.ReadOnly<DrivingSettingsBlobContainer>(),
                ComponentType.ReadOnly<AiMotion>(),
                ComponentType.ReadOnly<AiBehaviourDynamicsEntity>()
            );
            // With this requirement, OnUpdate is skipped while no entity matches the query, so no
            // empty job is scheduled.
            state.RequireForUpdate(_aiBehavioursEntityQuery);

            _vehicleDynamicsComponentDataFromEntityRO = state.GetComponentLookup<VehicleDynamicsComponentData>(isReadOnly: true);
        }

        public void OnDestroy(ref SystemState state) { }

        [BurstCompile]
        public void OnUpdate(ref SystemState state) {

            // The lookup must be refreshed every update before it goes into the job; a lookup left
            // from an earlier frame is not valid for use.
            _vehicleDynamicsComponentDataFromEntityRO.Update(ref state);

            state.Dependency = new ComputePathFollowingDrivingTargetsJob() {
                VehicleDynamicsComponentDataFromEntityRO = _vehicleDynamicsComponentDataFromEntityRO
            }.ScheduleParallel(_aiBehavioursEntityQuery, state.Dependency);
        }

        #endregion

        #region CORE

        readonly partial struct ComputePathFollowingDrivingTargetsAspect : IAspect {

            /// <summary>
            /// This field is not optional, so the aspect only matches entities that carry
            /// ActivateTag, as the query also requires.
            /// </summary>
            readonly RefRO<ActivateTag> _activateTagRefRO;

            // Optional, if no component -> the grip safety coefficient defaults to 1
            [Optional]
            readonly RefRO<GripSafetyCoefficient> _gripSafetyCoefficientComponentRefRO;
            /// <summary>
            /// Returns false when the entity has no GripSafetyCoefficient, so callers must check it
            /// before reading the value.
            /// </summary>
            internal bool IsValid => _gripSafetyCoefficientComponentRefRO.IsValid;
            internal GripSafetyCoefficient GripSafetyCoefficient => _gripSafetyCoefficientComponentRefRO.ValueRO;
        }

        [BurstCompile]
        partial struct ComputePathFollowingDrivingTargetsJob : IJobEntity {

            /// <summary>
            /// The lookup is indexed by another entity, not the one being processed, so it must be
            /// read-only for parallel scheduling.
            /// </summary>
            [ReadOnly] public ComponentLookup<VehicleDynamicsComponentData> VehicleDynamicsComponentDataFromEntityRO;

            [BurstCompile]
            public void Execute(
                ref PathFollowingControlTargets pathFollowingControlTargets,
                ref MotionDataContainer motionDataContainer,
                in BroadVelocityTarget broadVelocityTarget,
                in SteeringTargetData steeringTargetData,
                in DrivingSettingsBlobContainer drivingSettingsBlobContainer,
                in AiMotion aiMotion,
                in AiBehaviourDynamicsEntity aiBehaviourDynamicsEntity,
                ComputePathFollowingDrivingTargetsAspect computePathFollowingDrivingTargetsAspect
            ) {
                
                // Settings
                ref var pathControlsSettings = ref drivingSettingsBlobContainer.blobReference.Value;

                // DATA
                var timeToReachVelocity = pathControlsSettings.defaultDrivingData.defaultTimeToReachVelocity;

                
                var motion = aiMotion.longitudinalVelocity;

                var targetVelocity = broadVelocityTarget.nearVelocityTarget;

                var throttlePosition = 0f;
                var brakingPosition = 0f;

                // Compute the throttle and brake control values from the two velocities : Current and target
                if (!MotionDataAnalysisHelpers.TryComputeVelocityControls(motion, targetVelocity, timeToReachVelocity, ref motionDataContainer.globalLevelMotionData, out throttlePosition, out brakingPosition)) {
                    // When the velocity controls cannot be computed, all three controls are zeroed
                    // and the method returns. Steering, grip handling and the braking strategy are
                    // skipped.
                    pathFollowingControlTargets = new PathFollowingControlTargets(new ControlsPosition(0f, 0f, 0f));
                    
                    return;
                }

                // Steering
                var kUnsignedFactor = Constants.Pi_2;
                // The angle is scaled by kUnsignedFactor, so an angle of half that factor gives
                // 0.5. Angles beyond plus or minus the factor clamp to ±1.
                var factoredAngle = steeringTargetData.angle / kUnsignedFactor;
                var steeringPosition = math.clamp(factoredAngle, -1f, 1f);
                var controlsPosition = new ControlsPosition(steeringPosition, throttlePosition, brakingPosition);

                // Slipping
                var gripSafetyCoefficient = 1f;
                // Without the optional component, the coefficient stays at 1.
                if (computePathFollowingDrivingTargetsAspect.IsValid) {

                    // Retrieve the grip safety coefficient that represents where the 
                    // vehicle is inside the grip envelop
                    gripSafetyCoefficient = computePathFollowingDrivingTargetsAspect.GripSafetyCoefficient.value;
                }

                // Compute the steering offset value
                if (VehicleDynamicsComponentDataFromEntityRO.HasComponent(aiBehaviourDynamicsEntity.value)) {

                    // The lookup is keyed by the linked dynamics entity, not by the AI entity this
                    // job runs on.
                    var vehicleDynamicsComponentData = VehicleDynamicsComponentDataFromEntityRO[aiBehaviourDynamicsEntity.value];

                    var steeringOffset = PathFollowingRequests.ComputeSteeringTargetOffset(in aiMotion.slipAngle, ref pathControlsSettings, in vehicleDynamicsComponentData, in gripSafetyCoefficient, motion);

                    // This overwrites the clamped fallback steering from above. The fallback is
                    // only kept when no vehicle dynamics data exists.
                    controlsPosition.steeringPosition = vehicleDynamicsComponentData.NativeVehicleDynamics.SteeringControl.GetPositionFromAngle(steeringTargetData.angle);
                    // The computed steering offset and the grip coefficient are applied on top of
                    // the vehicle-mapped steering position.
                    controlsPosition = PathFollowingRequests.ComputeDefaultPathFollowingControlTargets(in controlsPosition, ref pathControlsSettings, gripSafetyCoefficient, steeringOffset);
                }

                // Update the controls in order to take into account the braking strategy
                UpdateControlsWithBrakingStrategy(ref controlsPosition, broadVelocityTarget.brakingStrategy);

                // The whole target struct is replaced, so no values carry over from the previous
                // update.
                pathFollowingControlTargets = new PathFollowingControlTargets(controlsPosition);
            }

            /// <summary>
            /// Exactly one branch runs. Coast clears both pedals and Braking keeps only the brake.
            /// Any other strategy keeps the throttle and clears the brake.
            /// </summary>
            void UpdateControlsWithBrakingStrategy(ref ControlsPosition controlsPosition, BrakingStrategy brakingStrategy) {

                // Coast setup the control values to zero
                if (brakingStrategy == BrakingStrategy.Coast) {

                    controlsPosition.brakingPosition = 0f;
                    controlsPosition.throttlePosition = 0f;
                }
                // Braking doesn't consider the throttle value
                else if (brakingStrategy == BrakingStrategy.Braking) {

                    controlsPosition.throttlePosition = 0f;
                }
                else {
                    controlsPosition.brakingPosition = 0f;
                }
            }
        }

        #endregion
    }

    #endregion
}

/*
 * Runs a Burst-compiled parallel job that picks a controls position for each active AI behaviour
 * entity. It chooses one of three outcomes: braking controls when a braking point is ahead and
 * close enough, zone controls when the racing line reports the vehicle inside a zone, or the
 * entity's existing target left unchanged. Vehicle dynamics and racing-line zone data are read
 * through lookups keyed by the entity stored in AiBehaviourDynamicsEntity, not by the AI entity
 * itself. The system runs after ComputePathFollowingDrivingTargetsSystem in the tactical layer
 * group. Because of DisableAutoCreation, it only runs once it has been created and added to a
 * group explicitly.
 */
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Drasario.Ai.DOTS;
using Drasario.DOTS;
using Drasario.RacingLine.DOTS;
using Drasario.Vehicle.DOTS;
using UnityEngine.Scripting;

namespace Drasario.GCU3.Ai.DOTS
{
    [UpdateInGroup(typeof(AiTacticalLayerSystemGroup))]
    [UpdateAfter(typeof(ComputePathFollowingDrivingTargetsSystem))]
    [BurstCompile]
    [DisableAutoCreation]
    public partial struct ComputeSpecificPathFollowingControlTargetSystem : ISystem
    {
        /// <summary>
        /// Matches AI entities carrying ActivateTag plus every component and buffer that Execute
        /// reads, so inactive behaviours are never scheduled.
        /// </summary>
        EntityQuery _aiBehavioursEntityQuery;

        // ai behaviour lookups
        ComponentLookup<VehicleDynamicsComponentData> _vehicleDynamicsComponentDataFromEntityRO;
        /// <summary>
        /// Read-only lookups for components that live on the separate dynamics entity, refreshed
        /// each update before the job is scheduled.
        /// </summary>
        ComponentLookup<VehicleDynamicsInfosComponentData> _vehicleDynamicsInfoComponentDataFromEntityRO;

        // racingline lookups
        ComponentLookup<Drasario.RacingLine.DOTS.ClosestZoneData> _racingLineClosestZoneFromEntityRO;
        
        public void OnCreate(ref SystemState state)
        {
            _aiBehavioursEntityQuery = state.GetEntityQuery(
                ComponentType.ReadOnly<ActivateTag>(), 
                ComponentType.ReadWrite<PathFollowingControlTargets>(),
                ComponentType.ReadOnly<BroadVelocityTarget>(),
                ComponentType.ReadOnly<MotionDataContainer>(),
                ComponentType.ReadOnly<Drasario.Ai.DOTS.ClosestZoneData>(),
                ComponentType.ReadOnly<SteeringTargetData>(),
                ComponentType.ReadOnly<DrivingSettingsBlobContainer>(),
                ComponentType.ReadOnly<AiMotion>(),
                ComponentType.ReadOnly<AiBehaviourDynamicsEntity>(),
                ComponentType.ReadOnly<GripSafetyCoefficient>(),
                ComponentType.ReadOnly<PathLateralDeviation>(),
                ComponentType.ReadOnly<BrakingPointVelocityTargetData>(),
                ComponentType.ReadOnly<PathDataPointData>(),
                ComponentType.ReadOnly<TrackCurvatureRadius>()
            );
            // The system is skipped when no entity matches or when the FixedDeltaTimeComponentData
            // singleton is absent, which keeps GetSingleton in OnUpdate from failing.
            state.RequireForUpdate(_aiBehavioursEntityQuery);
            state.RequireForUpdate<FixedDeltaTimeComponentData>();
            
            // ai behaviour lookups
            _vehicleDynamicsComponentDataFromEntityRO = state.GetComponentLookup<VehicleDynamicsComponentData>(true);
            _vehicleDynamicsInfoComponentDataFromEntityRO = state.GetComponentLookup<VehicleDynamicsInfosComponentData>(true);
            
            // racingline lookups
            _racingLineClosestZoneFromEntityRO = state.GetComponentLookup<Drasario.RacingLine.DOTS.ClosestZoneData>(true);
        }

        public void OnDestroy(ref SystemState state)
        {
        }

        /// <summary>
        /// Refreshes the lookups, then schedules the job in parallel, chained after
        /// state.Dependency so earlier writers of these components finish first.
        /// </summary>
        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // The fixed physics step is read once per update and copied into the job.
            float physicsDeltaTime = SystemAPI.GetSingleton<FixedDeltaTimeComponentData>().DeltaTime;

            // update lookups
            _vehicleDynamicsComponentDataFromEntityRO.Update(ref state);
            // All three lookups must be updated every frame before scheduling; otherwise the job
            // would hold handles from a previous frame and the safety system would reject them.
            _vehicleDynamicsInfoComponentDataFromEntityRO.Update(ref state);
            _racingLineClosestZoneFromEntityRO.Update(ref state);

            // Assigning the returned handle to state.Dependency lets later systems wait on this
            // job before touching PathFollowingControlTargets.
            state.Dependency = new ComputeSpecificPathFollowingControlTargetJob
            {
                PhysicsDeltaTime = physicsDeltaTime,
                VehicleDynamicsComponentDataFromEntityRO = _vehicleDynamicsComponentDataFromEntityRO,
                VehicleDynamicsInfoComponentDataFromEntityRO = _vehicleDynamicsInfoComponentDataFromEntityRO,
                RacingLineClosestZoneFromEntityRO = _racingLineClosestZoneFromEntityRO
            }.ScheduleParallel(_aiBehavioursEntityQuery, state.Dependency);
        }
       
        [BurstCompile]
        private partial struct ComputeSpecificPathFollowingControlTargetJob : IJobEntity
        {
            public float PhysicsDeltaTime;

            // ai behaviour lookups
            [ReadOnly] public ComponentLookup<VehicleDynamicsComponentData> VehicleDynamicsComponentDataFromEntityRO;
            /// <summary>
            /// ReadOnly is required so these lookups can be shared across the threads of a parallel
            /// job.
            /// </summary>
            [ReadOnly] public ComponentLookup<VehicleDynamicsInfosComponentData> VehicleDynamicsInfoComponentDataFromEntityRO;

            // racingline lookups
            [ReadOnly] public ComponentLookup<Drasario.RacingLine.DOTS.ClosestZoneData> RacingLineClosestZoneFromEntityRO;

            /// <summary>
            /// Receives the components listed in the query. The ref parameters are the only ones
            /// written, and PathFollowingControlTargets is overwritten at the end.
            /// </summary>
            [BurstCompile]
            public void Execute(
                ref PathFollowingControlTargets pathFollowingControlTarget,
                in BroadVelocityTarget broadVelocityTarget,
                ref MotionDataContainer motionDataContainer,
                in SteeringTargetData steeringTargetData,
                in DrivingSettingsBlobContainer drivingSettingsBlobContainer,
                in AiMotion aiMotion,
                in AiBehaviourDynamicsEntity aiBehaviourDynamicsEntity,
                in PathLateralDeviation pathLateralDeviation,
                in Drasario.Ai.DOTS.ClosestZoneData closestCurveData,
                in BrakingPointVelocityTargetData brakingVelocityData,
                in TrackCurvatureRadius trackCurvatureRadius,
                in DynamicBuffer<PathDataPointData> pathDataPoints)
            {
                // Taken by ref so the blob's settings are read in place rather than copied.
                ref DrivingSettingsBlob drivingSettings = ref drivingSettingsBlobContainer.blobReference.Value;

                // The dynamics entity must carry all three looked-up components; indexing a lookup
                // for a missing component fails.
                VehicleDynamicsComponentData vehicleDynamics = VehicleDynamicsComponentDataFromEntityRO[aiBehaviourDynamicsEntity.value];
                VehicleDynamicsInfosComponentData vehicleDynamicsInfosComponentData = VehicleDynamicsInfoComponentDataFromEntityRO[aiBehaviourDynamicsEntity.value];
                Drasario.RacingLine.DOTS.ClosestZoneData racingLineClosestZoneData = RacingLineClosestZoneFromEntityRO[aiBehaviourDynamicsEntity.value];

                // A neutral grip coefficient of 1 and a desired acceleration of 0 are passed
                // unchanged to both control helpers.
                float gripSafetyRatioCoefficientPu = 1.0f;
                float desiredAcceleration = 0.0f;
                // True when moving at or below maxSlowVelocity. For example, with a limit of 5, a
                // speed of 4 sets it and a speed of 6 does not.
                bool shouldSlow = aiMotion.longitudinalVelocity <= drivingSettings.maxSlowVelocity;

                // NO_ID marks the absence of an upcoming braking point; the braking branch
                // requires a real id.
                bool isClosestBrakingPointValid = closestCurveData.nextBrakingPointId != PathDataPointId.NO_ID;
                // Stays false when the braking point id is not found in the path data buffer, so
                // the zone branch can still be taken.
                bool isInCurveOrStraight = false;

                // get next braking point if exists
                if (BrakingHelpers.TryGetPathDataPointById(in closestCurveData.nextBrakingPointId, in pathDataPoints, out PathDataPoint nextBrakingPointData))
                {
                    // check if is in a curve or a straight -> concrete case : better lateral positionning
                    isInCurveOrStraight =
                        PathHelpers.DoesPathRegistrationBelongsToPathRegistrationInterval(nextBrakingPointData.pathRegistrationData,
                            closestCurveData.zone.curveBakedData.pathCurveRegistrationData.curveStartPathRegistrationData,
                            closestCurveData.zone.curveBakedData.pathCurveRegistrationData.curveEndPathRegistrationData);
                }

                // Starts from the previous target, so when neither branch applies the entity keeps
                // last frame's controls. Braking is tested first and also requires a target
                // velocity above EPSILON, so a zero target never brakes. The zone branch only runs
                // when the next braking point lies outside the closest curve's registration
                // interval.
                ControlsPosition controlsPositionTarget = pathFollowingControlTarget.value;
                
                // braking computation
                if (isClosestBrakingPointValid && brakingVelocityData.targetVelocity > math.EPSILON && ShouldBrake(ref motionDataContainer, in vehicleDynamicsInfosComponentData, in aiMotion, in closestCurveData, in drivingSettings, in brakingVelocityData))
                {
                    // continue to brake towards the optimal velocity interior of the curve
                    float brakingVelocity = brakingVelocityData.targetVelocity;

                    controlsPositionTarget = GCU3PathFollowingControlsHelper.ComputeBrakingControlsPosition(
                        ref motionDataContainer,
                        ref drivingSettings,
                        in controlsPositionTarget,
                        in pathLateralDeviation,
                        in brakingVelocity,
                        in trackCurvatureRadius,
                        in steeringTargetData,
                        in vehicleDynamics,
                        shouldSlow,
                        gripSafetyRatioCoefficientPu,
                        aiMotion.longitudinalVelocity,
                        desiredAcceleration
                    );
                }
                else if (!isInCurveOrStraight && racingLineClosestZoneData.isInZone)
                {
                    // taking a zone
                    controlsPositionTarget =
                        GCU3PathFollowingControlsHelper.ComputeZoneControlsPosition(ref motionDataContainer, ref drivingSettings, in controlsPositionTarget, in vehicleDynamics, broadVelocityTarget.nearVelocityTarget,
                            gripSafetyRatioCoefficientPu, aiMotion.longitudinalVelocity, desiredAcceleration, steeringTargetData.angle);
                }
                
                // Rebuilds the component from the chosen controls position so every entity is
                // written back, even when unchanged.
                pathFollowingControlTarget = new PathFollowingControlTargets(controlsPositionTarget);
            }

            /// <summary>
            /// Brakes when the estimated braking distance plus a lookahead, current speed times
            /// brakingZoneTimeToReachVelocity, reaches the distance to the braking point. If the
            /// estimate cannot be made, it falls back to braking whenever current speed exceeds the
            /// target speed.
            /// </summary>
            private bool ShouldBrake(ref MotionDataContainer motionDataContainer,
                in VehicleDynamicsInfosComponentData vehicleDynamicsInfosComponentData,
                in AiMotion aiMotion,
                in Drasario.Ai.DOTS.ClosestZoneData closestZoneData,
                in DrivingSettingsBlob drivingSettingsBlob,
                in BrakingPointVelocityTargetData brakingVelocityData)
            {
                float actualVelocity =  aiMotion.longitudinalVelocity;
                float targetVelocity = brakingVelocityData.targetVelocity;
                float brakingDistance = 0;
                // The estimate comes from the motion data gathered for this AI. On failure,
                // brakingDistance is not used and the fallback comparison decides.
                if (MotionDataAnalysisHelpers.TryEstimateBrakingDistance(actualVelocity, targetVelocity,
                        ref motionDataContainer.globalLevelMotionData, out brakingDistance))
                {
                    // starting to brake near future points

                    // if we apply a constant force, how long will it take to meet target velocity
                    float brakingEstimatedTime = drivingSettingsBlob.brakingZoneDrivingData.brakingZoneTimeToReachVelocity;
                    
                    // distance covered at the current velocity during that time
                    float brakingDistanceReduction = actualVelocity * brakingEstimatedTime;

                    // Worked example: at 40 with a lookahead time of 0.5, the lookahead adds 20.
                    // An estimated braking distance of 60 gives 80, so braking starts once
                    // distanceToBraking is 80 or less.
                    float brakingPointDistanceToEnteringZone = brakingVelocityData.distanceToBraking;
                    
                    // add to our braking distance the velocity computation lookahead
                    float predictedBrakingDistance = brakingDistance + brakingDistanceReduction;
                    
                    // decision
                    return predictedBrakingDistance >= brakingPointDistanceToEnteringZone;
                }
                
                // fallback stupid condition
                return actualVelocity > targetVelocity;
            }
        }
    }
}

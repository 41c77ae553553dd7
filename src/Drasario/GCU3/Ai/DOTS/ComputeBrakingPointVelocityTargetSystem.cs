/*
 * Each physics step, this system gives every active AI entity a target velocity for its next
 * braking point, in one job run in parallel over the query. For each entity, the job copies the
 * racing line's closest-zone state from the entity's dynamics entity and uses it to find the next
 * braking point. It then refreshes braking point and curve velocities and measures the path
 * distance to that point. If the point is no more than 500 path units ahead and a braking-distance
 * computation succeeds, the job writes the target velocity (clamped when asked), the braking
 * distances and the braking-zone flag. Otherwise it marks the target as having no braking point.
 * The system runs in the strategic layer group before AiFsmSystem, so that step sees the result in
 * the same frame.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Drasario.Ai.DOTS;
using Drasario.Ai;
using Drasario.DOTS;
using Drasario.Vehicle.DOTS;
using Drasario.RacingLine.DOTS;

namespace Drasario.GCU3.Ai.DOTS {
    [UpdateInGroup(typeof(AiStrategicLayerSystemGroup))]
    [UpdateBefore(typeof(AiFsmSystem))]
    [DisableAutoCreation]
    [BurstCompile]
    public partial struct ComputeBrakingPointVelocityTargetSystem : ISystem {

        /// <summary>
        /// Entities the job runs on; any entity lacking one of the listed components is skipped.
        /// </summary>
        private EntityQuery _brakingPointsComputingQuery;
        /// <summary>
        /// Read-only lookups into the dynamics entity each AI points to, because that data lives on
        /// a separate entity and not on the AI entity itself.
        /// </summary>
        private ComponentLookup<VehicleDynamicsInfosComponentData> _dynamicsInfosComponentDataFromEntityRO;
        private ComponentLookup<VehicleDynamicsComponentData> _dynamicsComponentDataFromEntityRO;
        /// <summary>
        /// The racing line's own ClosestZoneData, a different type from the Ai.DOTS ClosestZoneData
        /// of the same name in the job's parameters.
        /// </summary>
        private ComponentLookup<Drasario.RacingLine.DOTS.ClosestZoneData> _racingLineClosestZoneDataTypeRO;

        /// <summary>
        /// Builds the query and lookups once; the query's read/write access must match the job's
        /// ref and in parameters.
        /// </summary>
        public void OnCreate(ref SystemState state) {
            _brakingPointsComputingQuery = state.GetEntityQuery(
                ComponentType.ReadOnly<ActivateTag>(),
                ComponentType.ReadWrite<BrakingPointVelocityTargetData>(),
                ComponentType.ReadWrite<MotionDataContainer>(),
                ComponentType.ReadWrite<PathCurveData>(),
                ComponentType.ReadWrite<Drasario.Ai.DOTS.ClosestZoneData>(),
                ComponentType.ReadOnly<PathNode>(),
                ComponentType.ReadOnly<PathDataPointData>(),
                ComponentType.ReadOnly<AiMotion>(),
                ComponentType.ReadOnly<SteeringTargetData>(),
                ComponentType.ReadOnly<AiSteeringPosition>(),
                ComponentType.ReadOnly<AiRacingLineContainer>(),
                ComponentType.ReadOnly<RacingLinePathNodeData>(),
                ComponentType.ReadOnly<IndexedPathRegistration>(),
                ComponentType.ReadOnly<AiBehaviourDynamicsEntity>(),
                ComponentType.ReadOnly<BrakingPointSkillModifiersCurrentValues>(),
                ComponentType.ReadOnly<SteeringTargetCoefFromCurvatureRadiusCurveContainer>(),
                ComponentType.ReadOnly<SteeringTargetSettingsBlobContainer>(),
                ComponentType.ReadOnly<ClampedVelocityData>()
            );
            // Skipping updates when no entity matches, or when the fixed delta time singleton is
            // missing, keeps GetSingleton below from failing.
            state.RequireForUpdate(_brakingPointsComputingQuery);
            state.RequireForUpdate<FixedDeltaTimeComponentData>();
            _dynamicsInfosComponentDataFromEntityRO = state.GetComponentLookup<VehicleDynamicsInfosComponentData>(true);
            _dynamicsComponentDataFromEntityRO = state.GetComponentLookup<VehicleDynamicsComponentData>(true);
            _racingLineClosestZoneDataTypeRO = state.GetComponentLookup<Drasario.RacingLine.DOTS.ClosestZoneData>(true);
        }
        public void OnDestroy(ref SystemState state) { }

        [BurstCompile]
        public void OnUpdate(ref SystemState state) {

            // The fixed physics step, not the frame delta, is used so velocity predictions match
            // the physics simulation.
            var physicsDeltaTime = SystemAPI.GetSingleton<FixedDeltaTimeComponentData>().DeltaTime;

            // Lookups must be refreshed every update before they are handed to a job, or they hold
            // stale type handles and fail safety checks.
            _dynamicsInfosComponentDataFromEntityRO.Update(ref state);
            _dynamicsComponentDataFromEntityRO.Update(ref state);
            _racingLineClosestZoneDataTypeRO.Update(ref state);

            var computeBrakingPointsBrakingDistanceJob = new ComputeBrakingPointsBrakingDistanceJob {
                DynamicsVehicleInfosComponentDataFromEntityRO = _dynamicsInfosComponentDataFromEntityRO,
                DynamicsComponentDataFromEntityRO = _dynamicsComponentDataFromEntityRO,
                RacingLineClosestZoneDataTypeRO = _racingLineClosestZoneDataTypeRO,
                physicsDeltaTime = physicsDeltaTime
            };

            // Chained on state.Dependency so the job waits for earlier writers of these
            // components, and later systems wait for it in turn.
            state.Dependency = computeBrakingPointsBrakingDistanceJob.ScheduleParallelByRef(_brakingPointsComputingQuery, state.Dependency);
        }

        [BurstCompile]
        private partial struct ComputeBrakingPointsBrakingDistanceJob : IJobEntity {

            /// <summary>
            /// Copied in from the singleton each update and passed to every velocity and braking
            /// computation below.
            /// </summary>
            public float physicsDeltaTime;

            /// <summary>
            /// Marked ReadOnly so that parallel entities can share these lookups.
            /// </summary>
            [ReadOnly] public ComponentLookup<Drasario.RacingLine.DOTS.ClosestZoneData> RacingLineClosestZoneDataTypeRO;
            [ReadOnly] public ComponentLookup<VehicleDynamicsInfosComponentData> DynamicsVehicleInfosComponentDataFromEntityRO;
            [ReadOnly] public ComponentLookup<VehicleDynamicsComponentData> DynamicsComponentDataFromEntityRO;

            [BurstCompile]
            public void Execute(
                ref BrakingPointVelocityTargetData brakingPointVelocityTargetData,
                ref MotionDataContainer motionDataContainer,

                ref Drasario.Ai.DOTS.ClosestZoneData closestCurveData,
                ref DynamicBuffer<PathCurveData> pathCurveData,
                ref DynamicBuffer<PathDataPointData> pathDataPointsData,
                in DynamicBuffer<PathNode> pathNodes,
                in DynamicBuffer<RacingLinePathNodeData> racingLinePathNodeData,
                in AiRacingLineContainer aiRacingLineContainer,
                in AiMotion motion,
                in SteeringTargetData steeringTargetData,
                in IndexedPathRegistration indexedPathRegistration,

                in AiBehaviourDynamicsEntity aiBehaviourDynamicsEntity,

                in AiSteeringPosition aiSteeringPosition,
                in BrakingPointSkillModifiersCurrentValues brakingPointSkillModifiersCurrentValues,

                in SteeringTargetCoefFromCurvatureRadiusCurveContainer steeringTargetCoefCurveContainer,
                in SteeringTargetSettingsBlobContainer steeringTargetSettingsBlobContainer,

                in ClampedVelocityData clampedVelocityData
            ) {

                // Set only when every step below succeeds; it decides whether the output is
                // written or reset.
                var brakingPointFound = false;

                // Indexing the lookups requires the dynamics entity to carry both components.
                var vehicleDynamicsInfosData = DynamicsVehicleInfosComponentDataFromEntityRO[aiBehaviourDynamicsEntity.value];
                var racingLineClosestZoneData = RacingLineClosestZoneDataTypeRO[aiBehaviourDynamicsEntity.value];
                // Seeds the AI's zone state from the racing line so FindClosestBrakingPoint can
                // start from it; it then updates closestCurveData by ref.
                closestCurveData.isInZone = racingLineClosestZoneData.isInZone;
                closestCurveData.hasFoundClosestZone = racingLineClosestZoneData.hasFoundClosestZone;
                closestCurveData.zoneIndex = racingLineClosestZoneData.zoneIndex;

                var indexedPathRegistrationData = indexedPathRegistration.value;
                // Order matters: the closest braking point must be found first, because
                // hasFoundNextBrakingPoint and nextBrakingPointId are read further down.
                BrakingPointRequests.FindClosestBrakingPoint(ref closestCurveData, pathDataPointsData, indexedPathRegistrationData);
                var brakingPointsVelocities = BrakingPointRequests.UpdateBrakingPointVelocity(pathDataPointsData, aiRacingLineContainer.racingLine, pathNodes, racingLinePathNodeData, vehicleDynamicsInfosData.NativeVehicleDynamicsInfos, motion, physicsDeltaTime);
                BrakingPointRequests.UpdateCurvesVelocity(ref pathCurveData, vehicleDynamicsInfosData.NativeVehicleDynamicsInfos, motion, physicsDeltaTime);

                if(closestCurveData.hasFoundNextBrakingPoint) {
                    // A negative index means the next braking point has no entry in the velocity
                    // list just computed, so nothing is written in that case.
                    var brakingPointIndex = BrakingHelpers.GetPathBrakingPointIndex(closestCurveData.nextBrakingPointId, brakingPointsVelocities);
                    if(brakingPointIndex >= 0) {
                        var brakingPoint = brakingPointsVelocities[brakingPointIndex];
                        var steeringTargetCoefCurve = steeringTargetCoefCurveContainer.curve;
                        var vehicleDynamics = DynamicsComponentDataFromEntityRO[aiBehaviourDynamicsEntity.value];

                        // Scratch value: results are copied into the component only once
                        // everything succeeds, so a half-finished computation never reaches it.
                        var brakingPointData = new BrakingPointVelocityTargetData();
                        // The longest path distance ahead at which a
                        // braking point is still considered. Points further away are treated as
                        // not found.
                        var maxBrakingPointDistance = 500f;
                        // Returning here leaves the component untouched from the last step and
                        // also skips the reset and Clear at the end of Execute.
                        if (!BrakingHelpers.TryGetPathDataPointById(brakingPoint.dataPointId, pathDataPointsData, out var pointData) || pointData.pathRegistrationData == PathRegistrationData.NULL) {
                            return;
                        }
                        // Converts the point's registration into the indexed form that both the
                        // distance and braking computations expect.
                        var dataPointPathRegistrationData = PathHelpers.ComputeIndexedPathRegistration(pointData.pathRegistrationData, pathNodes);
                        // The skill modifier scales the velocity at the braking point; for example
                        // 20 × 0.9 gives a target of 18.
                        var vel = brakingPoint.velocity * brakingPointSkillModifiersCurrentValues.value.brakingPointVelocityModifier;
                        var computationParameters = new BrakingDistanceComputationParameters(
                            dataPointPathRegistrationData,
                            indexedPathRegistrationData,
                            vel,
                            brakingPoint.absBrakingCurvatureRadius,
                            motion.longitudinalVelocity,
                            aiSteeringPosition.value,
                            brakingPointSkillModifiersCurrentValues.value.brakingPointCurvatureRadiusModifier,
                            5f
                        );
                        // Measures path distance from the vehicle to the braking point; a failed
                        // traversal or a distance such as 520, over 500, leaves the point unfound.
                        if (PathTraversalRequests.TryComputeDistanceOnPath(indexedPathRegistrationData.pathRegistrationData, dataPointPathRegistrationData.pathRegistrationData, pathNodes, out var brakingDistance) && brakingDistance <= maxBrakingPointDistance) {
                            // globalLevelMotionData goes in by ref and may be changed; the curve
                            // is a local copy passed by ref.
                            if (BrakingHelpers.TryComputeCarBrakingDistanceFromPath(pathNodes, computationParameters, vehicleDynamicsInfosData.NativeVehicleDynamicsInfos, vehicleDynamics.NativeVehicleDynamics, motion, physicsDeltaTime, ref motionDataContainer.globalLevelMotionData, steeringTargetSettingsBlobContainer.blobReference.Value, ref steeringTargetCoefCurve, steeringTargetData, out var brakingDistanceComputationResult)) {
                                brakingPointData.brakingPointId = brakingPoint.dataPointId;
                                // The minimum velocity reached during braking becomes the target.
                                brakingPointData.targetVelocity = brakingDistanceComputationResult.minVelocity;
                                if (clampedVelocityData.useClampedVelocity) {
                                    // With range (10, 30), a minVelocity of 35 becomes 30 and a
                                    // minVelocity of 4 becomes 10.
                                    brakingPointData.targetVelocity = math.clamp(brakingPointData.targetVelocity, clampedVelocityData.velocityRange.x, clampedVelocityData.velocityRange.y);
                                }
                                // Two distances are stored: brakingDistance is what the car needs
                                // in order to slow down, and distanceToBraking is the path
                                // distance measured above.
                                brakingPointData.brakingDistance = brakingDistanceComputationResult.brakingDistance;
                                brakingPointData.distanceToBraking = brakingDistance;
                                brakingPointData.isInBrakingZone = brakingDistanceComputationResult.isInBrakingZone;
                                brakingPointFound = true;
                            }
                        }
                        if(brakingPointFound) {
                            brakingPointVelocityTargetData.brakingPointId = brakingPointData.brakingPointId;
                            brakingPointVelocityTargetData.brakingDistance = brakingPointData.brakingDistance;
                            brakingPointVelocityTargetData.distanceToBraking = brakingPointData.distanceToBraking;
                            brakingPointVelocityTargetData.isInBrakingZone = brakingPointData.isInBrakingZone;
                            brakingPointVelocityTargetData.targetVelocity = brakingPointData.targetVelocity;
                        }
                    }
                }

                // Only the ID and zone flag are reset; target velocity and both distances keep
                // their last values, so readers must check the ID first.
                if(!brakingPointFound) {
                    brakingPointVelocityTargetData.brakingPointId = PathDataPointId.NO_ID;
                    brakingPointVelocityTargetData.isInBrakingZone = false;
                }

                // Empties the velocity list returned by UpdateBrakingPointVelocity once the job
                // has finished with it.
                brakingPointsVelocities.Clear();
            }
        }
    }
}

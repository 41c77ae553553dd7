/*
 * Decides, once per scheduled update for each active AI entity, whether to switch to following a
 * lead target's speed instead of overtaking it. OnUpdate refreshes three read-only lookups and
 * schedules a parallel job over the query. For each entity, the job picks the highest-priority
 * eligible overtaking target, removes route ranges that are too narrow or too far to reach before
 * collision from the entity's buffer, and then sets or clears the follow-speed fields. The
 * removals persist, so later systems see only the surviving ranges.
 */
using Drasario.Ai.DOTS;
using Drasario.DOTS;
using Drasario.Vehicle.DOTS;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Drasario.GCU3.Ai.DOTS
{
    [BurstCompile]
    [UpdateInGroup(typeof(AiTacticalLayerSystemGroup))]
    [UpdateBefore(typeof(ComputeFollowSpeedControlTargetsSystem))]
    public partial struct ComputeFollowSpeedVelocitySystem : ISystem
    {
        /// <summary>
        /// Matches only entities that have every listed component; the job's Execute parameters are
        /// bound from this same set.
        /// </summary>
        private EntityQuery _aiBehavioursEntityQuery;

        private ComponentLookup<VehicleDynamicsInfosComponentData> _vehicleDynamicsInfoComponentDataFromEntityRO;
        private ComponentLookup<HeatmapIdentity>                   _heatmapIdentityFromEntityRO;
        private ComponentLookup<HeatMapData>                       _heatMapDataFromEntityRO;

        public void OnCreate(ref SystemState state)
        {
            var query = new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<ActivateTag>(),

                    ComponentType.ReadWrite<AiFollowSpeedComponentData>(),
                    ComponentType.ReadWrite<OvertakingRouteRange>(),

                    ComponentType.ReadOnly<AiMotion>(),
                    ComponentType.ReadOnly<AiBound>(),
                    ComponentType.ReadOnly<SafetyDistance>(),
                    ComponentType.ReadOnly<MotionDataContainer>(),
                    ComponentType.ReadOnly<AiSteeringPosition>(),
                    ComponentType.ReadOnly<MaxPathLateralDeviationChangeSpeed>(),
                    ComponentType.ReadOnly<AiBehaviourHeatmapEntities>(),

                    ComponentType.ReadOnly<OvertakingTargetData>(),
                    ComponentType.ReadOnly<OvertakingCandidateData>(),

                    ComponentType.ReadOnly<OvertakingSettingsBlobContainer>(),
                    ComponentType.ReadOnly<DrivingSettingsBlobContainer>(),
                    ComponentType.ReadOnly<AiBehaviourDynamicsEntity>()
                }
            };

            _aiBehavioursEntityQuery = state.GetEntityQuery(query);

            // OnUpdate is skipped while the query is empty or the FixedDeltaTimeComponentData
            // singleton is missing, so GetSingleton in OnUpdate can rely on it existing.
            state.RequireForUpdate(_aiBehavioursEntityQuery);
            state.RequireForUpdate<FixedDeltaTimeComponentData>();

            // Lookups are created once here but must be refreshed with Update in every OnUpdate
            // before they are handed to a job.
            _vehicleDynamicsInfoComponentDataFromEntityRO = state.GetComponentLookup<VehicleDynamicsInfosComponentData>(isReadOnly: true);
            _heatmapIdentityFromEntityRO                  = state.GetComponentLookup<HeatmapIdentity>(isReadOnly: true);
            _heatMapDataFromEntityRO                      = state.GetComponentLookup<HeatMapData>(isReadOnly: true);
        }

        public void OnDestroy(ref SystemState state)
        {
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var physicsDeltaTime = SystemAPI.GetSingleton<FixedDeltaTimeComponentData>().DeltaTime;

            // Refreshing picks up structural changes since the last frame; a stale lookup fails
            // the job safety checks when it is used.
            _vehicleDynamicsInfoComponentDataFromEntityRO.Update(ref state);
            _heatMapDataFromEntityRO.Update(ref state);
            _heatmapIdentityFromEntityRO.Update(ref state);
            
            var computeFollowSpeedVelocityJob = new ComputeFollowSpeedVelocityJob
            {
                VehicleDynamicsInfosComponentDataFromEntityRO = _vehicleDynamicsInfoComponentDataFromEntityRO,
                HeatMapDataFromEntityRO                       = _heatMapDataFromEntityRO,
                HeatmapIdentityFromEntityRO                   = _heatmapIdentityFromEntityRO,
                PhysicsDeltaTime                              = physicsDeltaTime
            };

            // Chaining on state.Dependency and storing the returned handle makes later systems
            // wait for this job's buffer and component writes.
            state.Dependency = computeFollowSpeedVelocityJob.ScheduleParallel(_aiBehavioursEntityQuery, state.Dependency);
        }

        [BurstCompile]
        private partial struct ComputeFollowSpeedVelocityJob : IJobEntity
        {
            public float PhysicsDeltaTime;

            /// <summary>
            /// The ReadOnly marking lets the parallel job read these lookups from many threads at
            /// once.
            /// </summary>
            [ReadOnly]
            public ComponentLookup<VehicleDynamicsInfosComponentData> VehicleDynamicsInfosComponentDataFromEntityRO;
            [ReadOnly]
            public ComponentLookup<HeatmapIdentity> HeatmapIdentityFromEntityRO;
            [ReadOnly]
            public ComponentLookup<HeatMapData> HeatMapDataFromEntityRO;

            [BurstCompile]
            public void Execute
            (
                ref AiFollowSpeedComponentData aiFollowSpeedComponent,
                ref DynamicBuffer<OvertakingRouteRange> overtakingRouteRanges,

                in AiMotion aiMotion,
                in AiBound aiBound,
                in SafetyDistance safetyDistance,
                in MaxPathLateralDeviationChangeSpeed maxPathLateralChangeSpeedCoef,

                ref MotionDataContainer motionDataContainer,
                in AiSteeringPosition steeringPosition,
                in AiBehaviourDynamicsEntity aiBehaviourDynamicsEntity,

                in OvertakingSettingsBlobContainer overtakingSettingsBlobContainer,
                in DrivingSettingsBlobContainer drivingSettingsBlobContainer,
                in AiBehaviourHeatmapEntities aiBehaviourHeatmapEntities,

                in DynamicBuffer<OvertakingTargetData> overtakingTargetData,
                in DynamicBuffer<OvertakingCandidateData> overtakingCandidateData
            )
            {
                // The ComponentLookup indexer throws if the entity lacks the component, so the
                // dynamics entity and the first heatmap entity must carry these components.
                var vehicleDynamicsInfo = VehicleDynamicsInfosComponentDataFromEntityRO[aiBehaviourDynamicsEntity.value];
                var heatmapIdentity = HeatmapIdentityFromEntityRO[aiBehaviourHeatmapEntities.firstHeatmapEntity];
                var heatMapData = HeatMapDataFromEntityRO[aiBehaviourHeatmapEntities.firstHeatmapEntity];

                var currentVelocity = aiMotion.longitudinalVelocity;
                // Lateral clearance in meters: the bound's half extent on x plus the lateral
                // safety margin.
                var vehicleHalfWidth = aiBound.value.Extents.x + safetyDistance.lateralDistance;
                var resolution = heatmapIdentity.heatmapSettingsBlobReference.Value.heatmapResolution;
                // Converts meters to heatmap indices. Example: resolution 100 over a 20 m track
                // gives 5 indices per meter, so a 1.3 m clearance needs ceil(6.5) = 7 indices, and
                // one index is 0.2 m.
                var indexPerMeterInv = resolution / heatMapData.mapTrackData.width;
                var minWidthIndex = (int)math.ceil(vehicleHalfWidth * indexPerMeterInv);
                var indexToMetersFactor = heatMapData.mapTrackData.width / resolution;
                
                ref var drivingSettings = ref drivingSettingsBlobContainer.blobReference.Value;
                // This value is passed to the emergency-stop check as the reaction time.
                var defaultTimeToMaxVelocity = drivingSettings.defaultDrivingData.defaultTimeToReachVelocity;

                // Without a qualifying target, follow speed is switched off and the route ranges
                // are left untouched.
                if (TryRetrieveFollowSpeedTarget(
                        overtakingTargetData,
                        overtakingSettingsBlobContainer,
                        out var followSpeedTargetVelocity,
                        out var timeToCollision))
                {
                    FilterOvertakingRouteRanges(
                        ref overtakingRouteRanges,
                        heatMapData,
                        timeToCollision,
                        maxPathLateralChangeSpeedCoef.value,
                        minWidthIndex,
                        indexToMetersFactor);

                    // && binds tighter than ||, so follow speed is used when no range survives, or
                    // when more than one survives and the braking check fires. With exactly one
                    // surviving range, follow speed is cleared.
                    if (overtakingRouteRanges.Length == 0 ||
                        overtakingRouteRanges.Length > 1 &&
                        ShouldUseFollowSpeedEmergencyStop(
                            currentVelocity,
                            followSpeedTargetVelocity,
                            timeToCollision,
                            defaultTimeToMaxVelocity,
                            ref motionDataContainer.globalLevelMotionData,
                            steeringPosition.value))
                    {
                        // The base target is pinned to the current speed, while the lead's speed
                        // and the time to collision are stored alongside it.
                        aiFollowSpeedComponent.baseTargetVelocity = currentVelocity;
                        aiFollowSpeedComponent.useFollowSpeed = true;
                        aiFollowSpeedComponent.followSpeedTargetVelocity = followSpeedTargetVelocity;
                        aiFollowSpeedComponent.timeToCollisionInS = timeToCollision;
                    }
                    else
                    {
                        aiFollowSpeedComponent.useFollowSpeed = false;
                    }
                }
                else
                {
                    aiFollowSpeedComponent.useFollowSpeed = false;
                }
            }

            /// <summary>
            /// Compares the distance the vehicle covers before stopping with the distance it covers
            /// at its current speed until collision. Example: at 20 m/s with 0.5 s reaction time
            /// and 30 m braking, the stop distance is 40 m; a 1.5 s time to collision gives 30 m ≤
            /// 40 m, so the result is true.
            /// </summary>
            private bool ShouldUseFollowSpeedEmergencyStop(
                float currentVelocity,
                float targetVelocity,
                float timeToCollision,
                float reactionTime,
                ref NativeMotionData globalLevelMotionData,
                float steeringPosition)
            {
                var brakingDistance = 0f;
                var gotBrakingDistance = MotionDataAnalysisHelpers.TryEstimateBrakingDistance(
                    currentVelocity,
                    targetVelocity,
                    ref globalLevelMotionData,
                    out brakingDistance,
                    steeringPosition);

                // When no braking distance can be estimated, no emergency stop is signalled.
                if (!gotBrakingDistance) return false;

                var reactionDistance = currentVelocity * reactionTime;
                var distanceToCollision = reactionDistance + brakingDistance;
                var distanceToLead = currentVelocity * timeToCollision;

                return distanceToLead <= distanceToCollision;
            }

            /// <summary>
            /// Walks the buffer backwards so that RemoveAt only shifts entries that have already
            /// been visited.
            /// </summary>
            private void FilterOvertakingRouteRanges(
                ref DynamicBuffer<OvertakingRouteRange> routeRanges,
                in HeatMapData heatMapData,
                float timeToCollision,
                float maxDeviationSpeed,
                int minWidthIndex,
                float indexToMeters)
            {
                var heatMapCenterIndex = heatMapData.heatMapOwnerLocationData.centerIndex;

                for (var i = routeRanges.Length - 1; i >= 0; i--)
                {
                    var routeRange = routeRanges[i];
                    var rangeWidth = routeRange.indexRange.Length;

                    // Ranges narrower than minWidthIndex are removed, so only ranges at least
                    // that many indices wide survive.
                    if (rangeWidth < minWidthIndex)
                    {
                        // remove because the range is too narrow to safe overtake.
                        routeRanges.RemoveAt(i);
                    }
                    else
                    {
                        // Integer division: a range starting at 10 with width 7 has its center at
                        // 13.
                        var rangeCenter = routeRange.indexRange.startIndex + rangeWidth / 2;
                        // Absolute lateral offset, in indices, between the owner's position on the
                        // heatmap and the corridor center.
                        var indexDifference = math.abs(heatMapCenterIndex - rangeCenter);

                        if (!IsCorridorReachable(indexDifference, timeToCollision, maxDeviationSpeed, indexToMeters))
                            routeRanges.RemoveAt(i);
                    }
                }
            }
            
            /// <summary>
            /// Treats the corridor as reachable if the lateral move at maxDeviationSpeed ends by
            /// the time of collision. Example: 10 indices × 0.2 m = 2 m at 1 m/s takes 2 s, which
            /// exceeds a 1.5 s time to collision, so the range is dropped. A zero speed gives
            /// infinity, or NaN for a zero offset; both fail the comparison.
            /// </summary>
            private bool IsCorridorReachable(int indexDifference, float timeToCollision, float maxDeviationSpeed, float indexToMeters)
            {
                var timeToDeviate = ((float)indexDifference * indexToMeters) / maxDeviationSpeed;
                return timeToDeviate <= timeToCollision;
            }
            
            /// <summary>
            /// Returns true with the chosen target's follow speed and time to collision, or false
            /// with both outputs zeroed.
            /// </summary>
            private bool TryRetrieveFollowSpeedTarget(
                in DynamicBuffer<OvertakingTargetData> overtakingTargetsData,
                in OvertakingSettingsBlobContainer overtakingSettingsContainer,
                out float followSpeed,
                out float timeToCollision)
            {
                // A buffer that was never created counts as having no targets.
                if (!overtakingTargetsData.IsCreated)
                {
                    followSpeed = 0;
                    timeToCollision = 0;
                    return false;
                }

                ref var settings = ref overtakingSettingsContainer.blobReference.Value;

                var safeTtcThreshold = settings.minSafeTtc;

                // A -1 sentinel with float.MinValue lets the first target that passes the filters
                // become the best.
                var bestTargetIndex = -1;
                var maxPriority = float.MinValue;

                for (var i = 0; i < overtakingTargetsData.Length; i++)
                {
                    var target = overtakingTargetsData[i];

                    if (!target.isEligibleForFollowSpeed) continue;

                    // Targets with a negative nose-to-tail distance are ignored.
                    if (target.noseToTail < 0f) continue;
                    
                    // Keeps only targets whose time to collision is within the safe threshold, or
                    // exactly float.MaxValue.
                    if (target.timeToCollision > safeTtcThreshold && 
                        target.timeToCollision != float.MaxValue)
                        continue;

                    var currentPriority =
                        AiOvertakingHelpers.ComputeOvertakingTargetPriority(
                            target.pathRelativeDistance,
                            target.pathRelativeLateralDeviation,
                            target.timeToCollision,
                            target.longitudinalVelocity,
                            in overtakingSettingsContainer);

                    // Strict comparison: on equal priority the earlier buffer entry is kept.
                    if (currentPriority > maxPriority)
                    {
                        maxPriority = currentPriority;
                        bestTargetIndex = i;
                    }
                }


                if (bestTargetIndex != -1)
                {
                    var target = overtakingTargetsData[bestTargetIndex];
                    followSpeed = target.followSpeed;
                    timeToCollision = target.timeToCollision;
                    return true;
                }

                // Reached when every target was filtered out or the buffer is empty.
                followSpeed = 0;
                timeToCollision = 0;
                return false;
            }
        }
    }
}

/*
 * Each AI entity picks a lateral offset from the path centre once per planning step, using the
 * attraction and repulsion cells of its behaviour heatmap, and turns that offset into a steering
 * target position, steering angles and an optional PID correction. OnUpdate derives the step
 * length from two singletons, refreshes four read-only lookups and schedules
 * UpdateRoutePlanificationJob in parallel over the query built in OnCreate. In the job, Execute
 * wraps the heatmap data, SearchForLateralDeviationTargetFromHeatmaps picks a heatmap index by
 * strategy and converts it to a distance, and that distance is rate-limited, clamped to the track
 * and then written to the steering data. The obstacle strategy collects free cells, groups
 * neighbouring ones into zones and keeps the middle of the most attractive zone.
 */
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Profiling;
using Unity.Transforms;

namespace Drasario.Ai.DOTS
{
    [UpdateInGroup(typeof(AiStrategicLayerSystemGroup))]
    [UpdateAfter(typeof(AiFsmSystem))]
    [BurstCompile]
    public partial struct AiRoutePlanificationSystem : ISystem
    {
        private static readonly ProfilerMarker _perfMarker1 = new ProfilerMarker(ProfilerCategory.Ai, "UpdateRoutePlanificationJob.Pid");

        private static readonly ProfilerMarker _perfMarker2 = new ProfilerMarker(ProfilerCategory.Ai, "perfMarker1");

        private static readonly ProfilerMarker _perfMarker3 = new ProfilerMarker(ProfilerCategory.Ai, "perfMarker2");

        private static readonly ProfilerMarker _perfMarker4 = new ProfilerMarker(ProfilerCategory.Ai, "perfMarker3");

        /// <summary>
        /// Selects the entities the job runs on. Its component list has to cover every ref and in
        /// parameter of UpdateRoutePlanificationJob.Execute, because ScheduleParallel is given this
        /// query.
        /// </summary>
        private EntityQuery _aiEntityQuery;

        /// <summary>
        /// Read-only lookups into the heatmap entities named by AiBehaviourHeatmapEntities. They
        /// are created once in OnCreate and must be refreshed with Update in each OnUpdate before
        /// the job is scheduled.
        /// </summary>
        private BufferLookup<AttractionMapElement> _attractionMapElementBufferFromEntityRO;
        private BufferLookup<RepulsionMapElement>  _repulsionMapElementBufferFromEntityRO;
        private ComponentLookup<HeatMapData>       _heatmapDataFromEntityRO;
        private ComponentLookup<HeatmapIdentity>   _heatmapIdentityFromEntityRO;

        public void OnCreate(ref SystemState state)
        {
            // Every component is read-only except the target, steering and PID data and the PID
            // error history buffer, which the job writes for each entity.
            _aiEntityQuery = state.GetEntityQuery(ComponentType.ReadOnly<Drasario.DOTS.ActivateTag>(),
                                                  ComponentType.ReadWrite<PathLateralDeviationTarget>(),
                                                  ComponentType.ReadWrite<SteeringTargetData>(),
                                                  ComponentType.ReadWrite<SteeringPidData>(),
                                                  ComponentType.ReadWrite<SteeringPidErrorHistoryElement>(),
                                                  ComponentType.ReadOnly<AiBound>(),
                                                  ComponentType.ReadOnly<SafetyDistance>(),
                                                  ComponentType.ReadOnly<LateralDeviationComputionStrategyContainer>(),
                                                  ComponentType.ReadOnly<MaxPathLateralDeviationChangeSpeed>(),
                                                  ComponentType.ReadOnly<MaxPathLateralDeviationChangeSpeedCoef>(),
                                                  ComponentType.ReadOnly<PathLateralDeviation>(),
                                                  ComponentType.ReadOnly<SteeringPidSettingsBlobContainer>(),
                                                  ComponentType.ReadOnly<IndexedPathRegistration>(),
                                                  ComponentType.ReadOnly<AiLocalToWorld>(),
                                                  ComponentType.ReadOnly<AiBehaviourHeatmapEntities>(),
                                                  ComponentType.ReadOnly<PathNode>(),
                                                  ComponentType.ReadOnly<SteeringAngleComputationSettingsBlobContainer>(),
                                                  ComponentType.ReadOnly<SteeringTargetClampSettings>(),
                                                  ComponentType.ReadOnly<RoutePlanificationParametersBlobContainer>()
            );
            // With these requirements the system skips updates until matching entities and both
            // singletons exist. That is what lets OnUpdate call GetSingleton without a check.
            state.RequireForUpdate(_aiEntityQuery);
            state.RequireForUpdate<AiFixedStepUpdatePeriod>();
            state.RequireForUpdate<Drasario.DOTS.FixedDeltaTimeComponentData>();
            // The true argument makes each lookup read-only. The job also marks these fields
            // [ReadOnly], so parallel jobs may read the same heatmap entity at once.
            _attractionMapElementBufferFromEntityRO = state.GetBufferLookup<AttractionMapElement>(true);
            _repulsionMapElementBufferFromEntityRO = state.GetBufferLookup<RepulsionMapElement>(true);
            _heatmapDataFromEntityRO = state.GetComponentLookup<HeatMapData>(true);
            _heatmapIdentityFromEntityRO = state.GetComponentLookup<HeatmapIdentity>(true);
        }

        public void OnDestroy(ref SystemState state) { }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var pidUpdatePeriodData = SystemAPI.GetSingleton<AiFixedStepUpdatePeriod>();
            var fixedUpdatePeriodData = SystemAPI.GetSingleton<Drasario.DOTS.FixedDeltaTimeComponentData>();

            // The planning step lasts ControlPeriod fixed ticks, so its length in seconds is the
            // product. For example, ControlPeriod 4 and DeltaTime 0.02 give 0.08 s, and the rate
            // limit and PID both use that value.
            var planificationDeltaTime = pidUpdatePeriodData.ControlPeriod * fixedUpdatePeriodData.DeltaTime;
            // Lookups cached in OnCreate must be updated every frame before use, or scheduling the
            // job fails its safety and type checks.
            _attractionMapElementBufferFromEntityRO.Update(ref state);
            _repulsionMapElementBufferFromEntityRO.Update(ref state);
            _heatmapDataFromEntityRO.Update(ref state);
            _heatmapIdentityFromEntityRO.Update(ref state);
            
            // The job is chained after the incoming dependency, and the result is stored back into
            // it so later systems wait for these writes.
            state.Dependency = new UpdateRoutePlanificationJob
                               {
                                   deltaTime = planificationDeltaTime,
                                   heatmapIdentityFromEntityRO = _heatmapIdentityFromEntityRO,
                                   attractionMapElementBufferFromEntityRO = _attractionMapElementBufferFromEntityRO,
                                   heatMapDataFromEntityRO = _heatmapDataFromEntityRO,
                                   repulsionMapElementBufferFromEntityRO = _repulsionMapElementBufferFromEntityRO,
                               }.ScheduleParallel(_aiEntityQuery, state.Dependency);
        }

        [BurstCompile]
        private partial struct UpdateRoutePlanificationJob : IJobEntity
        {
            /// <summary>
            /// The length of one planning step, not the frame delta. It sets the maximum change of
            /// the lateral target and is passed on to the PID update.
            /// </summary>
            public float              deltaTime;
            
            [ReadOnly]
            public BufferLookup<AttractionMapElement> attractionMapElementBufferFromEntityRO;

            [ReadOnly]
            public BufferLookup<RepulsionMapElement> repulsionMapElementBufferFromEntityRO;

            [ReadOnly]
            public ComponentLookup<HeatMapData> heatMapDataFromEntityRO;
            
            [ReadOnly]
            public ComponentLookup<HeatmapIdentity> heatmapIdentityFromEntityRO;

            private static readonly ProfilerMarker _searchForLateralDeviationPerfMarker = new ProfilerMarker(ProfilerCategory.Ai, "SearchForLateralDeviationTargetFromHeatmaps");

            [BurstCompile]
            public void Execute(ref PathLateralDeviationTarget pathLateralDeviationTarget,
                                ref SteeringTargetData         steeringTargetData,
                                ref SteeringPidData            steeringPidData,
                                ref DynamicBuffer<SteeringPidErrorHistoryElement>
                                    steeringPidErrorHistoryElementBuffer,
                                in  AiBound                                   aiBound,
                                in  SafetyDistance                            safetyDistance,
                                in  LateralDeviationComputionStrategyContainer lateralDeviationComputionStrategyContainer,
                                in  MaxPathLateralDeviationChangeSpeed  maxPathLateralDeviationChangeSpeed,
                                in  MaxPathLateralDeviationChangeSpeedCoef maxPathLateralDeviationChangeSpeedCoef,
                                in  IndexedPathRegistration                indexedPathRegistration,
                                in  AiLocalToWorld                         aiLocalToWorld,
                                in  AiBehaviourHeatmapEntities             aiBehaviourHeatmapEntities,
                                in  DynamicBuffer<PathNode>                pathNodeBuffer,
                                in  PathLateralDeviation                   pathLateralDeviation,
                                in  SteeringPidSettingsBlobContainer       steeringPidSettingsBlobContainer,
                                in  SteeringAngleComputationSettingsBlobContainer       steeringAngleComputationSettingsBlobContainer,
                                in  RoutePlanificationParametersBlobContainer routePlanificationParametersBlobContainer,
                                in  SteeringTargetClampSettings                   steeringTargetClampSettings)
            {
                // Only the first heatmap entity is read. Its track, owner location and plane data
                // drive both the index search and the final target position.
                var firstHeatMapData = heatMapDataFromEntityRO[aiBehaviourHeatmapEntities.firstHeatmapEntity];

                // A one-element array holds the heatmap data that the search helpers read. Because
                // it has one element, [0] and [^1] inside those helpers always refer to the same
                // heatmap.
                var behaviourMapsData = new NativeArray<RoutePlanificationRequests.HeatmapDataParameters>(1, Allocator.Temp, NativeArrayOptions.ClearMemory);
                behaviourMapsData[0] = new RoutePlanificationRequests.HeatmapDataParameters(heatmapIdentityFromEntityRO[aiBehaviourHeatmapEntities.firstHeatmapEntity], firstHeatMapData.mapTrackData, firstHeatMapData.heatMapOwnerLocationData, attractionMapElementBufferFromEntityRO[aiBehaviourHeatmapEntities.firstHeatmapEntity], repulsionMapElementBufferFromEntityRO[aiBehaviourHeatmapEntities.firstHeatmapEntity]);

                // Returns a signed distance from the path centre rather than a heatmap index.
                var lateralDeviationTargetCandidate = SearchForLateralDeviationTargetFromHeatmaps(in lateralDeviationComputionStrategyContainer, aiBound, safetyDistance, in behaviourMapsData, in routePlanificationParametersBlobContainer);

                //Update Target position
                var maxLateralDeviationChange = maxPathLateralDeviationChangeSpeed.value * maxPathLateralDeviationChangeSpeedCoef.value * deltaTime;
                // The rate limit is measured from targetLateralDeviation, the target of the last
                // update, which must be read here before the lines below overwrite it. Moving
                // this line after them would shift the base of the limit by one frame.
                var newLateralDeviationValue = ComputeNewLateralDeviation(lateralDeviationTargetCandidate, steeringTargetData.targetLateralDeviation, maxLateralDeviationChange);

                // The old targets are copied into the previous fields before they are overwritten.
                // The stored target is the clamped value, so the next step's rate limit is
                // measured from what was actually used.
                steeringTargetData.previousTargetLateralDeviation = steeringTargetData.targetLateralDeviation;
                // The same rate-limited value is clamped twice. Here it is clamped against the
                // track width at the steering look-ahead distance, which gives the point the
                // vehicle steers toward.
                steeringTargetData.targetLateralDeviation = ClampLateralDeviationTarget(newLateralDeviationValue, in indexedPathRegistration, in pathNodeBuffer, steeringTargetData.distance, in aiBound, steeringTargetClampSettings.clampToRacingLimits);
                steeringTargetData.position = SteeringComputationHelpers.ComputeTrackSteeringTargetPosition(steeringTargetData.targetLateralDeviation, aiLocalToWorld.Position, in firstHeatMapData.mapPlaneData, in indexedPathRegistration, in pathNodeBuffer, in steeringTargetData.distance);

                pathLateralDeviationTarget.previousValue = pathLateralDeviationTarget.value;
                // Here the track is sampled at distance 0 instead. This value is the PID setpoint
                // below, so it must be written before the PID update.
                pathLateralDeviationTarget.value = ClampLateralDeviationTarget(newLateralDeviationValue, in indexedPathRegistration, in pathNodeBuffer, 0, in aiBound, steeringTargetClampSettings.clampToRacingLimits);

                //Update steering target angles
                ref var steeringAngleComputationSettings = ref steeringAngleComputationSettingsBlobContainer.blobReference.Value;
                // The target angles are computed first. The PID term below is added on top with
                // +=, so it must come after this call.
                SteeringComputationHelpers.UpdateSteeringTargetAnglesData(ref steeringTargetData, ref steeringAngleComputationSettings, in aiLocalToWorld);
                if (steeringAngleComputationSettings.useSteeringPid)
                {
                    // The error being controlled is the gap between the clamped setpoint at
                    // distance 0 and the entity's measured PathLateralDeviation.
                    AiSteeringControlPidHelpers.UpdateSteeringPidData(ref steeringPidData, ref steeringPidErrorHistoryElementBuffer, pathLateralDeviationTarget.value, pathLateralDeviation.value, in steeringPidSettingsBlobContainer, deltaTime);
                    // Outputs whose magnitude is at or below the threshold change nothing. For
                    // example, with a threshold of 0.05, an output of 0.03 is dropped, while 0.2
                    // adds 0.2 times the ratio to the angle.
                    if (math.abs(steeringPidData.output) > steeringAngleComputationSettings.minAbsPidOutputToUse)
                    {
                        steeringTargetData.angle += steeringPidData.output *   steeringAngleComputationSettings.steeringPidOutputToAngleRatio;
                    }
                }
            }
            
            
            
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private float SearchForLateralDeviationTargetFromHeatmaps(in LateralDeviationComputionStrategyContainer lateralDeviationComputionStrategyContainer,
                                                                      in AiBound aiBounds,
                                                                      in SafetyDistance safetyDistance,
                                                                      in NativeArray<RoutePlanificationRequests.HeatmapDataParameters> heatmapsData,
                                                                      in RoutePlanificationParametersBlobContainer routePlanificationParametersBlobContainer)
            {
                // The resolution is the number of cells across the map. The track width divided by
                // it gives the width of one cell in world units.
                var mapResolution = heatmapsData[0].heatmapIdentity.heatmapSettingsBlobReference.Value.heatmapResolution;
                // The search starts from the heatmap cell the owner currently occupies.
                var currentLateralDeviationIndex = heatmapsData[0].heatMapOwnerLocationData.centerIndex;
                int newLateralDeviationTargetIndex = currentLateralDeviationIndex;

                // Any strategy value not listed falls through to the default case and targets the
                // path centre.
                switch (lateralDeviationComputionStrategyContainer.value)
                {
                    case LateralDeviationComputationStrategy.AvoidObstacles:
                    {
                        var steeringTargetIndexCandidate = FindSteeringTargetWithObstacleAvoidance(aiBounds, safetyDistance, in routePlanificationParametersBlobContainer, mapResolution, in heatmapsData, currentLateralDeviationIndex, newLateralDeviationTargetIndex);
                        // If no free cell is found, the entity keeps its current offset instead of
                        // picking an arbitrary one.
                        if (steeringTargetIndexCandidate.IsEmpty)
                        {
                            newLateralDeviationTargetIndex = FollowCurrentDeviation(currentLateralDeviationIndex, heatmapsData[0], heatmapsData[^1], mapResolution);
                        }
                        else
                        {
                            newLateralDeviationTargetIndex = PickBestSteeringTarget(steeringTargetIndexCandidate,
                                currentLateralDeviationIndex,
                                heatmapsData[^1].mapTrackData.pathCenterIndex,
                                in routePlanificationParametersBlobContainer);
                        }
                        // The candidate list is allocated with Allocator.Persistent inside
                        // FindSteeringTargetWithObstacleAvoidance. The caller owns it and must
                        // dispose it on every path, including the empty case.
                        steeringTargetIndexCandidate.Dispose();
                        break;
                    }
                    case LateralDeviationComputationStrategy.FollowCurrentDeviation:
                    {
                        newLateralDeviationTargetIndex = FollowCurrentDeviation(currentLateralDeviationIndex, 
                                                                                 heatmapsData[0],
                                                                                 heatmapsData[^1],
                                                                                 mapResolution);
                        break;
                    }
                    case LateralDeviationComputationStrategy.FollowPathCenter:
                    default:
                    {
                        newLateralDeviationTargetIndex = heatmapsData[^1].mapTrackData.pathCenterIndex;
                        break;
                    }
                }

                var lateralDeviationTargetIndex = newLateralDeviationTargetIndex;

                // An index is converted back to a distance by counting cells from the centre. For
                // example, index 13 with centre index 10, width 8 and resolution 16 gives 3 × 0.5
                // = 1.5.
                var targetIndexDelta = lateralDeviationTargetIndex - heatmapsData[^1].mapTrackData.pathCenterIndex;
                var currentMapTrackWidth = heatmapsData[^1].mapTrackData.width / mapResolution;
                return targetIndexDelta * currentMapTrackWidth;
            }

            private int FollowCurrentDeviation(int currentLateralDeviationIndex, RoutePlanificationRequests.HeatmapDataParameters firstHeatmap, RoutePlanificationRequests.HeatmapDataParameters targetHeatmap, byte mapResolution)
            {
                // Moves the current position from one heatmap's grid to another's through world
                // distance, because the two maps may differ in width. For example, index 12 with
                // centre 10, width 8 and resolution 16 is 2 × 0.5 = 1.0 from the centre before it
                // is re-indexed on the target map.
                var lateralDeltaFromPathCenter = currentLateralDeviationIndex - firstHeatmap.mapTrackData.pathCenterIndex;
                var heatmapWidthInWorldDistance = firstHeatmap.mapTrackData.width / mapResolution;
                var currentLateralDeviationInDistance = lateralDeltaFromPathCenter * heatmapWidthInWorldDistance;

                var nextHeatmapWidthInWorldDistance = targetHeatmap.mapTrackData.width / mapResolution;
                // The helper receives the inverse cell width, so it can multiply instead of
                // divide.
                return HeatMapHelpers.GetHeatmapIndexFromDistanceToOrigin(currentLateralDeviationInDistance, targetHeatmap.mapTrackData.pathCenterIndex, 1.0f / nextHeatmapWidthInWorldDistance, mapResolution);
            }

            private NativeList<RoutePlanificationRequests.SteeringTargetCandidate> FindSteeringTargetWithObstacleAvoidance(in AiBound aiBounds,
                                                                                                                           in SafetyDistance safetyDistance,
                                                                                                                           in RoutePlanificationParametersBlobContainer routePlanificationParametersBlobContainer,
                                                                                                                           byte mapResolution,
                                                                                                                           in NativeArray<RoutePlanificationRequests.HeatmapDataParameters> heatmapsData,
                                                                                                                           int currentLateralDeviationIndex,
                                                                                                                           int newLateralDeviationTargetIndex)
            {
                // The vehicle width is taken from the x extent of the bound and widened by the
                // lateral safety distance on both sides.
                var vehicleWidth = aiBounds.value.Extents.x;
                var lateralSafetyDistance = safetyDistance.lateralDistance;
                var minRepulsionRatioConsideredAnObstacle = routePlanificationParametersBlobContainer.blobReference.Value.MinRepulsionRatioConsideredAnObstacle;

                // The list starts with a capacity of mapResolution cells. Ownership passes to the
                // caller, which disposes it.
                var currentSteeringTargetCandidates = new NativeList<RoutePlanificationRequests.SteeringTargetCandidate>(mapResolution, Allocator.Persistent);
                var heatmapsCount = heatmapsData.Length;
                for (var i = 0; i < heatmapsCount; i++)
                {
                    var currentMapTrackWidth = heatmapsData[i].mapTrackData.width / mapResolution;

                    // This is the number of cells to check on each side of an index. For example,
                    // width 2, safety 0.5 and cell 0.4 give ceil(3 / 0.4) = 8, and 8 × 0.5 = 4.
                    // With cell 0.5, the result is 3.
                    var deltaIndexesPerAxis = (int)math.floor(math.ceil((vehicleWidth + lateralSafetyDistance * 2) / currentMapTrackWidth) * .5f);

                    // The attraction and repulsion buffers are read as raw ushort cell values.
                    // Cells whose repulsion ratio reaches the obstacle threshold are excluded as
                    // candidates.
                    var steeringTargetCandidates = RoutePlanificationHelpers.FindSteeringTargetCandidates(currentLateralDeviationIndex, deltaIndexesPerAxis, mapResolution,
                                                                                                          heatmapsData[i].attractionMaps.AsNativeArray().Reinterpret<ushort>(), heatmapsData[i].repulsionMaps.AsNativeArray().Reinterpret<ushort>(), minRepulsionRatioConsideredAnObstacle);
                    
                    // CopyFrom replaces the list contents instead of appending. After the loop,
                    // the list therefore holds the candidates of the last heatmap processed.
                    currentSteeringTargetCandidates.CopyFrom(in steeringTargetCandidates);
                    steeringTargetCandidates.Dispose();

                    // Moves the search origin onto heatmap i's grid by way of world distance. The
                    // caller passes the starting index as newLateralDeviationTargetIndex.
                    var newLateralDeviationDeltaFromPathCenter = newLateralDeviationTargetIndex - heatmapsData[i].mapTrackData.pathCenterIndex;
                    var newLateralDeviationInDistance = newLateralDeviationDeltaFromPathCenter * currentMapTrackWidth;
                    currentLateralDeviationIndex = HeatMapHelpers.GetHeatmapIndexFromDistanceToOrigin(newLateralDeviationInDistance, heatmapsData[i].mapTrackData.pathCenterIndex, 1.0f / currentMapTrackWidth, mapResolution);

                    // An empty result ends the loop early, and the caller then falls back to
                    // FollowCurrentDeviation.
                    if (currentSteeringTargetCandidates.Length == 0)
                    {
                        break;
                    }
                }

                return currentSteeringTargetCandidates;
            }

            private void SteeringTargetsIntersection(ref NativeList<RoutePlanificationRequests.SteeringTargetCandidate> availableIndexes, NativeList<RoutePlanificationRequests.SteeringTargetCandidate> sterringTargetCandidates)
            {
                for (var i = 0; i < availableIndexes.Length; i++)
                {
                    var availableIndex = availableIndexes[i];
                    var found = false;
                    for (var j = 0; j < sterringTargetCandidates.Length; j++)
                    {
                        if (availableIndex.heatmapIndex == sterringTargetCandidates[j].heatmapIndex)
                        {
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        availableIndexes.RemoveAt(i);
                        i--;
                    }
                }
            }

            private int PickBestSteeringTarget(in NativeList<RoutePlanificationRequests.SteeringTargetCandidate> availableIndexes, int previousLateralDeviationIndex, byte heatmapCenterPathIndex, in RoutePlanificationParametersBlobContainer routePlanificationParametersBlob)
            {
                // The list is sorted in place with the candidate comparer. The zone walk below
                // then treats adjacent entries as neighbours.
                availableIndexes.Sort(new RoutePlanificationRequests.SteeringTargetCandidateComparer());

                var indexesRange = availableIndexes.Length;
                var highestAttraction = 0;
                var closestToTargetIndexValue = float.MaxValue;
                // The fallback is the last candidate after sorting. With one or two candidates the
                // zone loop is skipped, and CanContinueForward cannot find three close entries, so
                // this fallback is returned.
                var lateralDeviationTargetIndex = availableIndexes[indexesRange - 1].heatmapIndex;

                var i = 0;
                // Each pass consumes one zone, which is a run of consecutive candidates close in
                // both index and attraction, starting at position i.
                while (indexesRange > 2 && i < indexesRange)
                {
                    ConstructNextZoneData(availableIndexes[i], in availableIndexes, in i, in routePlanificationParametersBlob, out var zoneEndIndex, out var zoneHighestAttractionValue);

                    var middleZoneTargetCandidateIndex = FindMidZoneIndex(in availableIndexes, i, zoneEndIndex);

                    var newClosestToTargetIndexValue = math.abs(previousLateralDeviationIndex - availableIndexes[middleZoneTargetCandidateIndex].heatmapIndex);
                    // A zone with more attraction wins. On a tie, the zone whose middle lies
                    // nearer the previous index wins. Since closestToTargetIndexValue starts at
                    // MaxValue, the first zone always replaces the fallback.
                    if (zoneHighestAttractionValue > highestAttraction || (zoneHighestAttractionValue == highestAttraction && newClosestToTargetIndexValue < closestToTargetIndexValue))
                    {
                        highestAttraction = zoneHighestAttractionValue;
                        closestToTargetIndexValue = newClosestToTargetIndexValue;
                        lateralDeviationTargetIndex = availableIndexes[middleZoneTargetCandidateIndex].heatmapIndex;
                    }

                    // The next zone starts right after the last entry of this one, so no candidate
                    // belongs to two zones.
                    i = zoneEndIndex + 1;
                }

                // If no zone carried any attraction and the cells around the previous index are
                // free, the entity keeps its lane instead of jumping to a zone middle.
                if (highestAttraction == 0 && CanContinueForward(in availableIndexes, previousLateralDeviationIndex))
                {
                    lateralDeviationTargetIndex = previousLateralDeviationIndex;
                }
                
                return lateralDeviationTargetIndex;
            }

            private int FindMidZoneIndex(in NativeList<RoutePlanificationRequests.SteeringTargetCandidate> availableIndexes, int currentIndex, int endIndex)
            {
                // This is the integer midpoint of the zone's first and last heatmap indices. For
                // example, entries 2, 3 and 4 give 3, and 8 and 9 give 8.
                var midZone = (availableIndexes[currentIndex].heatmapIndex + availableIndexes[endIndex].heatmapIndex) / 2;

                var midZoneIndex = currentIndex;
                var minDistance = math.abs(availableIndexes[currentIndex].heatmapIndex - midZone);
                // On equal distances the earlier entry is kept, because only a strictly smaller
                // distance replaces it.
                for (var j = currentIndex + 1; j <= endIndex; j++)
                {
                    var currentDistance = math.abs(availableIndexes[j].heatmapIndex - midZone);
                    if (currentDistance < minDistance)
                    {
                        minDistance = currentDistance;
                        midZoneIndex = j;
                    }
                }

                return midZoneIndex;
            }

            private bool CanContinueForward(in NativeList<RoutePlanificationRequests.SteeringTargetCandidate> availableIndexes, int previousLateralDeviationIndex)
            {
                var closeIndexesCount = 0;

                for (var j = 0; j < availableIndexes.Length; j++)
                {
                    // The entry counts when it lies within one cell of the previous index. For
                    // example, a previous index of 5 with 4, 5 and 6 present reaches the required
                    // count of three.
                    if (math.abs(availableIndexes[j].heatmapIndex - previousLateralDeviationIndex) <= 1)
                    {
                        closeIndexesCount += 1;
                    }
                }

                return closeIndexesCount >= 3;
            }

            private void ConstructNextZoneData(in RoutePlanificationRequests.SteeringTargetCandidate start, in NativeList<RoutePlanificationRequests.SteeringTargetCandidate> availableIndexes, in int currentIndex, in RoutePlanificationParametersBlobContainer routePlanificationParametersBlob, out int endIndex, out int highestAttraction)
            {
                var availableIndexesLength = availableIndexes.Length;
                highestAttraction = 0;
                var previousTargetCandidate = start;

                // The zone grows while each next entry is close to the one before it, so a gradual
                // drift of index or attraction can still form one long zone.
                var i = currentIndex + 1;

                while (i < availableIndexesLength && AreTargetsClose(previousTargetCandidate, availableIndexes[i], routePlanificationParametersBlob.blobReference.Value.MaxHeatmapIndexDifference,
                                                                     routePlanificationParametersBlob.blobReference.Value.MaxHeatmapAttractionRatioDifference))
                {
                    // Only the candidate being left behind is checked. A zone of one entry
                    // therefore never enters the loop and reports an attraction of 0.
                    if (highestAttraction < previousTargetCandidate.heatmapAttraction)
                    {
                        highestAttraction = previousTargetCandidate.heatmapAttraction;
                    }

                    previousTargetCandidate = availableIndexes[i];
                    i += 1;
                }

                // i stops at the first entry that is not close, or at the list end, so the zone
                // ends one entry earlier.
                endIndex = i - 1;
            }

            private bool AreTargetsClose(RoutePlanificationRequests.SteeringTargetCandidate targetA, RoutePlanificationRequests.SteeringTargetCandidate targetB, int maxHeatmapIndexDifference, float maxHeatmapAttractionDifferenceRatio)
            {
                // The ratio from the blob is turned into an absolute heatmap value so it can be
                // compared with raw attraction differences.
                var maxHeatmapAttractionAbsoluteDifference = HeatMapHelpers.ComputeHeatmapValueFromRatio(maxHeatmapAttractionDifferenceRatio);

                return math.abs(targetA.heatmapIndex - targetB.heatmapIndex) <= maxHeatmapIndexDifference && (!(math.abs(targetA.heatmapAttraction - targetB.heatmapAttraction) > maxHeatmapAttractionAbsoluteDifference));
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private float ComputeNewLateralDeviation(float targetLateralDeviation, float previousLateralDeviation, float maxLateralDeviationChange)
            {
                // The result moves from the previous target toward the candidate by at most
                // maxLateralDeviationChange. For example, previous 0.5, candidate 2.0 and limit
                // 0.15 give 0.65.
                var lateralDeviationDelta = targetLateralDeviation - previousLateralDeviation;

                lateralDeviationDelta = math.clamp(lateralDeviationDelta, -maxLateralDeviationChange, maxLateralDeviationChange);

                return previousLateralDeviation + lateralDeviationDelta;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private float ClampLateralDeviationTarget(float lateralDeviationTarget,
                                                      in IndexedPathRegistration indexedPathRegistration,
                                                      in DynamicBuffer<PathNode> pathNodes,
                                                      float steeringTargetDistance,
                                                      in AiBound aiBounds,
                                                      bool useRacingLimits)
            {
                // If the path cannot be traversed to the given distance, the target is returned
                // unclamped.
                if (!PathTraversalRequests.TryTraversePath(indexedPathRegistration.value, steeringTargetDistance, pathNodes, out var indexedDistance, false))
                {
                    return lateralDeviationTarget;
                }

                // The limits come as (left, right) offsets from the path centre, taken either from
                // the track or from the narrower racing lines.
                var limits = !useRacingLimits
                                 ? PathHelpers.GetLerpedTrackLimit(pathNodes, indexedDistance)
                                 : PathHelpers.GetLerpedRacingLimit(pathNodes, indexedDistance);
                // Each limit is moved inward by this amount. For example, limits (-4, 3) with an x
                // extent of 2 become (-3, 2).
                var vehicleHalfWidth = aiBounds.value.Extents.x * .5f;
                // min and max against 0 keep each limit from crossing the centre. A limit of -0.5
                // shifted to 0.5 becomes 0, so a narrow side collapses onto the path centre.
                limits = new float2(
                    math.min(limits.x + vehicleHalfWidth, 0), //Left limit
                    math.max(limits.y - vehicleHalfWidth, 0)  //Right limits
                );
                return math.clamp(lateralDeviationTarget, limits.x, limits.y);
            }
        }
    }
}

/*
 * Each strategic AI step, this system runs a parallel job over opponent AI entities that picks one
 * lateral target on each driver's first heatmap and registers it there as an attraction element,
 * ahead of AiHeatmapSystem. The job first maps each racing-line lane at the car's registration
 * point to a car-wide cell range. It drops lanes whose centre cell is too repulsive or whose range
 * centre is more than 6 m from the car, and takes the closest lane left. With none left, it scans
 * the repulsion map for runs of free cells, keeps those that fit the car plus lateral safety,
 * narrows them to the car, and takes the widest. The registered element carries the range's offset
 * and width in meters plus a Burst function pointer, compiled once in OnCreate, that shapes the
 * attraction across the range.
 */
using System.Runtime.CompilerServices;
using AOT;
using Drasario.Ai.DOTS;
using Drasario.DOTS;
using Drasario.GCU3.RacingLine;
using Drasario.RacingLine.DOTS;
using Unity.Burst;
using Unity.Burst.CompilerServices;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Physics;
using UnityEngine;

namespace Drasario.GCU3.Ai.DOTS
{
    [UpdateInGroup(typeof(AiStrategicLayerSystemGroup))]
    [UpdateBefore(typeof(AiHeatmapSystem))]
    [BurstCompile]
    public partial struct OpponentAiAddAttractionToLanesSystem : ISystem
    {
        /// <summary>
        /// Upper limit, in meters, on the gap between the heatmap owner's centre cell and a lane
        /// range's centre cell; lane ranges beyond it are discarded.
        /// </summary>
        const float MAX_DISTANCE_TO_LANE = 6.0f;
        /// <summary>
        /// Exclusive upper bound on the width of a free gap: a gap of exactly 15 m or more is
        /// discarded as a route.
        /// </summary>
        const float MAX_ROUTE_WIDTH_IN_METER = 15.0f;
        /// <summary>
        /// MaxInfluence given to every registered attraction element; ComputeInfluence scales it
        /// down away from the range centre.
        /// </summary>
        const float ROUTE_ATTRACTION_VALUE = 1.0F;
        /// <summary>
        /// Used both to gate updates and as the entity set the job is scheduled over.
        /// </summary>
        EntityQuery _aiEntityQuery;
        ComponentLookup<RacingLineLateralDeviation> _racingLineLateralDeviationFromEntityRO;
        BufferLookup<HeatmapElementRegistered> _heatmapElementsBufferFromEntityRW;
        ComponentLookup<HeatMapData> _heatmapDataFromEntityRO;
        ComponentLookup<HeatmapIdentity> _heatmapIdentityFromEntityRO;
        BufferLookup<RepulsionMapElement> _repulsionMapElementFromEntityRO;
        /// <summary>
        /// Compiled once in OnCreate and copied into every element the job registers, so all of
        /// them share the same falloff shape.
        /// </summary>
        FunctionPointer<HeatmapElementRegistered.InfluenceComputationMethod> _influenceFunction;
        public void OnCreate(ref SystemState state)
        {
            // The job only reads a few of these components; the rest, including the two tags,
            // restrict processing to entities that carry all of them.
            _aiEntityQuery = state.GetEntityQuery(
                ComponentType.ReadOnly<ActivateTag>(),
                ComponentType.ReadOnly<OpponentAiTag>(),
                ComponentType.ReadOnly<IndexedPathRegistration>(),
                ComponentType.ReadOnly<AiBehaviourHeatmapEntities>(),
                ComponentType.ReadOnly<AiRacingLineContainer>(),
                ComponentType.ReadOnly<AiBound>(),
                ComponentType.ReadOnly<AiBehaviourDynamicsEntity>(),
                ComponentType.ReadOnly<OvertakingSettingsBlobContainer>(),
                ComponentType.ReadOnly<SteeringTargetData>(),
                ComponentType.ReadOnly<SafetyDistance>(),
                ComponentType.ReadOnly<AiRacingLineRegistration>()
            );

            // Without matching entities or either singleton the system does not update, so the
            // GetSingleton calls in OnUpdate do not fail for lack of a singleton.
            state.RequireForUpdate(_aiEntityQuery);
            state.RequireForUpdate<AiFixedStepUpdatePeriod>();
            state.RequireForUpdate<FixedDeltaTimeComponentData>();

            // Lookups are created once here but must be refreshed with Update every frame before a
            // job uses them, which OnUpdate does.
            _racingLineLateralDeviationFromEntityRO = state.GetComponentLookup<RacingLineLateralDeviation>(true);
            _heatmapElementsBufferFromEntityRW = state.GetBufferLookup<HeatmapElementRegistered>();
            _heatmapDataFromEntityRO = state.GetComponentLookup<HeatMapData>(true);
            _heatmapIdentityFromEntityRO = state.GetComponentLookup<HeatmapIdentity>(true);
            _repulsionMapElementFromEntityRO = state.GetBufferLookup<RepulsionMapElement>(true);
            // Burst compiles ComputeInfluence into a native pointer that can be stored in
            // component data and called from Burst jobs.
            _influenceFunction = BurstCompiler.CompileFunctionPointer<HeatmapElementRegistered.InfluenceComputationMethod>(ComputeInfluence);
        }

        public void OnDestroy(ref SystemState state)
        {
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            AiFixedStepUpdatePeriod heatmapComputationLayerUpdatePeriod = SystemAPI.GetSingleton<AiFixedStepUpdatePeriod>();
            FixedDeltaTimeComponentData fixedDeltaTimeComponentData = SystemAPI.GetSingleton<FixedDeltaTimeComponentData>();

            // These refreshes must precede scheduling, or the job would use lookups that are no
            // longer valid.
            _racingLineLateralDeviationFromEntityRO.Update(ref state);
            _heatmapElementsBufferFromEntityRW.Update(ref state);
            _heatmapDataFromEntityRO.Update(ref state);
            _heatmapIdentityFromEntityRO.Update(ref state);
            _repulsionMapElementFromEntityRO.Update(ref state);

            // The job is chained on and replaces state.Dependency, so later systems wait for its
            // buffer writes.
            state.Dependency = new OpponentAiAddAttractionToLanesJob
            {
                HeatmapElementRegisteredBufferFromEntityRW = _heatmapElementsBufferFromEntityRW,
                HeatmapIdentityFromEntityRO = _heatmapIdentityFromEntityRO,
                RepulsionMapElementFromEntityRO = _repulsionMapElementFromEntityRO,
                RacingLineLateralDeviationFromEntityRO = _racingLineLateralDeviationFromEntityRO,
                HeatMapDataFromEntityRO = _heatmapDataFromEntityRO,
                InfluenceFunction = _influenceFunction
            }.ScheduleParallel(_aiEntityQuery,
                state.Dependency);
        }

        /// <summary>
        /// Gives full maxInfluence at the range's centre cell and subtracts 0.005 per cell of
        /// distance from it, never going below two thirds of maxInfluence. With maxInfluence 1: 10
        /// cells off gives 0.95, and 100 cells off would give 0.5 but is raised to 0.667. The width
        /// argument plays no part.
        /// </summary>
        [BurstCompile]
        [MonoPInvokeCallback(typeof(HeatmapElementRegistered.InfluenceComputationMethod))]
        static float ComputeInfluence(float maxInfluence,
            int index,
            float width,
            int startIndex,
            int endIndex)
        {
            // The centre uses integer halving, so for start 10 and end 15 the range is 5 and the
            // centre is cell 12.
            int range = endIndex - startIndex;
            int centerIndex = startIndex + range / 2;

            int distanceFromcenter = math.abs(centerIndex - index);
            float decrementRatio = 0.005f;
            // Floor of the falloff: maxInfluence minus a third, so 1.0 becomes about 0.667.
            float minInfluenceOnLane = maxInfluence - maxInfluence / 3;
            if ( index == centerIndex )
            {
                return maxInfluence;
            }

            // The decrement is per cell, not per meter, so the slope in meters depends on the map
            // resolution.
            float influence = maxInfluence - distanceFromcenter * decrementRatio;

            influence = math.max(minInfluenceOnLane,
                influence);


            return influence;
        }


        [BurstCompile]
        partial struct OpponentAiAddAttractionToLanesJob : IJobEntity
        {
            [ReadOnly] public ComponentLookup<RacingLineLateralDeviation> RacingLineLateralDeviationFromEntityRO;
            /// <summary>
            /// This attribute lifts the parallel-write check on other entities' buffers. It is
            /// sound only while no two queried entities name the same first heatmap entity, because
            /// each job instance appends to that entity's buffer.
            /// </summary>
            [NativeDisableParallelForRestriction] public BufferLookup<HeatmapElementRegistered> HeatmapElementRegisteredBufferFromEntityRW;
            [ReadOnly] public ComponentLookup<HeatMapData> HeatMapDataFromEntityRO;
            [ReadOnly] public ComponentLookup<HeatmapIdentity> HeatmapIdentityFromEntityRO;
            [ReadOnly] public BufferLookup<RepulsionMapElement> RepulsionMapElementFromEntityRO;
            /// <summary>
            /// Not called by the job itself; it is only copied into each registered element.
            /// </summary>
            [ReadOnly] public FunctionPointer<HeatmapElementRegistered.InfluenceComputationMethod> InfluenceFunction;

            /// <summary>
            /// Registers on the driver's first heatmap an attraction toward the free lane nearest the
            /// car; with no free lane near, toward the widest free gap of the repulsion map that the
            /// car fits in, narrowed to the car.
            /// </summary>
            public void Execute(in AiBehaviourHeatmapEntities aiBehaviourHeatmapEntities, in AiRacingLineContainer aiRacingLineContainer,
                in AiRacingLineRegistration aiRacingLineRegistration, in AiBound aiBound, in SafetyDistance safetyDistance,
                in OvertakingSettingsBlobContainer overtakingSettingsBlobContainer)
            {
                // All reads and the single write go to the first heatmap entity; any other
                // heatmaps of the driver are untouched.
                Entity heatmapEntity = aiBehaviourHeatmapEntities.firstHeatmapEntity;
                HeatMapData heatmapData = HeatMapDataFromEntityRO[heatmapEntity];
                HeatmapIdentity heatmapIdentity = HeatmapIdentityFromEntityRO[heatmapEntity];
                DynamicBuffer<RepulsionMapElement> repulsionMapElements = RepulsionMapElementFromEntityRO[heatmapEntity];
                byte mapResolution = heatmapIdentity.heatmapSettingsBlobReference.Value.heatmapResolution;
                // A repulsion buffer that does not yet match the configured resolution would make
                // the cell indexing below go out of range, so the driver is skipped this step and
                // nothing is registered.
                if (repulsionMapElements.Length != mapResolution)
                    return;

                // Temp allocation holds only this entity's candidates and is disposed at the end
                // of Execute.
                NativeList<OvertakingRouteRange> routeRanges = new NativeList<OvertakingRouteRange>(Allocator.Temp);
                // Fills the list with one car-wide range per lane whose centre cell is free
                // enough.
                ComputeRouteFromLane(ref routeRanges, aiRacingLineContainer.racingLine, repulsionMapElements, aiRacingLineRegistration.registration,
                    aiBound, heatmapIdentity, heatmapData, overtakingSettingsBlobContainer, mapResolution);
                // Keeps only lanes within 6 m of the car, so a distant free lane does not count as
                // being on a lane.
                FilterRouteRangeByDistance(ref routeRanges, heatmapData, mapResolution);
                // Selects the mode: lane ranges are judged by closeness, free-gap ranges by width.
                bool isOnLane = routeRanges.Length > 0;
                if (!isOnLane)
                {
                    // Replaces the empty lane list with every run of free cells across the whole
                    // map.
                    ComputeAndFillRouteIntervals(ref routeRanges, mapResolution, repulsionMapElements, overtakingSettingsBlobContainer);
                    // Minimum width is the car's full x extent plus lateral safety distance, on
                    // both sides. For an extent of 1 m and safety of 0.5 m that is 3 m, or 6 cells
                    // on a 30 m, 60-cell map.
                    FilterRouteRangeByWidth(ref routeRanges, heatmapData, 2f * (aiBound.value.Extents.x + safetyDistance.lateralDistance), mapResolution);
                    // Narrowing runs after the width filter, so a gap's qualification is judged on
                    // its full width, not the car-sized slice that is kept.
                    ShrinkRouteRanges(ref routeRanges, aiBound, heatmapData, mapResolution);
                }

                // Returns -1 when no candidate survived, and in that case nothing is registered
                // this step.
                RetrieveBestRoute(ref routeRanges, heatmapIdentity, heatmapData, overtakingSettingsBlobContainer, mapResolution, isOnLane, out int bestRouteIndex);
                if (bestRouteIndex != -1)
                {
                    DynamicBuffer<HeatmapElementRegistered> heatmapElementRegistered = HeatmapElementRegisteredBufferFromEntityRW[heatmapEntity];
                    AddAttractionFromRoute(ref heatmapElementRegistered, routeRanges, heatmapIdentity, heatmapData, mapResolution, bestRouteIndex);
                }
                // Runs on every path after allocation; the early return above happens before the
                // list exists.
                routeRanges.Dispose();
            }

            /// <summary>
            /// Removes lane ranges whose centre lies more than MAX_DISTANCE_TO_LANE from the
            /// owner's centre cell. Example: 30 m track width and 60 cells gives 0.5 m per cell;
            /// owner at cell 30 and range centre at cell 45 is 15 cells, 7.5 m, so it is removed.
            /// </summary>
            void FilterRouteRangeByDistance(ref NativeList<OvertakingRouteRange> routeRanges,
                in HeatMapData heatmapData,
                byte mapResolution)
            {
                int centerIndex = heatmapData.heatMapOwnerLocationData.centerIndex;
                float indexToMeters = heatmapData.mapTrackData.width / mapResolution;

                // Iterating backwards keeps RemoveAt from shifting unvisited elements, so none are
                // skipped.
                for ( int i = routeRanges.Length - 1; i > -1; i-- )
                {
                    OvertakingRouteRange routeRange = routeRanges[i];

                    int startIndex = routeRange.indexRange.startIndex;
                    int range = routeRange.indexRange.Length;
                    int rangeHalf = range / 2;

                    int rangeCenterIndex = startIndex + rangeHalf;

                    // Uses the owner's location centre, not the path centre, so distance is
                    // measured from the car itself.
                    float distanceToPlayer = math.abs(centerIndex - rangeCenterIndex) * indexToMeters;
                    if ( distanceToPlayer > MAX_DISTANCE_TO_LANE )
                    {
                        routeRanges.RemoveAt(i);
                    }
                }
            }

            /// <summary>
            /// Removes ranges narrower than minWidth or at least MAX_ROUTE_WIDTH_IN_METER wide,
            /// converting cell counts to meters with track width divided by resolution. Iteration
            /// runs backwards for the same RemoveAt reason as the distance filter.
            /// </summary>
            void FilterRouteRangeByWidth(ref NativeList<OvertakingRouteRange> routeRanges,
                in HeatMapData heatmapData,
                float minWidth,
                byte mapResolution)
            {
                float indexToMeters = heatmapData.mapTrackData.width / mapResolution;

                for ( int i = routeRanges.Length - 1; i > -1; i-- )
                {
                    OvertakingRouteRange routeRange = routeRanges[i];

                    int range = routeRange.indexRange.Length;

                    float width = range * indexToMeters;
                    if ( width >= MAX_ROUTE_WIDTH_IN_METER || width < minWidth )
                    {
                        routeRanges.RemoveAt(i);
                    }
                }
            }
            
            /// <summary>
            /// For each lane at the car's current link and longitudinal position, converts the
            /// lane's lateral deviation to a cell. The lane is skipped if that cell's repulsion
            /// exceeds the overtaking limit. Otherwise it adds a range spanning the car's
            /// half-width floored on the start side and ceiled on the end side, so the range never
            /// under-covers the car.
            /// </summary>
            void ComputeRouteFromLane(ref NativeList<OvertakingRouteRange> overtakingRouteRanges,
                in Drasario.RacingLine.DOTS.RacingLine racingLine,
                in DynamicBuffer<RepulsionMapElement> repulsionMapElements,
                in RacingLineRegistrationData registration,
                in AiBound aiBound,
                in HeatmapIdentity heatmapIdentity,
                in HeatMapData heatmapData,
                in OvertakingSettingsBlobContainer settings,
                byte mapResolution)
            {
                // Lane count comes from the gate at the start of the link, so that gate's lane
                // layout is used for the whole link.
                GateLinkGatesIds gateLink = racingLine.GetGateLinkGatesIds(registration.linkId);
                RacingLineGateWaypoints gateWaypoint = racingLine.GetWaypoint(gateLink.fromGateId);

                Aabb aabb = aiBound.value;
                // Half of the x extent of the car's bound; this is the margin added on each side
                // of the lane.
                float halfAiWidth = aabb.Extents.x * 0.5f;
                byte pathCenterIndex = heatmapData.mapTrackData.pathCenterIndex;
                // Cells per meter, the inverse of the index-to-meters factor used elsewhere.
                float distanceToIndexRatio = mapResolution / heatmapData.mapTrackData.width;

                float longitudinalRegistration = registration.longitudinalRegistration;
                uint waypointLaneCount = gateWaypoint.flags.GetLaneCountFromGateWaypoint();

                // Same threshold as the gap scan below, so a lane centre and a free gap are judged
                // free by one rule.
                float minRepulsionValueToAllowRouteRange =
                    HeatMapHelpers.ComputeHeatmapValueFromRatio(settings.blobReference.Value
                        .maxRepulsionForOvertakingRouteRange);
                for ( int laneIndex = 0; laneIndex < waypointLaneCount; laneIndex++ )
                {
                    float distanceToOrigin = GCU3RacingLineHelpers.GetLateralDeviationFromLane(racingLine,
                        gateLink.fromGateId,
                        gateLink.toGateId,
                        longitudinalRegistration,
                        laneIndex,
                        (int)waypointLaneCount);

                    // Worked example: centre 30, 2 cells per meter, deviation 2.3 m and half-width
                    // 1 m. The lane cell is 30 + round(4.6) = 35, and the range runs from 30 +
                    // floor(2.6) = 32 to 30 + ceil(6.6) = 37.
                    int indexFromDistance = GetHeatmapIndexFromDistanceToOrigin(distanceToOrigin,
                        pathCenterIndex,
                        distanceToIndexRatio,
                        mapResolution);
                    RepulsionMapElement repulsionMapElement = repulsionMapElements[indexFromDistance];

                    //if the lane leads to a wall
                    if ( repulsionMapElement.value > minRepulsionValueToAllowRouteRange )
                    {
                        continue;
                    }

                    // Clamping inside the helpers keeps the value in 0 to resolution-1, so the
                    // byte casts below cannot wrap.
                    int startIndexFromDistance = GetFlooredHeatmapIndexFromDistanceToOrigin(distanceToOrigin - halfAiWidth,
                        pathCenterIndex,
                        distanceToIndexRatio,
                        mapResolution);
                    int endIndexFromDistance = GetCeiledHeatmapIndexFromDistanceToOrigin(distanceToOrigin + halfAiWidth,
                        pathCenterIndex,
                        distanceToIndexRatio,
                        mapResolution);

                    overtakingRouteRanges.Add(new OvertakingRouteRange
                    {
                        indexRange = new HeatmapIndexRange
                        {
                            startIndex = (byte)startIndexFromDistance,
                            endIndex = (byte)endIndexFromDistance
                        },
                    });
                }
            }

            /// <summary>
            /// With a valid index, a single element is registered for that range and the method
            /// returns. With -1, every range in the list is registered instead.
            /// </summary>
            void AddAttractionFromRoute(ref DynamicBuffer<HeatmapElementRegistered> heatmapElementRegistered,
                in NativeList<OvertakingRouteRange> overtakingRouteRanges,
                in HeatmapIdentity heatmapIdentity,
                in HeatMapData heatmapData,
                byte mapResolution,
                int bestRouteIndex)
            {
                float indexToMeters = heatmapData.mapTrackData.width / mapResolution;


                if ( bestRouteIndex != -1 )
                {
                    OvertakingRouteRange overtakingRouteRange = overtakingRouteRanges[bestRouteIndex];
                    heatmapElementRegistered.Add(CreateHeatmapElementRegistrered(overtakingRouteRange,
                        in heatmapIdentity,
                        in heatmapData,
                        indexToMeters));
                        
                    return;
                }

                int bestRouteCount = overtakingRouteRanges.Length;
                for ( int j = 0; j < bestRouteCount; j++ )
                {
                    OvertakingRouteRange overtakingRouteRange = overtakingRouteRanges[j];
                    heatmapElementRegistered.Add(CreateHeatmapElementRegistrered(overtakingRouteRange,
                        in heatmapIdentity,
                        in heatmapData,
                        indexToMeters));
                }
            }

            /// <summary>
            /// Builds the element in meters from cell indices. For start 32, Length 5, path centre
            /// 30 and 0.5 m per cell: the centre cell is 32 + 2 = 34, so lateralDeviation is 4 ×
            /// 0.5 = 2 m and width is 2.5 m.
            /// </summary>
            HeatmapElementRegistered CreateHeatmapElementRegistrered(in OvertakingRouteRange routeRange,
                in HeatmapIdentity heatmapIdentity,
                in HeatMapData heatmapData,
                float indexToMeters)
            {
                float width = routeRange.indexRange.Length * indexToMeters;
                float halfWidth = width / 2f;
                // The offset is taken from the path centre cell, not the owner's centre, so it is
                // a position across the track rather than relative to the car.
                float lateralDeviation = (routeRange.indexRange.startIndex + routeRange.indexRange.Length / 2 - heatmapData.mapTrackData.pathCenterIndex) * indexToMeters;
                HeatmapElementRegistered heatmapElementRegistered = new()
                {
                    EntityIndex = heatmapIdentity.owner.ownerEntity.Index,
                    MaxInfluence = ROUTE_ATTRACTION_VALUE,
                    influenceFunction = InfluenceFunction,
                    lateralDeviation = lateralDeviation,
                    width = width
                };
                return heatmapElementRegistered;
            }

            /// <summary>
            /// Scans cells left to right and records each maximal run of cells whose repulsion is
            /// at or below the overtaking limit as one range, with end being the last free cell.
            /// For F F B F F F it yields [0,1] and [3,5]; a lone free cell at index i yields [i,i].
            /// </summary>
            void ComputeAndFillRouteIntervals(ref NativeList<OvertakingRouteRange> routeRanges,
                byte mapResolution,
                in DynamicBuffer<RepulsionMapElement> repulsionMapElements,
                in OvertakingSettingsBlobContainer overtakingSettingsBlobContainer)
            {
                // Clearing first ensures the list holds only gaps from this scan.
                routeRanges.Clear();
                float maxRepulsionForOvertaking =
                    HeatMapHelpers.ComputeHeatmapValueFromRatio(overtakingSettingsBlobContainer.blobReference.Value
                        .maxRepulsionForOvertakingRouteRange);

                int curStartIndex = 0;
                int curEndIndex = 0;

                bool wasLastFree = false;
                for ( int i = 0; i < mapResolution; i++ )
                {
                    RepulsionMapElement repulsionMapElement = repulsionMapElements[i];

                    // A cell exactly at the limit counts as free.
                    bool currentIsFree = repulsionMapElement.value <= maxRepulsionForOvertaking;
                    bool shouldAddRouteRange = false;

                    // A blocked cell closes the run in progress; start and end still hold that
                    // run's values, since they only change on free cells.
                    if ( wasLastFree )
                    {
                        if ( currentIsFree )
                        {
                            curEndIndex = i;
                        }
                        else
                        {
                            shouldAddRouteRange = true;
                        }
                    }
                    else
                    {
                        if ( currentIsFree )
                        {
                            curStartIndex = i;
                            curEndIndex = i;
                        }
                    }

                    // A run reaching the last cell has no blocked cell after it, so it is closed
                    // here, including a single free last cell just opened above.
                    if ( currentIsFree && i == mapResolution - 1 )
                    {
                        curEndIndex = i;
                        shouldAddRouteRange = true;
                    }

                    if ( shouldAddRouteRange )
                    {
                        routeRanges.Add(new OvertakingRouteRange
                        {
                            indexRange = new HeatmapIndexRange
                            {
                                startIndex = (byte)curStartIndex,
                                endIndex = (byte)curEndIndex
                            }
                        });
                    }

                    wasLastFree = currentIsFree;
                }
            }


            /// <summary>
            /// Narrows each range wider than the car, in cells, to a span of the car's half length
            /// on either side of the range centre, clamped to the map. Example: start 10, Length
            /// 20, half 2 gives centre 20 and span [18,22]. Ranges no wider than the car are left
            /// unchanged.
            /// </summary>
            void ShrinkRouteRanges(ref NativeList<OvertakingRouteRange> routeRanges,
                in AiBound aiBound,
                in HeatMapData heatmapData,
                byte mapResolution)
            {
                Aabb aabb = aiBound.value;
                var aiLength = aabb.Extents.x;
                // Cells per meter. The car's x extent of 2 m on a 30 m,
                // 60-cell map gives 4 cells, so the half is 2.
                var cellsPerMeter = mapResolution / heatmapData.mapTrackData.width;

                // Flooring can make the kept span slightly narrower than the car's extent.
                int aiLengthOnMap = (int)math.floor(aiLength * cellsPerMeter);
                byte aiLengthHalfOnMap = (byte)(aiLengthOnMap / 2);

                int routeCount = routeRanges.Length;
                for ( int i = 0; i < routeCount; i++ )
                {
                    var intervalWidth = routeRanges[i].indexRange.Length;

                    if ( intervalWidth <= aiLengthOnMap ) continue;

                    var routeRange = routeRanges[i];
                    var intervalCenter = routeRange.indexRange.startIndex + routeRange.indexRange.Length / 2;
                    routeRange.indexRange.startIndex = (byte)math.clamp(intervalCenter - aiLengthHalfOnMap, 0, mapResolution - 1);
                    routeRange.indexRange.endIndex = (byte)math.clamp(intervalCenter + aiLengthHalfOnMap, 0, mapResolution - 1);

                    routeRanges[i] = routeRange;
                }
            }

            /// <summary>
            /// Picks the range whose centre is nearest the owner's centre cell when
            /// shouldGetClosest is set, otherwise the widest range. Comparisons are strict, so on
            /// ties the earliest range wins. An empty list leaves the result at -1.
            /// </summary>
            void RetrieveBestRoute(ref NativeList<OvertakingRouteRange> routeRanges,
                in HeatmapIdentity heatmapIdentity,
                in HeatMapData heatmapData,
                in OvertakingSettingsBlobContainer overtakingSettingsBlobContainer,
                byte mapResolution,
                bool shouldGetClosest,
                out int bestRouteIndex)
            {
                bestRouteIndex = -1;

                int closestDistance = int.MaxValue;
                // Starting at int.MinValue lets the first range always win in width mode.
                float largestWidth = int.MinValue;
                int playerCenterIndex = heatmapData.heatMapOwnerLocationData.centerIndex;

                int count = routeRanges.Length;
                float indexToMeters = heatmapData.mapTrackData.width / mapResolution;
                for ( int i = 0; i < count; i++ )
                {
                    OvertakingRouteRange routeRange = routeRanges[i];
                    float width = (routeRange.indexRange.Length * indexToMeters);
                    int distanceToPlayer = math.abs((routeRange.indexRange.startIndex + routeRange.indexRange.Length / 2) - playerCenterIndex);
                    // Both trackers are updated on each win, but only the one belonging to the
                    // active mode is compared.
                    if ( shouldGetClosest ? distanceToPlayer < closestDistance : width > largestWidth )
                    {
                        bestRouteIndex = i;
                        closestDistance = distanceToPlayer;
                        largestWidth = width;
                    }
                }
            }


            /// <summary>
            /// Maps a lateral distance in meters to the nearest cell, offset from centreIndex and
            /// clamped to the map; positive distances go to higher cell indices.
            /// </summary>
            byte GetHeatmapIndexFromDistanceToOrigin(float distanceToOrigin,
                byte centerIndex,
                float inverseDistanceRatio,
                byte mapResolution)
            {
                // Zero maps to the centre cell directly; the general formula gives the same
                // result.
                if ( distanceToOrigin == 0 )
                {
                    return (centerIndex);
                }
                return (((byte)math.clamp(centerIndex + (int)math.round(distanceToOrigin * inverseDistanceRatio), 0, mapResolution - 1)));
            }

            /// <summary>
            /// Like the rounding variant but floors, pushing the range start toward lower cells so
            /// the car's edge is covered.
            /// </summary>
            byte GetFlooredHeatmapIndexFromDistanceToOrigin(float distanceToOrigin,
                byte centerIndex,
                float inverseDistanceRatio,
                byte mapResolution)
            {
                if ( distanceToOrigin == 0 )
                {
                    return (centerIndex);
                }
                return (byte)math.clamp(centerIndex + (int)math.floor(distanceToOrigin * inverseDistanceRatio), 0, mapResolution - 1);
            }

            /// <summary>
            /// Ceiling counterpart, pushing the range end toward higher cells; the clamp keeps the
            /// result a valid byte cell.
            /// </summary>
            byte GetCeiledHeatmapIndexFromDistanceToOrigin(float distanceToOrigin,
                byte centerIndex,
                float inverseDistanceRatio,
                byte mapResolution)
            {
                if ( distanceToOrigin == 0 )
                {
                    return (centerIndex);
                }
                return (byte)math.clamp(centerIndex + (int)math.ceil(distanceToOrigin * inverseDistanceRatio), 0, mapResolution - 1);
            }
        }
    }
}

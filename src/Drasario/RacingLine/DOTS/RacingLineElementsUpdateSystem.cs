/*
 * For each active racing-line entity, this finds the zone the car is in, or else the nearest zone
 * start ahead of it, and writes the result into ClosestZoneData. The system runs after
 * UpdateRegistrationSystem and schedules UpdateClosestZoneJob in parallel over its query. The job
 * scans every zone once. The last zone containing the car wins; failing that, the smallest
 * non-negative gap to a zone start wins. CreateZoneRawData copies the winning zone's gate
 * positions, normals, curvature radii and tag mask into readonly value structs, so readers of the
 * component need no racing line access.
 */
using Drasario.DOTS;
using Unity.Burst;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Drasario.RacingLine.DOTS
{
    public struct ClosestZoneData : IComponentData
    {
        /// <summary>
        /// Every write from the job sets this to true. When the racing line has no zones, the job
        /// returns before writing, so the previous value stays.
        /// </summary>
        public bool hasFoundClosestZone;

        public int zoneIndex;
        /// <summary>
        /// This field is readonly and is set only by the constructor, so the job replaces the whole
        /// component rather than patching fields.
        /// </summary>
        public readonly RacingLineZoneRawData zoneRawData;
        public bool isInZone;
        /// <summary>
        /// This is the normalized gap from the zone start to the car divided by the zone's
        /// normalized length, e.g. a gap of 0.02 in a zone of length 0.08 gives 0.25. It is 0 when
        /// the car is not in the zone.
        /// </summary>
        public float normalizedProgression;

        public ClosestZoneData(bool hasFoundClosestZone, RacingLineZoneRawData data, 
            int zoneIndex, bool isRegistrationInZone, float normalizedProgression)
        {
            this.hasFoundClosestZone = hasFoundClosestZone;
            this.zoneRawData = data;
            this.zoneIndex = zoneIndex;
            this.isInZone = isRegistrationInZone;
            this.normalizedProgression = normalizedProgression;
        }
    }
    
    /// <summary>
    /// This is a value snapshot of one zone, taken at its start and end gates.
    /// </summary>
    public readonly struct RacingLineZoneRawData
    {
        /// <summary>
        /// This is copied from the zone's tag data (zone.zoneTag.Tags.Data).
        /// </summary>
        public readonly int tagDataMask;
        public readonly ZonePositionsData pathCurvePositionsData;
        public readonly ZoneNormalsData pathCurveNormalsData;
        /// <summary>
        /// Each radius is read from the first gate link of the start or end gate.
        /// </summary>
        public readonly ZoneCurvatureRadiusData pathCurveCurvatureRadiusData;
        
        public RacingLineZoneRawData(int tagsData, ZonePositionsData pathCurvePositionsData, 
            ZoneNormalsData pathCurveNormalsData, ZoneCurvatureRadiusData pathCurveCurvatureRadiusData)
        {
            tagDataMask = tagsData;
            
            this.pathCurvePositionsData = pathCurvePositionsData;
            this.pathCurveNormalsData = pathCurveNormalsData;
            this.pathCurveCurvatureRadiusData = pathCurveCurvatureRadiusData;
        }
    }
    
    public readonly struct ZonePositionsData {
        public readonly float3 curveStartPosition;
        public readonly float3 curveEndPosition;
        
        public ZonePositionsData(float3 curveStartPosition, float3 curveEndPosition)
        {
            this.curveStartPosition = curveStartPosition;
            this. curveEndPosition = curveEndPosition;
        }
    }
    
    public readonly struct ZoneNormalsData {
        public readonly float3 curveStartNormal;
        public readonly float3 curveEndNormal;

        public ZoneNormalsData(float3 curveStartNormal, float3 curveEndNormal)
        {
            this.curveStartNormal = curveStartNormal;
            this.curveEndNormal = curveEndNormal;
        }
    }
    
    public readonly struct ZoneCurvatureRadiusData
    {
        public readonly float curveStartCurvatureRadius;
        public readonly float curveEndCurvatureRadius;
        
        public ZoneCurvatureRadiusData(float curveStartCurvatureRadius, float curveEndCurvatureRadius)
        {
            this.curveStartCurvatureRadius = curveStartCurvatureRadius;
            this.curveEndCurvatureRadius = curveEndCurvatureRadius;
        }
    }
    
    [UpdateInGroup(typeof(RacingLineSystemGroup))]
    [UpdateAfter(typeof(UpdateRegistrationSystem))]
    [BurstCompile]
    public partial struct RacingLineElementsUpdateSystem : ISystem
    {
        #region Components
        private EntityQuery _systemQuery;
        #endregion
        
        // Not burst compiled since managed data is accessed
        public void OnCreate(ref SystemState state)
        {
            // ClosestZoneData is the only read-write component because the job overwrites it.
            // Entities lacking ActivateTag or any of the other listed components are never
            // updated.
            _systemQuery = state.GetEntityQuery(new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<ActivateTag>(),
                    ComponentType.ReadOnly<RacingLineContainer>(),
                    ComponentType.ReadOnly<RacingLineRegistration>(),
                    ComponentType.ReadOnly<RacingLineRouteStatus>(),
                    ComponentType.ReadWrite<ClosestZoneData>(),
                },
            });

            // OnUpdate is skipped entirely while no entity matches the query.
            state.RequireAnyForUpdate(_systemQuery);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // The incoming dependency is passed in and the returned handle stored back, so later
            // systems reading ClosestZoneData wait for this job.
            state.Dependency = new UpdateClosestZoneJob().ScheduleParallel(_systemQuery, state.Dependency);
        }

        public void OnDestroy(ref SystemState state) { }

        [BurstCompile]
        private partial struct UpdateClosestZoneJob : IJobEntity
        {
            [BurstCompile]
            public void Execute(ref ClosestZoneData closestZoneData, in RacingLineRegistration racingLineRegistration, 
                in RacingLineRouteStatus routeStatus, in RacingLineContainer racingLineContainer)
            {
                RacingLine racingLine = racingLineContainer.racingLine;
                
                // There is no zones to update
                if (racingLine.ZonesCount <= 0)
                {
                    // ClosestZoneData keeps whatever it held before, including
                    // hasFoundClosestZone.
                    return;
                }
                
                float normalizedDistanceRegistration = RacingLineHelpers.GetNormalizedDistance(racingLineRegistration.value, racingLine);
                
                RacingLineZoneRawData zoneRawData = default;
                bool isInZone = false;
                float zoneNormalizedProgression = 0;
                // These defaults survive when no zone contains the car and none starts ahead of
                // it, e.g. past the last zone on a line that does not loop. The result is then
                // zoneIndex 0, default raw data, isInZone false and progression 0, still flagged
                // as found.
                int zoneIndex = 0;
                    
                // robust against errors in racing line zones definition but won't allow zones to overlap  (as of now both zones will be considered)
                float minAbsNormalizedDistanceToZoneStart = float.MaxValue;
                for (int i = 0; i < racingLine.GetZonesArray().Length; i++)
                {
                    RacingLineZone racingLineZone = racingLine.GetZoneFromIndex(i);
                
                    // Containment is tested against the car's current route id, not only its
                    // distance along the line.
                    bool isRegistrationInZone = RacingLineHelpers.IsRegistrationInZone(racingLineRegistration.value, routeStatus.CurrentRouteId, racingLineZone, i, racingLine);

                    // Signed gap between the zone start and the car along the line; a negative
                    // value means the start is behind the car. On a looping line that start is
                    // ahead of the car on the next lap, a lap away less the gap.
                    float normalizedDistToClosestZoneStart = racingLine.GetNormalizedDistance(racingLineZone.zoneStartGateId) - normalizedDistanceRegistration;
                    if (normalizedDistToClosestZoneStart < 0 && racingLine.IsMainRouteLooping())
                    {
                        // Example: a zone starting at 0.1 with the car at 0.9 gives -0.8, which
                        // becomes 0.2.
                        normalizedDistToClosestZoneStart += 1;
                    }
                    // Negative gaps never count as ahead. The strict comparison keeps the earlier
                    // zone on a tie.
                    bool isDistToZoneStartLowerThanPrevious = normalizedDistToClosestZoneStart >= 0 && normalizedDistToClosestZoneStart < minAbsNormalizedDistanceToZoneStart;
                    // && binds tighter than ||, so a containing zone always wins, while a nearer
                    // start wins only if no containing zone has been picked yet.
                    if (isRegistrationInZone || !isInZone && isDistToZoneStartLowerThanPrevious)
                    {
                        isInZone = isRegistrationInZone;

                        // Raw data is rebuilt for every new candidate, not just the final one, so
                        // its cost scales with how often the choice changes.
                        zoneRawData = CreateZoneRawData(racingLine, racingLineZone);
                        zoneIndex = i;
                        // Can store a negative gap (on a line that does not loop) when the car
                        // is inside a zone whose start is behind it; zones that are only ahead
                        // cannot win afterwards anyway because isInZone is true.
                        minAbsNormalizedDistanceToZoneStart = normalizedDistToClosestZoneStart;

                        float normalizedZoneLength = racingLine.GetNormalizedLengthFromZoneIndex(zoneIndex);
                        // The numerator is the distance from the zone's start registration to the
                        // car, or 0 when outside the zone. Dividing by the zone's normalized
                        // length scales it to the zone.
                        zoneNormalizedProgression = (isInZone ? RacingLineDistancesRequests.GetMinAbsNormalizedDistanceBetweenLinks(racingLine.GetZoneStartRegistrationData(zoneIndex), racingLineRegistration.value, racingLine) : 0)
                                                    / normalizedZoneLength;// Zone start is behind
                        
                    }
                }
                
                // hasFoundClosestZone is passed as true even when only the defaults were kept.
                closestZoneData = new ClosestZoneData(true, zoneRawData, zoneIndex, isInZone, zoneNormalizedProgression);
            }
            
            private RacingLineZoneRawData CreateZoneRawData(RacingLine racingLine, RacingLineZone zone)
            {
                // Positions and normals are read at the zone's two gates, so they describe the
                // zone ends, not the car.
                float3 startPosition = racingLine.GetGatePosition(zone.zoneStartGateId);
                float3 endPosition = racingLine.GetGatePosition(zone.zoneEndGateId);
                var posData = new ZonePositionsData(startPosition, endPosition);
                
                float3 startNormal = racingLine.GetGateNormal(zone.zoneStartGateId);
                float3 endNormal = racingLine.GetGateNormal(zone.zoneEndGateId);
                var normalsData = new ZoneNormalsData(startNormal, endNormal);
                
                // A gate's curvature is read from its first outgoing link. That radius describes
                // the segment leaving the gate.
                RacingLineGateLinkId firstStartLink = RacingLineHelpers.GetFirstLinkFromGateId(zone.zoneStartGateId, racingLine);
                RacingLineGateLinkId firstEndLink = RacingLineHelpers.GetFirstLinkFromGateId(zone.zoneEndGateId, racingLine);
                float startCurvature = racingLine.GetCurvatureRadiusFromGateLinkIndex(racingLine.GetGateLinkIndex(firstStartLink));
                float endCurvature = racingLine.GetCurvatureRadiusFromGateLinkIndex(racingLine.GetGateLinkIndex(firstEndLink));
                var curvatureRadiusData = new ZoneCurvatureRadiusData(startCurvature, endCurvature);
                
                // The tag mask is stored as raw data, so consumers test bits without the zone
                // object.
                return new RacingLineZoneRawData(zone.zoneTag.Tags.Data, posData, normalsData, curvatureRadiusData);
            }
        }
    }
}

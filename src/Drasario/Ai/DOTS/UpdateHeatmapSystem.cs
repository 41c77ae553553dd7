/*
 * Each frame, recomputes the base heatmap data for every active heatmap entity from the path and
 * state of the entity that owns it. OnCreate builds the query and read-only lookups. OnUpdate
 * refreshes the lookups and schedules a parallel job over the query. The job follows
 * HeatmapIdentity.owner to read the owner's path nodes, bounds, lateral deviation, path
 * registration and steering clamp settings. It passes these to
 * HeatMapRequests.ComputeFirstHeatmapBaseData and writes the plane, track and owner location
 * results into HeatMapData, resetting the heatmap distance.
 */
using Drasario.Ai.DOTS;
using Drasario.DOTS;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Ai.DOTS
{
    [BurstCompile]
    [UpdateAfter(typeof(AiOpponentsSystem))]
    [UpdateInGroup(typeof(AiInitializationSystemGroup))]
    public partial struct UpdateHeatmapSystem : ISystem
    {
        private EntityQuery _heatmapQuery;
        private BufferLookup<PathNode> _pathNodesFromEntityRO;
        private ComponentLookup<AiBound> _aiBoundFromEntityRO;
        private ComponentLookup<PathLateralDeviation> _lateralDeviationFromEntityRO;
        private ComponentLookup<IndexedPathRegistration> _indexedPathRegistrationFromEntityRO;
        private ComponentLookup<SteeringTargetClampSettings> _steeringTargetClampSettingsTypeRO;

        public void OnCreate(ref SystemState state)
        {
            // ActivateTag acts only as a filter: the job never reads it, but entities without it
            // are skipped.
            _heatmapQuery = state.GetEntityQuery(new[]
            {
                ComponentType.ReadOnly<ActivateTag>(),
                ComponentType.ReadWrite<HeatMapData>(),
                ComponentType.ReadOnly<HeatmapIdentity>()
            });
            // The system does not update while no entity matches the query.
            state.RequireForUpdate(_heatmapQuery);
            _pathNodesFromEntityRO = state.GetBufferLookup<PathNode>(true);
            _aiBoundFromEntityRO = state.GetComponentLookup<AiBound>(true);
            _lateralDeviationFromEntityRO = state.GetComponentLookup<PathLateralDeviation>(true);
            _indexedPathRegistrationFromEntityRO = state.GetComponentLookup<IndexedPathRegistration>(true);
            _steeringTargetClampSettingsTypeRO = state.GetComponentLookup<SteeringTargetClampSettings>(true);
        }

        public void OnDestroy(ref SystemState state)
        {
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Lookups must be refreshed each update before being handed to a job, or they would
            // refer to stale component storage.
            _pathNodesFromEntityRO.Update(ref state);
            _aiBoundFromEntityRO.Update(ref state);
            _lateralDeviationFromEntityRO.Update(ref state);
            _indexedPathRegistrationFromEntityRO.Update(ref state);
            _steeringTargetClampSettingsTypeRO.Update(ref state);
            // Scheduled against the explicit query so the ActivateTag filter applies. All lookups
            // are read-only, which lets heatmap entities run in parallel while each job writes
            // only its own HeatMapData.
            new UpdateHeatmapData{AiBoundFromEntityRO = _aiBoundFromEntityRO, PathNodesFromEntity = _pathNodesFromEntityRO, LateralDeviationFromEntityRO = _lateralDeviationFromEntityRO, IndexedPathRegistrationFromEntityRO = _indexedPathRegistrationFromEntityRO, SteeringTargetClampSettingsFromEntityRO = _steeringTargetClampSettingsTypeRO}.ScheduleParallel(_heatmapQuery);
        }

        [BurstCompile]
        private partial struct UpdateHeatmapData : IJobEntity
        {
            [ReadOnly] public ComponentLookup<AiBound> AiBoundFromEntityRO;
            [ReadOnly] public BufferLookup<PathNode> PathNodesFromEntity;
            [ReadOnly] public ComponentLookup<PathLateralDeviation> LateralDeviationFromEntityRO;
            [ReadOnly] public ComponentLookup<IndexedPathRegistration> IndexedPathRegistrationFromEntityRO;
            [ReadOnly] public ComponentLookup<SteeringTargetClampSettings> SteeringTargetClampSettingsFromEntityRO;

            [BurstCompile]
            public void Execute(ref HeatMapData heatMapData, in HeatmapIdentity heatmapIdentity)
            {
                var heatmapOwner = heatmapIdentity.owner;
                // The owner must have all five component types, because the lookups are indexed
                // directly with no existence check.
                var aiBound = AiBoundFromEntityRO[heatmapOwner.ownerEntity];
                var pathNodes = PathNodesFromEntity[heatmapOwner.ownerEntity];
                var lateralDeviation = LateralDeviationFromEntityRO[heatmapOwner.ownerEntity];
                var indexedPathRegistration = IndexedPathRegistrationFromEntityRO[heatmapOwner.ownerEntity];
                var steeringTargetClampSettings =
                    SteeringTargetClampSettingsFromEntityRO[heatmapOwner.ownerEntity];
                var heatmapSettingsBlob = heatmapIdentity.heatmapSettingsBlobReference;
                var currentHeatmapResolution = heatmapSettingsBlob.Value.heatmapResolution;
                // An owner with an empty path leaves this heatmap's data as it was after the
                // previous update.
                if (pathNodes.Length <= 0)
                    return;

                HeatMapRequests.ComputeFirstHeatmapBaseData(
                    in pathNodes,
                    in indexedPathRegistration,
                    in aiBound,
                    in lateralDeviation,
                    currentHeatmapResolution,
                    out var mapPlaneData,
                    out var mapTrackData,
                    out var heatMapOwnerLocationData,
                    isSteeringClampToRacingLimits: steeringTargetClampSettings.clampToRacingLimits);

                // The distance is reset to zero whenever the base data is recomputed.
                heatMapData.heatMapDistance = new HeatMapDistance { value = 0.0f };
                heatMapData.mapPlaneData = mapPlaneData;
                heatMapData.mapTrackData = mapTrackData;
                heatMapData.heatMapOwnerLocationData = heatMapOwnerLocationData;
            }
        }
    }
}

/*
 * Adds corridor-shaped bumps to AI attraction heatmaps, then empties the corridor buffers they
 * were read from. Each heatmap entity names an owner; the owner's AttractionCorridor entries are
 * converted from lateral offsets into heatmap cell indices and written as a peak at the corridor
 * centre that drops off linearly towards both edges. The system schedules the heatmap job first
 * and chains the clearing job on its handle, so every corridor is read before it is removed. The
 * system is excluded from automatic creation and runs only when both an active heatmap and an
 * active corridor holder exist.
 */
using Drasario.DOTS;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;

namespace Drasario.Ai.DOTS
{
    [UpdateInGroup(typeof(AiStrategicLayerSystemGroup))]
    [UpdateBefore(typeof(AiRoutePlanificationSystem))]
    [DisableAutoCreation]
    [BurstCompile]
    public partial struct AddAttractionLanesToHeatmapsSystem : ISystem
    {
        /// <summary>
        /// Processes one heatmap per entity. It reads the owner's corridors through a lookup
        /// because they live on a different entity from the heatmap.
        /// </summary>
        [BurstCompile]
        private struct AddAttractionLanesToHeatmapsJob : IJobChunk
        {
            [ReadOnly] public ComponentTypeHandle<HeatmapIdentity> HeatmapIdentityTypeRO;
            [ReadOnly] public ComponentTypeHandle<HeatMapData> HeatMapDataTypeRO;
            public BufferTypeHandle<AttractionMapElement> AttractionMapElementTypeRW;
            /// <summary>
            /// Indexed by the heatmap owner's entity, not by the entity in the chunk.
            /// </summary>
            [ReadOnly] public BufferLookup<AttractionCorridor> AttractionCorridorsFromEntityRO;

            public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
            {
                NativeArray<HeatmapIdentity> heatmapsIdentities = chunk.GetNativeArray(ref HeatmapIdentityTypeRO);
                NativeArray<HeatMapData> heatMapsData = chunk.GetNativeArray(ref HeatMapDataTypeRO);

                BufferAccessor<AttractionMapElement> attractionMapsAccessor = chunk.GetBufferAccessor(ref AttractionMapElementTypeRW);

                for (int i = 0, count = chunk.Count; i < count; i++)
                {
                    HeatmapIdentity heatmapIdentity = heatmapsIdentities[i];
                    HeatMapData heatMapData = heatMapsData[i];
                    var attractionElements = attractionMapsAccessor[i];

                    // Heatmaps with no attraction buffer are skipped rather than written.
                    if (!attractionElements.IsCreated)
                        continue;

                    MapTrackData trackData = heatMapData.mapTrackData;
                    HeatMapOwner owner = heatmapIdentity.owner;
                    var corridors = AttractionCorridorsFromEntityRO[owner.ownerEntity];
                    ref AiHeatmapSettingsBlob heatmapSettings = ref heatmapIdentity.heatmapSettingsBlobReference.Value;
                    byte resolution = heatmapSettings.heatmapResolution;
                    // Cells per unit of lateral distance. For example, a resolution of 20 on a
                    // track 10 wide gives 2 cells per unit.
                    float lateralDeviationToHeatmapIndex = resolution / trackData.width;
                    float attractionDecreaseRate = heatmapSettings.attractionMapSettings.attractionDecreaseRate;

                    for (int c = 0, corridorCount = corridors.Length; c < corridorCount; c++)
                    {
                        AttractionCorridor corridor = corridors[c];
                        float halfWidth = corridor.width * .5f;
                        int indexLeft = HeatMapHelpers.GetFlooredHeatmapIndexFromDistanceToOrigin(corridor.lateralDeviation - halfWidth, trackData.pathCenterIndex, lateralDeviationToHeatmapIndex, resolution);
                        int indexRight = HeatMapHelpers.GetCeiledHeatmapIndexFromDistanceToOrigin(corridor.lateralDeviation + halfWidth, trackData.pathCenterIndex, lateralDeviationToHeatmapIndex, resolution);
                        int indexCenter = HeatMapHelpers.GetHeatmapIndexFromDistanceToOrigin(corridor.lateralDeviation, trackData.pathCenterIndex, lateralDeviationToHeatmapIndex, resolution);
                        float coef = corridor.maxAttractionCoef;

                        // The left ramp is spread over the cells between the left edge and the
                        // cell next to the centre. If the left edge is that neighbouring cell, the
                        // divisor is 0, the slope stays 0 and that cell gets the full coefficient.
                        int divLeft = indexCenter - 1 - indexLeft;
                        float slopeDecreaseLeft = divLeft == 0 ? 0 : (attractionDecreaseRate / divLeft);

                        for (int leftIndex = indexLeft; leftIndex < indexCenter; leftIndex++)
                        {
                            // Worked example with indexLeft 8, indexCenter 10 and rate r: divLeft
                            // is 1, so cell 9 gets coef − r and cell 8 gets coef − 2r.
                            ushort value = HeatMapHelpers.ComputeHeatmapValueFromRatio(coef - slopeDecreaseLeft * (indexCenter - leftIndex));
                            // A cell is only ever raised. Overlapping corridors therefore keep the
                            // strongest value, whatever order they are processed in.
                            if (attractionElements[leftIndex].value < value)
                                attractionElements[leftIndex] = new AttractionMapElement(value);
                        }

                        // Mirrors the left side. With indexCenter 10 and indexRight 12, divRight
                        // is 1, so cell 11 gets coef − r and cell 12 gets coef − 2r.
                        int divRight = indexRight - indexCenter - 1;
                        float slopeDecreaseRight = divRight == 0 ? 0 : (attractionDecreaseRate / divRight);

                        for (int rightIndex = indexCenter + 1; rightIndex <= indexRight; rightIndex++)
                        {
                            ushort value = HeatMapHelpers.ComputeHeatmapValueFromRatio(coef - slopeDecreaseRight * (rightIndex - indexCenter));
                            if (attractionElements[rightIndex].value < value)
                                attractionElements[rightIndex] = new AttractionMapElement(value);
                        }

                        ushort valueCenter = HeatMapHelpers.ComputeHeatmapValueFromRatio(coef);
                        // The centre write is skipped when the centre index lies past the end of
                        // the buffer.
                        if (attractionElements.Length > indexCenter)
                        {
                            if (attractionElements[indexCenter].value < valueCenter)
                                attractionElements[indexCenter] = new AttractionMapElement(valueCenter);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Empties every corridor buffer in the chunk.
        /// </summary>
        [BurstCompile]
        private struct ClearAttractionLanesJob : IJobChunk
        {
            public BufferTypeHandle<AttractionCorridor> AttractionCorridorTypeRW;

            public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
            {
                var attractionCorridorsAccessor = chunk.GetBufferAccessor(ref AttractionCorridorTypeRW);

                for (int i = 0, count = chunk.Count; i < count; i++)
                {
                    attractionCorridorsAccessor[i].Clear();
                }
            }
        }

        private EntityQuery _heatmapEntityQuery;
        private EntityQuery _aiEntityQuery;
        private ComponentTypeHandle<HeatmapIdentity> _heatmapIdentityTypeRO;
        private ComponentTypeHandle<HeatMapData> _heatMapDataTypeRO;
        private BufferLookup<AttractionCorridor> _attractionCorridorsFromEntityRO;
        private BufferTypeHandle<AttractionMapElement> _attractionMapElementTypeRW;
        private BufferTypeHandle<AttractionCorridor> _attractionCorridorTypeRW;

        public void OnCreate(ref SystemState state)
        {
            // This query selects the heatmaps the first job iterates. The attraction buffer is
            // fetched through its own handle and is not part of the filter.
            _heatmapEntityQuery = state.GetEntityQuery(ComponentType.ReadOnly<HeatmapIdentity>(), ComponentType.ReadOnly<HeatMapData>(), ComponentType.ReadOnly<ActivateTag>());
            state.RequireForUpdate(_heatmapEntityQuery);
            // This query selects the corridor holders that get cleared.
            _aiEntityQuery = state.GetEntityQuery(ComponentType.ReadWrite<AttractionCorridor>(), ComponentType.ReadOnly<ActivateTag>());
            // With both requirements in place, OnUpdate is skipped unless both queries match at
            // least one entity.
            state.RequireForUpdate(_aiEntityQuery);

            _heatmapIdentityTypeRO = state.GetComponentTypeHandle<HeatmapIdentity>(true);
            _heatMapDataTypeRO = state.GetComponentTypeHandle<HeatMapData>(true);
            _attractionCorridorsFromEntityRO = state.GetBufferLookup<AttractionCorridor>(true);
            // This handle is writable because the job raises heatmap cells in place.
            _attractionMapElementTypeRW = state.GetBufferTypeHandle<AttractionMapElement>(false);
            _attractionCorridorTypeRW = state.GetBufferTypeHandle<AttractionCorridor>(false);
        }

        public void OnDestroy(ref SystemState state)
        {
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Cached handles and lookups must be refreshed every update before they are passed to
            // a job.
            _heatmapIdentityTypeRO.Update(ref state);
            _heatMapDataTypeRO.Update(ref state);
            _attractionCorridorsFromEntityRO.Update(ref state);
            _attractionMapElementTypeRW.Update(ref state);

            AddAttractionLanesToHeatmapsJob job = new()
            {
                HeatmapIdentityTypeRO = _heatmapIdentityTypeRO,
                HeatMapDataTypeRO = _heatMapDataTypeRO,
                AttractionMapElementTypeRW = _attractionMapElementTypeRW,
                AttractionCorridorsFromEntityRO = _attractionCorridorsFromEntityRO,
            };

            // Runs across heatmap chunks in parallel. Each chunk writes only its own heatmaps'
            // buffers, and all chunks only read the corridors.
            state.Dependency = job.ScheduleParallel(_heatmapEntityQuery, state.Dependency);

            _attractionCorridorTypeRW.Update(ref state);

            var clearJob = new ClearAttractionLanesJob()
            {
                AttractionCorridorTypeRW = _attractionCorridorTypeRW
            };

            // Chained on the heatmap job's handle, so corridors are cleared only after every
            // heatmap has read them. Each update consumes the corridors gathered since the
            // previous one.
            state.Dependency = clearJob.ScheduleParallel(_aiEntityQuery, state.Dependency);
        }
    }
}

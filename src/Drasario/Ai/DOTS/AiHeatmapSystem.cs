/*
 * Rebuilds the attraction and repulsion maps of every activated heatmap entity each frame, in the
 * AI strategic layer and ahead of AiRoutePlanificationSystem. A first parallel job resets each
 * attraction map and lays down the track path attraction. It then adds the elements registered for
 * this frame, clearing them afterwards, and the positive non-repulsion influencers. A second job
 * resets the repulsion map, turns the opponent data owned by the heatmap's owner into opponent
 * repulsion entries placed around the owner's lateral cell, then adds the repulsion influencers.
 * The second job runs after the first, and only when the AiManagementTag singleton and its
 * owner-index buffer exist; the opponent chunks it reads are gathered asynchronously and freed
 * once it has finished.
 */
using Drasario.DOTS;
using Unity.Assertions;
using Unity.Collections;
using Unity.Entities;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Jobs;
using Unity.Transforms;
using UnityEngine;

namespace Drasario.Ai.DOTS
{
    [UpdateInGroup(typeof(AiStrategicLayerSystemGroup))]
    [UpdateBefore(typeof(AiRoutePlanificationSystem))]
    [BurstCompile]
    public partial struct AiHeatmapSystem : ISystem
    {
        /// <summary>
        /// Heatmap entities driven by both jobs; each needs every buffer and component listed in
        /// OnCreate, and only entities carrying ActivateTag are processed.
        /// </summary>
        EntityQuery m_HeatmapQuery;
        /// <summary>
        /// Opponent-data entities, one per owner and target pair; the repulsion job walks their
        /// chunks by hand instead of iterating them as job entities.
        /// </summary>
        EntityQuery m_OpponentQuery;
        /// <summary>
        /// Every handle and lookup below is created read-only in OnCreate and must be refreshed
        /// with Update in OnUpdate before it is copied into a job, otherwise it refers to stale
        /// type data.
        /// </summary>
        BufferLookup<AiBehaviourIdToMainEntity> m_AiBehaviourIdToMainEntityFromEntityTypeRO;

        BufferLookup<OpponentDataOwnerIndexToId> m_OpponentDataOwnerIndexToIdFromEntityTypeRO;
        /// <summary>
        /// Owner ids are stored as a shared component, so chunks are grouped by owner and a single
        /// shared-component index identifies the owner of a whole chunk.
        /// </summary>
        SharedComponentTypeHandle<AiOpponentDataOwnerId> m_OwnerIdTypeRO;
        ComponentTypeHandle<AiOpponentDataTargetId> m_TargetIdTypeRO;
        ComponentTypeHandle<AiOpponentData> m_OpponentDataTypeRO;
        ComponentTypeHandle<AiOpponentRacingLineData> m_OpponentRacingLineDataTypeRO;
        ComponentTypeHandle<AiOpponentAvoidanceData> m_OpponentAvoidanceDataTypeRO;
        ComponentTypeHandle<AiOpponentAvoidanceRacingLineData> m_OpponentAvoidanceRacingLineDataTypeRO;
        ComponentLookup<AiBound> m_AiBoundFromEntityRO;
        ComponentLookup<AiLocalToWorld> m_AiLocalToWorldFromEntityRO;
        ComponentLookup<PathLateralDeviation> m_LateralDeviationFromEntityRO;
        ComponentLookup<AiMotion> m_AiMotionFromEntityRO;
        ComponentLookup<SteeringTargetData> m_SteeringTargetDataFromEntityRO;
        ComponentLookup<AvoidOpponents> m_AvoidOpponentsFromEntityRO;

        public void OnCreate(ref SystemState state)
        {
            m_HeatmapQuery = state.GetEntityQuery(
                    new ComponentType[]
                    {
                        ComponentType.ReadOnly<ActivateTag>(),
                        ComponentType.ReadWrite<AttractionMapElement>(),
                        ComponentType.ReadWrite<OpponentRepulsionData>(),
                        ComponentType.ReadWrite<RepulsionMapElement>(),
                        ComponentType.ReadWrite<HeatmapElementRegistered>(),
                        ComponentType.ReadWrite<HeatmapInfluencerRegistered>(),
                        ComponentType.ReadOnly<HeatMapData>(),
                        ComponentType.ReadOnly<HeatmapIdentity>(),
                    }
                );
            // With no activated heatmap entity, OnUpdate is skipped entirely, so neither kind of
            // map is rebuilt.
            state.RequireForUpdate(m_HeatmapQuery);

            m_OpponentQuery = state.GetEntityQuery(
                    new ComponentType[]
                    {
                        ComponentType.ReadOnly<ActivateTag>(),
                        ComponentType.ReadOnly<AiOpponentDataOwnerId>(),
                        ComponentType.ReadOnly<AiOpponentDataTargetId>(),
                        ComponentType.ReadOnly<AiOpponentData>(),
                        ComponentType.ReadOnly<AiOpponentRacingLineData>(),
                        ComponentType.ReadOnly<AiOpponentAvoidanceData>(),
                        ComponentType.ReadOnly<AiOpponentAvoidanceRacingLineData>(),
                    }
                );

            // The true argument marks each lookup and handle read-only, which lets the parallel
            // jobs read them from many threads at once.
            m_AiBehaviourIdToMainEntityFromEntityTypeRO = state.GetBufferLookup<AiBehaviourIdToMainEntity>(true);
            m_OpponentDataOwnerIndexToIdFromEntityTypeRO = state.GetBufferLookup<OpponentDataOwnerIndexToId>(true);
            m_OwnerIdTypeRO = state.GetSharedComponentTypeHandle<AiOpponentDataOwnerId>();
            m_TargetIdTypeRO = state.GetComponentTypeHandle<AiOpponentDataTargetId>(true);
            m_OpponentDataTypeRO = state.GetComponentTypeHandle<AiOpponentData>(true);
            m_OpponentRacingLineDataTypeRO = state.GetComponentTypeHandle<AiOpponentRacingLineData>(true);
            m_OpponentAvoidanceDataTypeRO = state.GetComponentTypeHandle<AiOpponentAvoidanceData>(true);
            m_OpponentAvoidanceRacingLineDataTypeRO = state.GetComponentTypeHandle<AiOpponentAvoidanceRacingLineData>(true);
            m_AiBoundFromEntityRO = state.GetComponentLookup<AiBound>(true);
            m_AiLocalToWorldFromEntityRO = state.GetComponentLookup<AiLocalToWorld>(true);
            m_LateralDeviationFromEntityRO = state.GetComponentLookup<PathLateralDeviation>(true);
            m_AiMotionFromEntityRO = state.GetComponentLookup<AiMotion>(true);
            m_SteeringTargetDataFromEntityRO = state.GetComponentLookup<SteeringTargetData>(true);
            m_AvoidOpponentsFromEntityRO = state.GetComponentLookup<AvoidOpponents>(true);
        }

        public void OnDestroy(ref SystemState state)
        {
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Only this lookup is refreshed before the attraction job is scheduled, because it is
            // the only one that job carries.
            m_LateralDeviationFromEntityRO.Update(ref state);

            // Attractions are rebuilt before the singleton check, so they are updated even on
            // frames where repulsions are not.
            state.Dependency = new AddAttractionsToHeatmapJob
            {
                LateralDeviationFromEntityRO = m_LateralDeviationFromEntityRO,
            }.ScheduleParallel(m_HeatmapQuery, state.Dependency);

            // Without the AI management singleton there is no owner-id or main-entity mapping, so
            // the repulsion job is not scheduled and repulsion maps keep their previous frame's
            // contents.
            if (!SystemAPI.TryGetSingletonEntity<AiManagementTag>(out var aiManagementEntity))
                return;

            m_OpponentDataOwnerIndexToIdFromEntityTypeRO.Update(ref state);
            // The management entity must own this buffer, since the lookup indexer is used
            // directly here rather than a TryGet.
            var opponentDataOwnerIndexToIdBuffer = m_OpponentDataOwnerIndexToIdFromEntityTypeRO[aiManagementEntity];
            if (!opponentDataOwnerIndexToIdBuffer.IsCreated)
                return;

            m_OwnerIdTypeRO.Update(ref state);
            m_TargetIdTypeRO.Update(ref state);
            m_OpponentDataTypeRO.Update(ref state);
            m_OpponentRacingLineDataTypeRO.Update(ref state);
            m_OpponentAvoidanceDataTypeRO.Update(ref state);
            m_OpponentAvoidanceRacingLineDataTypeRO.Update(ref state);

            m_AiBehaviourIdToMainEntityFromEntityTypeRO.Update(ref state);

            m_AiLocalToWorldFromEntityRO.Update(ref state);
            m_AiMotionFromEntityRO.Update(ref state);
            m_SteeringTargetDataFromEntityRO.Update(ref state);
            m_AvoidOpponentsFromEntityRO.Update(ref state);
            m_AiBoundFromEntityRO.Update(ref state);

            // The chunk list is filled by a job, so its handle is merged into the dependency;
            // without that merge the repulsion job could read the list before it is filled.
            var opponentChunks = m_OpponentQuery.ToArchetypeChunkListAsync(Allocator.TempJob, state.Dependency, out var outJobHandle);
            state.Dependency = JobHandle.CombineDependencies(state.Dependency, outJobHandle);

            // Scheduling on state.Dependency, which already contains the attraction job, makes the
            // two jobs run one after the other over the same heatmap entities.
            state.Dependency = new AddRepulsionsToHeatmapJob
            {
                AiLocalToWorldFromEntityRO = m_AiLocalToWorldFromEntityRO,
                AiBehaviourIdToMainEntityFromEntityTypeRO = m_AiBehaviourIdToMainEntityFromEntityTypeRO,
                AiBoundFromEntityRO = m_AiBoundFromEntityRO,
                AiMotionFromEntityRO = m_AiMotionFromEntityRO,
                AvoidOpponentsFromEntityRO = m_AvoidOpponentsFromEntityRO,
                AiManagementEntity = aiManagementEntity,
                OpponentAvoidanceDataTypeRO = m_OpponentAvoidanceDataTypeRO,
                OpponentAvoidanceRacingLineDataTypeRO = m_OpponentAvoidanceRacingLineDataTypeRO,
                OpponentChunks = opponentChunks,
                OpponentDataOwnerIndexToIdFromEntityTypeRO = m_OpponentDataOwnerIndexToIdFromEntityTypeRO,
                OpponentDataTypeRO = m_OpponentDataTypeRO,
                OpponentRacingLineDataTypeRO = m_OpponentRacingLineDataTypeRO,
                OwnerIdTypeRO = m_OwnerIdTypeRO,
                SteeringTargetDataFromEntityRO = m_SteeringTargetDataFromEntityRO,
                LateralDeviationFromEntityRO = m_LateralDeviationFromEntityRO,
                TargetIdTypeRO = m_TargetIdTypeRO,
            }.ScheduleParallel(m_HeatmapQuery, state.Dependency);

            // The list is freed only once the repulsion job, which reads it, has completed.
            opponentChunks.Dispose(state.Dependency);
        }

        [BurstCompile]
        private partial struct AddAttractionsToHeatmapJob : IJobEntity
        {
            /// <summary>
            /// This lookup is carried by the job but not read in Execute.
            /// </summary>
            [ReadOnly] public ComponentLookup<PathLateralDeviation> LateralDeviationFromEntityRO;

            [BurstCompile]
            public void Execute(
                ref DynamicBuffer<AttractionMapElement> attractionMapElements,
                ref DynamicBuffer<HeatmapElementRegistered> elementsRegistered,
                in DynamicBuffer<HeatmapInfluencerRegistered> influencersRegistered,
                in HeatmapIdentity heatmapIdentity,
                in HeatMapData heatMapData)
            {
                // The settings blob supplies the map resolution, which is the number of cells
                // reset and filled, together with the attraction and repulsion settings.
                var aiHeatmapSettingsBlobReference = heatmapIdentity.heatmapSettingsBlobReference;
                ref var aiHeatmapSettingsBlob = ref aiHeatmapSettingsBlobReference.Value;
                var mapResolution = aiHeatmapSettingsBlob.heatmapResolution;

                // The map is cleared at the start of each frame so that the contributions added
                // below accumulate from zero.
                HeatMapRequests.ResetAttractionMaps(ref attractionMapElements, mapResolution);

                // The path attraction from the track data is the base layer; registered elements
                // and influencers are added on top of it.
                HeatMapRequests.AddPathAttractionToHeatmap(ref attractionMapElements, in aiHeatmapSettingsBlob.attractionMapSettings, in heatMapData.mapTrackData, mapResolution);

                var elementsRegisteredLength = elementsRegistered.Length;
                for (int i = 0; i < elementsRegisteredLength; i++)
                {
                    var heatmapElementRegistered = elementsRegistered[i];
                    // Elements with no positive maximum influence would add nothing, so they are
                    // skipped.
                    if (heatmapElementRegistered.MaxInfluence <= 0)
                        continue;

                    // A null influence-function pointer cannot be invoked, so the element is
                    // skipped instead of being passed to FillHeatmap.
                    if (heatmapElementRegistered.influenceFunction.Value == System.IntPtr.Zero)
                        continue;

                    HeatmapInfluenceHelper.FillHeatmap(ref attractionMapElements, in aiHeatmapSettingsBlob, in heatMapData, heatmapElementRegistered);
                }
                // Registered elements are consumed here: anything registered is applied for one
                // frame only and must be registered again to keep affecting the map.
                elementsRegistered.Clear();

                var influencersRegisteredRO = influencersRegistered;
                var influencerRegisteredLength = influencersRegisteredRO.Length;
                // Influencers share one buffer between both jobs; this loop takes the attraction
                // ones, the repulsion job takes the others, and the buffer is not cleared, so
                // entries persist across frames.
                for (int i = 0; i < influencerRegisteredLength; i++)
                {
                    var influencerRegistered = influencersRegisteredRO[i];
                    if (influencerRegistered.IsRepulsion)
                        continue;

                    // Only a strictly positive influence is applied; zero and negative values are
                    // skipped.
                    if (!(influencerRegistered.Influence > 0))
                        continue;

                    HeatmapInfluenceHelper.FillHeatmap(ref attractionMapElements, in aiHeatmapSettingsBlob, in heatMapData, influencerRegistered);
                }
            }
        }

        [BurstCompile]
        private partial struct AddRepulsionsToHeatmapJob : IJobEntity
        {
            /// <summary>
            /// Entity that holds the behaviour-id-to-main-entity and owner-index-to-id buffers read
            /// at the start of Execute.
            /// </summary>
            public Entity AiManagementEntity;
            [ReadOnly] public BufferLookup<AiBehaviourIdToMainEntity> AiBehaviourIdToMainEntityFromEntityTypeRO;
            [ReadOnly] public BufferLookup<OpponentDataOwnerIndexToId> OpponentDataOwnerIndexToIdFromEntityTypeRO;
            /// <summary>
            /// Filled asynchronously in OnUpdate; every heatmap execution reads the whole list, so
            /// all heatmaps see the same set of opponent chunks.
            /// </summary>
            [ReadOnly] public NativeList<ArchetypeChunk> OpponentChunks;
            [ReadOnly] public SharedComponentTypeHandle<AiOpponentDataOwnerId> OwnerIdTypeRO;
            [ReadOnly] public ComponentTypeHandle<AiOpponentDataTargetId> TargetIdTypeRO;
            [ReadOnly] public ComponentTypeHandle<AiOpponentData> OpponentDataTypeRO;
            [ReadOnly] public ComponentTypeHandle<AiOpponentRacingLineData> OpponentRacingLineDataTypeRO;
            [ReadOnly] public ComponentTypeHandle<AiOpponentAvoidanceData> OpponentAvoidanceDataTypeRO;
            [ReadOnly] public ComponentTypeHandle<AiOpponentAvoidanceRacingLineData> OpponentAvoidanceRacingLineDataTypeRO;
            [ReadOnly] public ComponentLookup<AiBound> AiBoundFromEntityRO;
            [ReadOnly] public ComponentLookup<AiMotion> AiMotionFromEntityRO;
            [ReadOnly] public ComponentLookup<AiLocalToWorld> AiLocalToWorldFromEntityRO;
            [ReadOnly] public ComponentLookup<AvoidOpponents> AvoidOpponentsFromEntityRO;
            [ReadOnly] public ComponentLookup<SteeringTargetData> SteeringTargetDataFromEntityRO;
            [ReadOnly] public ComponentLookup<PathLateralDeviation> LateralDeviationFromEntityRO;

            [BurstCompile]
            public void Execute(
                ref DynamicBuffer<RepulsionMapElement> repulsionMapElements,
                ref DynamicBuffer<OpponentRepulsionData> opponentRepulsionData,
                in DynamicBuffer<HeatmapInfluencerRegistered> heatmapInfluencerRegistereds,
                in HeatmapIdentity heatmapIdentity,
                in HeatMapData heatMapData)
            {
                // Both mapping buffers come from the management entity and are only read, which is
                // what lets heatmaps run in parallel.
                var aiBehaviourToMainEntity = AiBehaviourIdToMainEntityFromEntityTypeRO[AiManagementEntity];
                var aiOpponentDataOwnersId = OpponentDataOwnerIndexToIdFromEntityTypeRO[AiManagementEntity];
                var heatmapOwner = heatmapIdentity.owner;
                var heatmapIndex = heatmapIdentity.index;
                // The heatmap owner's entity must have SteeringTargetData, AvoidOpponents and
                // PathLateralDeviation, since all three are read with the plain indexer.
                var targetRO = SteeringTargetDataFromEntityRO[heatmapOwner.ownerEntity];

                var aiHeatmapSettingsBlobReference = heatmapIdentity.heatmapSettingsBlobReference;
                ref var aiHeatmapSettingsBlob = ref aiHeatmapSettingsBlobReference.Value;
                var mapResolution = aiHeatmapSettingsBlob.heatmapResolution;

                // Repulsion maps are reset even when opponent avoidance is off, so the map then
                // holds only repulsion influencers.
                HeatMapRequests.ResetRepulsionMaps(ref repulsionMapElements, mapResolution);

                // Opponent repulsion entries are rebuilt from scratch every frame; with avoidance
                // disabled the buffer stays empty.
                opponentRepulsionData.Clear();
                if (AvoidOpponentsFromEntityRO[heatmapOwner.ownerEntity].enabled)
                {
                    // Bundles this heatmap's geometry once, for reuse by every opponent repulsion
                    // computed below.
                    MapParameters mapParameters = new MapParameters
                    {
                        heatMapDistance = heatMapData.heatMapDistance,
                        heatMapIndex = heatmapIndex,
                        mapPlaneData = heatMapData.mapPlaneData,
                        mapResolution = mapResolution,
                        mapTrackData = heatMapData.mapTrackData,
                    };

                    // The early-outs in OnUpdate return before this job is scheduled, and this
                    // check adds one more guard before the list is walked.
                    if (OpponentChunks.IsCreated)
                    {
                        var opponentChunksLength = OpponentChunks.Length;
                        for (int i = 0; i < opponentChunksLength; i++)
                        {
                            var chunk = OpponentChunks[i];
                            // The chunk's shared-component index is translated through the
                            // management entity's owner index-to-id buffer into the actual owner
                            // id.
                            var ownerIdChunkSharedIdx = chunk.GetSharedComponentIndex(OwnerIdTypeRO);
                            var ownerId = AiManagerHelpers.GetAiOpponentDataOwnerId(in aiOpponentDataOwnersId, ownerIdChunkSharedIdx);

                            // Chunks whose owner cannot be resolved are logged and skipped, and do
                            // not stop the other chunks from being processed.
                            if (ownerId.Equals(AiOpponentDataOwnerId.NULL))
                            {
                                Debug.LogError($"ownerId {ownerId.value.value} is equals to NULL for chunk shared id: {ownerIdChunkSharedIdx}.");
                                continue;
                            }

                            // Only use the opponent data owned by the heatmap's owner
                            if (ownerId.value.Equals(heatmapOwner.aiBehaviourId))
                            {
                                // The owner's main entity is needed for its motion; when it cannot
                                // be found the whole chunk is skipped after logging.
                                if (!AiManagerHelpers.TryGetAiMainEntity(in aiBehaviourToMainEntity, in ownerId.value, out var aiMainEntity))
                                {
                                    Debug.LogError($"TryGetAiMainEntity returned false with owner id {ownerId.value.value}");
                                }
                                else
                                {
                                    // These arrays are aligned by entity index within the chunk,
                                    // so index j refers to the same opponent-data entity in all of
                                    // them.
                                    var targetIdCA = chunk.GetNativeArray(ref TargetIdTypeRO);
                                    var opponentDataCA = chunk.GetNativeArray(ref OpponentDataTypeRO);
                                    var opponentRacingLineDataCA = chunk.GetNativeArray(ref OpponentRacingLineDataTypeRO);
                                    var opponentAvoidanceDataCA = chunk.GetNativeArray(ref OpponentAvoidanceDataTypeRO);
                                    var opponentAvoidanceRacingLineDataCA = chunk.GetNativeArray(ref OpponentAvoidanceRacingLineDataTypeRO);

                                    // Only the owner's longitudinal velocity is used, passed with
                                    // each opponent below.
                                    var ownerMotion = AiMotionFromEntityRO[aiMainEntity];
                                    
                                    for (int j = 0; j < targetIdCA.Length; j++)
                                    {
                                        // The target id names the opponent; the owner itself and
                                        // targets with no main entity are skipped without logging.
                                        var opponentBehaviourId = targetIdCA[j].value;
                                        if(!opponentBehaviourId.Equals(heatmapOwner.aiBehaviourId) &&
                                                AiManagerHelpers.TryGetAiMainEntity(in aiBehaviourToMainEntity, in opponentBehaviourId, out var opponentEntity))
                                        {
                                            // The opponent's main entity must have AiLocalToWorld,
                                            // AiMotion and AiBound, since all three are read with
                                            // the plain indexer.
                                            var opponentLocalToWorld = AiLocalToWorldFromEntityRO[opponentEntity];
                                            var opponentMotion = AiMotionFromEntityRO[opponentEntity];
                                            var opponentBound = AiBoundFromEntityRO[opponentEntity];
                                            var opponentData = opponentDataCA[j];
                                            var opponentRacingLineData = opponentRacingLineDataCA[j];
                                            // Its isOpponentOnSide flag decides, together with
                                            // routeObstaclesAreLateralOpponentsOnly, whether this
                                            // opponent yields a repulsion: with the setting off,
                                            // every resolved opponent counts, and with it on only
                                            // opponents flagged on the side do.
                                            var opponentAvoidanceData = opponentAvoidanceDataCA[j];
                                            // On bypass à false pour engendrer les répulsions dans toutes les heatmaps de tous les opponents.
                                            if (!aiHeatmapSettingsBlob.routeObstaclesAreLateralOpponentsOnly || opponentAvoidanceData.isOpponentOnSide)
                                            {
                                                // Read only for opponents that pass the filter,
                                                // since it is needed only to build their parameters.
                                                var opponentAvoidanceRacingLineData = opponentAvoidanceRacingLineDataCA[j];

                                                // Combines the owner's speed and steering target
                                                // distance with the opponent's transform, motion,
                                                // bounds and per-pair opponent data.
                                                AiOpponentMapParameters aiOpponentMapParameters = new AiOpponentMapParameters
                                                {
                                                    ownerLongitudinalVelocity = ownerMotion.longitudinalVelocity,
                                                    ownerSteeringTargetDistance = targetRO.distance,
                                                    opponentBehaviourId = opponentBehaviourId,
                                                    opponentLocalToWorld = opponentLocalToWorld,
                                                    opponentLinearVelocity = opponentMotion.linearVelocity,
                                                    opponentLinearAcceleration = opponentMotion.linearAcceleration,
                                                    opponentAngularVelocity = opponentMotion.angularVelocity,
                                                    opponentAngularAcceleration = opponentMotion.angularAcceleration,
                                                    opponentBound = opponentBound,
                                                    opponentData = opponentData,
                                                    opponentRacingLineData = opponentRacingLineData,
                                                    opponentAvoidanceData = opponentAvoidanceData,
                                                    opponentAvoidanceRacingLineData = opponentAvoidanceRacingLineData,
                                                };

                                                // The extrapolation matrix is computed first because
                                                // ComputeHeatmapOpponentRepulsionData takes it as an
                                                // input, together with the heatmap distance and the
                                                // repulsion settings.
                                                ExtrapolationMatrixData opponentExtrapolationMatrixData = HeatMapRequests.ComputeExtrapolationMatrix(in mapParameters.heatMapDistance.value, in aiOpponentMapParameters, in aiHeatmapSettingsBlob.repulsionMapSettings);

                                                OpponentRepulsionData opponentRepulsion = HeatMapRequests.ComputeHeatmapOpponentRepulsionData(in mapParameters, in aiOpponentMapParameters, in aiHeatmapSettingsBlob.repulsionMapSettings, in opponentExtrapolationMatrixData);

                                                // One entry is appended for each opponent that
                                                // passes every check above; the entries are only
                                                // stamped into the map after all chunks have been
                                                // read.
                                                opponentRepulsionData.Add(opponentRepulsion);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Cells per metre: with a resolution of 64 across a track
                    // width of 16, this gives 4, and it is passed as the scale that turns the
                    // owner's lateral deviation into a cell index.
                    var cellsPerMeter = mapResolution / heatMapData.mapTrackData.width;
                    // Converts the owner's lateral deviation, measured from the track's path
                    // centre index, into the cell index of the owner's lateral position;
                    // FillRepulsionMapWithOpponentRepulsion receives this index together with the
                    // opponent entries.
                    var heatmapIndexFromLateralDeviation = HeatMapHelpers.GetHeatmapIndexFromDistanceToOrigin(LateralDeviationFromEntityRO[heatmapOwner.ownerEntity].value, heatMapData.mapTrackData.pathCenterIndex, cellsPerMeter, mapResolution);

                    // GetHeatmapIndexFromDistanceToOrigin gives the cell index as a byte, so it
                    // relies on the map resolution never exceeding 256 cells.
                    HeatMapRequests.FillRepulsionMapWithOpponentRepulsion(ref repulsionMapElements, in opponentRepulsionData, mapResolution, heatmapIndexFromLateralDeviation);
                }

                // Repulsion influencers are applied whether or not opponent avoidance is enabled,
                // because this loop sits outside that check.
                var influencerRepulsionsRegisteredRO = heatmapInfluencerRegistereds;
                var influencerRepulsionsRegisteredLength = influencerRepulsionsRegisteredRO.Length;
                for (int i = 0; i < influencerRepulsionsRegisteredLength; i++)
                {
                    var influencerRepulsionRegistered = influencerRepulsionsRegisteredRO[i];
                    // Only repulsion influencers are handled here; the others were applied to the
                    // attraction map by the first job.
                    if (!influencerRepulsionRegistered.IsRepulsion)
                        continue;

                    // Unlike the attraction loop, no influence check precedes this call; half the
                    // registered width is passed, so a width of 4 gives 2.
                    HeatmapInfluenceHelper.FillHeatmap(ref repulsionMapElements, in aiHeatmapSettingsBlob, in heatMapData, influencerRepulsionRegistered.Influence, influencerRepulsionRegistered.lateralDeviation, influencerRepulsionRegistered.width / 2f);
                }
            }
        }
    }
}

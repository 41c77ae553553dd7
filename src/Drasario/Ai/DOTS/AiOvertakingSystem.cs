/*
 * Computes overtaking data each frame for AI owners from opponent-data entities that are grouped
 * in chunks by a shared owner id. OnStartRunning fetches two maps from the AI manager: one from
 * shared-component index to owner id, one from behaviour id to main entity. For each chunk, the
 * job uses those maps to resolve the owner. It then filters candidate opponents and computes route
 * ranges on the owner's first heatmap entity, copying them to the owner. From those ranges it
 * derives corridors and targets, writes back progression data, and registers a heatmap element
 * while a corridor is in use. The group runs inside the strategic layer group, after the FSM
 * system and before route planification.
 */
using AOT;
using Drasario.DOTS;
using Drasario.GCU3.Ai;
using Drasario.GCU3.Ai.DOTS;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Physics;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Unity.Jobs;

namespace Drasario.Ai.DOTS
{
    [UpdateInGroup(typeof(AiStrategicLayerSystemGroup))]
    [UpdateAfter(typeof(AiFsmSystem))]
    [UpdateBefore(typeof(AiRoutePlanificationSystem))]    
    public partial class AiOvertakingSystemGroup : ComponentSystemGroup
    {
    }

    [UpdateInGroup(typeof(AiOvertakingSystemGroup))]
    [BurstCompile]
    public partial struct AiOvertakingSystem : ISystem, ISystemStartStop
    {
        /// <summary>
        /// Built in OnCreate; it gates the update through RequireForUpdate and also supplies the
        /// chunks the job iterates.
        /// </summary>
        EntityQuery _opponentsQuery;
        /// <summary>
        /// Turns a chunk's shared-component index back into the owner id value; it is filled by the
        /// AI manager and only read by the job.
        /// </summary>
        NativeParallelHashMap<int, AiOpponentDataOwnerId> _indexToOpponentDataOwnerId;
        /// <summary>
        /// Resolves an owner's behaviour id to the main entity that holds its overtaking buffers,
        /// settings and motion components.
        /// </summary>
        NativeParallelHashMap<AiBehaviourId, Entity> _aiBehaviourIdToEntity;
        
        /// <summary>
        /// The shared handle yields one owner index per chunk, while the two component handles
        /// yield per-entity arrays in the same order.
        /// </summary>
        SharedComponentTypeHandle<AiOpponentDataOwnerId> _aiOpponentDataOwnerIdTypeRO;
        ComponentTypeHandle<AiOpponentDataTargetId> _aiOpponentDataTargetIdTypeRO;
        ComponentTypeHandle<AiOpponentAvoidanceData> _aiOpponentAvoidanceDataTypeRO;

        /// <summary>
        /// Read-write buffer lookups on the owner entity that receive the per-frame results:
        /// candidates, route ranges, corridors and targets.
        /// </summary>
        BufferLookup<OvertakingCandidateData> _overtakingCandidatesBufferFromEntityRW;
        BufferLookup<OvertakingRouteRange> _overtakingRouteRangeBufferFromEntityRW;
        BufferLookup<OvertakingRouteCorridor> _overtakingRouteCorridorBufferFromEntityRW;
        BufferLookup<OvertakingCandidateData> _overtakingCandidateDataBufferFromEntityRW;
        BufferLookup<OvertakingTargetData> _overtakingTargetDataBufferFromEntityRW;

        /// <summary>
        /// Registration buffer on the owner's first heatmap entity, appended to by the job when a
        /// corridor is in use.
        /// </summary>
        BufferLookup<HeatmapElementRegistered> _heatmapElementsBufferFromEntityRW;
        /// <summary>
        /// Read, passed by reference to the target computation, and then written back to the owner.
        /// </summary>
        ComponentLookup<OvertakingProgressionData> _overtakingProgressionDataFromEntityRW;
        /// <summary>
        /// Names the owner's first heatmap entity, from which identity, attraction and repulsion
        /// maps, track data and route ranges are taken.
        /// </summary>
        ComponentLookup<AiBehaviourHeatmapEntities> _aiBehaviourHeatmapEntitiesFromEntityRO;
        ComponentLookup<AiBound> _aiBoundFromEntityRO;
        ComponentLookup<AiMotion> _aiMotionFromEntityRO;
        ComponentLookup<PathLateralDeviation> _pathLateralDeviationFromEntityRO;
        ComponentLookup<SafetyDistance> _safetyDistanceFromEntityRO;
        ComponentLookup<AiRacingLineContainer> _aiRacingLineContainerFromEntityRO;
        ComponentLookup<AiRacingLineRegistration> _aiRacingLineRegistrationFromEntityRO;
        ComponentLookup<AvoidOpponents> _avoidOpponentsFromEntityRO;
        /// <summary>
        /// Per-owner settings blob handed to every overtaking step: candidates, ranges, corridors
        /// and targets.
        /// </summary>
        ComponentLookup<OvertakingSettingsBlobContainer> _overtakingSettingsBlobContainerFromEntityRO;
        BufferLookup<AttractionMapElement> _attractionMapElementFromEntityRO;
        BufferLookup<RepulsionMapElement> _repulsionMapElementFromEntityRO;
        ComponentLookup<HeatmapIdentity> _heatmapIdentityFromEntityRO;
        ComponentLookup<HeatMapData> _heatMapDataFromEntityRO;

        public void OnCreate(ref SystemState state)
        {
            // Only opponent data from activated entities is read. Entries tagged as opponent AI or
            // traffic AI are excluded from this query.
            _opponentsQuery = state.GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<ActivateTag>(),

                    ComponentType.ReadOnly<AiOpponentDataOwnerId>(),
                    ComponentType.ReadOnly<AiOpponentDataTargetId>(),
                    ComponentType.ReadOnly<AiOpponentAvoidanceData>(),
                },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<OpponentAiTag>(),
                    ComponentType.ReadOnly<TrafficAiTag>(),
                }
            });
            // The system skips its update entirely while no opponent data matches the query.
            state.RequireForUpdate(_opponentsQuery);
            
            // The true argument marks a handle or lookup as read-only, so the job scheduler treats
            // those accesses as reads only.
            _aiOpponentDataOwnerIdTypeRO = state.GetSharedComponentTypeHandle<AiOpponentDataOwnerId>();
            _aiOpponentDataTargetIdTypeRO = state.GetComponentTypeHandle<AiOpponentDataTargetId>(true);
            _aiOpponentAvoidanceDataTypeRO = state.GetComponentTypeHandle<AiOpponentAvoidanceData>(true);
            
            // Lookups created without an argument are read-write, matching the buffers and
            // components the job modifies on owner and heatmap entities.
            _overtakingCandidatesBufferFromEntityRW = state.GetBufferLookup<OvertakingCandidateData>();
            _overtakingRouteRangeBufferFromEntityRW = state.GetBufferLookup<OvertakingRouteRange>();
            _overtakingRouteCorridorBufferFromEntityRW = state.GetBufferLookup<OvertakingRouteCorridor>();
            _overtakingCandidateDataBufferFromEntityRW = state.GetBufferLookup<OvertakingCandidateData>();
            _overtakingTargetDataBufferFromEntityRW = state.GetBufferLookup<OvertakingTargetData>();

            _heatmapElementsBufferFromEntityRW = state.GetBufferLookup<HeatmapElementRegistered>();
            _overtakingProgressionDataFromEntityRW = state.GetComponentLookup<OvertakingProgressionData>();
            _aiBehaviourHeatmapEntitiesFromEntityRO = state.GetComponentLookup<AiBehaviourHeatmapEntities>(true);
            _aiBoundFromEntityRO = state.GetComponentLookup<AiBound>(true);
            _aiMotionFromEntityRO = state.GetComponentLookup<AiMotion>(true);
            _pathLateralDeviationFromEntityRO = state.GetComponentLookup<PathLateralDeviation>(true);
            _safetyDistanceFromEntityRO = state.GetComponentLookup<SafetyDistance>(true);
            _aiRacingLineContainerFromEntityRO = state.GetComponentLookup<AiRacingLineContainer>(true);
            _aiRacingLineRegistrationFromEntityRO = state.GetComponentLookup<AiRacingLineRegistration>(true);
            _avoidOpponentsFromEntityRO = state.GetComponentLookup<AvoidOpponents>(true);
            _overtakingSettingsBlobContainerFromEntityRO = state.GetComponentLookup<OvertakingSettingsBlobContainer>(true);
            _attractionMapElementFromEntityRO = state.GetBufferLookup<AttractionMapElement>(true);
            _repulsionMapElementFromEntityRO = state.GetBufferLookup<RepulsionMapElement>(true);
            _heatmapIdentityFromEntityRO = state.GetComponentLookup<HeatmapIdentity>(true);
            _heatMapDataFromEntityRO = state.GetComponentLookup<HeatMapData>(true);
        }

        public void OnDestroy(ref SystemState state)
        {
        }

        /// <summary>
        /// Every handle and lookup has to be refreshed with Update before it is copied into the
        /// job, because handles taken in an earlier frame are not valid for the current one.
        /// </summary>
        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Update the handle depending on what Job will use
            _aiOpponentDataOwnerIdTypeRO.Update(ref state); 
            _aiOpponentDataTargetIdTypeRO.Update(ref state);
            _aiOpponentAvoidanceDataTypeRO.Update(ref state);

            // The lookups receive the same refresh; their order among themselves does not matter,
            // only that all of them run before the job struct is filled.
            _overtakingRouteCorridorBufferFromEntityRW.Update(ref state);
            _overtakingCandidateDataBufferFromEntityRW.Update(ref state);
            _overtakingTargetDataBufferFromEntityRW.Update(ref state);
            _overtakingCandidatesBufferFromEntityRW.Update(ref state);
            _overtakingRouteRangeBufferFromEntityRW.Update(ref state);
            
            _overtakingProgressionDataFromEntityRW.Update(ref state);
            _aiBehaviourHeatmapEntitiesFromEntityRO.Update(ref state);
            _aiBoundFromEntityRO.Update(ref state);
            _aiMotionFromEntityRO.Update(ref state);
            _pathLateralDeviationFromEntityRO.Update(ref state);
            _safetyDistanceFromEntityRO.Update(ref state);
            _aiRacingLineContainerFromEntityRO.Update(ref state);
            _aiRacingLineRegistrationFromEntityRO.Update(ref state);
            _avoidOpponentsFromEntityRO.Update(ref state);
            _overtakingSettingsBlobContainerFromEntityRO.Update(ref state);
            _heatmapElementsBufferFromEntityRW.Update(ref state);
            _attractionMapElementFromEntityRO.Update(ref state);
            _repulsionMapElementFromEntityRO.Update(ref state);
            _heatmapIdentityFromEntityRO.Update(ref state);
            _heatMapDataFromEntityRO.Update(ref state);
            
            // The job receives copies of the refreshed handles plus the two maps fetched in
            // OnStartRunning.
            ComputeOvertakingDataJob job = new ComputeOvertakingDataJob
            {
                AiOpponentDataOwnerIdTypeRO = _aiOpponentDataOwnerIdTypeRO,
                AiOpponentDataTargetIdTypeRO = _aiOpponentDataTargetIdTypeRO,
                AiOpponentAvoidanceDataTypeRO = _aiOpponentAvoidanceDataTypeRO,
                AiBoundFromEntityRO = _aiBoundFromEntityRO,
                AiMotionFromEntityRO = _aiMotionFromEntityRO,
                SafetyDistanceFromEntityRO = _safetyDistanceFromEntityRO,
                AiRacingLineContainerFromEntityRO = _aiRacingLineContainerFromEntityRO,
                AiRacingLineRegistrationFromEntityRO = _aiRacingLineRegistrationFromEntityRO,
                OvertakingSettingsBlobContainerFromEntityRO = _overtakingSettingsBlobContainerFromEntityRO,
                AiBehaviourHeatmapEntitiesFromEntityRO = _aiBehaviourHeatmapEntitiesFromEntityRO,
                AvoidOpponentsFromEntityRO = _avoidOpponentsFromEntityRO,
                AttractionMapElementFromEntityRO = _attractionMapElementFromEntityRO,
                RepulsionMapElementFromEntityRO = _repulsionMapElementFromEntityRO,
                HeatmapIdentityFromEntityRO = _heatmapIdentityFromEntityRO,
                HeatMapDataFromEntityRO = _heatMapDataFromEntityRO,
                OvertakingRouteRangeBufferFromEntityRW = _overtakingRouteRangeBufferFromEntityRW,
                OvertakingCandidateDataBufferFromEntityRW = _overtakingCandidateDataBufferFromEntityRW,
                OvertakingRouteCorridorBufferFromEntityRW = _overtakingRouteCorridorBufferFromEntityRW,
                OvertakingTargetDataBufferFromEntityRW = _overtakingTargetDataBufferFromEntityRW,
                HeatmapElementRegisteredBufferFromEntityRW = _heatmapElementsBufferFromEntityRW,
                OvertakingProgressionDataFromEntityRW = _overtakingProgressionDataFromEntityRW,
                PathLateralDeviationFromEntityRO = _pathLateralDeviationFromEntityRO,
                IndexToOpponentDataOwnerId = _indexToOpponentDataOwnerId,
                AiBehaviourIdToEntity = _aiBehaviourIdToEntity,
            };
            // Each chunk writes only to its owner's buffers and components. The parallel-write
            // attributes on the job rely on no two chunks sharing an owner in the same run.
            state.Dependency = job.ScheduleParallel(_opponentsQuery, state.Dependency);
        }

        /// <summary>
        /// Both maps are fetched only when the system starts running. Their fill jobs are combined
        /// into the dependency so the first scheduled job waits for them.
        /// </summary>
        public void OnStartRunning(ref SystemState state)
        {
            // The manager is reached through its static instance; it provides both maps and the
            // handles of the jobs that fill them.
            IAiManager aiManager = IAiManager.Instance;
            // Without a manager the maps keep their default values.
            if (aiManager == null)
                return;

            JobHandle indexToOwnerIdHandle = default;
            // The out handle is the job that writes this map; it is combined into the dependency
            // below so readers wait for it.
            aiManager.TryGetIndexToOpponentDataOwnerIdHashMap(out _indexToOpponentDataOwnerId, out indexToOwnerIdHandle);
            JobHandle behaviourIdToEntityHandle = default;
            aiManager.TryGetAiBehaviourMainEntityHashMap(out _aiBehaviourIdToEntity, out behaviourIdToEntityHandle);
            state.Dependency = JobHandle.CombineDependencies(state.Dependency, indexToOwnerIdHandle, behaviourIdToEntityHandle);
        }

        public void OnStopRunning(ref SystemState state)
        {
        }

        [BurstCompile]
        partial struct ComputeOvertakingDataJob : IJobChunk
        {
            /// <summary>
            /// Per-entity chunk data, read only; the owner id is read once per chunk through its
            /// shared-component index.
            /// </summary>
            [ReadOnly] public ComponentTypeHandle<AiOpponentAvoidanceData> AiOpponentAvoidanceDataTypeRO;
            [ReadOnly] public ComponentTypeHandle<AiOpponentDataTargetId> AiOpponentDataTargetIdTypeRO;
            [ReadOnly] public SharedComponentTypeHandle<AiOpponentDataOwnerId> AiOpponentDataOwnerIdTypeRO;

            /// <summary>
            /// These lookups write at owner and heatmap entities rather than at the chunk's own
            /// entities, which the parallel safety checks would otherwise refuse.
            /// </summary>
            [NativeDisableParallelForRestriction] public BufferLookup<OvertakingRouteRange> OvertakingRouteRangeBufferFromEntityRW;
            [NativeDisableParallelForRestriction] public BufferLookup<OvertakingRouteCorridor> OvertakingRouteCorridorBufferFromEntityRW;
            [NativeDisableParallelForRestriction] public BufferLookup<OvertakingCandidateData> OvertakingCandidateDataBufferFromEntityRW;
            [NativeDisableParallelForRestriction] public BufferLookup<OvertakingTargetData> OvertakingTargetDataBufferFromEntityRW;
            [NativeDisableParallelForRestriction] public ComponentLookup<OvertakingProgressionData> OvertakingProgressionDataFromEntityRW;
            
            [ReadOnly] public ComponentLookup<AiBehaviourHeatmapEntities> AiBehaviourHeatmapEntitiesFromEntityRO;
            [ReadOnly] public ComponentLookup<AiBound> AiBoundFromEntityRO;
            [ReadOnly] public ComponentLookup<AiMotion> AiMotionFromEntityRO;
            [ReadOnly] public ComponentLookup<PathLateralDeviation> PathLateralDeviationFromEntityRO;
            [ReadOnly] public ComponentLookup<SafetyDistance> SafetyDistanceFromEntityRO;
            [ReadOnly] public ComponentLookup<AiRacingLineContainer> AiRacingLineContainerFromEntityRO;
            [ReadOnly] public ComponentLookup<AiRacingLineRegistration> AiRacingLineRegistrationFromEntityRO;
            [ReadOnly] public ComponentLookup<AvoidOpponents> AvoidOpponentsFromEntityRO;
            
            [ReadOnly] public ComponentLookup<OvertakingSettingsBlobContainer> OvertakingSettingsBlobContainerFromEntityRO;
            /// <summary>
            /// Also written from parallel chunks, at the first heatmap entity of each owner.
            /// </summary>
            [NativeDisableParallelForRestriction] public BufferLookup<HeatmapElementRegistered> HeatmapElementRegisteredBufferFromEntityRW;
            
            [ReadOnly] public BufferLookup<AttractionMapElement> AttractionMapElementFromEntityRO;
            [ReadOnly] public BufferLookup<RepulsionMapElement> RepulsionMapElementFromEntityRO;
            [ReadOnly] public ComponentLookup<HeatmapIdentity> HeatmapIdentityFromEntityRO;
            [ReadOnly] public ComponentLookup<HeatMapData> HeatMapDataFromEntityRO;

            /// <summary>
            /// Both maps are only read, so chunks running at the same time can query them
            /// concurrently.
            /// </summary>
            [ReadOnly] public NativeParallelHashMap<int, AiOpponentDataOwnerId> IndexToOpponentDataOwnerId;
            [ReadOnly] public NativeParallelHashMap<AiBehaviourId, Entity> AiBehaviourIdToEntity;
            
            /// <summary>
            /// Runs once per chunk of opponent data. It resolves the owner, rebuilds the candidate
            /// list, recomputes ranges, corridors and targets, stores the progression and may
            /// append a heatmap registration. Each step feeds the next through the owner's buffers.
            /// </summary>
            public void Execute(in ArchetypeChunk chunk,
                int unfilteredChunkIndex,
                bool useEnabledMask,
                in v128 chunkEnabledMask)
            {
                // Opponent data is grouped into chunks by the shared owner id, so every entity in
                // this chunk belongs to one owner. The shared-component index is turned back into
                // that owner id through the manager's map.
                var opponentDataSharedComponentIndex = chunk.GetSharedComponentIndex(AiOpponentDataOwnerIdTypeRO);
                // If the index is not in the map, the owner id stays at its default value and the
                // lookup below uses that.
                IndexToOpponentDataOwnerId.TryGetValue(opponentDataSharedComponentIndex, out var opponentDataOwnerId);
                // The indexer throws when the id has no main entity, so every owner id has to be
                // registered in the manager's map.
                Entity ownerEntity = AiBehaviourIdToEntity[opponentDataOwnerId.value];

                // Check if owner is Ai
                if (!OvertakingCandidateDataBufferFromEntityRW.HasBuffer(ownerEntity) ||
                    !AvoidOpponentsFromEntityRO[ownerEntity].enabled)
                    return;

                // A buffer returned by a lookup refers to the entity's own storage, so Clear, Add
                // and CopyFrom below change the owner's buffers in place.
                var overtakingCandidatesArray = OvertakingCandidateDataBufferFromEntityRW[ownerEntity];
                var overtakingTargetDataArray = OvertakingTargetDataBufferFromEntityRW[ownerEntity];
                var overtakingRouteRangeResult = OvertakingRouteRangeBufferFromEntityRW[ownerEntity];
                var overtakingRouteCorridor = OvertakingRouteCorridorBufferFromEntityRW[ownerEntity];
                // This component is a copy; changes made by ComputeOvertakingTargets persist only
                // through the write-back after that call.
                var overtakingProgressionData = OvertakingProgressionDataFromEntityRW[ownerEntity];

                // These indexers expect every component to exist on the owner; the only existence
                // check above is the one on the candidate buffer.
                var aiBound = AiBoundFromEntityRO[ownerEntity];
                var aiMotion = AiMotionFromEntityRO[ownerEntity];
                var pathLateralDeviation = PathLateralDeviationFromEntityRO[ownerEntity];
                var safetyDistance = SafetyDistanceFromEntityRO[ownerEntity];
                var aiBehaviourHeatmapEntities = AiBehaviourHeatmapEntitiesFromEntityRO[ownerEntity];
                var racingLineContainer = AiRacingLineContainerFromEntityRO[ownerEntity];
                var racingLineRegistration = AiRacingLineRegistrationFromEntityRO[ownerEntity];
                var overtakingSettings = OvertakingSettingsBlobContainerFromEntityRO[ownerEntity];
                
                // Heatmaps
                var heatmapRouterRangeArray = OvertakingRouteRangeBufferFromEntityRW[aiBehaviourHeatmapEntities.firstHeatmapEntity];
                // The route-range buffer here is the heatmap entity's, not the owner's; the
                // registration buffer on the same entity is appended to at the end of Execute.
                var heatmapElementRegisteredArray = HeatmapElementRegisteredBufferFromEntityRW[aiBehaviourHeatmapEntities.firstHeatmapEntity];
                
                // Identity, attraction and repulsion maps, and track data of the heatmap are
                // read-only inputs to the range and corridor steps.
                var heatIden = HeatmapIdentityFromEntityRO[aiBehaviourHeatmapEntities.firstHeatmapEntity];
                var attractionMap = AttractionMapElementFromEntityRO[aiBehaviourHeatmapEntities.firstHeatmapEntity];
                var repulsionMap = RepulsionMapElementFromEntityRO[aiBehaviourHeatmapEntities.firstHeatmapEntity];
                var heatMapData = HeatMapDataFromEntityRO[aiBehaviourHeatmapEntities.firstHeatmapEntity];
                
                // Clear the results of the previous frame
                overtakingCandidatesArray.Clear();
                
                // Returning here after the Clear leaves an empty candidate list. Route ranges,
                // corridors, targets and progression keep their values from the last frame in
                // which overtaking was allowed.
                if (!overtakingProgressionData.isOvertakingAllowed)
                    return;

                // Store the visible candidates on this frame
                var targetIdArray = chunk.GetNativeArray(ref AiOpponentDataTargetIdTypeRO);
                // Both arrays come from the same chunk, so index i in each refers to the same
                // entity.
                var avoidanceDataArray = chunk.GetNativeArray(ref AiOpponentAvoidanceDataTypeRO);
                
                // Each entity carries one target id and its avoidance data for this owner.
                for (int i = 0, length = chunk.Count; i < length; i++)
                {
                    // The target id is compared against the owner's own id before any candidate
                    // test.
                    var targetId = targetIdArray[i].value; 
                    
                    // Don't add self to the candidates
                    if (targetId.Equals(opponentDataOwnerId.value)) continue;

                    var avoidData = avoidanceDataArray[i];
                    // Only targets that pass the candidate test are added, so the buffer keeps the
                    // chunk's entity order with rejected entries skipped.
                    if (AiOvertakingRequests.TryComputeOvertakingCandidates(in targetId, 
                            in avoidData, 
                            in overtakingSettings,
                            out OvertakingCandidateData candidate))
                    {
                        // These candidates are read later in this method by
                        // ComputeOvertakingTargets.
                        overtakingCandidatesArray.Add(candidate);
                    }
                }
                
                // Ranges are computed into the buffer on the first heatmap entity and then copied
                // to the owner. The corridor and target steps read only the owner's copy.
                AiOvertakingRequests.ComputeOvertakingRouteRangeFromHeatmap(ref heatmapRouterRangeArray,
                    in attractionMap, in repulsionMap, in heatMapData.mapTrackData, in aiBound, in heatIden, 
                    in overtakingSettings);
                
                // Copy from heatmap route result to entity component route result
                overtakingRouteRangeResult.CopyFrom(heatmapRouterRangeArray);
                
                // Transform the route ranges into routes corridors using racing lines
                AiOvertakingRequests.ComputeOvertakingRouteCorridor(ref overtakingRouteCorridor, 
                    in overtakingRouteRangeResult, in racingLineContainer, in racingLineRegistration,
                    in aiBound, in heatIden, heatMapData.mapTrackData,in overtakingSettings);
                
                // Compute overtaking target
                AiOvertakingRequests.ComputeOvertakingTargets(ref overtakingTargetDataArray, 
                    ref overtakingProgressionData, in aiMotion, 
                    in overtakingCandidatesArray, 
                    in overtakingRouteCorridor, in pathLateralDeviation, 
                    in aiBound, in safetyDistance, in overtakingSettings);
                
                // Update progression depending on target
                OvertakingProgressionDataFromEntityRW[ownerEntity] = overtakingProgressionData;
                
                // Add any potential registered overtaking elements requests
                AddHeatmapElementRegistered(ref heatmapElementRegisteredArray, in ownerEntity, in overtakingProgressionData);
            }

            /// <summary>
            /// Appends one registration describing the owner's refined corridor to the heatmap
            /// entity's buffer. This method never clears that buffer; it only adds to it.
            /// </summary>
            void AddHeatmapElementRegistered(ref DynamicBuffer<HeatmapElementRegistered> heatmapElementRegisteredArray,
                in Entity ownerEntity, in OvertakingProgressionData overtakingProgressionData)
            {
                // A buffer that was never created gets no registration.
                if (!heatmapElementRegisteredArray.IsCreated) return;

                // Width and centre deviation are both read from the progression data that was just
                // written back.
                float refinedOvertakingCorridorWidth;
                var overtakingData = overtakingProgressionData;
                refinedOvertakingCorridorWidth = overtakingData.RefinedOvertakingCorridorWidth; 
                // An element is registered only while a corridor is in use and its refined width
                // is positive. A zero or negative width adds nothing.
                if (overtakingProgressionData.isUsingOvertakingCorridor && refinedOvertakingCorridorWidth > 0)
                {
                    overtakingData = overtakingProgressionData;
                    // The corridor centre is given as a lateral deviation and stored with the
                    // width on the element.
                    float lateralDeviation = overtakingData.RefinedOvertakingCorridorCenterLateralDeviation;
                        
                    // A MaxInfluence of 1 gives ComputeInfluence a peak of 1 at the middle and a
                    // floor of about 0.667. EntityIndex keeps only the entity index, not its
                    // version.
                    HeatmapElementRegistered data = new HeatmapElementRegistered
                    {
                        EntityIndex = ownerEntity.Index,
                        MaxInfluence = 1f, 
                        influenceFunction =
                            BurstCompiler.CompileFunctionPointer<HeatmapElementRegistered.
                                InfluenceComputationMethod>(ComputeInfluence),
                        lateralDeviation = lateralDeviation,
                        width = refinedOvertakingCorridorWidth
                    };

                    // A new function pointer to ComputeInfluence is compiled for every element
                    // added here.
                    heatmapElementRegisteredArray.Add(data);
                }
            }
            
            /// <summary>
            /// Burst-compiled and marked as a callback of the delegate type so that
            /// CompileFunctionPointer can turn it into the function pointer stored on each element.
            /// </summary>
            [BurstCompile]
            [MonoPInvokeCallback(typeof(HeatmapElementRegistered.InfluenceComputationMethod))]
            static float ComputeInfluence(float maxInfluence, int index, float width, int startIndex, int endIndex)
            {
                // Integer division puts the middle at the lower centre for an odd span. For
                // example, start 0 and end 5 give a middle of 2.
                int length = endIndex - startIndex;
                int middle = startIndex + length / 2;
                // The distance is symmetric, so indices the same count before or after the middle
                // get the same influence.
                var distanceRemaining = math.abs(middle - index);
                
                // Compute a decreasing influence value depending on the central index
                float influenceDecrease = 0.005f;
                // Influence never drops below two thirds of the maximum.
                float minInfluence = maxInfluence - (maxInfluence / 3);
                // At the middle the maximum is returned directly; the formula below would also
                // give the maximum at distance 0.
                if (index == middle) return maxInfluence;
                // Influence falls by 0.005 per index from the middle. For example, with a maximum
                // of 1, start 0, end 100 and index 10, the distance is 40 and the result is 1 -
                // 0.2 = 0.8. At a distance of 67 or more the two-thirds floor applies.
                float currentInfluence = maxInfluence - (distanceRemaining * influenceDecrease);
                // With a maximum of 1 the floor is about 0.6667. A distance of 66 gives 0.67,
                // which stays above it, while 67 gives 0.665 and is raised to the floor.
                currentInfluence = math.max(minInfluence, currentInfluence);
                return currentInfluence;
            }
        }
    }
}

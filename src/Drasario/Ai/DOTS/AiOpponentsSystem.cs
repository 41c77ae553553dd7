/*
 * Each frame, this system computes relation data between every AI owner and each opponent target
 * assigned to it, and stores that data on per-pair entities. OnCreate builds the query and
 * acquires the handles and lookups once. OnUpdate exits early unless the AI management singleton
 * and its owner index table exist; otherwise it refreshes the handles and lookups and schedules
 * one parallel chunk job. For each chunk, the job resolves a single owner through the shared owner
 * component and reads the owner's state once. It then resolves each entity's target and writes
 * opponent, avoidance and CLR data, plus racing-line data when the chunk and owner support it.
 * Pairs that are skipped keep the values they held before.
 */
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;

namespace Drasario.Ai.DOTS
{
    [UpdateInGroup(typeof(AiInitializationSystemGroup), OrderFirst = true)]
    [BurstCompile]
    public partial struct AiOpponentsSystem : ISystem
    {
        /// <summary>
        /// Built in OnCreate. It both gates the update and drives the job. The racing-line
        /// components are not part of it, so chunks with them and chunks without them both match.
        /// </summary>
        private EntityQuery _opponentDataQuery;
        
        /// <summary>
        /// Handles named RO are requested with read-only access and those named RW with write
        /// access. The job's [ReadOnly] markings mirror this split.
        /// </summary>
        private ComponentTypeHandle<AiOpponentDataTargetId> _aiOpponentDataTargetIdTypeRO;
        private ComponentTypeHandle<AiOpponentData> _aiOpponentDataTypeRW;
        private ComponentTypeHandle<AiOpponentAvoidanceData> _aiOpponentAvoidanceDataTypeRW;
        private ComponentTypeHandle<AiOpponentClrData> _aiOpponentClrDataTypeRW;
        /// <summary>
        /// The two racing-line handles are acquired with write access even though the query does
        /// not require their components; the job checks per chunk whether they are present before
        /// using them.
        /// </summary>
        private ComponentTypeHandle<AiOpponentRacingLineData> _aiOpponentRacingLineDataTypeRW;
        private ComponentTypeHandle<AiOpponentAvoidanceRacingLineData> _aiOpponentAvoidanceRacingLineDataTypeRW;
        
        /// <summary>
        /// Both buffer lookups are used only on the management entity. One resolves behaviour ids
        /// to main entities, and the other turns a chunk's owner shared-component index into an
        /// owner id.
        /// </summary>
        private BufferLookup<AiBehaviourIdToMainEntity> _aiBehaviourIdToMainEntityFromEntityTypeRO;
        private BufferLookup<OpponentDataOwnerIndexToId> _opponentDataOwnerIndexToIdFromEntityTypeRO;
        
        /// <summary>
        /// Chunks are split by this shared component, so every entity in a chunk has the same
        /// owner.
        /// </summary>
        private SharedComponentTypeHandle<AiOpponentDataOwnerId> _aiOpponentDataOwnerIdTypeRO;
        
        /// <summary>
        /// Per-pair CLR distance buffer that the avoidance helpers edit in place.
        /// </summary>
        private BufferTypeHandle<AiOpponentClrDistance> _aiOpponentClrDistanceTypeRW;
        
        /// <summary>
        /// These are read-only lookups into owner and target main entities. The job decides which
        /// of them must be present and which are tested with HasComponent first.
        /// </summary>
        private ComponentLookup<AiBound> _aiBoundFromEntityRO;
        private ComponentLookup<AiLocalToWorld> _aiLocalToWorldFromEntityRO;
        private ComponentLookup<AiMotion> _aiMotionFromEntityRO;
        /// <summary>
        /// Read by indexer for the owner, but guarded with HasComponent for each target.
        /// </summary>
        private ComponentLookup<Drasario.Vehicle.DOTS.MotionDataContainer> _motionDataIntervalContainerFromEntityRO;
        private ComponentLookup<ClampedVelocityData> _clampedVelocityDataFromEntityRO;
        private ComponentLookup<SafetyDistance> _safetyDistanceFromEntityRO;
        private ComponentLookup<AiRacingLineRegistration> _aiBehaviourRacingLineRegistrationFromEntityRO;
        /// <summary>
        /// Tested only on the owner; its presence, together with the two optional chunk components,
        /// selects the racing-line path.
        /// </summary>
        private ComponentLookup<AiRacingLineContainer> _aiBehaviourRacingLineContainerFromEntityRO;

        /// <summary>
        /// Runs once. It builds the query and acquires every handle and lookup, and OnUpdate must
        /// refresh each of them before use.
        /// </summary>
        public void OnCreate(ref SystemState state)
        {
            // Only activated opponent-data entities that carry a CLR distance buffer and both
            // owner and target ids are processed; racing-line components are optional and checked
            // per chunk.
            _opponentDataQuery = state.GetEntityQuery(
                ComponentType.ReadOnly<Drasario.DOTS.ActivateTag>(),
                ComponentType.ReadWrite<AiOpponentData>(),
                ComponentType.ReadWrite<AiOpponentAvoidanceData>(),
                ComponentType.ReadWrite<AiOpponentClrData>(),
                ComponentType.ReadWrite<AiOpponentClrDistance>(),
                ComponentType.ReadOnly<AiOpponentDataOwnerId>(),
                ComponentType.ReadOnly<AiOpponentDataTargetId>()
            );
            
            // Skips the update entirely while no entity matches the query.
            state.RequireForUpdate(_opponentDataQuery);
            
            // Passing true requests read-only access; false, used for the handles below, requests
            // write access.
            _aiOpponentDataTargetIdTypeRO = state.GetComponentTypeHandle<AiOpponentDataTargetId>(true);
            _aiOpponentDataTypeRW = state.GetComponentTypeHandle<AiOpponentData>(false);
            _aiOpponentAvoidanceDataTypeRW = state.GetComponentTypeHandle<AiOpponentAvoidanceData>(false);
            _aiOpponentClrDataTypeRW = state.GetComponentTypeHandle<AiOpponentClrData>(false);
            _aiOpponentRacingLineDataTypeRW = state.GetComponentTypeHandle<AiOpponentRacingLineData>(false);
            _aiOpponentAvoidanceRacingLineDataTypeRW
                = state.GetComponentTypeHandle<AiOpponentAvoidanceRacingLineData>(false);

            _aiBehaviourIdToMainEntityFromEntityTypeRO = state.GetBufferLookup<AiBehaviourIdToMainEntity>(true);
            _opponentDataOwnerIndexToIdFromEntityTypeRO = state.GetBufferLookup<OpponentDataOwnerIndexToId>(true);
            
            // Shared component handles take no access flag and are always read-only.
            _aiOpponentDataOwnerIdTypeRO = state.GetSharedComponentTypeHandle<AiOpponentDataOwnerId>();
            _aiOpponentClrDistanceTypeRW = state.GetBufferTypeHandle<AiOpponentClrDistance>(false);
            
            _aiBoundFromEntityRO = state.GetComponentLookup<AiBound>(true);
            _aiLocalToWorldFromEntityRO = state.GetComponentLookup<AiLocalToWorld>(true);
            _aiMotionFromEntityRO = state.GetComponentLookup<AiMotion>(true);
            _motionDataIntervalContainerFromEntityRO = state.GetComponentLookup<Drasario.Vehicle.DOTS.MotionDataContainer>(true);
            _clampedVelocityDataFromEntityRO = state.GetComponentLookup<ClampedVelocityData>(true);
            _safetyDistanceFromEntityRO = state.GetComponentLookup<SafetyDistance>(true);
            _aiBehaviourRacingLineRegistrationFromEntityRO = state.GetComponentLookup<AiRacingLineRegistration>(true);
            _aiBehaviourRacingLineContainerFromEntityRO = state.GetComponentLookup<AiRacingLineContainer>(true);
        }

        /// <summary>
        /// Nothing is released here, because the query, handles and lookups were all obtained
        /// through SystemState.
        /// </summary>
        public void OnDestroy(ref SystemState state)
        {
        }

        /// <summary>
        /// Checks two conditions before scheduling: the management singleton must exist and must
        /// carry its owner index buffer. If either is missing, the system does nothing this frame
        /// and all opponent data stays as it was.
        /// </summary>
        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Without the AI management singleton there are no id-to-entity tables to resolve
            // owners and targets, so nothing is computed this frame.
            if (!SystemAPI.TryGetSingletonEntity<AiManagementTag>(out Entity aiManagementEntity))
            {
                // Returning here also leaves state.Dependency unchanged.
                return;
            }
            
            // Lookups and handles must be refreshed every update before use, or the safety system
            // rejects them as stale.
            _aiBehaviourIdToMainEntityFromEntityTypeRO.Update(ref state);
            
            // This lookup is refreshed before TryGetBuffer because it is used on the main thread
            // here, not only inside the job.
            _opponentDataOwnerIndexToIdFromEntityTypeRO.Update(ref state);
            // On failure, the out buffer is left default, and the IsCreated check below catches
            // that.
            _opponentDataOwnerIndexToIdFromEntityTypeRO.TryGetBuffer(aiManagementEntity,
                out DynamicBuffer<OpponentDataOwnerIndexToId> opponentDataOwnerIndexToId);

            // The owner index table may not exist yet on the management entity; the job would fail
            // to read it, so the whole update is skipped.
            if (!opponentDataOwnerIndexToId.IsCreated)
            {
                return;
            }
            
            // The handles are refreshed only after both early returns have passed.
            _aiOpponentDataTargetIdTypeRO.Update(ref state);
            _aiOpponentDataTypeRW.Update(ref state);
            _aiOpponentAvoidanceDataTypeRW.Update(ref state);
            _aiOpponentClrDataTypeRW.Update(ref state);
            _aiOpponentRacingLineDataTypeRW.Update(ref state);
            _aiOpponentAvoidanceRacingLineDataTypeRW.Update(ref state);

            // The shared component handle also needs a refresh, even though it carries no access
            // flag.
            _aiOpponentDataOwnerIdTypeRO.Update(ref state);
            _aiOpponentClrDistanceTypeRW.Update(ref state);
            
            // The lookups are refreshed in the same place as the handles, so the job receives
            // current copies of all of them.
            _aiBoundFromEntityRO.Update(ref state);
            _aiLocalToWorldFromEntityRO.Update(ref state);
            _aiMotionFromEntityRO.Update(ref state);
            _motionDataIntervalContainerFromEntityRO.Update(ref state);
            _clampedVelocityDataFromEntityRO.Update(ref state);
            _safetyDistanceFromEntityRO.Update(ref state);
            _aiBehaviourRacingLineRegistrationFromEntityRO.Update(ref state);
            _aiBehaviourRacingLineContainerFromEntityRO.Update(ref state);

            // The job gets copies of the freshly updated handles and lookups. The management
            // entity is passed along so each chunk can fetch both id tables itself.
            var job = new OpponentDataComputationJob()
            {
                AiManagementEntity = aiManagementEntity,
                
                AiBehaviourIdToMainEntityFromEntityTypeRO = _aiBehaviourIdToMainEntityFromEntityTypeRO,
                OpponentDataOwnerIndexToIdFromEntityTypeRO = _opponentDataOwnerIndexToIdFromEntityTypeRO,
                
                AiOpponentDataTargetIdTypeRO = _aiOpponentDataTargetIdTypeRO,
                AiOpponentDataTypeRW = _aiOpponentDataTypeRW,
                AiOpponentAvoidanceDataTypeRW = _aiOpponentAvoidanceDataTypeRW,
                AiOpponentClrDataTypeRW = _aiOpponentClrDataTypeRW,
                AiOpponentRacingLineDataTypeRW = _aiOpponentRacingLineDataTypeRW,
                AiOpponentAvoidanceRacingLineDataTypeRW = _aiOpponentAvoidanceRacingLineDataTypeRW,
                
                AiOpponentDataOwnerIdTypeRO = _aiOpponentDataOwnerIdTypeRO,
                AiOpponentClrDistanceTypeRW = _aiOpponentClrDistanceTypeRW,
                
                AiBoundFromEntityRO = _aiBoundFromEntityRO,
                AiLocalToWorldFromEntityRO = _aiLocalToWorldFromEntityRO,
                AiMotionFromEntityRO = _aiMotionFromEntityRO,
                MotionDataIntervalContainerFromEntityRO = _motionDataIntervalContainerFromEntityRO,
                ClampedVelocityDataFromEntityRO = _clampedVelocityDataFromEntityRO,
                SafetyDistanceFromEntityRO = _safetyDistanceFromEntityRO,
                AiBehaviourRacingLineRegistrationFromEntityRO = _aiBehaviourRacingLineRegistrationFromEntityRO,
                AiBehaviourRacingLineContainerFromEntityRO = _aiBehaviourRacingLineContainerFromEntityRO
            };
            
            // One parallel job per matching chunk; all lookups are read-only, so chunks can run
            // concurrently while each writes only its own entities.
            state.Dependency = job.ScheduleParallel(_opponentDataQuery, state.Dependency);
        }

        /// <summary>
        /// Fills opponent, avoidance and CLR data for every owner-target pair in a chunk. All
        /// entities in a chunk share one owner through the shared component.
        /// </summary>
        [BurstCompile]
        private struct OpponentDataComputationJob : IJobChunk
        {
            /// <summary>
            /// The singleton that holds the id tables, set from OnUpdate.
            /// </summary>
            public Entity AiManagementEntity;

            /// <summary>
            /// Read once per chunk on AiManagementEntity. The [ReadOnly] marking lets chunks
            /// running in parallel share them.
            /// </summary>
            [ReadOnly] public BufferLookup<AiBehaviourIdToMainEntity> AiBehaviourIdToMainEntityFromEntityTypeRO;
            [ReadOnly] public BufferLookup<OpponentDataOwnerIndexToId> OpponentDataOwnerIndexToIdFromEntityTypeRO;

            /// <summary>
            /// These carry no [ReadOnly], so the job may write them. Each write goes only to the
            /// index of the entity being processed, which keeps parallel chunks from touching the
            /// same data.
            /// </summary>
            public ComponentTypeHandle<AiOpponentData> AiOpponentDataTypeRW;
            public ComponentTypeHandle<AiOpponentRacingLineData> AiOpponentRacingLineDataTypeRW;
            public ComponentTypeHandle<AiOpponentAvoidanceData> AiOpponentAvoidanceDataTypeRW;
            public ComponentTypeHandle<AiOpponentAvoidanceRacingLineData> AiOpponentAvoidanceRacingLineDataTypeRW;
            public ComponentTypeHandle<AiOpponentClrData> AiOpponentClrDataTypeRW;
            public BufferTypeHandle<AiOpponentClrDistance> AiOpponentClrDistanceTypeRW;

            /// <summary>
            /// The owner grouping and the per-entity target id; both are only read.
            /// </summary>
            [ReadOnly] public SharedComponentTypeHandle<AiOpponentDataOwnerId> AiOpponentDataOwnerIdTypeRO;
            [ReadOnly] public ComponentTypeHandle<AiOpponentDataTargetId> AiOpponentDataTargetIdTypeRO;

            /// <summary>
            /// Lookups into owner and target main entities, which live outside the chunk. Reading
            /// them from parallel chunks requires the [ReadOnly] marking.
            /// </summary>
            [ReadOnly] public ComponentLookup<AiBound> AiBoundFromEntityRO;
            [ReadOnly] public ComponentLookup<AiRacingLineRegistration> AiBehaviourRacingLineRegistrationFromEntityRO;
            [ReadOnly] public ComponentLookup<AiRacingLineContainer> AiBehaviourRacingLineContainerFromEntityRO;
            [ReadOnly] public ComponentLookup<AiLocalToWorld> AiLocalToWorldFromEntityRO;
            [ReadOnly] public ComponentLookup<AiMotion> AiMotionFromEntityRO;
            [ReadOnly] public ComponentLookup<Drasario.Vehicle.DOTS.MotionDataContainer> MotionDataIntervalContainerFromEntityRO;
            [ReadOnly] public ComponentLookup<ClampedVelocityData> ClampedVelocityDataFromEntityRO;
            [ReadOnly] public ComponentLookup<SafetyDistance> SafetyDistanceFromEntityRO;

            /// <summary>
            /// Resolves the chunk's owner once, then walks every entity in the chunk by index; each
            /// entity describes one target of that owner. Of the two loops, the first also fills
            /// racing-line data and the second fills only opponent, avoidance and CLR data. A chunk
            /// takes exactly one of them.
            /// </summary>
            public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
            {
                // Indexed access, so the management entity must carry this buffer.
                DynamicBuffer<AiBehaviourIdToMainEntity> aiBehaviourIdToMainEntity
                    = AiBehaviourIdToMainEntityFromEntityTypeRO[AiManagementEntity];
                DynamicBuffer<OpponentDataOwnerIndexToId> opponentDataOwnerIndexToId
                    = OpponentDataOwnerIndexToIdFromEntityTypeRO[AiManagementEntity];

                // The shared component index, not the value, is the key into the owner index table
                // on the management entity.
                int ownerSharedComponentIndex = chunk.GetSharedComponentIndex(AiOpponentDataOwnerIdTypeRO);
                // Maps the chunk's shared-component index to an owner behaviour id. The result is
                // compared with NULL below before it is used.
                AiOpponentDataOwnerId ownerId
                    = AiManagerHelpers.GetAiOpponentDataOwnerId(in opponentDataOwnerIndexToId, ownerSharedComponentIndex);

                // A chunk with no valid owner, or an owner no longer registered, is left untouched
                // for this frame.
                if (ownerId.Equals(AiOpponentDataOwnerId.NULL)
                    || !AiManagerHelpers.TryGetAiMainEntity(in aiBehaviourIdToMainEntity, in ownerId.value, out Entity ownerEntity))
                {
                    // Returning here skips every entity in the chunk, so all of its pair data
                    // keeps last frame's values.
                    return;
                }

                // Owner components are read once per chunk, since every entity in it shares that
                // owner.
                AiBound ownerBound = AiBoundFromEntityRO[ownerEntity];
                // Together with the bound above, seven owner components are read by indexer, so an
                // owner registered to a main entity must have every one of them.
                AiLocalToWorld ownerLocalToWorld = AiLocalToWorldFromEntityRO[ownerEntity];
                AiMotion ownerMotion = AiMotionFromEntityRO[ownerEntity];
                AiRacingLineRegistration ownerRegistration = AiBehaviourRacingLineRegistrationFromEntityRO[ownerEntity];
                // Copied locally because ComputeFollowSpeed takes it by ref; the lookup itself
                // stays read-only.
                Drasario.Vehicle.DOTS.MotionDataContainer ownerMotionDataContainer = MotionDataIntervalContainerFromEntityRO[ownerEntity];
                ClampedVelocityData ownerClampedVelocityData = ClampedVelocityDataFromEntityRO[ownerEntity];
                SafetyDistance ownerSafetyDistance = SafetyDistanceFromEntityRO[ownerEntity];

                // All arrays and the buffer accessor are indexed by the same i, which is the
                // entity's position in this chunk.
                NativeArray<AiOpponentDataTargetId> targetIds = chunk.GetNativeArray(ref AiOpponentDataTargetIdTypeRO);
                NativeArray<AiOpponentData> opponentDatas = chunk.GetNativeArray(ref AiOpponentDataTypeRW);
                NativeArray<AiOpponentAvoidanceData> avoidanceDatas = chunk.GetNativeArray(ref AiOpponentAvoidanceDataTypeRW);
                NativeArray<AiOpponentClrData> clrDatas = chunk.GetNativeArray(ref AiOpponentClrDataTypeRW);
                BufferAccessor<AiOpponentClrDistance> clrDistancesAccessor = chunk.GetBufferAccessor(ref AiOpponentClrDistanceTypeRW);
                // Loop bound for both paths.
                int count = chunk.Count;

                // The racing-line path needs both optional components on the chunk and a racing
                // line on the owner; otherwise the simpler path below is used.
                if (chunk.Has(ref AiOpponentRacingLineDataTypeRW)
                    && chunk.Has(ref AiOpponentAvoidanceRacingLineDataTypeRW)
                    && AiBehaviourRacingLineContainerFromEntityRO.HasComponent(ownerEntity))
                {
                    // Fetched only after chunk.Has has confirmed that both components are present.
                    NativeArray<AiOpponentRacingLineData> racingLineDatas = chunk.GetNativeArray(ref AiOpponentRacingLineDataTypeRW);
                    NativeArray<AiOpponentAvoidanceRacingLineData> avoidanceRacingLineDatas
                        = chunk.GetNativeArray(ref AiOpponentAvoidanceRacingLineDataTypeRW);
                    // The owner's racing line, shared by every pair in the chunk.
                    AiRacingLineContainer racingLineContainer = AiBehaviourRacingLineContainerFromEntityRO[ownerEntity];

                    // Example: take a chunk of three entities whose targets are the owner itself,
                    // a registered id B and an unregistered id C. Only the second entity is
                    // updated; the other two keep their previous values.
                    for (int i = 0; i < count; ++i)
                    {
                        AiBehaviourId targetId = targetIds[i].value;

                        // Pairs an owner with itself are skipped, as are targets not registered to
                        // a main entity; their data keeps last frame's values.
                        if (targetId.Equals(ownerId.value)
                            || !AiManagerHelpers.TryGetAiMainEntity(in aiBehaviourIdToMainEntity, in targetId, out Entity targetEntity))
                        {
                            continue;
                        }

                        // Target components are read by indexer, so a registered target must have
                        // bound, transform, motion and racing-line registration. Only its motion
                        // data container is optional.
                        AiBound targetBound = AiBoundFromEntityRO[targetEntity];
                        AiLocalToWorld targetLocalToWorld = AiLocalToWorldFromEntityRO[targetEntity];
                        AiMotion targetMotion = AiMotionFromEntityRO[targetEntity];
                        AiRacingLineRegistration targetRegistration = AiBehaviourRacingLineRegistrationFromEntityRO[targetEntity];

                        // Combines the owner's world transform, velocity and acceleration with the
                        // target's world position and motion, plus both lateral deviations.
                        var opponentDataParameters = new AiOpponentDataComputeParameters()
                        {
                            ownerLocalToWorld = ownerLocalToWorld.value,
                            worldOwnerVelocity = ownerMotion.linearVelocity,
                            worldOwnerAcceleration = ownerMotion.linearAcceleration,
                            ownerLateralDeviation = ownerRegistration.lateralDeviation,
                            worldTargetPosition = targetLocalToWorld.Position,
                            worldTargetVelocity = targetMotion.linearVelocity,
                            worldTargetAcceleration = targetMotion.linearAcceleration,
                            targetLateralDeviation = targetRegistration.lateralDeviation
                        };
                        // The opponent data is written before the avoidance parameters are built,
                        // because those parameters read opponentDatas[i] back.
                        opponentDatas[i] = AiOpponentsHelper.ComputeOpponentData(opponentDataParameters);

                        // Both registrations are taken against the owner's racing line, not the
                        // target's.
                        var racingLineDataParameters = new AiOpponentRacingLineDataComputeParameters()
                        {
                            racingLine = racingLineContainer.racingLine,
                            ownerRegistration = ownerRegistration.registration,
                            targetRegistration = targetRegistration.registration
                        };
                        // Also written first for the same reason: the avoidance parameters read
                        // racingLineDatas[i].
                        racingLineDatas[i] = AiOpponentsHelper.ComputeOpponentRacingLineData(racingLineDataParameters);

                        // opponentData and opponentRacingLineData are struct copies taken at this
                        // point, so they hold the values written just above for this frame.
                        var avoidanceDataParameters = new AiOpponentAvoidanceDataComputeParameters()
                        {
                            ownerLongitudinalVelocity = ownerMotion.longitudinalVelocity,
                            targetLongitudinalVelocity = targetMotion.longitudinalVelocity,
                            ownerLongitudinalAcceleration = ownerMotion.longitudinalAcceleration,
                            targetLongitudinalAcceleration = targetMotion.longitudinalAcceleration,
                            ownerLateralDeviation = ownerRegistration.lateralDeviation,
                            targetLateralDeviation = targetRegistration.lateralDeviation,
                            ownerBound = ownerBound,
                            targetBound = targetBound,
                            opponentData = opponentDatas[i],
                            opponentRacingLineData = racingLineDatas[i],
                            ownerClampedVelocityData = ownerClampedVelocityData,
                            ownerSafetyDistance = ownerSafetyDistance
                        };

                        // Flat overlap of the two bounds, computed from their current transforms,
                        // feeds the avoidance step below.
                        AiOpponentBoundsFlatIntersectionData intersectionData = AiOpponentsHelper.ComputeBoundsFlatOverlapping(
                            in ownerLocalToWorld, in ownerBound, in targetLocalToWorld, in targetBound);

                        // Components are copied out, updated by ref, then written back at the end;
                        // the CLR buffer is a live view, so edits to it apply directly.
                        AiOpponentAvoidanceData avoidanceData = avoidanceDatas[i];
                        AiOpponentClrData clrData = clrDatas[i];
                        AiOpponentAvoidanceRacingLineData avoidanceRacingLineData = avoidanceRacingLineDatas[i];
                        // A live view into this entity's buffer, so the avoidance helper's edits
                        // land directly in chunk memory.
                        DynamicBuffer<AiOpponentClrDistance> clrDistances = clrDistancesAccessor[i];

                        // Updates avoidance, racing-line avoidance and CLR state together, and may
                        // change the CLR distance buffer.
                        AiOpponentsHelper.ComputeAvoidanceRacingLineData(ref avoidanceData, ref avoidanceRacingLineData, ref clrData,
                            ref clrDistances, in avoidanceDataParameters, in intersectionData);

                        // Follow speed is only recomputed when the target has motion data;
                        // otherwise the value from the avoidance step stays.
                        if (MotionDataIntervalContainerFromEntityRO.HasComponent(targetEntity))
                        {
                            // The owner's container copy is reused across all targets in the
                            // chunk. Because it is passed by ref, any change the helper makes to
                            // it carries over into later targets.
                            Drasario.Vehicle.DOTS.MotionDataContainer targetMotionDataContainer = MotionDataIntervalContainerFromEntityRO[targetEntity];
                            // Depends on timeToCollision and noseToTail, so it must run after the
                            // avoidance step that fills them.
                            avoidanceData.followSpeed = AiOpponentsHelper.ComputeFollowSpeed(avoidanceData.timeToCollision,
                                avoidanceData.noseToTail, ref ownerMotionDataContainer, ref targetMotionDataContainer, in avoidanceDataParameters);
                        }

                        // Assigned after the avoidance step and the follow speed, so this is the
                        // value that gets stored, whatever those steps left in the field.
                        avoidanceData.pathRelativeLateralDeviation = AiOpponentsHelper.ComputePathRelativeLateralDeviation(
                            ownerRegistration.lateralDeviation, targetRegistration.lateralDeviation);

                        // Write back in this order, leaving nothing pending before the next
                        // entity.
                        avoidanceDatas[i] = avoidanceData;
                        avoidanceRacingLineDatas[i] = avoidanceRacingLineData;
                        clrDatas[i] = clrData;
                    }

                    // Ends the chunk, so the fallback loop below never runs on a chunk that took
                    // the racing-line path.
                    return;
                }

                // Fallback path without racing-line data: only opponent and avoidance/CLR data are
                // updated.
                for (int i = 0; i < count; ++i)
                {
                    AiBehaviourId targetId = targetIds[i].value;

                    // Self pairs are skipped without logging.
                    if (targetId.Equals(ownerId.value))
                    {
                        continue;
                    }

                    if (!AiManagerHelpers.TryGetAiMainEntity(in aiBehaviourIdToMainEntity, in targetId, out Entity targetEntity))
                    {
                        // Unlike the racing-line path, an unregistered target is logged here
                        // before it is skipped.
                        UnityEngine.Debug.Log(string.Format(
                            "AiOpponentSystem continue because target id {0} is not registered into the Ai main entity.", targetId));
                        // The message is logged once per such entity for every frame in which the
                        // target stays unregistered.
                        continue;
                    }

                    // These are the same indexed target reads as in the racing-line path. The
                    // racing-line registration is still required, although only its lateral
                    // deviation is used here.
                    AiBound targetBound = AiBoundFromEntityRO[targetEntity];
                    AiLocalToWorld targetLocalToWorld = AiLocalToWorldFromEntityRO[targetEntity];
                    AiMotion targetMotion = AiMotionFromEntityRO[targetEntity];
                    AiRacingLineRegistration targetRegistration = AiBehaviourRacingLineRegistrationFromEntityRO[targetEntity];

                    var opponentDataParameters = new AiOpponentDataComputeParameters()
                    {
                        ownerLocalToWorld = ownerLocalToWorld.value,
                        worldOwnerVelocity = ownerMotion.linearVelocity,
                        worldOwnerAcceleration = ownerMotion.linearAcceleration,
                        ownerLateralDeviation = ownerRegistration.lateralDeviation,
                        worldTargetPosition = targetLocalToWorld.Position,
                        worldTargetVelocity = targetMotion.linearVelocity,
                        worldTargetAcceleration = targetMotion.linearAcceleration,
                        targetLateralDeviation = targetRegistration.lateralDeviation
                    };
                    opponentDatas[i] = AiOpponentsHelper.ComputeOpponentData(opponentDataParameters);

                    // Copied out so the helper can update them by ref; they are written back after
                    // the call.
                    AiOpponentAvoidanceData avoidanceData = avoidanceDatas[i];
                    AiOpponentClrData clrData = clrDatas[i];
                    DynamicBuffer<AiOpponentClrDistance> clrDistances = clrDistancesAccessor[i];

                    // Reads opponentDatas[i], so it must follow the write just above.
                    AiOpponentsHelper.ComputeAvoidanceData(ref avoidanceData, ref clrData, ref clrDistances,
                        opponentDatas[i], ownerBound, targetBound);

                    // This loop never writes racing-line components, even when the chunk has one
                    // of them, and it does not run the follow-speed or path-relative-deviation
                    // steps of the racing-line path.
                    avoidanceDatas[i] = avoidanceData;
                    clrDatas[i] = clrData;
                }
            }
        }
    }
}

/*
 * Fills in the follow speed stored on each traffic AI's opponent avoidance records, and runs in
 * the overtaking group ahead of the opponent overtaking system. All records in a chunk share one
 * owner, which is resolved to the owner's main entity through buffers on the AI management
 * singleton entity. Each record's target id is resolved the same way. The job then reads both
 * AiMotion components and turns the record's time to collision and nose-to-tail gap into a speed
 * that it writes back into the record. OnUpdate must refresh the handles built in OnCreate before
 * it schedules the parallel chunk job.
 */
using Drasario.Ai.DOTS;
using Drasario.DOTS;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using static Drasario.Ai.DOTS.AiManagerHelpers;

namespace Drasario.GCU3.Ai.DOTS
{
    [UpdateInGroup(typeof(AiOvertakingSystemGroup))]
    [UpdateBefore(typeof(OpponentAiOvertakingSystem))]
    [BurstCompile]
    public partial struct TrafficAiComputeFollowSpeedVelocitySystem : ISystem
    {
        #region Queries

        /// <summary>
        /// Matches active traffic AI entities that carry avoidance data plus owner and target ids;
        /// of these, only the avoidance data is written.
        /// </summary>
        private EntityQuery _opponentDataQuery;

        #endregion

        #region TypeHandle

        private ComponentTypeHandle<AiOpponentDataTargetId> _aiOpponentDataTargetIdTypeRO;
        private ComponentTypeHandle<AiOpponentAvoidanceData> _aiOpponentAvoidanceDataTypeRW;
        private SharedComponentTypeHandle<AiOpponentDataOwnerId> _aiOpponentDataOwnerIdTypeRO;

        #endregion

        #region FromEntity

        private BufferLookup<AiBehaviourIdToMainEntity> _aiBehaviourIdToMainEntityFromEntityTypeRO;
        private BufferLookup<OpponentDataOwnerIndexToId> _opponentDataOwnerIndexToIdFromEntityTypeRO;
        private ComponentLookup<AiMotion> _aiMotionFromEntityRO;
        private ComponentLookup<TrafficAiTag> _trafficAiTagFromEntityRO;

        #endregion

        public void OnCreate(ref SystemState state)
        {
            _opponentDataQuery = state.GetEntityQuery(new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<ActivateTag>(),
                    ComponentType.ReadOnly<TrafficAiTag>(),
                    ComponentType.ReadWrite<AiOpponentAvoidanceData>(),
                    ComponentType.ReadOnly<AiOpponentDataOwnerId>(),
                    ComponentType.ReadOnly<AiOpponentDataTargetId>()
                },
            });
            // OnUpdate is skipped entirely while no entity matches the query.
            state.RequireForUpdate(_opponentDataQuery);

            _aiOpponentDataTargetIdTypeRO = state.GetComponentTypeHandle<AiOpponentDataTargetId>(isReadOnly: true);
            _aiOpponentAvoidanceDataTypeRW = state.GetComponentTypeHandle<AiOpponentAvoidanceData>();
            _aiOpponentDataOwnerIdTypeRO = state.GetSharedComponentTypeHandle<AiOpponentDataOwnerId>();
            _aiBehaviourIdToMainEntityFromEntityTypeRO = state.GetBufferLookup<AiBehaviourIdToMainEntity>(isReadOnly: true);
            _opponentDataOwnerIndexToIdFromEntityTypeRO = state.GetBufferLookup<OpponentDataOwnerIndexToId>(isReadOnly: true);
            _aiMotionFromEntityRO = state.GetComponentLookup<AiMotion>(isReadOnly: true);
            _trafficAiTagFromEntityRO = state.GetComponentLookup<TrafficAiTag>(isReadOnly: true);
        }

        public void OnDestroy(ref SystemState state)
        {
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Without the management singleton there are no id-to-entity buffers to resolve owners
            // and targets, so nothing is computed this frame.
            if (!SystemAPI.TryGetSingletonEntity<AiManagementTag>(out Entity aiManagementEntity))
            {
                return;
            }

            // Handles and lookups are refreshed every frame before being copied into the job, so
            // they match the world's current state rather than the state seen at OnCreate.
            _aiOpponentDataTargetIdTypeRO.Update(ref state);
            _aiOpponentAvoidanceDataTypeRW.Update(ref state);
            _aiOpponentDataOwnerIdTypeRO.Update(ref state);
            _aiBehaviourIdToMainEntityFromEntityTypeRO.Update(ref state);
            _opponentDataOwnerIndexToIdFromEntityTypeRO.Update(ref state);
            _aiMotionFromEntityRO.Update(ref state);
            _trafficAiTagFromEntityRO.Update(ref state);

            var computeFollowSpeedVelocityJob = new ComputeFollowSpeedVelocityJob
            {
                AiManagementEntity = aiManagementEntity,
                AiBehaviourIdToMainEntityFromEntityTypeRO = _aiBehaviourIdToMainEntityFromEntityTypeRO,
                OpponentDataOwnerIndexToIdFromEntityTypeRO = _opponentDataOwnerIndexToIdFromEntityTypeRO,
                AiOpponentDataOwnerIdTypeRO = _aiOpponentDataOwnerIdTypeRO,
                AiOpponentAvoidanceDataTypeRW = _aiOpponentAvoidanceDataTypeRW,
                AiOpponentDataTargetIdTypeRO = _aiOpponentDataTargetIdTypeRO,
                AiMotionFromEntityRO = _aiMotionFromEntityRO,
                TrafficAiTagFromEntityRO = _trafficAiTagFromEntityRO
            };
            // Chains onto the existing dependency so earlier writers of these components finish
            // first; the job then runs once per matching chunk on worker threads.
            state.Dependency = computeFollowSpeedVelocityJob.ScheduleParallel(_opponentDataQuery, state.Dependency);
        }

        [BurstCompile]
        private partial struct ComputeFollowSpeedVelocityJob
            : IJobChunk
        {
            /// <summary>
            /// Entity whose two id-mapping buffers are read by every chunk.
            /// </summary>
            public Entity AiManagementEntity;

            [ReadOnly]
            public BufferLookup<AiBehaviourIdToMainEntity> AiBehaviourIdToMainEntityFromEntityTypeRO;
            [ReadOnly]
            public BufferLookup<OpponentDataOwnerIndexToId> OpponentDataOwnerIndexToIdFromEntityTypeRO;

            /// <summary>
            /// Only writable field; each chunk's records are touched only by the worker running
            /// that chunk, so parallel writes do not overlap.
            /// </summary>
            public ComponentTypeHandle<AiOpponentAvoidanceData> AiOpponentAvoidanceDataTypeRW;
            [ReadOnly]
            public SharedComponentTypeHandle<AiOpponentDataOwnerId> AiOpponentDataOwnerIdTypeRO;
            [ReadOnly]
            public ComponentTypeHandle<AiOpponentDataTargetId> AiOpponentDataTargetIdTypeRO;
            [ReadOnly]
            public ComponentLookup<AiMotion> AiMotionFromEntityRO;
            [ReadOnly]
            public ComponentLookup<TrafficAiTag> TrafficAiTagFromEntityRO;

            public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
            {
                DynamicBuffer<AiBehaviourIdToMainEntity> aiBehaviourIdToMainEntityBuffer = AiBehaviourIdToMainEntityFromEntityTypeRO[AiManagementEntity];
                DynamicBuffer<OpponentDataOwnerIndexToId> opponentDataOwnerIndexToIdBuffer = OpponentDataOwnerIndexToIdFromEntityTypeRO[AiManagementEntity];
                // The owner is a shared component, so one index covers the whole chunk; the index
                // is mapped to an owner id through the management entity's owner-index buffer
                // instead of reading the shared value directly.
                int chunkAiOpponentDataOwnerIdSharedComponentIndex = chunk.GetSharedComponentIndex(AiOpponentDataOwnerIdTypeRO);

                AiOpponentDataOwnerId ownerAiBehaviourId = GetAiOpponentDataOwnerId(in opponentDataOwnerIndexToIdBuffer,
                    chunkAiOpponentDataOwnerIdSharedComponentIndex);
                // A NULL owner, or an owner with no main entity, leaves every record in the chunk
                // unchanged.
                if (ownerAiBehaviourId.Equals(AiOpponentDataOwnerId.NULL) ||
                    !TryGetAiMainEntity(in aiBehaviourIdToMainEntityBuffer, in ownerAiBehaviourId.value, out Entity ownerMainEntity))
                {
                    return;
                }

                // Read once per chunk because every record in the chunk shares this owner.
                AiMotion ownerAiMotion = AiMotionFromEntityRO[ownerMainEntity];

                NativeArray<AiOpponentDataTargetId> chunkAiOpponentDataTargetIds = chunk.GetNativeArray(ref AiOpponentDataTargetIdTypeRO);
                NativeArray<AiOpponentAvoidanceData> chunkAiOpponentAvoidanceDatas = chunk.GetNativeArray(ref AiOpponentAvoidanceDataTypeRW);
                for (int i = 0, length = chunk.Count; i < length; i++)
                {
                    AiBehaviourId targetAiBehaviourId = chunkAiOpponentDataTargetIds[i].value;
                    // Records that point back at the owner, at an id with no main entity, or at a
                    // main entity without TrafficAiTag keep their previous followSpeed.
                    if (targetAiBehaviourId.Equals(ownerAiBehaviourId.value) ||
                        !TryGetAiMainEntity(in aiBehaviourIdToMainEntityBuffer, in targetAiBehaviourId,
                            out Entity targetMainEntity) || !TrafficAiTagFromEntityRO.HasComponent(targetMainEntity))
                    {
                        continue;
                    }

                    AiMotion targetAiMotion = AiMotionFromEntityRO[targetMainEntity];

                    // The array element is a struct copy, so the changed value must be stored back
                    // at index i or the new followSpeed is lost.
                    AiOpponentAvoidanceData targetAiOpponentAvoidanceData = chunkAiOpponentAvoidanceDatas[i];
                    targetAiOpponentAvoidanceData.followSpeed = ComputeSimpleFollowSpeed(in ownerAiMotion, in targetAiMotion,
                        in targetAiOpponentAvoidanceData);
                    chunkAiOpponentAvoidanceDatas[i] = targetAiOpponentAvoidanceData;
                }
            }

            /// <summary>
            /// Solves gap = speed × time + ½ × acceleration × time² for speed, using the owner's
            /// longitudinal acceleration, the time to collision and the nose-to-tail gap. For
            /// example, acceleration 2, time 2 and gap 10 give (−0.5·2·4 + 10) / 2 = 3.
            /// </summary>
            private float ComputeSimpleFollowSpeed(in AiMotion ownerMotion, in AiMotion targetMotion,
                in AiOpponentAvoidanceData targetAiOpponentAvoidanceData)
            {
                // Times to collision at or below this bypass the formula, which would otherwise
                // divide by a near-zero time.
                const float TimeToCollideThreshold = 0.05f;
                
                float timeToCollision = targetAiOpponentAvoidanceData.timeToCollision;
                float noseToTail = targetAiOpponentAvoidanceData.noseToTail;
                float ownerAcceleration = ownerMotion.longitudinalAcceleration;
                float speed = targetMotion.longitudinalVelocity;

                // Also covers touching or overlapping vehicles (gap zero or negative). In either
                // case the follow speed is simply the target's own longitudinal velocity; a time
                // of 0.04, for instance, returns that velocity unchanged.
                if (timeToCollision <= TimeToCollideThreshold || noseToTail <= 0.0f)
                {
                    return speed;
                }
                
                // Time here is strictly above 0.05, so the division is never by zero. With zero
                // owner acceleration this reduces to gap / time, for example 10 / 2 = 5; a braking
                // owner (negative acceleration) raises the result above that.
                return (-0.5f * ownerAcceleration * timeToCollision * timeToCollision + noseToTail) / timeToCollision;
            }
        }
    }
}

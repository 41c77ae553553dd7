/*
 * Decides each frame, for AI owners that track nearby vehicles, whether the owner should match the
 * speed of a vehicle ahead instead of keeping its own pace. The system collects the chunks of
 * per-target avoidance data, which are grouped by a shared owner id, and schedules one parallel
 * chunk job over them. Only the first chunk of each owner does the work: it gathers that owner's
 * targets from all of its chunks, filters them by path distance, lateral overlap and time to
 * collision, and ranks the rest by a priority score. The best candidate is then checked against a
 * stopping-distance estimate, and the result goes into the owner's follow-speed component. The
 * lookups are refreshed in OnUpdate before the job is built, and the chunk list lives until the
 * job has finished.
 */
using Drasario.Ai.DOTS;
using Drasario.DOTS;
using Drasario.TrackCommon;
using Drasario.Vehicle.DOTS;
using Unity.Collections;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;

namespace Drasario.GCU3.Ai.DOTS
{
   [UpdateInGroup(typeof(AiOvertakingSystemGroup))]
   [BurstCompile]
   public partial struct OpponentAiOvertakingSystem : ISystem, ISystemCompilerGenerated
   {
      #region Fields

      /// <summary>
      /// Matches the per-target data entities. Each one is activated and carries a shared owner id,
      /// a target id and avoidance data, and is tagged as either traffic or opponent AI.
      /// </summary>
      private EntityQuery _opponentsQuery;

      /// <summary>
      /// Cached once at creation and refreshed at the start of every OnUpdate, before being copied
      /// into the job.
      /// </summary>
      private BufferLookup<AiBehaviourIdToMainEntity> _aiBehaviourIdToMainEntityFromEntityTypeRO;
      private BufferLookup<OpponentDataOwnerIndexToId> _opponentDataOwnerIndexToIdFromEntityTypeRO;
      private ComponentTypeHandle<AiOpponentAvoidanceData> _aiOpponentAvoidanceDataTypeRO;
      private SharedComponentTypeHandle<AiOpponentDataOwnerId> _aiOpponentDataOwnerIdTypeRO;
      private ComponentTypeHandle<AiOpponentDataTargetId> _aiOpponentDataTargetIdTypeRO;
      private ComponentLookup<AiBound> _aiBoundFromEntityRO;
      private ComponentLookup<AiMotion> _aiMotionFromEntityRO;
      private ComponentLookup<TrafficAiTag> _trafficAiTagFromEntityRO;
      private ComponentLookup<OpponentAiTag> _opponentAiTagFromEntityRO;
      private ComponentLookup<SafetyDistance> _safetyDistanceFromEntityRO;
      private ComponentLookup<MotionDataContainer> _motionDataContainerFromEntityRO;
      private ComponentLookup<AiSteeringPosition> _aiSteeringPositionFromEntityRO;
      private ComponentLookup<AvoidOpponents> _avoidOpponentsFromEntityRO;
      private ComponentLookup<OvertakingSettingsBlobContainer> _overtakingSettingsBlobContainerFromEntityRO;
      private ComponentLookup<AiBehaviourHeatmapEntities> _aiBehaviourHeatmapEntitiesFromEntityRO;
      private ComponentLookup<DrivingSettingsBlobContainer> _aiDrivingSettingsBlobContainerFromEntityRO;
      /// <summary>
      /// The job reads and writes the owner's follow-speed state through this lookup.
      /// </summary>
      private ComponentLookup<AiFollowSpeedComponentData> _aiOpponentFollowSpeedFromEntityRW;
      private BufferLookup<AttractionMapElement> _attractionMapElementFromEntityRO;
      private BufferLookup<RepulsionMapElement> _repulsionMapElementFromEntityRO;
      private ComponentLookup<HeatmapIdentity> _heatmapIdentityFromEntityRO;
      private ComponentLookup<HeatMapData> _heatMapDataFromEntityRO;

      #endregion

      #region ISystem

      /// <summary>
      /// Builds the query and caches every lookup and handle once, so OnUpdate only has to refresh
      /// them.
      /// </summary>
      public void OnCreate(ref SystemState state)
      {
         // Both the All and Any parts must hold, so a data entity that has neither tag is never
         // processed.
         var opponentsQueryDesc = new EntityQueryDesc
         {
            All = new []
            {
               ComponentType.ReadOnly<ActivateTag>(),
               ComponentType.ReadOnly<AiOpponentDataOwnerId>(),
               ComponentType.ReadOnly<AiOpponentDataTargetId>(),
               ComponentType.ReadOnly<AiOpponentAvoidanceData>(),
            },
            Any = new []
            {
               ComponentType.ReadOnly<TrafficAiTag>(),
               ComponentType.ReadOnly<OpponentAiTag>(),
            }
         };
         
         _opponentsQuery = state.GetEntityQuery(opponentsQueryDesc);
         
         // OnUpdate is skipped in any frame where no entity matches the query.
         state.RequireForUpdate(_opponentsQuery);

         // RO
         _aiBehaviourIdToMainEntityFromEntityTypeRO = state.GetBufferLookup<AiBehaviourIdToMainEntity>(true);
         _opponentDataOwnerIndexToIdFromEntityTypeRO = state.GetBufferLookup<OpponentDataOwnerIndexToId>(true);
         _aiOpponentAvoidanceDataTypeRO = state.GetComponentTypeHandle<AiOpponentAvoidanceData>(true);
         // Shared component handles take no read-only flag; the job only reads the owner id
         // through this one.
         _aiOpponentDataOwnerIdTypeRO = state.GetSharedComponentTypeHandle<AiOpponentDataOwnerId>();
         _aiOpponentDataTargetIdTypeRO = state.GetComponentTypeHandle<AiOpponentDataTargetId>(true);
         // Requested without the read-only flag because the job writes follow-speed data back to
         // owner entities.
         _aiOpponentFollowSpeedFromEntityRW = state.GetComponentLookup<AiFollowSpeedComponentData>();
         _aiBoundFromEntityRO = state.GetComponentLookup<AiBound>(true);
         _aiMotionFromEntityRO = state.GetComponentLookup<AiMotion>(true);
         _trafficAiTagFromEntityRO = state.GetComponentLookup<TrafficAiTag>(true);
         _opponentAiTagFromEntityRO = state.GetComponentLookup<OpponentAiTag>(true);
         _avoidOpponentsFromEntityRO = state.GetComponentLookup<AvoidOpponents>(true);
         _safetyDistanceFromEntityRO = state.GetComponentLookup<SafetyDistance>(true);
         _motionDataContainerFromEntityRO = state.GetComponentLookup<MotionDataContainer>(true);
         _aiSteeringPositionFromEntityRO = state.GetComponentLookup<AiSteeringPosition>(true);
         _overtakingSettingsBlobContainerFromEntityRO = state.GetComponentLookup<OvertakingSettingsBlobContainer>(true);
         _aiBehaviourHeatmapEntitiesFromEntityRO = state.GetComponentLookup<AiBehaviourHeatmapEntities>(true);
         _aiDrivingSettingsBlobContainerFromEntityRO = state.GetComponentLookup<DrivingSettingsBlobContainer>(true);
         _attractionMapElementFromEntityRO = state.GetBufferLookup<AttractionMapElement>(true);
         _repulsionMapElementFromEntityRO = state.GetBufferLookup<RepulsionMapElement>(true);
         _heatmapIdentityFromEntityRO = state.GetComponentLookup<HeatmapIdentity>(true);
         _heatMapDataFromEntityRO = state.GetComponentLookup<HeatMapData>(true);
      }

      /// <summary>
      /// Nothing to release here, because the query and the lookups are obtained through the system
      /// state.
      /// </summary>
      public void OnDestroy(ref SystemState state)
      {
      }
 
      [BurstCompile]
      public void OnUpdate(ref SystemState state)
      {
         // The management entity holds the id-mapping buffers that the job reads. Without it no
         // owner can be resolved, so the whole frame is skipped.
         if (!SystemAPI
                 .TryGetSingletonEntity<AiManagementTag>(out var aiManagementEntity))
         {
            return;
         }
         
         // Cached lookups and handles go stale between frames. Update brings each one up to date
         // with this system's state before it is handed to the job.
         _aiBehaviourIdToMainEntityFromEntityTypeRO.Update(ref state);
         _opponentDataOwnerIndexToIdFromEntityTypeRO.Update(ref state);
         _aiOpponentAvoidanceDataTypeRO.Update(ref state);
         _aiOpponentDataOwnerIdTypeRO.Update(ref state);
         _aiOpponentDataTargetIdTypeRO.Update(ref state);
         _aiOpponentFollowSpeedFromEntityRW.Update(ref state);
         _aiBoundFromEntityRO.Update(ref state);
         _aiMotionFromEntityRO.Update(ref state);
         _trafficAiTagFromEntityRO.Update(ref state);
         _opponentAiTagFromEntityRO.Update(ref state);
         _safetyDistanceFromEntityRO.Update(ref state);
         _motionDataContainerFromEntityRO.Update(ref state);
         _aiSteeringPositionFromEntityRO.Update(ref state);
         _avoidOpponentsFromEntityRO.Update(ref state);
         _overtakingSettingsBlobContainerFromEntityRO.Update(ref state);
         _aiBehaviourHeatmapEntitiesFromEntityRO.Update(ref state);
         _aiDrivingSettingsBlobContainerFromEntityRO.Update(ref state);
         _attractionMapElementFromEntityRO.Update(ref state);
         _repulsionMapElementFromEntityRO.Update(ref state);
         _heatmapIdentityFromEntityRO.Update(ref state);
         _heatMapDataFromEntityRO.Update(ref state);
               
         // An owner's target data may span several chunks (traffic and opponent targets are in
         // different archetypes), so each job reads all of them through this list.
         var opponentChunks = _opponentsQuery.ToArchetypeChunkListAsync(Allocator.TempJob, state.Dependency, out var opponentChunksHandle);
         // The job must not start before the chunk list is filled, so the handle that builds the
         // list is folded into the system dependency.
         state.Dependency = JobHandle.CombineDependencies(state.Dependency, opponentChunksHandle);

         // Every lookup and handle is copied by value into the job, so the job works on the copies
         // that were refreshed above.
         var opponentAiOvertakingJob = new OpponentAiOvertakingJob()
         {
            AiManagementEntity = aiManagementEntity,
            OpponentChunks = opponentChunks,
            AiBehaviourIdToMainEntityFromEntityTypeRO = _aiBehaviourIdToMainEntityFromEntityTypeRO,
            OpponentDataOwnerIndexToIdFromEntityTypeRO = _opponentDataOwnerIndexToIdFromEntityTypeRO,
            AiOpponentAvoidanceDataTypeRO = _aiOpponentAvoidanceDataTypeRO,
            AiOpponentDataOwnerIdTypeRO = _aiOpponentDataOwnerIdTypeRO,
            AiOpponentDataTargetIdTypeRO = _aiOpponentDataTargetIdTypeRO,
            AiOpponentFollowSpeedFromEntityRW = _aiOpponentFollowSpeedFromEntityRW,
            AiBoundFromEntityRO = _aiBoundFromEntityRO,
            AiMotionFromEntityRO = _aiMotionFromEntityRO,
            TrafficAiTagFromEntityRO = _trafficAiTagFromEntityRO,
            OpponentAiTagFromEntityRO = _opponentAiTagFromEntityRO,
            AvoidOpponentsFromEntityRO = _avoidOpponentsFromEntityRO,
            SafetyDistanceFromEntityRO = _safetyDistanceFromEntityRO,
            MotionDataContainerFromEntityRO = _motionDataContainerFromEntityRO,
            AiSteeringPositionFromEntityRO = _aiSteeringPositionFromEntityRO,
            OvertakingSettingsBlobContainerFromEntityRO = _overtakingSettingsBlobContainerFromEntityRO,
            AiBehaviourHeatmapEntitiesFromEntityRO = _aiBehaviourHeatmapEntitiesFromEntityRO,
            AiDrivingSettingsBlobContainerFromEntityRO = _aiDrivingSettingsBlobContainerFromEntityRO,
            AttractionMapElementFromEntityRO = _attractionMapElementFromEntityRO,
            RepulsionMapElementFromEntityRO = _repulsionMapElementFromEntityRO,
            HeatmapIdentityFromEntityRO = _heatmapIdentityFromEntityRO,
            HeatMapDataFromEntityRO = _heatMapDataFromEntityRO
         };

         // Execute runs once per matching chunk, possibly on several worker threads at the same
         // time.
         state.Dependency = opponentAiOvertakingJob.ScheduleParallel(_opponentsQuery, state.Dependency);
         // The list is freed only once the job that reads it has completed.
         opponentChunks.Dispose(state.Dependency);
      }

      #endregion
      
      #region Execution
   
      [BurstCompile]
      private partial struct OpponentAiOvertakingJob : IJobChunk
      {
         /// <summary>
         /// The entity whose buffers map owner indices and behaviour ids, read at the start of
         /// every Execute.
         /// </summary>
         public Entity AiManagementEntity;
         /// <summary>
         /// All matching chunks of this frame, in one fixed order. Execute scans this list to find
         /// out whether an earlier chunk shares its owner, and again to collect that owner's
         /// targets.
         /// </summary>
         [ReadOnly]
         public NativeList<ArchetypeChunk> OpponentChunks;
         
         [ReadOnly]
         public BufferLookup<AiBehaviourIdToMainEntity> AiBehaviourIdToMainEntityFromEntityTypeRO;
         [ReadOnly]
         public BufferLookup<OpponentDataOwnerIndexToId> OpponentDataOwnerIndexToIdFromEntityTypeRO;
         [ReadOnly]
         public ComponentTypeHandle<AiOpponentAvoidanceData> AiOpponentAvoidanceDataTypeRO;
         [ReadOnly]
         public SharedComponentTypeHandle<AiOpponentDataOwnerId> AiOpponentDataOwnerIdTypeRO;
         [ReadOnly]
         public ComponentTypeHandle<AiOpponentDataTargetId> AiOpponentDataTargetIdTypeRO;
         [NativeDisableParallelForRestriction]
         public ComponentLookup<AiFollowSpeedComponentData> AiOpponentFollowSpeedFromEntityRW;
         [ReadOnly]
         public ComponentLookup<AiBound> AiBoundFromEntityRO;
         [ReadOnly]
         public ComponentLookup<AiMotion> AiMotionFromEntityRO;
         [ReadOnly]
         public ComponentLookup<TrafficAiTag> TrafficAiTagFromEntityRO;
         [ReadOnly]
         public ComponentLookup<OpponentAiTag> OpponentAiTagFromEntityRO;
         [ReadOnly]
         public ComponentLookup<AvoidOpponents> AvoidOpponentsFromEntityRO;
         [ReadOnly]
         public ComponentLookup<SafetyDistance> SafetyDistanceFromEntityRO;
         [ReadOnly]
         public ComponentLookup<MotionDataContainer> MotionDataContainerFromEntityRO;
         [ReadOnly]
         public ComponentLookup<AiSteeringPosition> AiSteeringPositionFromEntityRO;
         [ReadOnly]
         public ComponentLookup<OvertakingSettingsBlobContainer> OvertakingSettingsBlobContainerFromEntityRO;
         [ReadOnly]
         public ComponentLookup<AiBehaviourHeatmapEntities> AiBehaviourHeatmapEntitiesFromEntityRO;
         [ReadOnly]
         public ComponentLookup<DrivingSettingsBlobContainer> AiDrivingSettingsBlobContainerFromEntityRO;
         [ReadOnly]
         public BufferLookup<AttractionMapElement> AttractionMapElementFromEntityRO;
         [ReadOnly]
         public BufferLookup<RepulsionMapElement> RepulsionMapElementFromEntityRO;
         [ReadOnly]
         public ComponentLookup<HeatmapIdentity> HeatmapIdentityFromEntityRO;
         [ReadOnly]
         public ComponentLookup<HeatMapData> HeatMapDataFromEntityRO;
         
         /// <summary>
         /// Each chunk holds target data for a single owner, whose data may span several chunks.
         /// The first of them chooses the owner's best blocking candidate among all of them, and
         /// updates its follow-speed state from that choice; the others leave the owner to it.
         /// </summary>
         public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
         {
            // Retrieve Management entity components
            var aiBehaviourIdToMainEntityBuffer = AiBehaviourIdToMainEntityFromEntityTypeRO[AiManagementEntity];
            // Maps shared component indices to owner ids; used below to turn this chunk's index
            // into an owner id.
            var opponentDataOwnerIndexToIdBuffer = OpponentDataOwnerIndexToIdFromEntityTypeRO[AiManagementEntity];

            // Read opponent ai owner id
            // The owner id is a shared component, so every entity in this chunk holds data about
            // targets seen by the same owner. One lookup per chunk is therefore enough.
            var aiOpponentDataOwnerIdIndex = chunk.GetSharedComponentIndex(AiOpponentDataOwnerIdTypeRO);
            // An earlier chunk of the same owner chooses for it.
            for (int i = 0; OpponentChunks[i] != chunk; i++)
            {
               if (OpponentChunks[i].GetSharedComponentIndex(AiOpponentDataOwnerIdTypeRO) == aiOpponentDataOwnerIdIndex)
               {
                  // The loop stops when it reaches this chunk, so only chunks listed before it are
                  // compared. Returning leaves the owner to that earlier chunk, which also reads
                  // this chunk's targets.
                  return;
               }
            }
            // Turns the chunk's shared component index into the owner id through the management
            // buffer.
            var aiOpponentDataOwnerId = AiManagerHelpers.GetAiOpponentDataOwnerId(in opponentDataOwnerIndexToIdBuffer, aiOpponentDataOwnerIdIndex);
            var nullEntity = Entity.Null;
            // An owner id equal to NULL, or one with no main entity in the behaviour buffer,
            // leaves nothing to update. On success TryGetAiMainEntity writes the owner's main
            // entity into nullEntity.
            if (aiOpponentDataOwnerId.Equals(AiOpponentDataOwnerId.NULL)
                || !AiManagerHelpers.TryGetAiMainEntity(in aiBehaviourIdToMainEntityBuffer, 
                                                          in aiOpponentDataOwnerId.value,
                                                          out nullEntity))
            {
               return;
            }
            
            // If the owner is currently disabling ai overtaking
            if (!OpponentAiTagFromEntityRO.HasComponent(nullEntity) || !AvoidOpponentsFromEntityRO[nullEntity].enabled)
            {
               // Returning here leaves the owner's follow-speed component as an earlier frame set
               // it.
               return;
            }
            
            // Retrieve owner entity components data
            var aiBound = AiBoundFromEntityRO[nullEntity];
            var aiMotion = AiMotionFromEntityRO[nullEntity];
            var overtakingSettingsBlobContainer = OvertakingSettingsBlobContainerFromEntityRO[nullEntity];
            var aiBehaviourHeatmapEntities = AiBehaviourHeatmapEntitiesFromEntityRO[nullEntity];
            var aiSafetyDistance = SafetyDistanceFromEntityRO[nullEntity];
            var aiMotionDataContainer = MotionDataContainerFromEntityRO[nullEntity];
            var aiSteeringPosition = AiSteeringPositionFromEntityRO[nullEntity];
            // A local copy: the changes below take effect only when it is written back at the end
            // of Execute.
            var aiOpponentFollowSpeed = AiOpponentFollowSpeedFromEntityRW[nullEntity];
            var drivingSettingsBlobContainer = AiDrivingSettingsBlobContainerFromEntityRO[nullEntity];
            
            // Prepare native arrays
            var followSpeedCandidates = new NativeList<AiOpponentAvoidanceData>(5, Allocator.Temp);

            // Fill overtaking candidate buffer from each chunk of the owner's target data
            for (int i = 0; i < OpponentChunks.Length; i++)
            {
               var ownerChunk = OpponentChunks[i];
               if (ownerChunk.GetSharedComponentIndex(AiOpponentDataOwnerIdTypeRO) == aiOpponentDataOwnerIdIndex)
               {
                  // Targets are appended in list order, so candidate order follows chunk order
                  // and, within a chunk, entity order. This order decides ties in the selection.
                  FillFollowSpeedCandidates(aiOpponentDataOwnerId, ownerChunk.GetNativeArray(ref AiOpponentDataTargetIdTypeRO), ownerChunk.GetNativeArray(ref AiOpponentAvoidanceDataTypeRO),
                                            overtakingSettingsBlobContainer, ref followSpeedCandidates, ownerChunk.Count);
               }
            }
            
            // Get owner bound
            var ownerHalfWidth = aiBound.value.Extents.x * 0.5f;
            
            // Get default time to reach velocity
            ref var drivingSettings = ref drivingSettingsBlobContainer.blobReference.Value;
            // Passed to ShouldUseFollowSpeed as the reaction time, so that speed times this value
            // is added to the distance the owner needs.
            var defaultTimeToReachVelocity = drivingSettings.defaultDrivingData.defaultTimeToReachVelocity;
            
            // Select best follow speed avoidance candidate
            SelectBestFollowSpeedCandidate(followSpeedCandidates, overtakingSettingsBlobContainer, ownerHalfWidth, out var bestCandidateIndex);
            // -1 means that no candidate passed the filters with a score above float.MinValue, so
            // follow speed is turned off.
            if (bestCandidateIndex != -1)
            {
               var bestCandidate = followSpeedCandidates[bestCandidateIndex];
               var targetFollowSpeed = bestCandidate.followSpeed;
               
               var useFollowSpeed = ShouldUseFollowSpeed(aiMotion.longitudinalVelocity, targetFollowSpeed, bestCandidate.timeToCollision, 
                                                         defaultTimeToReachVelocity, ref aiMotionDataContainer.globalLevelMotionData, aiSteeringPosition.value);
               
               // When follow speed is refused, only the flag is cleared. The target velocity, time
               // to collision and base velocity keep their previous values.
               if (!useFollowSpeed)
               {
                  aiOpponentFollowSpeed.useFollowSpeed = false;
               }
               else
               {
                  aiOpponentFollowSpeed.useFollowSpeed = true;
                  aiOpponentFollowSpeed.followSpeedTargetVelocity = targetFollowSpeed;
                  aiOpponentFollowSpeed.timeToCollisionInS = bestCandidate.timeToCollision;
                  // Records the owner's own longitudinal velocity at the moment follow speed is
                  // engaged.
                  aiOpponentFollowSpeed.baseTargetVelocity = aiMotion.longitudinalVelocity;
               }
            }
            else
            {
               aiOpponentFollowSpeed.useFollowSpeed = false;
            }
            
            // Chunks run in parallel and each writes to its owner entity; only the first chunk of
            // each owner gets here, so no two write the same component.
            AiOpponentFollowSpeedFromEntityRW[nullEntity] = aiOpponentFollowSpeed;

            followSpeedCandidates.Dispose();
         }
         
         /// <summary>
         /// Returns the index of the highest-priority candidate that passes every filter, or -1. A
         /// candidate must be eligible and overlap the owner laterally at a 0.7 safety width ratio.
         /// Its nose-to-tail gap must not be negative, and its time to collision must lie between 0
         /// and minSafeTtc inclusive or be exactly float.MaxValue. A score must strictly beat the
         /// best so far, so ties keep the earlier candidate: scores 3, 5, 5 pick index 1.
         /// </summary>
         private void SelectBestFollowSpeedCandidate(in NativeList<AiOpponentAvoidanceData> followSpeedCandidates, in OvertakingSettingsBlobContainer settings,
                                               float ownerHalfWidth, out int bestCandidateIndex)
         {
            var bestCandidateIdx = -1;
            var bestPriority = float.MinValue;
            // The settings' minSafeTtc is the largest time to collision accepted here.
            var maxTtc = settings.blobReference.Value.minSafeTtc;
            
            for (int i = 0, n = followSpeedCandidates.Length; i < n; ++i)
            {
               var opponentData = followSpeedCandidates[i];
               var isOpponentOverlap = IsBoundOverlaping(opponentData.pathRelativeLateralDeviation, ownerHalfWidth, opponentData.vehicleHalfWidth, 
                                                         opponentData.isOpponentOnSide, 0.7f);
               // If the target is eligible for follow speed 
               if (!opponentData.isEligibleForFollowSpeed || !isOpponentOverlap || opponentData.noseToTail < 0f ||
                   !(opponentData.timeToCollision >= 0f && opponentData.timeToCollision <= maxTtc
                     || opponentData.timeToCollision == float.MaxValue))
               {
                  continue;
               }
               
               // The score combines path distance, lateral deviation, time to collision, the
               // target's longitudinal velocity and the overtaking settings, computed by the
               // shared helper.
               var priorityScore = AiOvertakingHelpers.ComputeOvertakingTargetPriority(opponentData.pathRelativeDistance, opponentData.pathRelativeLateralDeviation,
                                                                                       opponentData.timeToCollision, opponentData.longitudinalVelocity, settings);
               // A score equal to float.MinValue can never be chosen, because it never beats the
               // starting value.
               if (priorityScore <= bestPriority)
               {
                  continue;
               }
               
               bestPriority = priorityScore;
               bestCandidateIdx = i;
            }

            bestCandidateIndex = bestCandidateIdx;
         }

         /// <summary>
         /// Forwards every argument unchanged to the shared overlap helper.
         /// </summary>
         private bool IsBoundOverlaping(float relativeLateralDeviation, float ownerHalfWidth, float targetHalfWidth, bool isOpponentOnSide, float safetyWidthRatio)
         {
            return AiOpponentsHelper.ComputeIsOpponentBoundsOverlaping(relativeLateralDeviation, ownerHalfWidth, targetHalfWidth, isOpponentOnSide, safetyWidthRatio);
         }
         
         /// <summary>
         /// Appends each target of one chunk whose path-relative distance lies inside
         /// candidatesPathDistanceRange, both ends included. With a range of (-5, 40), a target at
         /// 40 is kept and one at 40.5 is skipped. The data array and entitiesCount must come from
         /// the same chunk, since targets are read by position.
         /// </summary>
         private void FillFollowSpeedCandidates(in AiOpponentDataOwnerId ownerId, in NativeArray<AiOpponentDataTargetId> opponentTargetsId,
                                                in NativeArray<AiOpponentAvoidanceData> opponentAvoidanceDataArray, 
                                                in OvertakingSettingsBlobContainer overtakingSettingsBlobContainer, 
                                                ref NativeList<AiOpponentAvoidanceData> followSpeedCandidates, int entitiesCount)
         {
            for (int currentTarget = 0; currentTarget < entitiesCount; currentTarget++)
            {
               var opponentAvoidanceData = opponentAvoidanceDataArray[currentTarget];
               
               // If the target is within the follow range
               ref var overtakingSettingsBlob = ref overtakingSettingsBlobContainer.blobReference.Value;
               if (opponentAvoidanceData.pathRelativeDistance < overtakingSettingsBlob.candidatesPathDistanceRange.x
                   || opponentAvoidanceData.pathRelativeDistance > overtakingSettingsBlob.candidatesPathDistanceRange.y)
               {
                  continue;
               }
               
               // Add it as a candidate  
               followSpeedCandidates.Add(opponentAvoidanceData);
            }
         }

         /// <summary>
         /// Decides whether the owner is already close enough to the target that it must match the
         /// target's speed. If the motion data gives no braking-distance estimate, follow speed is
         /// not used. Otherwise the distance covered at the current speed over the time to
         /// collision is compared with reaction distance plus braking distance. With v = 20, a
         /// reaction time of 1 s and 30 m of braking, the limit is 50 m: a TTC of 2 s gives 40 m,
         /// so true, while 3 s gives 60 m, so false.
         /// </summary>
         private bool ShouldUseFollowSpeed(float currentVelocity, float targetVelocity, float timeToCollision, float reactionTime, 
                                          ref NativeMotionData globalLevelMotionData, float steeringPosition)
         {
            if (!MotionDataAnalysisHelpers.TryEstimateBrakingDistance(currentVelocity, targetVelocity, ref globalLevelMotionData, out var constLongDecDistance, steeringPosition))
            {
               return false;
            }
            
            // Simplified follow dist calculation: followDist = v * tc + (v^2 / 2*a)
            var minFollowSafeDistance = currentVelocity * reactionTime + constLongDecDistance;
            // When timeToCollision is float.MaxValue and the speed is above 1, this product
            // overflows to positive infinity, so the comparison below returns false.
            var safeFollowDistance = currentVelocity * timeToCollision;
            return safeFollowDistance <= minFollowSafeDistance;
         }
      }

      #endregion
   }
}

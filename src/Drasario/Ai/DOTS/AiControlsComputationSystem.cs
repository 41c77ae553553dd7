/*
 * Computes per-frame throttle, braking and steering positions for each active AI vehicle from its
 * path-following control targets, applying a reaction-time delay to throttle only. OnUpdate
 * derives the AI control step length from two singletons and schedules ComputeControlsJob in
 * parallel over the query built in OnCreate. The job scales a reaction time taken from blob
 * settings by an optional skill modifier and then pushes the current controls through a per-entity
 * history buffer. It then writes the three outputs and zeroes steering when the linked vehicle's
 * dynamics report motion locked.
 */
using System.Runtime.InteropServices;
using AOT;
using Unity.Entities;
using Unity.Assertions;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using Drasario.Vehicle.DOTS;
using Drasario.DOTS;


namespace Drasario.Ai.DOTS
{
   [UpdateInGroup(typeof(AiControlLayerSystemGroup))]
   [BurstCompile]
   public partial struct AiControlsComputationSystem : ISystem
   {
      private EntityQuery _aiEntityQuery;
      private ComponentLookup<VehicleDynamicsComponentData> _dynamicsComponentDataFromEntityRO;

      public void OnCreate(ref SystemState state)
      {
         _aiEntityQuery = state.GetEntityQuery(new ComponentType[]
         {
            ComponentType.ReadOnly<ActivateTag>(),
            ComponentType.ReadWrite<AiThrottlePosition>(),
            ComponentType.ReadWrite<AiBrakingPosition>(),
            ComponentType.ReadWrite<AiSteeringPosition>(),
            ComponentType.ReadWrite<ReactionTimeData>(),
            ComponentType.ReadWrite<ReactionTimeHistoryElement>(),
            ComponentType.ReadOnly<PathFollowingControlTargets>(),
            ComponentType.ReadOnly<AiBehaviourDynamicsEntity>(),
            ComponentType.ReadOnly<ControlsSettingsBlobContainer>(),
         });

         // Together with the two singleton requirements below, this makes the system skip updates
         // unless matching entities and both singletons exist, so GetSingleton in OnUpdate does
         // not fail.
         state.RequireForUpdate(_aiEntityQuery);
         state.RequireForUpdate<AiFixedStepUpdatePeriod>();
         state.RequireForUpdate<FixedDeltaTimeComponentData>();

         // Read-only lookup used to read dynamics from a separate entity referenced by
         // AiBehaviourDynamicsEntity rather than from the AI entity itself.
         _dynamicsComponentDataFromEntityRO = state.GetComponentLookup<VehicleDynamicsComponentData>(true);
      }

      public void OnDestroy(ref SystemState state)
      {
      }

      [BurstCompile]
      public void OnUpdate(ref SystemState state)
      {
         var controlsUpdatePeriod = SystemAPI.GetSingleton<AiFixedStepUpdatePeriod>();

         var fixedUpdatePeriod = SystemAPI.GetSingleton<FixedDeltaTimeComponentData>();
         // Length of one AI control step in seconds, e.g. a ControlPeriod of 2 with a DeltaTime of
         // 0.02 gives 0.04.
         float deltaTime = controlsUpdatePeriod.ControlPeriod * fixedUpdatePeriod.DeltaTime;

         // The lookup must be refreshed every update before it is handed to a job, or its type
         // handle would be stale.
         _dynamicsComponentDataFromEntityRO.Update(ref state);
         state.Dependency = new ComputeControlsJob()
         {
            deltaTime = deltaTime,
            DynamicsComponentDataFromEntityRO = _dynamicsComponentDataFromEntityRO
         }.ScheduleParallel(_aiEntityQuery, state.Dependency);
      }

      private readonly partial struct AiControlsComputationAspect : IAspect
      {
         private readonly RefRO<ActivateTag> _activateTagRefRO;

         /// <summary>
         /// Optional, so entities without this component still match; the property below reports
         /// whether it is present.
         /// </summary>
         [Unity.Entities.Optional] private readonly RefRO<ReactionTimeSkillModifierCurrentValues> _reactionTimeSkillModifierCurrentValuesRefRO;
         internal bool HasReactionTimeSkillModifierCurrentValues => _reactionTimeSkillModifierCurrentValuesRefRO.IsValid;
         internal ReactionTimeSkillModifierCurrentValues ReactionTimeSkillModifierCurrentValues => _reactionTimeSkillModifierCurrentValuesRefRO.ValueRO;
      }

      [BurstCompile]
      private partial struct ComputeControlsJob : IJobEntity
      {
         public float deltaTime;
         [ReadOnly] public ComponentLookup<VehicleDynamicsComponentData> DynamicsComponentDataFromEntityRO;

         [BurstCompile]
         public void Execute(
            ref AiThrottlePosition aiThrottlePosition,
            ref AiBrakingPosition aiBrakingPosition,
            ref AiSteeringPosition aiSteeringPosition,

            ref ReactionTimeData reactionTimeData,
            ref DynamicBuffer<ReactionTimeHistoryElement> reactionTimeHistoryElements,

            in PathFollowingControlTargets pathFollowingControlTarget,
            in ControlsSettingsBlobContainer controlsSettingsBlobContainer,
            AiBehaviourDynamicsEntity aiBehaviourDynamicsEntity,
            AiControlsComputationAspect aiControlsComputationAspect
         )
         {
            // Defaults to a modifier of 1 when the entity lacks skill values; e.g. a blob reaction
            // time of 0.3 with a modifier of 0.5 gives 0.15.
            var reactionTimeModifier = aiControlsComputationAspect.HasReactionTimeSkillModifierCurrentValues ? aiControlsComputationAspect.ReactionTimeSkillModifierCurrentValues.value.reactionTimeModifier : 1;
            reactionTimeData.currentReactionTime = controlsSettingsBlobContainer.blobReference.Value.reactionTime * reactionTimeModifier;
            var controlPosition = ComputeFinalDrivingControlFromPathFollowing(pathFollowingControlTarget);
            UpdateReactionTimeAndFinalControlsPosition(reactionTimeData.currentReactionTime, ref reactionTimeHistoryElements, ref controlPosition, deltaTime);

            aiThrottlePosition.value = ComputeThrottle(controlPosition);
            aiBrakingPosition.value = ComputeBraking(controlPosition);
            aiSteeringPosition.value = ComputeSteeringPosition(controlPosition);

            // Indexed by the referenced dynamics entity, which must carry
            // VehicleDynamicsComponentData or the lookup access fails.
            var dataFromVehicle = DynamicsComponentDataFromEntityRO[aiBehaviourDynamicsEntity.value];
            if (dataFromVehicle.NativeVehicleDynamics.IsMotionLocked)
            {
               // Only steering is cleared, and this runs after the outputs are written, so
               // throttle and braking still take the path-following values.
               aiSteeringPosition.value = 0;
            }
         }

         private ControlsPosition ComputeFinalDrivingControlFromPathFollowing(in PathFollowingControlTargets pathFollowingControlTargets)
         {
            return pathFollowingControlTargets.value;
         }

         /// <summary>
         /// Keeps the buffer near N entries, where N is the reaction time counted in control steps,
         /// and replaces the throttle with the value recorded N steps earlier. Braking and steering
         /// are not delayed.
         /// </summary>
         private void UpdateReactionTimeAndFinalControlsPosition(
            in float currentReactionTime,
            ref DynamicBuffer<ReactionTimeHistoryElement> reactionTimeHistoryElements,
            ref ControlsPosition controlPosition,
            float deltaTime
         )
         {
            // For example, a reaction time of 0.2 with a step of 0.04 gives N = 5; a reaction time
            // under half a step gives N = 0.
            int numberOfDeltaTimeInReactionTime = (int)math.round(currentReactionTime / deltaTime);
            // Drops the oldest entries when N shrank, so the delay tracks the current reaction
            // time.
            while (reactionTimeHistoryElements.Length > numberOfDeltaTimeInReactionTime)
            {
               reactionTimeHistoryElements.RemoveAt(0);
            }
            while (reactionTimeHistoryElements.Length < numberOfDeltaTimeInReactionTime)
            {
               // Pads the front with invalid placeholders when N grew or the buffer is new; until
               // real entries reach the front, the current throttle passes through.
               reactionTimeHistoryElements.Insert(0, new ReactionTimeHistoryElement()
               {
                  isValid = false,
                  controlsPosition = ControlsPosition.NULL
               });
            }
            // With N = 0 the buffer has already been emptied and controls pass through unchanged.
            if (numberOfDeltaTimeInReactionTime > 0)
            {
               reactionTimeHistoryElements.Add(new ReactionTimeHistoryElement()
               {
                  isValid = true,
                  controlsPosition = controlPosition
               });
               // Trace with N = 2 from empty: [I,I] becomes [I,I,C0], length 3, and the front is
               // invalid. Next step, trimming gives [I,C0], then [I,C0,C1]. Next, [C0,C1], then
               // [C0,C1,C2], so the throttle becomes C0 and the buffer becomes [C1,C2].
               if (reactionTimeHistoryElements.Length > 0 && reactionTimeHistoryElements[0].isValid)
               {
                  var oldControlsPosition = reactionTimeHistoryElements[0].controlsPosition;
                  controlPosition.throttlePosition = oldControlsPosition.throttlePosition;
                  reactionTimeHistoryElements.RemoveAt(0);
               }
            }
         }

         /// <summary>
         /// The three Compute methods pass fields straight through from the delayed controls
         /// position.
         /// </summary>
         private float ComputeThrottle(in ControlsPosition controls)
         {
            return controls.throttlePosition;
         }

         private float ComputeBraking(in ControlsPosition controls)
         {
            return controls.brakingPosition;
         }

         public float ComputeSteeringPosition(in ControlsPosition controls)
         {
            return controls.steeringPosition;
         }
      }
   }
}

/*
 * Each update copies the AI throttle, braking and steering values, and optionally the assistance
 * ratio multipliers, from every active AI entity onto the entity it points to through
 * AiBehaviourDynamicsEntity. OnCreate builds the query and caches type handles and lookups;
 * OnUpdate refreshes them and schedules one chunk job chained on state.Dependency. The job reads
 * the AI entity's own components through chunk arrays and writes the target entity's components
 * through lookups, skipping any target that lacks them. With DisableAutoCreation the system runs
 * only once it is created explicitly, and OrderFirst puts it at the start of
 * VehicleInputSystemGroup.
 */
namespace Drasario.Ai.DOTS
{
    using Unity.Burst;
    using Unity.Burst.Intrinsics;
    using Unity.Collections;
    using Unity.Entities;
    using Drasario.DOTS;
    using Drasario.Vehicle.DOTS;
    using Drasario.Vehicle.Input;

    /// <summary>
    /// This system is in charge of updating the <see cref="Drasario.Vehicle.DOTS.AiInputControllerComponentData"/> of the entities referenced
    /// by <see cref="AiBehaviourDynamicsEntity"/>, typically your vehicules, from the <see cref="AiThrottlePosition"/>, <see cref="AiBrakingPosition"/>
    /// and <see cref="AiSteeringPosition"/> component data
    /// </summary>
    [DisableAutoCreation]
    [UpdateInGroup(typeof(VehicleInputSystemGroup), OrderFirst = true)]
    [BurstCompile]
    public partial struct UpdateAiInputControllersDataSystem : ISystem
    {
        /// <summary>
        /// Matches entities with ActivateTag, the dynamics link and all three AI positions;
        /// AiAssistanceRatiosMultipliers is left out, so entities without it still match and the
        /// job checks for it per chunk.
        /// </summary>
        private EntityQuery _aiEntityQuery;

        /// <summary>
        /// Read-only handles for components on the AI entities themselves; they must be refreshed
        /// in OnUpdate before the job uses them.
        /// </summary>
        private ComponentTypeHandle<AiBehaviourDynamicsEntity> _aiBehaviourDynamicsEntityTypeRO;
        private ComponentTypeHandle<AiThrottlePosition> _aiThrottlePositionTypeRO;
        private ComponentTypeHandle<AiBrakingPosition> _aiBrakingPositionTypeRO;
        private ComponentTypeHandle<AiSteeringPosition> _aiSteeringPositionTypeRO;

        private ComponentTypeHandle<AiAssistanceRatiosMultipliers> _aiAssistanceRatiosMultipliersTypeRO;

        /// <summary>
        /// Writable lookups into components of the referenced target entities, which need not be in
        /// the query's chunks.
        /// </summary>
        private ComponentLookup<AiInputControllerComponentData> _aiInputControllerDataFromEntityRW;
        private ComponentLookup<AssistanceRatiosMultipliersComponentData> _aiAssistanceRatiosMultipliersFromEntityRW;

        #region System implementation

        public void OnCreate(ref SystemState state)
        {
            this._aiEntityQuery = state.GetEntityQuery
            (
                ComponentType.ReadOnly<ActivateTag>(),
                ComponentType.ReadOnly<AiBehaviourDynamicsEntity>(),
                ComponentType.ReadOnly<AiThrottlePosition>(),
                ComponentType.ReadOnly<AiBrakingPosition>(),
                ComponentType.ReadOnly<AiSteeringPosition>()
            );

            // OnUpdate is skipped while no entity matches the query.
            state.RequireForUpdate
            (
                this._aiEntityQuery
            );

            // The true argument requests read-only access, matching the ReadOnly attributes on the
            // job fields.
            this._aiBehaviourDynamicsEntityTypeRO = state.GetComponentTypeHandle<AiBehaviourDynamicsEntity>(true);
            this._aiThrottlePositionTypeRO = state.GetComponentTypeHandle<AiThrottlePosition>(true);
            this._aiBrakingPositionTypeRO = state.GetComponentTypeHandle<AiBrakingPosition>(true);
            this._aiSteeringPositionTypeRO = state.GetComponentTypeHandle<AiSteeringPosition>(true);
            this._aiAssistanceRatiosMultipliersTypeRO = state.GetComponentTypeHandle<AiAssistanceRatiosMultipliers>(true);

            // False requests write access, since the job stores into these lookups.
            this._aiInputControllerDataFromEntityRW = state.GetComponentLookup<AiInputControllerComponentData>(false);
            this._aiAssistanceRatiosMultipliersFromEntityRW = state.GetComponentLookup<AssistanceRatiosMultipliersComponentData>(false);

        }

        /// <summary>
        /// OnCreate allocates nothing, so there is nothing to release here.
        /// </summary>
        public void OnDestroy(ref SystemState state) { }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Handles and lookups cached in OnCreate go stale after structural changes, so each
            // one is updated every frame before it is copied into the job.
            this._aiBehaviourDynamicsEntityTypeRO.Update(ref state);
            this._aiThrottlePositionTypeRO.Update(ref state);
            this._aiBrakingPositionTypeRO.Update(ref state);
            this._aiSteeringPositionTypeRO.Update(ref state);
            this._aiAssistanceRatiosMultipliersTypeRO.Update(ref state);
            this._aiInputControllerDataFromEntityRW.Update(ref state);
            this._aiAssistanceRatiosMultipliersFromEntityRW.Update(ref state);

            UpdateAiInputControllersDataJob job = new()
            {
                AiBehaviourDynamicsEntityTypeRO = this._aiBehaviourDynamicsEntityTypeRO,
                AiThrottlePositionTypeRO = this._aiThrottlePositionTypeRO,
                AiBrakingPositionTypeRO = this._aiBrakingPositionTypeRO,
                AiSteeringPositionTypeRO = this._aiSteeringPositionTypeRO,
                AiAssistanceRatiosMultipliersTypeRO = this._aiAssistanceRatiosMultipliersTypeRO,
                AiInputControllerComponentDataFromEntityRW = this._aiInputControllerDataFromEntityRW,
                AssistanceRatiosMultipliersComponentDataFromEntityRW = this._aiAssistanceRatiosMultipliersFromEntityRW
            };

            // Schedule rather than ScheduleParallel runs the chunks one after another on a single
            // thread, so lookup writes from different chunks never run at the same time, even when
            // two AI entities point to the same target.
            state.Dependency = job.Schedule(this._aiEntityQuery, state.Dependency);
        }

        #endregion

        #region Jobs

        [BurstCompile]
        private struct UpdateAiInputControllersDataJob : IJobChunk
        {
            [ReadOnly] public ComponentTypeHandle<AiBehaviourDynamicsEntity> AiBehaviourDynamicsEntityTypeRO;
            [ReadOnly] public ComponentTypeHandle<AiThrottlePosition> AiThrottlePositionTypeRO;
            [ReadOnly] public ComponentTypeHandle<AiBrakingPosition> AiBrakingPositionTypeRO;
            [ReadOnly] public ComponentTypeHandle<AiSteeringPosition> AiSteeringPositionTypeRO;
            [ReadOnly] public ComponentTypeHandle<AiAssistanceRatiosMultipliers> AiAssistanceRatiosMultipliersTypeRO;

            /// <summary>
            /// NativeDisableParallelForRestriction lifts the safety system's limit on writing
            /// through a lookup from a job, where writes may land on any entity.
            /// </summary>
            [NativeDisableParallelForRestriction] public ComponentLookup<AiInputControllerComponentData> AiInputControllerComponentDataFromEntityRW;
            [NativeDisableParallelForRestriction] public ComponentLookup<AssistanceRatiosMultipliersComponentData> AssistanceRatiosMultipliersComponentDataFromEntityRW;

            /// <summary>
            /// The enabled mask arguments are not read; the loop visits every entity in the chunk.
            /// </summary>
            public void Execute
            (
                in ArchetypeChunk chunk,
                int unfilteredChunkIndex,
                bool useEnabledMask,
                in v128 chunkEnabledMask
            )
            {
                NativeArray<AiBehaviourDynamicsEntity> aiBehaviourDynamicsEntityNativeArray = chunk.GetNativeArray(ref AiBehaviourDynamicsEntityTypeRO);
                NativeArray<AiThrottlePosition> aiThrottlePositionNativeArray = chunk.GetNativeArray(ref AiThrottlePositionTypeRO);
                NativeArray<AiBrakingPosition> aiBrakingPositionNativeArray = chunk.GetNativeArray(ref AiBrakingPositionTypeRO);
                NativeArray<AiSteeringPosition> aiSteeringPositionNativeArray = chunk.GetNativeArray(ref AiSteeringPositionTypeRO);
                // Left as default when the chunk lacks the component; it is only indexed when
                // hasAssistanceRatiosMultiplier is true.
                NativeArray<AiAssistanceRatiosMultipliers> aiAssistanceRatiosMultipliersNativeArray = default;
                // Checked once per chunk, since all entities in a chunk share one archetype and so
                // either all have the component or none do.
                bool hasAssistanceRatiosMultiplier = chunk.Has(ref AiAssistanceRatiosMultipliersTypeRO);
                if (hasAssistanceRatiosMultiplier)
                {
                    aiAssistanceRatiosMultipliersNativeArray = chunk.GetNativeArray(ref AiAssistanceRatiosMultipliersTypeRO);
                }

                for (int chunkIndex = 0, chunkEntityCount = chunk.Count; chunkIndex < chunkEntityCount; chunkIndex++)
                {
                    AiBehaviourDynamicsEntity aiBehaviourDynamicsEntity = aiBehaviourDynamicsEntityNativeArray[chunkIndex];
                    
                    #region Update AI input controller
                    
                    // A target without the controller component is skipped without error, and the
                    // assistance update below still runs for it.
                    bool hasAiInputControllerDataComponent = this.AiInputControllerComponentDataFromEntityRW.HasComponent(aiBehaviourDynamicsEntity.value);
                    if (hasAiInputControllerDataComponent)
                    {
                        // Get needed components from the same entity
                        AiThrottlePosition aiThrottlePosition = aiThrottlePositionNativeArray[chunkIndex];
                        AiBrakingPosition aiBrakingPosition = aiBrakingPositionNativeArray[chunkIndex];
                        AiSteeringPosition aiSteeringPosition = aiSteeringPositionNativeArray[chunkIndex];

                        // Update AiInputControllerComponentData
                        AiInputControllerComponentData aiInputControllerComponentData = this.AiInputControllerComponentDataFromEntityRW[aiBehaviourDynamicsEntity.value];
                        // Values are copied as they are, with no clamping or scaling: throttle to
                        // the engine pedal, braking to the brake pedal, steering to the steering
                        // position; other fields of the controller data keep their previous
                        // values.
                        aiInputControllerComponentData.nativeInputControllers.Engine.PedalPosition = aiThrottlePosition.value;
                        aiInputControllerComponentData.nativeInputControllers.Braking.PedalPosition = aiBrakingPosition.value;
                        aiInputControllerComponentData.nativeInputControllers.Steering.Position = aiSteeringPosition.value;
                        // The lookup returned a copy, so the changes take effect only through this
                        // write-back.
                        this.AiInputControllerComponentDataFromEntityRW[aiBehaviourDynamicsEntity.value] = aiInputControllerComponentData;
                    }

                    #endregion Update AI input controller

                    #region Update vehicle dynamics assistance ratio

                    // Runs only when the AI entity's chunk has the multipliers and the target has
                    // the matching component.
                    if(hasAssistanceRatiosMultiplier)
                    {
                        bool hasAssistanceRatiosComponentData = this.AssistanceRatiosMultipliersComponentDataFromEntityRW.HasComponent(aiBehaviourDynamicsEntity.value);
                        if (hasAssistanceRatiosComponentData)
                        {
                            AiAssistanceRatiosMultipliers aiAssistanceRatiosMultipliers = aiAssistanceRatiosMultipliersNativeArray[chunkIndex];
                            // Unlike the controller update, the target component is replaced by a
                            // new value built from the three multipliers rather than modified in
                            // place.
                            this.AssistanceRatiosMultipliersComponentDataFromEntityRW[aiBehaviourDynamicsEntity.value] = new AssistanceRatiosMultipliersComponentData(aiAssistanceRatiosMultipliers.throttleAssistanceRatioMultiplier, aiAssistanceRatiosMultipliers.brakingAssistanceRatioMultiplier, aiAssistanceRatiosMultipliers.steeringAssistanceRatioMultiplier);
                        }
                    }

                    #endregion Update vehicle dynamics assistance ratio
                }
            }
        }

        #endregion
    }
}

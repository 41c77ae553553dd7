using Drasario.DOTS;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Ai.DOTS;
using Drasario.Racing.RacingLine;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Racing.DynamicsContext
{
    /// <summary>
    /// System used to update the LeveledDriftContext.
    /// </summary>
    /// <seealso cref="ISystem" />
    [BurstCompile(CompileSynchronously = true)]
    public partial struct LeveledDriftContextUpdateSystem : ISystem
    {
        [BurstCompile]
        [WithAll(typeof(ActivateTag))]
        private partial struct LeveledDriftContextUpdateJob : IJobEntity
        {
            /// <summary>
            /// The read-only component lookup.
            /// </summary>
            [ReadOnly]
            public ComponentLookup<VehicleSurfacePropertiesState> vehicleSurfacePropertiesStateLookup;

            /// <summary>
            /// The write-only component lookup.
            /// </summary>
            [NativeDisableParallelForRestriction]
            [NativeDisableContainerSafetyRestriction]
            public ComponentLookup<LeveledDriftContext> leveledDriftContextLookup;

            /// <summary>
            /// The execute.
            /// </summary>
            /// <param name="leveledDriftContext">The leveled drift context.</param>
            /// <param name="aiBehaviourData">The ai behaviour data.</param>
            public void Execute(in Entity entity,
                                ref LeveledDriftContext leveledDriftContext,
                                in AiBehaviourData aiBehaviourData)
            {
                // Entities with no physics entity keep their previous drift context values.
                Entity physicsEntity = aiBehaviourData.actorPhysicsEntity;
                if (physicsEntity != Entity.Null)
                {
                    // Update drift
                    VehicleSurfacePropertiesState vehicleSurfacePropertiesState = vehicleSurfacePropertiesStateLookup[physicsEntity];
                    leveledDriftContext.surfaceId = vehicleSurfacePropertiesState.currentSurfaceId;
                    // The friction coefficient is never lower than 0.05; for example, a surface
                    // reporting 0 yields 0.05.
                    leveledDriftContext.frictionCoefficient = math.max(0.05f, vehicleSurfacePropertiesState.frictionCoefficient);//entity new leveledDriftContext value
                    // The lookup write is made in addition to the ref parameter; parallel writes
                    // through the lookup are allowed because each entity writes only its own
                    // component.
                    leveledDriftContextLookup[entity] = leveledDriftContext;//set new value to component
                }
            }
        }

        /// <summary>
        /// Called when [create].
        /// </summary>
        /// <param name="state">The state.</param>
        public void OnCreate(ref SystemState state)
        {
            // The system does not update until at least one entity with AiBehaviourData exists.
            state.RequireForUpdate<AiBehaviourData>();
        }

        /// <summary>
        /// Called when [update].
        /// </summary>
        /// <param name="state">The state.</param>
        public void OnUpdate(ref SystemState state)
        {
            var leveledDriftContextUpdateJob = new LeveledDriftContextUpdateJob
            {
                leveledDriftContextLookup = state.GetComponentLookup<LeveledDriftContext>(isReadOnly: false),
                vehicleSurfacePropertiesStateLookup = state.GetComponentLookup<VehicleSurfacePropertiesState>(isReadOnly: true),
            };
            state.Dependency = leveledDriftContextUpdateJob.ScheduleParallel(state.Dependency);
        }
    }
}

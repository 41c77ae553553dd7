/*
 * Updates ground information for two disjoint sets of active entities, then chains two parallel
 * jobs. The first set has constrained dynamics and no local-transform control or remote tag. The
 * second set has a LocalTranslatingCarryColliderComponentData and neither a ConstrainedDynamicsTag
 * nor local-transform control. Both sets run the same chunk job, which calls the ground updater's
 * Simulate with the entity's dynamics state by ref, the physics world and a ground-only raycast
 * filter. The system runs first in DynamicsGroundInfosUpdateSystemGroup, and it updates when
 * either query matches.
 */
using Drasario.DOTS;
using Drasario.Physics.DOTS;
using Drasario.Physics.SyncMultiplayer;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Physics;

namespace Drasario.Physics.Dynamics
{
    [UpdateInGroup(typeof(DynamicsGroundInfosUpdateSystemGroup), OrderFirst = true)]
    [BurstCompile]
    public partial struct ConstrainedDynamicsGroundInfosUpdateSystem : ISystem
    {
        EntityQuery _groundUpdaterDynamicsEntityQuery;
        EntityQuery _groundUpdaterCarryDynamicsEntityQuery;
        /// <summary>
        /// Holds both queries only so RequireAnyForUpdate can take them. It lives until OnDestroy
        /// frees it.
        /// </summary>
        NativeArray<EntityQuery> _entityQueryArray;

        ComponentTypeHandle<DynamicsComponentData> _dynamicsComponentDataTypeRW;
        ComponentTypeHandle<GroundUpdaterDynamicsComponentData> _groundUpdaterDynamicsComponentDataTypeRO;

        public void OnCreate(ref SystemState state)
        {
            _groundUpdaterDynamicsEntityQuery = state.GetEntityQuery(
                new EntityQueryDesc
                {
                    All = new[]
                    {
                        ComponentType.ReadWrite<DynamicsComponentData>(),
                        ComponentType.ReadOnly<GroundUpdaterDynamicsComponentData>(),
                        ComponentType.ReadOnly<ActivateTag>(),
                        ComponentType.ReadOnly<ConstrainedDynamicsTag>(),
                    },
                    None = new[]
                    {
                        ComponentType.ReadOnly<ControlFromLocalTransformComponentData>(),
                        ComponentType.ReadOnly<RemoteDynamicsTag>(),
                    }
                }
            );

            // The first query needs ConstrainedDynamicsTag and this one excludes it, so no entity
            // is processed twice per update.
            _groundUpdaterCarryDynamicsEntityQuery = state.GetEntityQuery(
                new EntityQueryDesc
                {
                    All = new[]
                    {
                        ComponentType.ReadWrite<DynamicsComponentData>(),
                        ComponentType.ReadOnly<GroundUpdaterDynamicsComponentData>(),
                        ComponentType.ReadOnly<ActivateTag>(),
                        ComponentType.ReadOnly<LocalTranslatingCarryColliderComponentData>(),
                    },
                    None = new[]
                    {
                        ComponentType.ReadOnly<ControlFromLocalTransformComponentData>(),
                        ComponentType.ReadOnly<ConstrainedDynamicsTag>(),
                    }
                }
            );

            _dynamicsComponentDataTypeRW = state.GetComponentTypeHandle<DynamicsComponentData>();
            _groundUpdaterDynamicsComponentDataTypeRO = state.GetComponentTypeHandle<GroundUpdaterDynamicsComponentData>(true);

            // Persistent allocation is used because the array lasts for the system's lifetime. The
            // Dispose in OnDestroy releases it.
            _entityQueryArray = new NativeArray<EntityQuery>(2, Allocator.Persistent);
            _entityQueryArray[0] = _groundUpdaterDynamicsEntityQuery;
            _entityQueryArray[1] = _groundUpdaterCarryDynamicsEntityQuery;

            // The system updates if at least one of the two queries has matching entities. An
            // empty query just schedules a job with no chunks.
            state.RequireAnyForUpdate(_entityQueryArray);
        }

        [BurstCompile]
        public void OnDestroy(ref SystemState state)
        {
            _entityQueryArray.Dispose();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // If the tags or physics-world singleton is missing, the frame is skipped and neither
            // job is scheduled.
            if (!SystemAPI.TryGetSingleton<PhysicsTagsComponentData>(out var tagsComponentData))
                return;

            if (!SystemAPI.TryGetSingleton<PhysicsWorldSingleton>(out var physicsWorldSingleton))
                return;

            _dynamicsComponentDataTypeRW.Update(ref state);
            _groundUpdaterDynamicsComponentDataTypeRO.Update(ref state);

            // Raycasts carry the dynamics raycast layer and hit only ground-layer colliders.
            var collisionFilter = new CollisionFilter()
            {
                BelongsTo = tagsComponentData.DynamicsRaycastBelongsTo.Value,
                CollidesWith = tagsComponentData.GroundBelongsTo.Value,
            };

            var job = new ConstrainedDynamicsGroundInfosUpdateJob
            {
                DynamicsComponentDataTypeRW = _dynamicsComponentDataTypeRW,
                GroundUpdaterDynamicsComponentDataTypeRO = _groundUpdaterDynamicsComponentDataTypeRO,

                PhysicsWorld = physicsWorldSingleton.PhysicsWorld,
                CollisionFilter = collisionFilter
            };

            // The second job depends on the first through state.Dependency. Both write
            // DynamicsComponentData, so the job system needs them ordered even though their entity
            // sets do not overlap.
            state.Dependency = job.ScheduleParallel(_groundUpdaterDynamicsEntityQuery, state.Dependency);
            state.Dependency = job.ScheduleParallel(_groundUpdaterCarryDynamicsEntityQuery, state.Dependency);
        }

        [BurstCompile]
        struct ConstrainedDynamicsGroundInfosUpdateJob : IJobChunk
        {
            /// <summary>
            /// This handle lacks [ReadOnly], so it is the only component the job writes back.
            /// </summary>
            public ComponentTypeHandle<DynamicsComponentData> DynamicsComponentDataTypeRW;
            [ReadOnly]
            public ComponentTypeHandle<GroundUpdaterDynamicsComponentData> GroundUpdaterDynamicsComponentDataTypeRO;
            [ReadOnly]
            public PhysicsWorld PhysicsWorld;
            [ReadOnly]
            public CollisionFilter CollisionFilter;

            [BurstCompile]
            public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
            {
                // The ground updater data is read-only here. Its per-entity copy is passed to
                // Simulate but never stored, so only the dynamics state persists.
                var dynamicsComponentData = chunk.GetNativeArray(ref DynamicsComponentDataTypeRW);
                var groundUpdaterDynamicsComponentData = chunk.GetNativeArray(ref GroundUpdaterDynamicsComponentDataTypeRO);

                var enumerator = new ChunkEntityEnumerator(useEnabledMask, chunkEnabledMask, chunk.Count);
                while (enumerator.NextEntityIndex(out var i))
                {
                    var dynamics = dynamicsComponentData[i];
                    var groundUpdater = groundUpdaterDynamicsComponentData[i];

                    // Simulate receives dynamics by ref. Whatever it changes is written to the
                    // chunk by the assignment that follows.
                    groundUpdater.NativeGroundUpdaterDynamics.Simulate(ref dynamics.NativeDynamics, in PhysicsWorld, in CollisionFilter);

                    dynamicsComponentData[i] = dynamics;
                }
            }
        }
    }
}

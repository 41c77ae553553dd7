/*
 * Runs the ground-collider step for active constrained-dynamics entities, except those with
 * ControlFromLocalTransformComponentData or RemoteDynamicsTag. It runs inside
 * ConstrainedDynamicsUpdateSystemGroup after DynamicsPreUpdateAndSimulateSystem. OnCreate builds
 * the query and the component type handles. OnUpdate needs four singletons, refreshes the handles,
 * builds a raycast filter and schedules a parallel chunk job. For each entity, that job passes the
 * dynamics state, blob data, the ground updater's raycast offsets, the physics world, the damper
 * coefficient and the fixed delta time to the ground collider's Simulate, then stores both changed
 * components back.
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
    [UpdateInGroup(typeof(Drasario.Physics.DOTS.ConstrainedDynamicsUpdateSystemGroup))]
    [UpdateAfter(typeof(DynamicsPreUpdateAndSimulateSystem))]
    [RequireMatchingQueriesForUpdate]
    [BurstCompile]
    public partial struct ConstrainedDynamicsGroundCollisionUpdateSystem : ISystem
    {
        /// <summary>
        /// Entities the job visits. Together with RequireMatchingQueriesForUpdate and
        /// RequireForUpdate, the system is skipped when this query matches nothing.
        /// </summary>
        EntityQuery _groundColliderDynamicsEntityQuery;

        /// <summary>
        /// Cached in OnCreate but refreshed on every OnUpdate. The RW handles let the job write
        /// DynamicsComponentData and GroundColliderDynamicsComponentData. The RO handles are only
        /// read.
        /// </summary>
        ComponentTypeHandle<DynamicsComponentData> _dynamicsComponentDataTypeRW;
        ComponentTypeHandle<GroundColliderDynamicsComponentData> _groundColliderDynamicsComponentDataTypeRW;
        ComponentTypeHandle<GroundUpdaterDynamicsComponentData> _groundUpdaterDynamicsComponentDataTypeRO;
        ComponentTypeHandle<DynamicsDataBlobContainer> _dynamicsDataBlobContainerTypeRO;

        public void OnCreate(ref SystemState state)
        {
            // The All list needs the four data components and both tags. The None list drops
            // entities driven from a local transform and remote entities, so only locally
            // simulated bodies are handled.
            _groundColliderDynamicsEntityQuery = state.GetEntityQuery(
                new EntityQueryDesc
                {
                    All = new[]
                    {
                        ComponentType.ReadWrite<DynamicsComponentData>(),
                        ComponentType.ReadWrite<GroundColliderDynamicsComponentData>(),
                        ComponentType.ReadOnly<GroundUpdaterDynamicsComponentData>(),
                        ComponentType.ReadOnly<DynamicsDataBlobContainer>(),
                        ComponentType.ReadOnly<ConstrainedDynamicsTag>(),
                        ComponentType.ReadOnly<ActivateTag>(),
                    },
                    None = new[]
                    {
                        ComponentType.ReadOnly<ControlFromLocalTransformComponentData>(),
                        ComponentType.ReadOnly<RemoteDynamicsTag>()
                    }
                });

            _dynamicsComponentDataTypeRW = state.GetComponentTypeHandle<DynamicsComponentData>();
            _groundColliderDynamicsComponentDataTypeRW = state.GetComponentTypeHandle<GroundColliderDynamicsComponentData>();
            // Passing true makes the handle read-only. This matches the query's ReadOnly access
            // and the job's [ReadOnly] fields, so the job scheduler does not treat the job as
            // writing these types.
            _groundUpdaterDynamicsComponentDataTypeRO = state.GetComponentTypeHandle<GroundUpdaterDynamicsComponentData>(true);
            _dynamicsDataBlobContainerTypeRO = state.GetComponentTypeHandle<DynamicsDataBlobContainer>(true);

            state.RequireForUpdate(_groundColliderDynamicsEntityQuery);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // If any of the four singletons is missing, the frame is skipped and no job is
            // scheduled, so no entity gets a ground-collision step that frame.
            if(!SystemAPI.TryGetSingleton<ConstrainedDynamicsSingletonComponentData>(out var singluton))
                return;

            if (!SystemAPI.TryGetSingleton<PhysicsTagsComponentData>(out var tagsComponentData))
                return;

            if (!SystemAPI.TryGetSingleton<PhysicsWorldSingleton>(out var physicsWorldSingleton))
                return;

            if (!SystemAPI.TryGetSingleton<FixedDeltaTimeComponentData>(out var timeComponentData))
                return;

            // Type handles go stale after structural changes, so each one must be updated before
            // the job copies it.
            _dynamicsComponentDataTypeRW.Update(ref state);
            _groundColliderDynamicsComponentDataTypeRW.Update(ref state);
            _groundUpdaterDynamicsComponentDataTypeRO.Update(ref state);
            _dynamicsDataBlobContainerTypeRO.Update(ref state);

            // Raycasts are tagged with the dynamics raycast layer and hit only colliders in the
            // ground layer. Both masks come from the PhysicsTagsComponentData singleton.
            var collisionFilter = new CollisionFilter()
            {
                BelongsTo = tagsComponentData.DynamicsRaycastBelongsTo.Value,
                CollidesWith = tagsComponentData.GroundBelongsTo.Value,
            };

            var job = new ConstrainedDynamicsGroundCollisionUpdateJob
            {
                DynamicsComponentDataTypeRW = _dynamicsComponentDataTypeRW,
                GroundColliderDynamicsComponentDataTypeRW = _groundColliderDynamicsComponentDataTypeRW,
                GroundUpdaterDynamicsComponentDataTypeRO = _groundUpdaterDynamicsComponentDataTypeRO,
                DynamicsDataBlobContainerTypeRO = _dynamicsDataBlobContainerTypeRO,

                PhysicsWorld = physicsWorldSingleton.PhysicsWorld,
                CollisionFilter = collisionFilter,

                GroundColliderRaisingDamperCoefficient = singluton.GroundColliderRaisingDamperCoefficient,

                DeltaTime = timeComponentData.DeltaTime
            };

            // The job is chained after the incoming dependency. The returned handle is stored back
            // so later systems wait for these writes.
            state.Dependency = job.ScheduleParallel(_groundColliderDynamicsEntityQuery, state.Dependency);
        }

        [BurstCompile]
        struct ConstrainedDynamicsGroundCollisionUpdateJob : IJobChunk
        {
            public ComponentTypeHandle<DynamicsComponentData> DynamicsComponentDataTypeRW;
            public ComponentTypeHandle<GroundColliderDynamicsComponentData> GroundColliderDynamicsComponentDataTypeRW;
            [ReadOnly]
            public ComponentTypeHandle<GroundUpdaterDynamicsComponentData> GroundUpdaterDynamicsComponentDataTypeRO;
            [ReadOnly]
            public ComponentTypeHandle<DynamicsDataBlobContainer> DynamicsDataBlobContainerTypeRO;
            /// <summary>
            /// The job only reads the physics world, which lets chunks run in parallel against the
            /// same world.
            /// </summary>
            [ReadOnly]
            public PhysicsWorld PhysicsWorld;
            [ReadOnly]
            public CollisionFilter CollisionFilter;
            [ReadOnly]
            public float GroundColliderRaisingDamperCoefficient;
            [ReadOnly]
            public float DeltaTime;

            /// <summary>
            /// The job works on one chunk at a time. Each entity's components are copied out,
            /// changed and written back by index.
            /// </summary>
            [BurstCompile]
            public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
            {
                var dynamicsComponentData = chunk.GetNativeArray(ref DynamicsComponentDataTypeRW);
                var groundColliderDynamicsComponentData = chunk.GetNativeArray(ref GroundColliderDynamicsComponentDataTypeRW);
                var groundUpdaterDynamicsComponentData = chunk.GetNativeArray(ref GroundUpdaterDynamicsComponentDataTypeRO);
                var dynamicsDataBlobContainer = chunk.GetNativeArray(ref DynamicsDataBlobContainerTypeRO);

                // When useEnabledMask is true, entities whose enableable components are disabled
                // are skipped. Otherwise indices run from 0 to chunk.Count - 1.
                var enumerator = new ChunkEntityEnumerator(useEnabledMask, chunkEnabledMask, chunk.Count);
                while (enumerator.NextEntityIndex(out var i))
                {
                    // These are struct copies. Changes made to them reach the chunk only through
                    // the assignments after Simulate.
                    var dynamics = dynamicsComponentData[i];
                    var groundCollider = groundColliderDynamicsComponentData[i];
                    var groundUpdater = groundUpdaterDynamicsComponentData[i];
                    var physicsDataBlob = dynamicsDataBlobContainer[i];

                    // Dynamics is passed by ref, so Simulate can change the entity's dynamics
                    // state. Because groundCollider is a local copy, the collider's own state
                    // changes also stay local until they are stored.
                    groundCollider.NativeGroundColliderDynamics.Simulate(
                        ref dynamics.NativeDynamics,
                        in physicsDataBlob.BlobReference,
                        in PhysicsWorld,
                        CollisionFilter,
                        groundUpdater.NativeGroundUpdaterDynamics.UpperRaycastOffset,
                        groundUpdater.NativeGroundUpdaterDynamics.LowerRaycastOffset,
                        GroundColliderRaisingDamperCoefficient,
                        DeltaTime
                    );

                    // Both write-backs are needed. Dropping either one would lose that component's
                    // update for this step.
                    groundColliderDynamicsComponentData[i] = groundCollider;
                    dynamicsComponentData[i] = dynamics;
                }
            }
        }
    }
}

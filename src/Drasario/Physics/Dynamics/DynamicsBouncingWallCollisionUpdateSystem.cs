/*
 * Runs the bouncing-wall collider step for every active constrained body that is not driven from
 * its local transform or tagged remote, after ground collision, and records which entities end the
 * step bouncing against a wall. OnCreate builds the query, the type handles and a persistent
 * entity list held by a buffered container. OnUpdate refreshes the handles, asks the container for
 * a list to fill, and schedules a single-threaded chunk job that simulates each entity and appends
 * the bouncing ones. It then gives the list and the job handle back to the container. Other code
 * reads the recorded entities through ReadBouncingData, which goes through the same container.
 */
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Drasario.DOTS;
using Drasario.Physics.DOTS;
using Drasario.Physics.SyncMultiplayer;

namespace Drasario.Physics.Dynamics
{
    [UpdateInGroup(typeof(ConstrainedDynamicsUpdateSystemGroup))]
    [UpdateAfter(typeof(ConstrainedDynamicsGroundCollisionUpdateSystem))]
    [RequireMatchingQueriesForUpdate]
    [BurstCompile]
    public partial struct DynamicsBouncingWallCollisionUpdateSystem : ISystem
    {
        /// <summary>
        /// Starting capacity, in entities, of the persistent list given to the buffered container
        /// in OnCreate.
        /// </summary>
        private const int BUFFERS_INITIAL_CAPACITY = 48;


        /// <summary>
        /// Holds the entity list the job appends to. Each OnUpdate brackets scheduling between
        /// PrepareDataBufferingScheduling and EndDataBufferingScheduling, and ReadBouncingData
        /// reads back what the container cached.
        /// </summary>
        private SimpleBufferedJobifiedDataContainer<UnsafeListReference<Entity>> _bufferedBouncingEntitiesDataContainer;


        // Queries part.
        private EntityQuery _bouncingWallColliderDynamicsEntityQuery;

        // Type handles part.
        private ComponentTypeHandle<DynamicsComponentData> _dynamicsComponentDataTypeRW;
        private ComponentTypeHandle<BouncingWallColliderDynamicsComponentData> _bouncingWallColliderDynamicsComponentDataTypeRW;
        /// <summary>
        /// Read-only handles let the scheduler run this job alongside other jobs that only read the
        /// blob data and collision events.
        /// </summary>
        private ComponentTypeHandle<DynamicsDataBlobContainer> _dynamicsDataBlobContainerTypeRO;
        private BufferTypeHandle<CollisionEventArgs> _collisionEventArgsTypeRO;


        /// <summary>
        /// Everything here is created once. With RequireMatchingQueriesForUpdate, OnUpdate is
        /// skipped in frames where no entity matches this query, so the container is then neither
        /// prepared nor ended.
        /// </summary>
        public void OnCreate(ref SystemState state)
        {
            // Setup of queries.
            _bouncingWallColliderDynamicsEntityQuery = state.GetEntityQuery
                (
                        new EntityQueryDesc
                        {
                            All = new[]
                            {
                                ComponentType.ReadWrite<DynamicsComponentData>(),
                                ComponentType.ReadWrite<BouncingWallColliderDynamicsComponentData>(),
                                ComponentType.ReadOnly<DynamicsDataBlobContainer>(),
                                ComponentType.ReadOnly<CollisionEventArgs>(),
                                ComponentType.ReadOnly<ConstrainedDynamicsTag>(),
                                ComponentType.ReadOnly<ActivateTag>(),
                            },
                            None = new[]
                            {
                                ComponentType.ReadOnly<ControlFromLocalTransformComponentData>(),
                                ComponentType.ReadOnly<RemoteDynamicsTag>(),
                            }
                        }
                );

            // Setup of our jobified buffered list for bouncing entities.
            _bufferedBouncingEntitiesDataContainer.Init(new UnsafeListReference<Entity>(BUFFERS_INITIAL_CAPACITY, Allocator.Persistent, NativeArrayOptions.ClearMemory));

            // Statics values part.
            _dynamicsComponentDataTypeRW = state.GetComponentTypeHandle<DynamicsComponentData>(isReadOnly: false);
            // Handles captured here are refreshed at the top of every OnUpdate, because a handle
            // taken in OnCreate goes stale once chunk layouts change.
            _bouncingWallColliderDynamicsComponentDataTypeRW = state.GetComponentTypeHandle<BouncingWallColliderDynamicsComponentData>(isReadOnly: false);
            _dynamicsDataBlobContainerTypeRO = state.GetComponentTypeHandle<DynamicsDataBlobContainer>(isReadOnly: true);
            _collisionEventArgsTypeRO = state.GetBufferTypeHandle<CollisionEventArgs>(isReadOnly: true);
        }

        public void OnDestroy(ref SystemState state)
        {
            // Releases the container, which was given the list allocated with Allocator.Persistent
            // in OnCreate.
            _bufferedBouncingEntitiesDataContainer.Dispose();
        }


        /// <summary>
        /// Without a FixedDeltaTimeComponentData singleton, OnUpdate returns before touching the
        /// container. No list is filled that frame, and state.Dependency is left as it was.
        /// </summary>
        [BurstCompile]
        public void OnUpdate([NoAlias] ref SystemState state)
        {
            // We must have a valid fixed delta time for this system to be updated.
            if (!SystemAPI.TryGetSingleton(out FixedDeltaTimeComponentData fixedDeltaTime))
                return;

            // Update of the type handles part.
            _dynamicsComponentDataTypeRW.Update(ref state);
            // All four handles must be updated before they are copied into the job; a handle
            // skipped here would carry the previous frame's version into the job.
            _bouncingWallColliderDynamicsComponentDataTypeRW.Update(ref state);
            _dynamicsDataBlobContainerTypeRO.Update(ref state);
            _collisionEventArgsTypeRO.Update(ref state);


            // Hands out the list this frame's job will append to. It must be paired with the
            // EndDataBufferingScheduling call made after the job is scheduled.
            _bufferedBouncingEntitiesDataContainer.PrepareDataBufferingScheduling(out var bouncingEntityListToFill);


            // Job creation time!
            DynamicsBouncingWallCollisionUpdateJob dynamicsBouncingWallCollisionUpdateJob = new DynamicsBouncingWallCollisionUpdateJob()
            {
                DynamicsComponentDataTypeRW = _dynamicsComponentDataTypeRW,
                BouncingWallColliderDynamicsComponentDataTypeRW = _bouncingWallColliderDynamicsComponentDataTypeRW,
                DynamicsDataBlobContainerTypeRO = _dynamicsDataBlobContainerTypeRO,
                CollisionEventArgsTypeRO = _collisionEventArgsTypeRO,
                // Some readonly or like parameters part.
                BouncingEntityListToFillRW = bouncingEntityListToFill,
                DeltaTime = fixedDeltaTime.DeltaTime,
            };

            // Finally, we schedule that job.
            var dynamicsBouncingWallCollisionUpdateJobJobHandle = dynamicsBouncingWallCollisionUpdateJob.Schedule(_bouncingWallColliderDynamicsEntityQuery, state.Dependency);

            // We tell our buffering container to caches its values into it.
            _bufferedBouncingEntitiesDataContainer.EndDataBufferingScheduling(bouncingEntityListToFill, dynamicsBouncingWallCollisionUpdateJobJobHandle);

            // And the update of the state dependency is now to the one of that job.
            state.Dependency = dynamicsBouncingWallCollisionUpdateJobJobHandle;
        }

        /// <summary>
        /// The container decides what the cached list holds and when it is ready, since it was
        /// given the job's handle in OnUpdate rather than the job being completed here.
        /// </summary>
        public void ReadBouncingData(out UnsafeListReference<Entity> bouncingEntities)
        {
            _bufferedBouncingEntitiesDataContainer.ReadCachedData(out bouncingEntities);
        }


        [BurstCompile]
        private partial struct DynamicsBouncingWallCollisionUpdateJob : IJobChunk
        {
            /// <summary>
            /// Read-write handles: the job copies each entity's dynamics and collider data out,
            /// simulates on the copies and writes both back.
            /// </summary>
            public ComponentTypeHandle<DynamicsComponentData> DynamicsComponentDataTypeRW;
            public ComponentTypeHandle<BouncingWallColliderDynamicsComponentData> BouncingWallColliderDynamicsComponentDataTypeRW;
            [ReadOnly] public ComponentTypeHandle<DynamicsDataBlobContainer> DynamicsDataBlobContainerTypeRO;
            [ReadOnly] public BufferTypeHandle<CollisionEventArgs> CollisionEventArgsTypeRO;
            /// <summary>
            /// Fixed step length taken from FixedDeltaTimeComponentData and passed on to the
            /// collider's Simulate call.
            /// </summary>
            [ReadOnly] public float DeltaTime;

            /// <summary>
            /// Shared by every chunk of the job, which runs the chunks one after another so the
            /// appends never overlap.
            /// </summary>
            [WriteOnly] public UnsafeListReference<Entity> BouncingEntityListToFillRW;


            /// <summary>
            /// The scheduler supplies useEnabledMask and chunkEnabledMask, and they are forwarded
            /// to ChunkEntityEnumerator so that entities with a disabled enableable component are
            /// skipped.
            /// </summary>
            public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
            {
                // Array unpacking.
                var dynamicsComponentDataArray = chunk.GetNativeArray(ref DynamicsComponentDataTypeRW);
                var bouncingWallColliderDynamicsComponentDataArray = chunk.GetNativeArray(ref BouncingWallColliderDynamicsComponentDataTypeRW);
                var dynamicsDataBlobContainerArray = chunk.GetNativeArray(ref DynamicsDataBlobContainerTypeRO);
                // Gives each entity its own CollisionEventArgs buffer, which is passed by in to
                // Simulate and never modified here.
                var collisionEventArgsBf = chunk.GetBufferAccessor(ref CollisionEventArgsTypeRO);


                // Enumerating.
                ChunkEntityEnumerator chunkEntityEnumerator = new(useEnabledMask, chunkEnabledMask, chunk.Count);
                // When useEnabledMask is false, the enumerator yields every index from 0 to
                // chunk.Count - 1; otherwise it yields only enabled ones. For example, a chunk of
                // 3 with the middle entity disabled yields 0 and then 2.
                while (chunkEntityEnumerator.NextEntityIndex(out var index))
                {
                    // Component structs are copied out. Simulate changes these copies, and nothing
                    // persists until the writes at the end of the loop.
                    DynamicsComponentData dynamicsComponentData = dynamicsComponentDataArray[index];

                    BouncingWallColliderDynamicsComponentData bouncingWallColliderDynamicsComponentData = bouncingWallColliderDynamicsComponentDataArray[index];
                    DynamicsDataBlobContainer dynamicsDataBlobContainer = dynamicsDataBlobContainerArray[index];
                    DynamicBuffer<CollisionEventArgs> collisionEventArgsDb = collisionEventArgsBf[index];

                    // Simulate!
                    bouncingWallColliderDynamicsComponentData.NativeBouncingWallColliderDynamics.Simulate(ref dynamicsComponentData.NativeDynamics, in dynamicsDataBlobContainer.BlobReference, in collisionEventArgsDb, DeltaTime);

                    // Entity bouncing detection.
                    if (bouncingWallColliderDynamicsComponentData.NativeBouncingWallColliderDynamics.IsBouncingAgainstAWall)
                        BouncingEntityListToFillRW.Add(dynamicsComponentData.NativeDynamics.EntityECS);

                    // Both copies are written back after the bounce check. Simulate changed the
                    // dynamics through its ref parameter, and the collider copy holds the state
                    // Simulate left on it, such as IsBouncingAgainstAWall.
                    bouncingWallColliderDynamicsComponentDataArray[index] = bouncingWallColliderDynamicsComponentData;
                    dynamicsComponentDataArray[index] = dynamicsComponentData;
                }
            }
        }
    }
}

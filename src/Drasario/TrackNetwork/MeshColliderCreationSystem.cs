/*
 * Queues collider IDs for destruction and, on each fixed step, hands a snapshot of that queue to a
 * job that destroys matching track mesh collider entities and disposes their collider blobs.
 * AddColliderIdToDestroy fills the persistent list. OnUpdate copies and clears the list, schedules
 * the job with a command buffer from TrackMeshColliderEntityCommandBufferSystem, and registers the
 * job handle so playback waits for it. Nothing runs while the list is empty or no
 * PhysicsWorldSingleton exists.
 */
using Drasario.Common;
using Drasario.Physics.Dynamics;
using System;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Transforms;

namespace Drasario.TrackNetwork
{
    [RequireMatchingQueriesForUpdate]
    [UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
    [UpdateAfter(typeof(DynamicsToPhysicsUpdateSystem))]
    [UpdateBefore(typeof(TrackMeshColliderEntityCommandBufferSystem))]
    public partial class MeshColliderCreationSystem : SystemBase
    {
        /// <summary>
        /// Allocated in OnCreate and disposed in OnDestroy; entries stay unique because
        /// AddColliderIdToDestroy refuses duplicates.
        /// </summary>
        NativeList<uint> _entityColliderIdToDestroy;

        [BurstCompile]
        public struct MeshColliderDestroyJob : IJobEntity
        {
            public EntityCommandBuffer EntityCommandBuffer;
            [ReadOnly] public NativeList<uint> EntityColliderIdToDestroy;

            public void Execute(Entity entity, ref PhysicsCollider colliderComponent, in TrackMeshColliderComponentData meshColliderCreationSystem)
            {
                // A linear search per entity, so the cost grows with the queued ID count times the
                // entity count.
                if (EntityColliderIdToDestroy.Contains(meshColliderCreationSystem.ColliderID))
                {
                    EntityCommandBuffer.DestroyEntity(entity);
                    // The blob is freed at once inside the job, while the entity itself is only
                    // destroyed when the command buffer plays back.
                    if (colliderComponent.Value.IsCreated)
                    {
                        colliderComponent.Value.Dispose();
                        // Resetting to default makes IsCreated false, so the component no longer
                        // refers to freed memory.
                        colliderComponent.Value = new BlobAssetReference<Collider>();
                    }
                }
            }
        }



        protected override void OnCreate()
        {
            _entityColliderIdToDestroy = new NativeList<uint>(32, Allocator.Persistent);
        }

        protected override void OnDestroy()
        {
            _entityColliderIdToDestroy.Dispose();
        }


        protected override void OnUpdate()
        {
            if (_entityColliderIdToDestroy.IsEmpty || !SystemAPI.TryGetSingletonRW(out RefRW<PhysicsWorldSingleton> physicsWorldSingleton))
            {
                return;
            }

            TrackMeshColliderEntityCommandBufferSystem entityCommandBufferSystem = World.GetExistingSystemManaged<TrackMeshColliderEntityCommandBufferSystem>();
            EntityCommandBuffer ecb = entityCommandBufferSystem.CreateCommandBuffer();


            // Copying lets the persistent list be cleared and refilled on the main thread while
            // the job reads only the copy.
            NativeList<uint> entityColliderId = new NativeList<uint>(32, Allocator.TempJob);
            entityColliderId.AddRange(_entityColliderIdToDestroy.AsArray());
            _entityColliderIdToDestroy.Clear();

            new MeshColliderDestroyJob()
            {
                EntityCommandBuffer = ecb,
                EntityColliderIdToDestroy = entityColliderId,
            }.Schedule();


            // Disposal is chained after the job, so the copy stays valid until the job has
            // finished reading it.
            Dependency = entityColliderId.Dispose(Dependency);

            // The command buffer system completes this job before playing back the buffer it
            // recorded into.
            entityCommandBufferSystem.AddJobHandleForProducer(Dependency);
        }


        /// <summary>
        /// A repeated ID is logged as an error and not queued a second time.
        /// </summary>
        public void AddColliderIdToDestroy(uint colliderId)
        {
            if (!_entityColliderIdToDestroy.Contains(colliderId))
            {
                _entityColliderIdToDestroy.Add(colliderId);
            }
            else
            {
                IDrasarioLogger.LogError<TrackNetworkLoggerTags>($"ColliderID {colliderId} is already in the list to destroy.");
            }
        }
    }
}

/*
 * Destroys collider entities by id for one collider info component type. Callers queue ids with
 * AddColliderIdDestroy. On each update with a non-empty queue, the system copies the ids into a
 * job-owned array and clears the queue. It then schedules EntityColliderDestructionComponentsJob
 * over all entities that have the component, recording its commands into the begin fixed-step
 * command buffer.
 */
using Drasario.DOTS;
using Unity.Collections;
using Unity.Entities;
using UnityEngine.Scripting;

namespace Drasario.Physics.Collider
{
    public abstract class IColliderDestructionSystem<t_colliderInfoComponentData> : SystemBase where t_colliderInfoComponentData : unmanaged, IComponentData, IColliderInfoComponentData
    {
        /// <summary>
        /// Initial capacity of the id queue; the list grows past it when more ids are added.
        /// </summary>
        public static readonly int BUFFER_SIZE = 32;

        private NativeList<int> _entityColliderIdToDestroy;
        private EntityQuery _entityColliderToDestroyQuery;
        private ComponentTypeHandle<t_colliderInfoComponentData> _colliderInfoComponentDataTypeHandleRO;

        [Preserve]
        protected override void OnCreate()
        {
            _entityColliderIdToDestroy = new NativeList<int>(BUFFER_SIZE, Allocator.Persistent);

            _entityColliderToDestroyQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { ComponentType.ReadOnly<t_colliderInfoComponentData>() }
            });

            _colliderInfoComponentDataTypeHandleRO = GetComponentTypeHandle<t_colliderInfoComponentData>(true);
        }

        [Preserve]
        protected override void OnDestroy()
        {
            _entityColliderIdToDestroy.Dispose();
        }

        [Preserve]
        protected override void OnUpdate()
        {
            if (_entityColliderIdToDestroy.Length > 0)
            {
                // The handle cached in OnCreate is refreshed before each use so it matches the
                // current state of the world.
                _colliderInfoComponentDataTypeHandleRO.Update(this);

                BeginFixedStepSimulationEntityCommandBufferSystem beginFixedStepSimulationEntityCommandBufferSystem = World.GetExistingSystemManaged<BeginFixedStepSimulationEntityCommandBufferSystem>();
                EntityCommandBuffer entityCommandBuffer = beginFixedStepSimulationEntityCommandBufferSystem.CreateCommandBuffer();

                // Copying lets the list be cleared at once, so ids added after this point wait for
                // the next update and are not read by the job scheduled now.
                NativeArray<int> entityColliderIdToDestroy = new NativeArray<int>(_entityColliderIdToDestroy.AsArray(), Allocator.TempJob);
                _entityColliderIdToDestroy.Clear();

                EntityColliderDestructionComponentsJob<t_colliderInfoComponentData> entityColliderDestructionComponentsJob = new EntityColliderDestructionComponentsJob<t_colliderInfoComponentData>()
                {
                    ColliderSpawnerComponentDataTypeRO = _colliderInfoComponentDataTypeHandleRO,
                    EntityTypeHandleRO = GetEntityTypeHandle(),
                    EntityColliderIdToDestroy = entityColliderIdToDestroy,
                    EntityCommandBuffer = entityCommandBuffer,
                };
                Dependency = entityColliderDestructionComponentsJob.Schedule(_entityColliderToDestroyQuery, Dependency);
                // The copy is freed after the job, its only reader.
                entityColliderIdToDestroy.Dispose(Dependency);

                // Makes the command buffer system wait for the job before playback.
                beginFixedStepSimulationEntityCommandBufferSystem.AddJobHandleForProducer(Dependency);
            }
        }

        public void AddColliderIdDestroy(int id)
        {
            // Ids queued here are processed on the next OnUpdate.
            _entityColliderIdToDestroy.Add(id);
        }

        [Preserve]
        protected IColliderDestructionSystem()
        {
        }
    }
}

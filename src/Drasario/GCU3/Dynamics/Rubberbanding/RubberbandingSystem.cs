/*
 * Caps the engine pedal position that AI input controllers hold on active vehicles, using a
 * per-entity limit kept in a persistent map. Other code fills the map through the public methods,
 * and each update schedules a parallel job that reads it and lowers any pedal value above its
 * entity's limit. The last scheduled job handle is kept so that clearing the map first waits for
 * that job to finish reading.
 */
using System.Collections.Generic;
using Drasario.DOTS;
using Drasario.GCU3.Ai;
using Drasario.GCU3.Ai.DOTS;
using Drasario.Vehicle.DOTS;
using Drasario.Vehicle.Input;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;

namespace Drasario.GCU3.Dynamics.Rubberbanding
{
    [UpdateInGroup(typeof(VehicleInputSystemGroup), OrderFirst = true)]
    [UpdateBefore(typeof(GCU3AiStartingSystem))]
    [BurstCompile]
    public partial struct RubberbandingSystem : ISystem
    {
        /// <summary>
        /// Only the starting capacity of the map.
        /// </summary>
        private const int BUFFER_INITIAL_CAPACITY = 20;
        
        private EntityQuery    _vehicleEntitiesQuery;
        private JobHandle      _clampEnginePedalJobHandle;

        private NativeHashMap<Entity, float> _maxEnginePedalPositionPerEntity;
        
        public void ClearMaxEnginePedalPositionPerEntityMap()
        {
            // Waits for the last scheduled job so the map is not cleared while that job still
            // reads it.
            _clampEnginePedalJobHandle.Complete();
            _maxEnginePedalPositionPerEntity.Clear();
        }

        public void AddMaxEnginePedalPositionToEntity(Entity entity, float maxEnginePedalPosition)
        {
            // TryAdd fails when the entity already has a limit, so the later value replaces it:
            // adding 0.8 then 0.5 leaves 0.5.
            if (!_maxEnginePedalPositionPerEntity.TryAdd(entity, maxEnginePedalPosition))
            {
                _maxEnginePedalPositionPerEntity[entity] = maxEnginePedalPosition;
            }
        }

        public void OnCreate(ref SystemState state)
        {
            _vehicleEntitiesQuery = state.GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadWrite<AiInputControllerComponentData>(),
                    ComponentType.ReadOnly<ActivateTag>()
                }
            });

            _maxEnginePedalPositionPerEntity = new NativeHashMap<Entity, float>(BUFFER_INITIAL_CAPACITY, Allocator.Persistent);
            // The system skips updates while no entity has both components.
            state.RequireForUpdate(_vehicleEntitiesQuery);
        }
        [BurstCompile]
        public void OnDestroy(ref SystemState state)
        {
            _maxEnginePedalPositionPerEntity.Dispose();
        }
        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var job = new LimitEnginePedalJob
            {
                MaxEnginePedalPositionPerEntity = _maxEnginePedalPositionPerEntity
            };

            state.Dependency = job.ScheduleParallel(_vehicleEntitiesQuery, state.Dependency);
            // Kept for ClearMaxEnginePedalPositionPerEntityMap to complete.
            _clampEnginePedalJobHandle = state.Dependency;
        }

        [BurstCompile]
        private partial struct LimitEnginePedalJob : IJobEntity
        {
            /// <summary>
            /// Read-only access lets the job run across worker threads in parallel.
            /// </summary>
            [ReadOnly] public NativeHashMap<Entity, float> MaxEnginePedalPositionPerEntity;
            
            [BurstCompile]
            public void Execute(Entity entity, ref AiInputControllerComponentData aiInputControllerComponentData)
            {
                // Entities with no entry keep their pedal value unchanged.
                if (MaxEnginePedalPositionPerEntity.TryGetValue(entity, out var maxEnginePedalPosition))
                {
                    // Only lowers the value: pedal 0.9 with limit 0.6 becomes 0.6, while pedal 0.4
                    // stays 0.4.
                    aiInputControllerComponentData.nativeInputControllers.Engine.PedalPosition = math.min(
                        aiInputControllerComponentData.nativeInputControllers.Engine.PedalPosition,
                        maxEnginePedalPosition);
                }
            }
        }
    }
}

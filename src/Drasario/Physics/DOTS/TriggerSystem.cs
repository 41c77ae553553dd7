/*
 * Gathers the stateful trigger events of every entity that has both ActivateTag and a
 * StatefulTriggerEvent buffer into one flat list each update, and exposes that list to other code.
 * OnCreate builds the query, the read-only buffer handle and the two persistent lists of a
 * double-buffered container. OnUpdate asks the container for a list to write into and schedules a
 * chunk job that appends every event to it. It then hands the list and the job handle back to the
 * container. GetStatefulTriggerEvents reads the container's cached list, and OnDestroy releases
 * both lists.
 */
using UnityEngine;

using Unity.Entities;
using Unity.Mathematics;

using Unity.Physics;
using Unity.Physics.Systems;

using Drasario.DOTS;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
// ReSharper disable PartialTypeWithSinglePart

namespace Drasario.Physics.DOTS
{
    [UpdateInGroup(typeof(TriggerSystemGroup), OrderFirst = true)]
    [UpdateAfter(typeof(TriggerEventConversionSystem))]
    [BurstCompile]
    public partial struct TriggerSystem : ISystem
    {
        /// <summary>
        /// Only entities carrying both ActivateTag and a StatefulTriggerEvent buffer are visited by
        /// the gather job.
        /// </summary>
        private EntityQuery _triggerQuery;
        /// <summary>
        /// Holds the two persistent lists: OnUpdate writes into one through a scheduled job, and
        /// GetStatefulTriggerEvents reads cached data from it.
        /// </summary>
        private SwapOnReadDoubleBufferedJobifiedDataContainer<StatefulTriggerEvent> _eventDoubleBuffer;
        
        #region Buffer Type Handles
        
        /// <summary>
        /// Read-only because the job only copies events out of each entity's buffer.
        /// </summary>
        private BufferTypeHandle<StatefulTriggerEvent> _statefulTriggerEventTypeRO;
        
        #endregion
        
        #region Constants

        /// <summary>
        /// Starting capacity of each of the two cached lists created in OnCreate.
        /// </summary>
        private const int BUFFERS_INITIAL_CAPACITY = 32;
        
        #endregion
        
        #region Public Api
        
        public UnsafeListReference<StatefulTriggerEvent> GetStatefulTriggerEvents()
        {
            UnsafeListReference<StatefulTriggerEvent> sourceBuffer = default;
            // The bool result of TryReadCachedData is not checked, so the caller gets whatever
            // value the out parameter holds.
            _eventDoubleBuffer.TryReadCachedData(out sourceBuffer);
            return sourceBuffer;
        }
        
        #endregion
        
        #region System State
        
        public void OnCreate(ref SystemState state)
        {
            _triggerQuery = state.GetEntityQuery(new[]
            {
                ComponentType.ReadOnly<ActivateTag>(),
                ComponentType.ReadOnly<StatefulTriggerEvent>(),
            });
            
            // Init runs before the two cached lists are assigned to the container.
            _eventDoubleBuffer.Init();
            // ClearMemory zero-fills the initial storage; both lists use the Persistent allocator,
            // so they live until OnDestroy.
            _eventDoubleBuffer.CachedDataBuffer0 = new(BUFFERS_INITIAL_CAPACITY, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            _eventDoubleBuffer.CachedDataBuffer1 = new(BUFFERS_INITIAL_CAPACITY, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            
            _statefulTriggerEventTypeRO = state.GetBufferTypeHandle<StatefulTriggerEvent>(true);
        }

        [BurstCompile]
        public void OnDestroy(ref SystemState state)
        {
            _eventDoubleBuffer.CachedDataBuffer0.Clear();
            // Dispose frees the Persistent allocations made in OnCreate.
            _eventDoubleBuffer.CachedDataBuffer0.Dispose();
            
            _eventDoubleBuffer.CachedDataBuffer1.Clear();
            _eventDoubleBuffer.CachedDataBuffer1.Dispose();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // A type handle must be refreshed every update before it is passed to a job, or it may
            // refer to stale chunk data.
            _statefulTriggerEventTypeRO.Update(ref state);
            
            UnsafeListReference<StatefulTriggerEvent> storageReference = default;
            _eventDoubleBuffer.PrepareDataBufferingScheduling(out storageReference);
            // Schedule, unlike ScheduleParallel, runs the chunks one after another, so appends to
            // the single shared list never overlap; the returned handle becomes the system's
            // dependency.
            state.Dependency = new GatherStatefulTriggerEventsJob
            {
                StatefulTriggerEventTypeRO = _statefulTriggerEventTypeRO,
                StatefulTriggerEventsListRW = storageReference,
            }.Schedule(_triggerQuery, state.Dependency);
            // Passes the written list and the handle of the job writing it back to the container.
            _eventDoubleBuffer.EndDataBufferingScheduling(storageReference, state.Dependency);
        }

        #endregion

        /// <summary>
        /// Copies each matching entity's trigger events into the shared list, in chunk order, then
        /// entity order, then buffer order.
        /// </summary>
        [BurstCompile]
        private struct GatherStatefulTriggerEventsJob : IJobChunk
        {
            [ReadOnly] public BufferTypeHandle<StatefulTriggerEvent> StatefulTriggerEventTypeRO;
            public UnsafeListReference<StatefulTriggerEvent> StatefulTriggerEventsListRW;
            
            public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
            {
                var triggerEventAccessor = chunk.GetBufferAccessor(ref StatefulTriggerEventTypeRO);
                
                // With useEnabledMask set, the enumerator visits only enabled entities; otherwise
                // it yields every index from 0 to chunk.Count - 1.
                var chunkEnumerator = new ChunkEntityEnumerator(useEnabledMask, chunkEnabledMask, chunk.Count);
                while (chunkEnumerator.NextEntityIndex(out var entityIndex))
                {
                    var triggerEvents = triggerEventAccessor[entityIndex];
                    // An empty buffer adds nothing to the list.
                    for (int i = 0, count = triggerEvents.Length; i < count; i++)
                    {
                        var triggerEvent = triggerEvents[i];
                        StatefulTriggerEventsListRW.Add(in triggerEvent);
                    }
                }
            }
        }
    }
}

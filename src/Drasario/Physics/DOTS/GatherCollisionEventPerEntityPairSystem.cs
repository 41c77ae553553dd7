/*
 * Turns each frame's collision events into one record per entity pair, marks each record Enter,
 * Stay or Exit by comparing it with the previous frame, and writes the records into the per-pair
 * buffers of both entities. OnUpdate first sizes a shared hash map and then chains three jobs. A
 * parallel job clears the per-pair buffers, a parallel job collects events into the map keyed by
 * pair, and a single-threaded job sorts the map's values and merges them against last frame's
 * sorted list. The current and previous lists last across frames and swap roles at the start of
 * every update, so this frame's sorted list becomes next frame's baseline.
 */
using Drasario.DOTS;
using Drasario.Physics.Dynamics;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;

namespace Drasario.Physics.DOTS
{
    [UpdateInGroup(typeof(CollisionSystemGroup))]
    [BurstCompile]
    public partial struct GatherCollisionEventPerEntityPairSystem : ISystem
    {
        /// <summary>
        /// Starting size of the pair map; OnUpdate grows it when a frame holds more events than
        /// this.
        /// </summary>
        private const int MAP_INITIAL_CAPACITY = 400;

        /// <summary>
        /// Matches entities that have both buffer types plus ActivateTag. It drives the clear and
        /// collect jobs, and through RequireForUpdate the system does not update while no entity
        /// matches.
        /// </summary>
        private EntityQuery _collisionEventBufferQuery;
        
        /// <summary>
        /// Holds at most one record per EntityPair per frame. Keys take EntityA and EntityB in the
        /// order the event gives them.
        /// </summary>
        private NativeParallelHashMap<EntityPair, StatefulCollisionEventPerEntityPair> _statefulCollisionEventPerEntityPairMap;
        /// <summary>
        /// Last frame's sorted pair records, which the merge compares against to find Stay and
        /// Exit.
        /// </summary>
        private NativeList<StatefulCollisionEventPerEntityPair> _previousFrameCollisionEventsPerEntityPair;
        /// <summary>
        /// Filled and sorted by the distribute job each frame; it becomes the previous list after
        /// the next swap.
        /// </summary>
        private NativeList<StatefulCollisionEventPerEntityPair> _currentFrameCollisionEventsPerEntityPair;
        /// <summary>
        /// Merge output with states set; this is what gets appended to entity buffers.
        /// </summary>
        private NativeList<StatefulCollisionEventPerEntityPair> _tempCollisionEventsWithStatesPerEntityPair;

        /// <summary>
        /// Lets the single-threaded job append to the buffer of any entity named in a pair, not
        /// only entities in the chunk being processed.
        /// </summary>
        private BufferLookup<StatefulCollisionEventPerEntityPair> _statefulCollisionEventPerEntityPairFromEntityRW;
        private BufferTypeHandle<StatefulCollisionEventPerEntityPair> _statefulCollisionEventPerEntityPairTypeRW;
        private BufferTypeHandle<StatefulCollisionEvent> _statefulCollisionEventTypeRO;
        
        public void OnCreate(ref SystemState state)
        {
            _collisionEventBufferQuery = state.GetEntityQuery(new EntityQueryDesc[]
            {
                new EntityQueryDesc {All = new ComponentType[]
                    {
                        ComponentType.ReadWrite<StatefulCollisionEventPerEntityPair>(), 
                        ComponentType.ReadOnly<StatefulCollisionEvent>(),
                        ComponentType.ReadOnly<ActivateTag>()
                    }}
            });
            
            // The parallel writer cannot grow the map, so OnUpdate raises this capacity to the
            // frame's event count before collecting.
            _statefulCollisionEventPerEntityPairMap = new NativeParallelHashMap<EntityPair, StatefulCollisionEventPerEntityPair>(MAP_INITIAL_CAPACITY, Allocator.Persistent);

            _previousFrameCollisionEventsPerEntityPair = new NativeList<StatefulCollisionEventPerEntityPair>(Allocator.Persistent);
            _currentFrameCollisionEventsPerEntityPair = new NativeList<StatefulCollisionEventPerEntityPair>(Allocator.Persistent);
            _tempCollisionEventsWithStatesPerEntityPair = new NativeList<StatefulCollisionEventPerEntityPair>(Allocator.Persistent);
            
            // false requests write access. This lookup and the type handles below are refreshed
            // every update before they are used.
            _statefulCollisionEventPerEntityPairFromEntityRW = state.GetBufferLookup<StatefulCollisionEventPerEntityPair>(false);
            
            _statefulCollisionEventPerEntityPairTypeRW = state.GetBufferTypeHandle<StatefulCollisionEventPerEntityPair>(false);
            _statefulCollisionEventTypeRO = state.GetBufferTypeHandle<StatefulCollisionEvent>(true);
            
            state.RequireForUpdate(_collisionEventBufferQuery);
        }

        [BurstCompile]
        public void OnDestroy(ref SystemState state)
        {
            _statefulCollisionEventPerEntityPairMap.Dispose();
            
            _previousFrameCollisionEventsPerEntityPair.Dispose();
            _currentFrameCollisionEventsPerEntityPair.Dispose();
            _tempCollisionEventsWithStatesPerEntityPair.Dispose();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // The map must start empty, because TryAdd keeps an existing entry and would otherwise
            // keep pairs from earlier frames.
            _statefulCollisionEventPerEntityPairMap.Clear();
            SwapCollisionEventPerEntityPairState();

            // Lookups and type handles go stale after structural changes, so they must be updated
            // each frame before being handed to jobs.
            _statefulCollisionEventPerEntityPairFromEntityRW.Update(ref state);

            _statefulCollisionEventPerEntityPairTypeRW.Update(ref state);
            _statefulCollisionEventTypeRO.Update(ref state);

            // The chunk buffers are read on the main thread below, so jobs still writing them must
            // finish first.
            _collisionEventBufferQuery.CompleteDependency();
            // The total of all event buffer lengths bounds the number of distinct pairs, since
            // each event adds at most one map entry. For example, two entities holding 3 and 5
            // events give 8, so the capacity stays 400 unless the total passes it.
            var collisionEventCount = 0;
            var chunks = _collisionEventBufferQuery.ToArchetypeChunkArray(Allocator.Temp);
            for (int c = 0; c < chunks.Length; c++)
            {
                var accessor = chunks[c].GetBufferAccessor(ref _statefulCollisionEventTypeRO);
                for (int j = 0; j < accessor.Length; j++)
                    collisionEventCount += accessor[j].Length;
            }
            chunks.Dispose();
            if (_statefulCollisionEventPerEntityPairMap.Capacity < collisionEventCount)
                _statefulCollisionEventPerEntityPairMap.Capacity = collisionEventCount;
            
            // Buffers are cleared first so that the distribute job appends only this frame's
            // records.
            state.Dependency = new ClearStatefulCollisionEventPerEntityPairBufferJob().ScheduleParallel(_collisionEventBufferQuery, state.Dependency);

            var collectStatefulCollisionEventPerEntityPairJob = new CollectStatefulCollisionEventPerEntityPairJob
            {
                StatefulCollisionEventPerEntityPairMap = _statefulCollisionEventPerEntityPairMap.AsParallelWriter(),
            };
            // If the same pair appears in several buffers, only the first TryAdd to succeed is
            // stored and the others are dropped.
            state.Dependency = collectStatefulCollisionEventPerEntityPairJob.ScheduleParallel(_collisionEventBufferQuery, state.Dependency);
            
            var distributeStatefulCollisionEventPerEntityPairJob = new DistributeStatefulCollisionEventsPerEntityPairToDynamicBufferJob
            {
                StatefulCollisionEventPerEntityPairMapRO = _statefulCollisionEventPerEntityPairMap,
                PreviousFrameStatefulCollisionEventsPerEntityPairRO = _previousFrameCollisionEventsPerEntityPair,
                CurrentStatefulCollisionEventsPerEntityPairRW = _currentFrameCollisionEventsPerEntityPair,
                TempStatefulCollisionEventsPerEntityPairRW = _tempCollisionEventsWithStatesPerEntityPair,
                StatefulCollisionEventPerEntityPairFromEntityRW = _statefulCollisionEventPerEntityPairFromEntityRW,
            }; 
            // Runs as one single-threaded job because it appends to shared lists and, through the
            // lookup, to buffers of arbitrary entities.
            state.Dependency = distributeStatefulCollisionEventPerEntityPairJob.Schedule(state.Dependency);
        }

        /// <summary>
        /// Swaps references instead of copying. Last frame's current list becomes previous, and the
        /// old previous list is reused as this frame's current list.
        /// </summary>
        private void SwapCollisionEventPerEntityPairState()
        {
            var tempStateList = _previousFrameCollisionEventsPerEntityPair;
            _previousFrameCollisionEventsPerEntityPair = _currentFrameCollisionEventsPerEntityPair;
            _currentFrameCollisionEventsPerEntityPair = tempStateList;
            
            // The cleared list held records from two frames ago, which nothing needs any more.
            _currentFrameCollisionEventsPerEntityPair.Clear();
            _tempCollisionEventsWithStatesPerEntityPair.Clear();
        }

        [BurstCompile]
        public partial struct ClearStatefulCollisionEventPerEntityPairBufferJob : IJobEntity
        {
            [BurstCompile]
            public void Execute(ref DynamicBuffer<StatefulCollisionEventPerEntityPair> statefulCollisionEventPerEntityPairBuffer)
            {
                // Each matching entity clears only its own buffer, so the parallel run does not
                // conflict.
                statefulCollisionEventPerEntityPairBuffer.Clear();
            }
        }
        
        [BurstCompile]
        public partial struct CollectStatefulCollisionEventPerEntityPairJob : IJobEntity
        {
            public NativeParallelHashMap<EntityPair, StatefulCollisionEventPerEntityPair>.ParallelWriter StatefulCollisionEventPerEntityPairMap;

            [BurstCompile]
            public void Execute(in DynamicBuffer<StatefulCollisionEvent> statefulCollisionEventBuffer)
            {
                // Each event becomes a pair record carrying the entities and body indices. The
                // colliding state is left for the distribute job to set.
                var collisionEventCount = statefulCollisionEventBuffer.Length;
                for (int i = 0; i < collisionEventCount; i++)
                {
                    var statefulCollisionEvent = statefulCollisionEventBuffer[i];
                    var key = new EntityPair {EntityA = statefulCollisionEvent.EntityA, EntityB = statefulCollisionEvent.EntityB};
                    var statefulCollisionEventPerEntityPair = new StatefulCollisionEventPerEntityPair(statefulCollisionEvent.EntityA, statefulCollisionEvent.EntityB, statefulCollisionEvent.BodyIndexA,
                        statefulCollisionEvent.BodyIndexB);

                    StatefulCollisionEventPerEntityPairMap.TryAdd(key, statefulCollisionEventPerEntityPair);
                }
            }
        }

        [BurstCompile]
        public struct DistributeStatefulCollisionEventsPerEntityPairToDynamicBufferJob : IJob
        {
            [ReadOnly]
            public NativeParallelHashMap<EntityPair, StatefulCollisionEventPerEntityPair> StatefulCollisionEventPerEntityPairMapRO;

            [ReadOnly]
            public NativeList<StatefulCollisionEventPerEntityPair> PreviousFrameStatefulCollisionEventsPerEntityPairRO;
            public BufferLookup<StatefulCollisionEventPerEntityPair> StatefulCollisionEventPerEntityPairFromEntityRW;

            public NativeList<StatefulCollisionEventPerEntityPair> TempStatefulCollisionEventsPerEntityPairRW;
            public NativeList<StatefulCollisionEventPerEntityPair> CurrentStatefulCollisionEventsPerEntityPairRW;

            public void Execute()
            {
                // Map iteration order is not defined, so the sort that follows is needed.
                foreach (var kvp in StatefulCollisionEventPerEntityPairMapRO)
                {
                    CurrentStatefulCollisionEventsPerEntityPairRW.Add(kvp.Value);
                }
                
                // The merge relies on both lists following the record's CompareTo order. The
                // previous list was sorted the same way last frame.
                CurrentStatefulCollisionEventsPerEntityPairRW.Sort();
                
                TempStatefulCollisionEventsPerEntityPairRW.Clear();
                
                UpdateStatefulCollisionEventPerEntityPairState(PreviousFrameStatefulCollisionEventsPerEntityPairRO, CurrentStatefulCollisionEventsPerEntityPairRW, ref TempStatefulCollisionEventsPerEntityPairRW);
                AddStatefulCollisionEventPerEntityPairToBufferFromEntity(TempStatefulCollisionEventsPerEntityPairRW, ref StatefulCollisionEventPerEntityPairFromEntityRW);
            }

            /// <summary>
            /// Walks both sorted lists once in step, like a merge. Example with A &lt; B &lt; C:
            /// previous [A, B] and current [B, C]. Comparing B with A gives &gt; 0, so A is Exit.
            /// Comparing B with B gives 0, so B is Stay. The current tail C is Enter. The result is
            /// [A Exit, B Stay, C Enter].
            /// </summary>
            private void UpdateStatefulCollisionEventPerEntityPairState(in NativeList<StatefulCollisionEventPerEntityPair> previousFrameCollisionEventsPerEntityPair, 
                in NativeList<StatefulCollisionEventPerEntityPair> currentFrameCollisionEventsPerEntityPair, ref NativeList<StatefulCollisionEventPerEntityPair> resultList)
            {
                var currentFrameIndex = 0;
                var previousFrameIndex = 0;

                while (currentFrameIndex < currentFrameCollisionEventsPerEntityPair.Length && previousFrameIndex < previousFrameCollisionEventsPerEntityPair.Length)
                {
                    var currentEvent = currentFrameCollisionEventsPerEntityPair[currentFrameIndex];
                    var previousEvent = previousFrameCollisionEventsPerEntityPair[previousFrameIndex];

                    // currentEvent and previousEvent are struct copies, so setting their state
                    // leaves the stored lists unchanged.
                    var comparingResult = currentEvent.CompareTo(previousEvent);

                    if (comparingResult == 0)
                    {
                        //Stay state
                        currentEvent.CollidingState = EventCollidingState.Stay;
                        resultList.Add(currentEvent);
                        currentFrameIndex++;
                        previousFrameIndex++;
                    }
                    else if (comparingResult < 0)
                    {
                        //Enter state
                        currentEvent.CollidingState = EventCollidingState.Enter;
                        // A current record that sorts before the remaining previous one had no
                        // match last frame.
                        resultList.Add(currentEvent);
                        currentFrameIndex++;
                    }
                    else
                    {
                        //Exit state
                        previousEvent.CollidingState = EventCollidingState.Exit;
                        // A previous record that sorts first has no match this frame. It is taken
                        // from the previous list and is absent from the current list, so next
                        // frame's baseline lacks it and Exit is reported only once.
                        resultList.Add(previousEvent);
                        previousFrameIndex++;
                    }
                }

                // Once one list is used up, the rest of the other list has no match. When both run
                // out together, neither tail loop adds anything.
                if (currentFrameIndex == currentFrameCollisionEventsPerEntityPair.Length)
                {
                    while (previousFrameIndex < previousFrameCollisionEventsPerEntityPair.Length)
                    {
                        var previousEvent = previousFrameCollisionEventsPerEntityPair[previousFrameIndex++];
                        previousEvent.CollidingState = EventCollidingState.Exit;
                        resultList.Add(previousEvent);
                    }
                }
                else if (previousFrameIndex == previousFrameCollisionEventsPerEntityPair.Length)
                {
                    while (currentFrameIndex < currentFrameCollisionEventsPerEntityPair.Length)
                    {
                        var currentEvent = currentFrameCollisionEventsPerEntityPair[currentFrameIndex++];
                        currentEvent.CollidingState = EventCollidingState.Enter;
                        resultList.Add(currentEvent);
                    }
                }
            }

            private void AddStatefulCollisionEventPerEntityPairToBufferFromEntity(in NativeList<StatefulCollisionEventPerEntityPair> collisionEventPerEntityPairList, 
                ref BufferLookup<StatefulCollisionEventPerEntityPair> bufferFromEntity)
            {
                var collisionEventPerEntityPairCount = collisionEventPerEntityPairList.Length;
                for (int i = 0; i < collisionEventPerEntityPairCount; i++)
                {
                    var collisionEventPerEntityPair = collisionEventPerEntityPairList[i];
                    // Each record goes to both entities' buffers. HasBuffer skips entities that no
                    // longer exist or that lack the buffer.
                    if (bufferFromEntity.HasBuffer(collisionEventPerEntityPair.EntityA))
                        bufferFromEntity[collisionEventPerEntityPair.EntityA].Add(collisionEventPerEntityPair);
                    if (bufferFromEntity.HasBuffer(collisionEventPerEntityPair.EntityB))
                        bufferFromEntity[collisionEventPerEntityPair.EntityB].Add(collisionEventPerEntityPair);
                }
            }
        }
    }
}

/*
 * Turns the physics step's per-frame collision events into stateful events stored in a dynamic
 * buffer on each entity involved. Each update chains three jobs through state.Dependency: one
 * clears the buffers of the matched entities, one copies every simulation collision event into the
 * current-frame list, and one sorts that list, merges it with the previous frame's sorted list to
 * tag each pair Enter, Stay or Exit, and appends the results to the buffers of both entities. The
 * two frame lists swap roles at the start of each update, so last update's sorted list becomes the
 * reference for this one.
 */
using Drasario.DOTS;
using Drasario.Physics.Dynamics;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Physics;

namespace Drasario.Physics.DOTS
{
    /// <summary>
    /// Middleware between the physic simulation and dynamics.
    /// They need to know about each other without having a direct system dependency.
    /// </summary>
    [UpdateInGroup(typeof(CollisionSystemGroup), OrderFirst = true)]
    [BurstCompile]
    public partial struct CollisionEventConversionSystem : ISystem
    {
        /// <summary>
        /// Matches entities carrying CollisionEventBuffer, ActivateTag and a StatefulCollisionEvent
        /// buffer; only these get their buffers cleared, and the system updates only while at least
        /// one such entity exists.
        /// </summary>
        private EntityQuery _collisionEventBufferQuery;
        
        /// <summary>
        /// Sorted events from the last update; the merge in UpdateCollisionEventState depends on
        /// this order.
        /// </summary>
        private NativeList<StatefulCollisionEvent> _previousFrameCollisionEvents;
        /// <summary>
        /// Events gathered during this update, unsorted until the conversion job sorts them.
        /// </summary>
        private NativeList<StatefulCollisionEvent> _currentFrameCollisionEvents;
        /// <summary>
        /// Merge output with Enter, Stay or Exit states, rebuilt each update and then copied into
        /// the entity buffers.
        /// </summary>
        private NativeList<StatefulCollisionEvent> _tempCollisionEventsWithStates;

        private BufferTypeHandle<StatefulCollisionEvent> _collisionEventBufferTypeHandleRW;
        private BufferLookup<StatefulCollisionEvent> _collisionEventBufferLookupRW;
        private ComponentLookup<CollisionEventBuffer> _physicsCollisionEventBufferTagsRO;

        public void OnCreate(ref SystemState state)
        {
            _collisionEventBufferQuery = state.GetEntityQuery(
                new EntityQueryDesc()
                {
                    All = new[]
                    {
                        ComponentType.ReadWrite<CollisionEventBuffer>(),
                        ComponentType.ReadOnly<ActivateTag>(),
                        ComponentType.ReadWrite<StatefulCollisionEvent>(),
                    }
                }
            );

            // Persistent allocations live across frames, which the previous-versus-current
            // comparison needs; they are released in OnDestroy.
            _previousFrameCollisionEvents = new NativeList<StatefulCollisionEvent>(Allocator.Persistent);
            _currentFrameCollisionEvents = new NativeList<StatefulCollisionEvent>(Allocator.Persistent);
            _tempCollisionEventsWithStates = new NativeList<StatefulCollisionEvent>(Allocator.Persistent);

            _collisionEventBufferTypeHandleRW = state.GetBufferTypeHandle<StatefulCollisionEvent>(false);
            _collisionEventBufferLookupRW = state.GetBufferLookup<StatefulCollisionEvent>(false);
            _physicsCollisionEventBufferTagsRO = state.GetComponentLookup<CollisionEventBuffer>(false);

            state.RequireForUpdate(_collisionEventBufferQuery);
        }

        [BurstCompile]
        public void OnDestroy(ref SystemState state)
        {
            _previousFrameCollisionEvents.Dispose();
            _currentFrameCollisionEvents.Dispose();
            _tempCollisionEventsWithStates.Dispose();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Without both the simulation and physics world singletons nothing is scheduled: the
            // lists are not swapped and entity buffers keep the last update's events.
            if (!SystemAPI.TryGetSingleton(out SimulationSingleton simulation) || !SystemAPI.TryGetSingleton(out PhysicsWorldSingleton physicsWorldSingleton))
            {
                return;
            }

            // Must run before scheduling, so the collect job fills the list that was just emptied
            // and the conversion job compares against the last update's sorted events.
            SwapCollisionEventState();

            // Type handles and lookups must be refreshed each update before they are passed to
            // jobs.
            _collisionEventBufferTypeHandleRW.Update(ref state);
            _collisionEventBufferLookupRW.Update(ref state);
            _physicsCollisionEventBufferTagsRO.Update(ref state);
            
            var clearBuffersJob = new ClearCollisionEventDynamicBuffersJob(
                _collisionEventBufferTypeHandleRW
            );
            // Clearing is scheduled first, so the later conversion job appends only this update's
            // events.
            state.Dependency = clearBuffersJob.ScheduleParallel(_collisionEventBufferQuery, state.Dependency);

            // With ForceCalculateDetails false, contact details are computed only for pairs where
            // an entity's CollisionEventBuffer asks for them.
            var collectJob = new CollectCollisionEventsJob() {
                CollisionEvents = _currentFrameCollisionEvents,
                PhysicsWorld = physicsWorldSingleton.PhysicsWorld,
                PhysicsCollisionEventBufferTags = _physicsCollisionEventBufferTagsRO,
                ForceCalculateDetails = false
            };
            // Scheduled against the simulation singleton, so it visits the collision events the
            // physics step produced.
            state.Dependency = collectJob.Schedule(simulation, state.Dependency);

            var conversionJob = new ConvertCollisionEventStreamToDynamicBufferJob(
                _collisionEventBufferLookupRW,
                _previousFrameCollisionEvents,
                _currentFrameCollisionEvents,
                _tempCollisionEventsWithStates
            );
            // Runs as a single IJob after collection, because sorting and merging need the whole
            // list.
            state.Dependency = conversionJob.Schedule(state.Dependency);
        }

        /// <summary>
        /// Swaps the list references instead of copying: last update's current list, already
        /// sorted, becomes previous, and the old previous list is cleared for reuse along with the
        /// merge output.
        /// </summary>
        private void SwapCollisionEventState()
        {
            (_currentFrameCollisionEvents, _previousFrameCollisionEvents) = (_previousFrameCollisionEvents, _currentFrameCollisionEvents);
            _currentFrameCollisionEvents.Clear();
            _tempCollisionEventsWithStates.Clear();
        }
        
        /// <summary>
        /// Merges two lists sorted by StatefulCollisionEvent.CompareTo in one pass, like the merge
        /// step of merge sort. Events equal in both lists become Stay, events only in the current
        /// list become Enter, and events only in the previous list become Exit and keep their old
        /// data. Example: previous [e1, e3] and current [e1, e2] with e1 &lt; e2 &lt; e3 give Stay
        /// e1, Enter e2, Exit e3, and the output stays sorted. An empty previous list makes every
        /// event Enter; an empty current list makes every event Exit.
        /// </summary>
        public static void UpdateCollisionEventState(in NativeList<StatefulCollisionEvent> previousFrameCollisionEvents, in NativeList<StatefulCollisionEvent> currentFrameCollisionEvents, ref NativeList<StatefulCollisionEvent> resultList)
        {
            int currentIdx = 0;
            int previousIdx = 0;
            
            while (currentIdx < currentFrameCollisionEvents.Length && previousIdx < previousFrameCollisionEvents.Length)
            {
                var currentEvent = currentFrameCollisionEvents[currentIdx];
                var previousEvent = previousFrameCollisionEvents[previousIdx];
                int comparisonResult = currentEvent.CompareTo(previousEvent);

                if (comparisonResult == 0)
                {
                    // The event is already here, it's a stay !
                    currentEvent.CollidingState = EventCollidingState.Stay;
                    resultList.Add(currentEvent);

                    currentIdx++;
                    previousIdx++;
                }
                else if (comparisonResult < 0)
                {
                    // We found a new collision event !
                    currentEvent.CollidingState = EventCollidingState.Enter;
                    resultList.Add(currentEvent);

                    currentIdx++;
                }
                else
                {
                    // A collision event went away
                    previousEvent.CollidingState = EventCollidingState.Exit;
                    resultList.Add(previousEvent);

                    previousIdx++;
                }
            }
            
            // Leftovers from previous events:
            if (currentIdx == currentFrameCollisionEvents.Length)
            {
                // They are all exits
                while (previousIdx < previousFrameCollisionEvents.Length)
                {
                    // At most one of the two leftover loops has work, since the main loop stops as
                    // soon as either list is exhausted.
                    var leftOverEvent = previousFrameCollisionEvents[previousIdx++];
                    leftOverEvent.CollidingState = EventCollidingState.Exit;
                    resultList.Add(leftOverEvent);
                }
            }
            else if (previousIdx == previousFrameCollisionEvents.Length)
            {
                // They are all enters
                while (currentIdx < currentFrameCollisionEvents.Length)
                {
                    var leftOverEvent = currentFrameCollisionEvents[currentIdx++];
                    leftOverEvent.CollidingState = EventCollidingState.Enter;
                    resultList.Add(leftOverEvent);
                }
            }
        }

        /// <summary>
        /// Appends each event to the buffer of EntityA and to the buffer of EntityB when that
        /// entity has one, so both sides of a collision see it; entities without the buffer are
        /// skipped.
        /// </summary>
        static void AddCollisionEventsToDynamicBuffers(in NativeList<StatefulCollisionEvent> collisionEventList, ref BufferLookup<StatefulCollisionEvent> bufferFromEntity)
        {
            for (int i = 0, count = collisionEventList.Length; i < count; ++i)
            {
                var collisionEvent = collisionEventList[i];
                if (bufferFromEntity.HasBuffer(collisionEvent.EntityA))
                {
                    bufferFromEntity[collisionEvent.EntityA].Add(collisionEvent);
                }
                if (bufferFromEntity.HasBuffer(collisionEvent.EntityB))
                {
                    bufferFromEntity[collisionEvent.EntityB].Add(collisionEvent);
                }
            }
        }

        [BurstCompile]
        public struct CollectCollisionEventsJob : ICollisionEventsJob
        {
            public NativeList<StatefulCollisionEvent> CollisionEvents;
            [ReadOnly] public PhysicsWorld PhysicsWorld;
            [ReadOnly] public ComponentLookup<CollisionEventBuffer> PhysicsCollisionEventBufferTags;
            [ReadOnly] public bool ForceCalculateDetails;

            /// <summary>
            /// Converts one simulation collision event. CalculateDetails is the costly part and
            /// runs only when forced, or when the CollisionEventBuffer of EntityA, or failing that
            /// of EntityB, has a nonzero CalculateDetails. Example: A's flag 0 and B's flag 1 gives
            /// details, while A's flag 1 skips the check on B.
            /// </summary>
            public void Execute(Unity.Physics.CollisionEvent collisionEvent)
            {
                var statefulCollisionEvent = new StatefulCollisionEvent(collisionEvent.EntityA, collisionEvent.EntityB, collisionEvent.BodyIndexA, collisionEvent.BodyIndexB, collisionEvent.ColliderKeyA, collisionEvent.ColliderKeyB, collisionEvent.Normal);

                bool shouldCalculateDetails = ForceCalculateDetails;

                if (!shouldCalculateDetails && PhysicsCollisionEventBufferTags.HasComponent(collisionEvent.EntityA))
                {
                    shouldCalculateDetails = PhysicsCollisionEventBufferTags[collisionEvent.EntityA].CalculateDetails != 0;
                }
                if (!shouldCalculateDetails && PhysicsCollisionEventBufferTags.HasComponent(collisionEvent.EntityB))
                {
                    shouldCalculateDetails = PhysicsCollisionEventBufferTags[collisionEvent.EntityB].CalculateDetails != 0;
                }

                if (shouldCalculateDetails)
                {
                    var details = collisionEvent.CalculateDetails(ref PhysicsWorld);
                    // Only the contact point count, the estimated impulse and the average contact
                    // position are kept from the details.
                    statefulCollisionEvent.CollisionDetails = new StatefulCollisionEvent.Details(details.EstimatedContactPointPositions.Length, details.EstimatedImpulse, details.AverageContactPointPosition);
                }

                // Plain Add on a non-parallel list; the job is started with Schedule, not with a
                // parallel variant.
                CollisionEvents.Add(statefulCollisionEvent);
            }
        }

        [BurstCompile]
        public struct ClearCollisionEventDynamicBuffersJob : IJobChunk
        {
            public BufferTypeHandle<StatefulCollisionEvent> StatefulCollisionEventBufferTypeHandleRW;

            public ClearCollisionEventDynamicBuffersJob(BufferTypeHandle<StatefulCollisionEvent> statefulCollisionEventBuffer)
            {
                StatefulCollisionEventBufferTypeHandleRW = statefulCollisionEventBuffer;
            }

            /// <summary>
            /// Clears the buffer of each entity in the chunk that the enabled mask allows.
            /// </summary>
            public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
            {
                var bufferAccessor = chunk.GetBufferAccessor(ref StatefulCollisionEventBufferTypeHandleRW);
                var enumerator = new ChunkEntityEnumerator(useEnabledMask, chunkEnabledMask, chunk.Count);
                while (enumerator.NextEntityIndex(out var i))
                {
                    var buffer = bufferAccessor[i];
                    buffer.Clear();
                }
            }
        }

        [BurstCompile]
        public struct ConvertCollisionEventStreamToDynamicBufferJob : IJob
        {
            /// <summary>
            /// Read-only here; it was sorted when it was the current list one update earlier.
            /// </summary>
            [ReadOnly] public NativeList<StatefulCollisionEvent> PreviousFrameCollisionEvents;
            public NativeList<StatefulCollisionEvent> CurrentFrameCollisionEvents;
            public NativeList<StatefulCollisionEvent> TempCollisionEventsWithStates;
            public BufferLookup<StatefulCollisionEvent> CollisionEventBufferLookupRW;

            public ConvertCollisionEventStreamToDynamicBufferJob(BufferLookup<StatefulCollisionEvent> collisionEventBufferLookupRW, NativeList<StatefulCollisionEvent> previousFrameCollisionEvents, NativeList<StatefulCollisionEvent> currentFrameCollisionEvents, NativeList<StatefulCollisionEvent> tempCollisionEventsWithStates)
            {
                CollisionEventBufferLookupRW = collisionEventBufferLookupRW;
                PreviousFrameCollisionEvents = previousFrameCollisionEvents;
                CurrentFrameCollisionEvents = currentFrameCollisionEvents;
                TempCollisionEventsWithStates = tempCollisionEventsWithStates;
            }
            
            public void Execute()
            {
                // Sorting in place serves this merge and also the next update, when this list
                // becomes the previous one.
                CurrentFrameCollisionEvents.Sort();
                UpdateCollisionEventState(in PreviousFrameCollisionEvents, in CurrentFrameCollisionEvents, ref TempCollisionEventsWithStates);
                AddCollisionEventsToDynamicBuffers(in TempCollisionEventsWithStates, ref CollisionEventBufferLookupRW);
            }
        }
    }
}

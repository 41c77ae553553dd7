/*
 * Gathers checkpoint-crossed events that jobs write into one shared native list. Once per
 * late-simulation update it waits for those jobs, sorts the events oldest first and calls the
 * callbacks registered for each event's entity. Writers must get the list through
 * GetCheckpointCrossedEventParallelWriter, which creates it on first use. They must also pass
 * their job handles to AddJobHandleFromCheckpointIntersectionSystem so that OnUpdate can complete
 * them before reading. IncrementPastEventsElapsedTime ages pending events. While paused, dispatch
 * is skipped and events stay in the list.
 */
using Drasario.Common;
using Drasario.DOTS;
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;

namespace Drasario.RacingLine.DOTS
{
    /// <summary>
    /// Sorts checkpoint crossed events by elapsed time, the oldest first
    /// </summary>
    public class CheckpointEventDataTimeComparer : IComparer<CheckpointCrossedEventData>
    {
        /// <summary>
        /// Negating CompareTo sorts by descending elapsedTime. Since IncrementPastEventsElapsedTime
        /// raises that value as events wait, the largest is the oldest; for example, 0.3, 0.1 and
        /// 0.2 sort to 0.3, 0.2, 0.1.
        /// </summary>
        public int Compare(CheckpointCrossedEventData x, CheckpointCrossedEventData y)
        {
            return -x.elapsedTime.CompareTo(y.elapsedTime);
        }
    }

    [UpdateInGroup(typeof(LateSimulationSystemGroup))]
    public partial class CheckpointEventsSystem : SystemBase, IPausable
    {
        /// <summary>
        /// pre-allocated size of the checkpoint crossed list = CHECKPOINT_EVENT_LIST_CAPACITY * BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.MaxNbFramesByDeltaTime
        /// </summary>
        private const int CHECKPOINT_EVENT_LIST_CAPACITY = 20;

        #region fields

        /// <summary>
        /// used registering callbacks on checkpoint
        /// </summary>
        private Dictionary<Entity, CheckpointCrossedEventDelegate> _checkpointCrossedEventDelegatePerEntity = new Dictionary<Entity, CheckpointCrossedEventDelegate>();

        private CheckpointEventDataTimeComparer _checkpointEventComparer = new CheckpointEventDataTimeComparer();
        /// <summary>
        /// Set by OnGamePaused and OnGameResumed. While it is true, OnUpdate returns before
        /// touching the list or the job handle.
        /// </summary>
        private bool _isPaused;

        /// <summary>
        /// event being raissed this frame
        /// </summary>
        private NativeList<CheckpointCrossedEventData> _checkpointCrossedEventDataList;

        /// <summary>
        /// saving jobhandle to clean mutablereferenced allocated memory after use
        /// </summary>
        private JobHandle _checkpointIntersectionSystemHandle;

        #endregion

        #region SystemBase implem

        [UnityEngine.Scripting.Preserve]
        protected override void OnDestroy()
        {
            base.OnDestroy();

            _checkpointEventComparer = null;

            // The list exists only if some writer has asked for it.
            if (_checkpointCrossedEventDataList.IsCreated)
            {
                _checkpointCrossedEventDataList.Dispose();
            }
            if(_checkpointCrossedEventDelegatePerEntity != null)
            {
                foreach(var pair in _checkpointCrossedEventDelegatePerEntity)
                {
                    Delegate.RemoveAll(pair.Value, pair.Value);
                }
                _checkpointCrossedEventDelegatePerEntity.Clear();
                _checkpointCrossedEventDelegatePerEntity = null;
            }
        }

        [UnityEngine.Scripting.Preserve]
        protected override void OnUpdate()
        {
            if (_isPaused) return;
            if (_checkpointCrossedEventDataList.IsCreated)
            {
                // Intersection jobs may still be writing. Completing their combined handle makes
                // reading, sorting and clearing safe, and the reset stops finished handles from
                // piling up.
                _checkpointIntersectionSystemHandle.Complete();
                _checkpointIntersectionSystemHandle = new JobHandle();

                int length = _checkpointCrossedEventDataList.Length;
                if(length > 0)
                {
                    // Sort with comparer
                    _checkpointCrossedEventDataList.Sort(_checkpointEventComparer);

                    for(int i = 0; i < length; i++)
                    {
                        var eventData = _checkpointCrossedEventDataList[i];
                        
                        // Events for entities with no registered callback are skipped, and they
                        // are lost when the list is cleared.
                        if (_checkpointCrossedEventDelegatePerEntity.TryGetValue(eventData.entity, out var checkpointDelegate))
                        {
                            checkpointDelegate(eventData);
                        }
                    }
                    // The list is cleared only after dispatch, so the next frame's writers start
                    // from an empty list with the full preallocated capacity.
                    _checkpointCrossedEventDataList.Clear();
                }
            }
        }

        #endregion

        #region job

        public NativeList<CheckpointCrossedEventData>.ParallelWriter GetCheckpointCrossedEventParallelWriter()
        {
            if (!_checkpointCrossedEventDataList.IsCreated)
            {
                // A parallel writer cannot grow the list, so capacity is fixed up front at 20
                // events per frame that may run in one delta time. For example, 4 frames give 80
                // slots.
                int maxCapacity = CHECKPOINT_EVENT_LIST_CAPACITY * BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.MaxNbFramesByDeltaTime;
                _checkpointCrossedEventDataList = new NativeList<CheckpointCrossedEventData>(maxCapacity, Allocator.Persistent);
            }
            return _checkpointCrossedEventDataList.AsParallelWriter();
        }

        public void AddJobHandleFromCheckpointIntersectionSystem(JobHandle handle)
        {
            // jobhandle are internalcrated as series and not parallelized
            // since crossedCheckpointIntersectionSystem is not systemgroup or inherainted from IJobEntityParallel we can't easyly get back all jobHandle created
            // However checkpoint is the first to use it's events NativeList (at update from checkpointIntersectionSystem)
            // so to get back all work before using it, we need to store thoses jobHandle references
            _checkpointIntersectionSystemHandle = JobHandle.CombineDependencies(handle, _checkpointIntersectionSystemHandle);
        }
        #endregion

        #region external_call

        /// <summary>
        /// Adds the increment to each pending event. Elements are structs read by value, so each
        /// one is copied, changed and written back.
        /// </summary>
        public void IncrementPastEventsElapsedTime(float timeIncrement)
        {
            if (_checkpointCrossedEventDataList.IsCreated)
            {
                int length = _checkpointCrossedEventDataList.Length;
                for(int i = 0; i < length; i++)
                {
                    CheckpointCrossedEventData eventData = _checkpointCrossedEventDataList[i];
                    eventData.elapsedTime += timeIncrement;
                    _checkpointCrossedEventDataList[i] = eventData;
                }
            }
        }

        /// <summary>
        /// Should not use the callback Delegate with anynous functions
        /// Allocation may occures if different instances
        /// </summary>
        public void RegisterToCheckpointCrossedEvent(Entity entity, CheckpointCrossedEventDelegate callback)
        {
            // Delegates are immutable, so the recombined delegate must be stored back into the
            // dictionary for the change to take effect.
            if (_checkpointCrossedEventDelegatePerEntity.TryGetValue(entity, out var checkpointDelegate))
            {
                /// ensure we do not subscribe twice
                checkpointDelegate -= callback;
                checkpointDelegate += callback;

                _checkpointCrossedEventDelegatePerEntity[entity] = checkpointDelegate;
            }
            else
            {
                _checkpointCrossedEventDelegatePerEntity.Add(entity, callback);
            }
        }

        public void UnregisterToCheckpointCrossedEvent(Entity entity, CheckpointCrossedEventDelegate callback)
        {
            if (_checkpointCrossedEventDelegatePerEntity.TryGetValue(entity, out var checkpointDelegate))
            {
                checkpointDelegate -= callback;

                // Removing the last callback leaves null. The entry is then dropped, so OnUpdate
                // no longer finds the entity.
                if (checkpointDelegate == null)
                {
                    _checkpointCrossedEventDelegatePerEntity.Remove(entity);
                }
                else
                {
                    _checkpointCrossedEventDelegatePerEntity[entity] = checkpointDelegate;
                }
            }
        }

        public void OnGamePaused()
        {
            _isPaused = true;
        }

        public void OnGameResumed()
        {
            _isPaused = false;
        }

        #endregion
    }
}

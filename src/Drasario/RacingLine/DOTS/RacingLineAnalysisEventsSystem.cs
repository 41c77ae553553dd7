/*
 * Collects racing line analysis events that jobs write into a persistent native list, and on each
 * update dispatches them to per-entity callbacks. Jobs that write events get the list or a
 * parallel writer from this system. They report their job handles through
 * AddJobHandleFromRacingLineAnalysisSystem, so OnUpdate can wait for them before reading. OnUpdate
 * then invokes the delegate registered for each event's entity and clears the list. Pausing skips
 * the whole update.
 */
using Unity.Assertions;
using Unity.Burst;
using Unity.Entities;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine.Scripting;
using Drasario.Common;
using System.Collections.Generic;
using Unity.Burst.Intrinsics;

namespace Drasario.RacingLine.DOTS {	
	/// <summary>
    /// This system proceeds to the event registrations of various systems that use the racing lines to react to racing line events on the entity
    /// </summary>
    [UpdateInGroup(typeof(RacingLineSystemGroup), OrderFirst = true)]
    public class RacingLineAnalysisEventsSystem : SystemBase, IPausable {
		private const int RACING_LINE_EVENT_LIST_CAPACITY = 20;

		/// <summary>
		/// Allocated with the system and owned by it; OnDestroy releases it, so writers must not
		/// keep references past the system's lifetime.
		/// </summary>
		private NativeList<RacinglineAnalysisEventData> _racingLineEventDataList = new NativeList<RacinglineAnalysisEventData>(RACING_LINE_EVENT_LIST_CAPACITY, Allocator.Persistent);
		private Dictionary<Entity, RacingLineAnalysisEventDelegate> _racingLineAnalysisEventDelegatePerEntity = new Dictionary<Entity, RacingLineAnalysisEventDelegate>();
		private bool _isPaused = false;
		/// <summary>
		/// Accumulates the handles of every job that writes events since the last update; OnUpdate
		/// completes it before touching the list.
		/// </summary>
		private JobHandle _writersHandle;

		public JobHandle EventWritersHandle => _writersHandle;

		[Preserve]
		public RacingLineAnalysisEventsSystem() {
		}

		[Preserve]
		protected override void OnDestroy() {
			base.OnDestroy();
			if (_racingLineEventDataList.IsCreated)
				_racingLineEventDataList.Dispose();
			if (_racingLineAnalysisEventDelegatePerEntity != null) {
				foreach (KeyValuePair<Entity, RacingLineAnalysisEventDelegate> kvp in _racingLineAnalysisEventDelegatePerEntity) {
					System.Delegate.RemoveAll(kvp.Value, kvp.Value);
				}
				_racingLineAnalysisEventDelegatePerEntity.Clear();
				_racingLineAnalysisEventDelegatePerEntity = null;
			}
		}

		[Preserve]
		protected override void OnUpdate() {
			// While paused, queued events stay in the list and writer handles keep accumulating,
			// so they are dispatched after resuming.
			if (_isPaused)
				return;

			if (_racingLineEventDataList.IsCreated) {
				// Completing first guarantees no job is still writing while events are read;
				// resetting to default starts an empty combination for the next frame's writers.
				_writersHandle.Complete();
				_writersHandle = default;
				int count = _racingLineEventDataList.Length;

				if (count > 0) {
					for (int i = 0; i < count; i++) {
						RacinglineAnalysisEventData eventData = _racingLineEventDataList[i];
						if (_racingLineAnalysisEventDelegatePerEntity.TryGetValue(eventData.entity, out RacingLineAnalysisEventDelegate RacingLineAnalysisEventDelegatePerEntity)) {
							RacingLineAnalysisEventDelegatePerEntity(eventData.eventType);
						}
					}
					// Events whose entity has no registered callback are dropped here along with
					// the dispatched ones.
					_racingLineEventDataList.Clear();
				}
			}
		}

		public NativeList<RacinglineAnalysisEventData>.ParallelWriter GetRacingLineEventDataListParallelWriter() {
			return _racingLineEventDataList.AsParallelWriter();
		}

		public NativeList<RacinglineAnalysisEventData> GetRacingLineEventDataList() {
			return _racingLineEventDataList;
		}

		public void AddJobHandleFromRacingLineAnalysisSystem(JobHandle handle) { 
			// Combining instead of replacing keeps earlier writers in the dependency, e.g. two
			// analysis jobs reported in one frame are both completed.
			_writersHandle = JobHandle.CombineDependencies(handle, _writersHandle); 
		}

		public void RegisterToRacingLineAnalysisEvents(Entity entity, RacingLineAnalysisEventDelegate callback) {
			if (_racingLineAnalysisEventDelegatePerEntity.TryGetValue(entity, out RacingLineAnalysisEventDelegate RacingLineAnalysisEventDelegatePerEntity)) {
				// Removing before adding keeps one subscription per callback, so registering the
				// same callback twice still invokes it once per event.
				RacingLineAnalysisEventDelegatePerEntity -= callback;
				RacingLineAnalysisEventDelegatePerEntity += callback;
				_racingLineAnalysisEventDelegatePerEntity[entity] = RacingLineAnalysisEventDelegatePerEntity;
			}
			else {
				_racingLineAnalysisEventDelegatePerEntity.Add(entity, callback);
			}
		}

		public void UnregisterToRacingLineAnalysisEvents(Entity entity, RacingLineAnalysisEventDelegate callback) {
			if (_racingLineAnalysisEventDelegatePerEntity.TryGetValue(entity, out RacingLineAnalysisEventDelegate RacingLineAnalysisEventDelegatePerEntity)) {
				RacingLineAnalysisEventDelegatePerEntity -= callback;
				// Removing the last callback leaves a null delegate, so the entity entry is
				// deleted instead of storing null; unknown entities are ignored.
				if (RacingLineAnalysisEventDelegatePerEntity == null) {
					_racingLineAnalysisEventDelegatePerEntity.Remove(entity);
				}
				else {
					_racingLineAnalysisEventDelegatePerEntity[entity] = RacingLineAnalysisEventDelegatePerEntity;
				}
			}
		}

		public void OnGamePaused() {
			_isPaused = true;
		}

		public void OnGameResumed() {
			_isPaused = false;
		}
	}
}

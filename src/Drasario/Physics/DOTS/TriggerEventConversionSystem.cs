/*
 * Turns each physics step's trigger events into StatefulTriggerEvent entries marked Enter, Stay or
 * Exit, and appends them to the buffers of the entities involved. Each OnUpdate swaps last
 * update's pairs into the previous list. It then chains three jobs through state.Dependency: one
 * clears the matching entities' buffers, one gathers this update's pairs without duplicates, and
 * one sorts them, merges them with the previous list to assign states and writes the results. The
 * merge needs the previous list sorted, which holds because it is the list sorted one update
 * earlier.
 */
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Physics;
using Unity.Physics.Systems;
using Drasario.DOTS;

namespace Drasario.Physics.DOTS
{
	// This system is run before the ExportPhysicsWorld system so that we can
	// convert the trigger events into DynamicBuffers in the same frame
	[BurstCompile]
	[UpdateInGroup(typeof(TriggerSystemGroup), OrderFirst = true)]
	public partial struct TriggerEventConversionSystem : ISystem
	{
		// https://docs.unity3d.com/Packages/com.unity.entities@1.0/manual/system-update-order.html

		EntityQuery _statefulTriggerEventQuery;

		/// <summary>
		/// Previous holds last update's sorted pairs, current holds this update's pairs, and temp
		/// holds the merged result with states; all three persist across updates and are disposed
		/// in OnDestroy.
		/// </summary>
		NativeList<StatefulTriggerEvent> _previousFrameTriggerEvents;
		NativeList<StatefulTriggerEvent> _currentFrameTriggerEvents;
		NativeList<StatefulTriggerEvent> _tempFrameTriggerEvents;

		/// <summary>
		/// These are cached here and refreshed by Update in each OnUpdate before any job uses them.
		/// </summary>
		BufferLookup<StatefulTriggerEvent> _statefulTriggerEventLookupRW;
		BufferTypeHandle<StatefulTriggerEvent> _statefulTriggerEventTypeHandleRW;
		ComponentLookup<ExcludeFromTriggerEventConversion> _excludeFromTriggerEventConversionLookupRO;
		ComponentLookup<ActivateTag> _activateTagLookupRO;

		public void OnCreate(ref SystemState state)
		{
			// Requires the buffer and ActivateTag and rejects the exclude tag, the same components
			// the conversion job checks before writing to a buffer.
			_statefulTriggerEventQuery = state.GetEntityQuery(
					new EntityQueryDesc()
					{
						All = new ComponentType[] { ComponentType.ReadWrite<StatefulTriggerEvent>(), ComponentType.ReadOnly<ActivateTag>() },
						None = new ComponentType[] { ComponentType.ReadOnly<ExcludeFromTriggerEventConversion>() }
					});

			_previousFrameTriggerEvents = new NativeList<StatefulTriggerEvent>(Allocator.Persistent);
			_currentFrameTriggerEvents = new NativeList<StatefulTriggerEvent>(Allocator.Persistent);
			_tempFrameTriggerEvents = new NativeList<StatefulTriggerEvent>(Allocator.Persistent);

			_statefulTriggerEventLookupRW = state.GetBufferLookup<StatefulTriggerEvent>(false);
			_statefulTriggerEventTypeHandleRW = state.GetBufferTypeHandle<StatefulTriggerEvent>(false);
			_excludeFromTriggerEventConversionLookupRO = state.GetComponentLookup<ExcludeFromTriggerEventConversion>(true);
			_activateTagLookupRO = state.GetComponentLookup<ActivateTag>(true);

			// When no entity matches, the system does not update, so the lists keep what they held
			// at its last update.
			state.RequireForUpdate(_statefulTriggerEventQuery);
		}

		[BurstCompile]
		public void OnDestroy(ref SystemState state)
		{
			_previousFrameTriggerEvents.Dispose();
			_currentFrameTriggerEvents.Dispose();
			_tempFrameTriggerEvents.Dispose();
		}

		[BurstCompile]
		public void OnUpdate(ref SystemState state)
		{
			// No simulation singleton means no event stream; returning here also skips the swap,
			// leaving the lists as they were.
			if (!SystemAPI.TryGetSingleton<SimulationSingleton>(out var simulationSingleton))
				return;

			_statefulTriggerEventLookupRW.Update(ref state);
			_statefulTriggerEventTypeHandleRW.Update(ref state);
			_excludeFromTriggerEventConversionLookupRO.Update(ref state);
			_activateTagLookupRO.Update(ref state);

			// Runs before scheduling so the collect job fills an empty list and the merge sees
			// last update's pairs as previous.
			SwapTriggerEventStates();

			// Clear DynamicBuffers
			var clearDynamicBuffersJob = new ClearTriggerEventDynamicBuffersJob
			{
				StatefulTriggerEventBufferTypeHandleRW = _statefulTriggerEventTypeHandleRW
			};
			// Clearing first leaves each buffer with only this update's events; chunks are
			// independent, so this part runs in parallel.
			state.Dependency = clearDynamicBuffersJob.ScheduleParallel(_statefulTriggerEventQuery, state.Dependency);

			// Collect TriggerEventStream into CurrentFrameTriggerEvents
			var collectTriggerEventsJob = new CollectTriggerEventsJob
			{
				TriggerEvents = _currentFrameTriggerEvents
			};
			state.Dependency = collectTriggerEventsJob.Schedule(simulationSingleton, state.Dependency);

			// Convert and Add StatefulTriggerEvents to DynamicBuffers
			var convertTriggerEventStreamToDynamicBufferJob = new ConvertTriggerEventStreamToDynamicBufferJob
			{
				TriggerEventBufferLookupRW = _statefulTriggerEventLookupRW,
				ExcludeFromTriggerEventConversionLookupRO = _excludeFromTriggerEventConversionLookupRO,
				ActivateTagLookupRO = _activateTagLookupRO,
				PreviousFrameTriggerEventsRO = _previousFrameTriggerEvents,
				CurrentFrameTriggerEventsRW = _currentFrameTriggerEvents,
				TempTriggerEventsRW = _tempFrameTriggerEvents
			};
			// Runs as one IJob because it writes into arbitrary entities' buffers through the
			// lookup; it follows the collect job whose list it sorts.
			state.Dependency = convertTriggerEventStreamToDynamicBufferJob.Schedule(state.Dependency);
		}

		/// <summary>
		/// Exchanging the list handles swaps their contents without copying elements; the old
		/// previous list is cleared and reused as current.
		/// </summary>
		void SwapTriggerEventStates()
		{
			// Swap previous and current lists
			var temp = _previousFrameTriggerEvents;
			_previousFrameTriggerEvents = _currentFrameTriggerEvents;
			_currentFrameTriggerEvents = temp;

			_currentFrameTriggerEvents.Clear();
			_tempFrameTriggerEvents.Clear();
		}

		[BurstCompile]
		public struct CollectTriggerEventsJob : ITriggerEventsJob
		{
			public NativeList<StatefulTriggerEvent> TriggerEvents;

			public void Execute(TriggerEvent triggerEvent)
			{
				// Keeps only the entity pair and body indices; the state is set later by the
				// merge.
				StatefulTriggerEvent statefulTriggerEvent = new StatefulTriggerEvent(
					triggerEvent.EntityA,
					triggerEvent.EntityB,
					triggerEvent.BodyIndexA,
					triggerEvent.BodyIndexB);

				// Skips a pair equal to one already listed, so the merge sees each pair once.
				if (!TriggerEvents.Contains(statefulTriggerEvent))
					TriggerEvents.Add(statefulTriggerEvent);
			}
		}

		[BurstCompile]
		public struct ClearTriggerEventDynamicBuffersJob : IJobChunk
		{
			public BufferTypeHandle<StatefulTriggerEvent> StatefulTriggerEventBufferTypeHandleRW;

			public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask,
				in v128 chunkEnabledMask)
			{
				BufferAccessor<StatefulTriggerEvent> bufferAccessor = chunk.GetBufferAccessor(ref StatefulTriggerEventBufferTypeHandleRW);

				// With useEnabledMask set, the enumerator yields only enabled entities; otherwise
				// it yields every index below chunk.Count.
				var chunkEntityEnumerator = new ChunkEntityEnumerator(useEnabledMask, chunkEnabledMask, chunk.Count);
				while (chunkEntityEnumerator.NextEntityIndex(out int i))
				{
					bufferAccessor[i].Clear();
				}
			}
		}

		[BurstCompile]
		public struct ConvertTriggerEventStreamToDynamicBufferJob : IJob
		{
			[ReadOnly]
			public NativeList<StatefulTriggerEvent> PreviousFrameTriggerEventsRO;

			[ReadOnly]
			public ComponentLookup<ExcludeFromTriggerEventConversion> ExcludeFromTriggerEventConversionLookupRO;

			[ReadOnly]
			public ComponentLookup<ActivateTag> ActivateTagLookupRO;

			public NativeList<StatefulTriggerEvent> TempTriggerEventsRW;
			public NativeList<StatefulTriggerEvent> CurrentFrameTriggerEventsRW;
			public BufferLookup<StatefulTriggerEvent> TriggerEventBufferLookupRW;

			public void Execute()
			{
				TempTriggerEventsRW.Clear();
				// The merge needs this order; the sorted list becomes next update's previous list,
				// so that one needs no sort.
				CurrentFrameTriggerEventsRW.Sort();
				UpdateTriggerEventState(in PreviousFrameTriggerEventsRO, in CurrentFrameTriggerEventsRW, ref TempTriggerEventsRW);
				AddTriggerEventsToDynamicBuffers(in TempTriggerEventsRW, ref TriggerEventBufferLookupRW, in ExcludeFromTriggerEventConversionLookupRO);
			}

			/// <summary>
			/// Walks both sorted lists in step like a merge. Example: previous [A, B], current [B,
			/// C]. B sorts after A, so A becomes Exit; B matches B, so Stay; previous is then used
			/// up and C becomes Enter, giving [A Exit, B Stay, C Enter].
			/// </summary>
			void UpdateTriggerEventState(
				in NativeList<StatefulTriggerEvent> previousFrameTriggerEvents,
				in NativeList<StatefulTriggerEvent> currentFrameTriggerEvents,
				ref NativeList<StatefulTriggerEvent> resultList)
			{
				int currentIndex = 0;
				int previousIndex = 0;
				while (currentIndex < currentFrameTriggerEvents.Length && previousIndex < previousFrameTriggerEvents.Length)
				{
					StatefulTriggerEvent currentEvent = currentFrameTriggerEvents[currentIndex];
					StatefulTriggerEvent prevEvent = previousFrameTriggerEvents[previousIndex];
					var diff = currentEvent.CompareTo(prevEvent);
					if (diff == 0)
					{
						currentEvent.State = EventOverlapState.Stay;
						resultList.Add(currentEvent);
						currentIndex++;
						previousIndex++;
					}
					else if (diff < 0)
					{
						// Current sorts before the previous entry, so this pair was absent last
						// update.
						currentEvent.State = EventOverlapState.Enter;
						resultList.Add(currentEvent);
						currentIndex++;
					}
					else
					{
						// The previous entry sorts first and has no match now, so the overlap
						// ended; the copy's stored state is overwritten.
						prevEvent.State = EventOverlapState.Exit;
						resultList.Add(prevEvent);
						previousIndex++;
					}
				}

				// Once one list is used up, the other's remainder is all Exit or all Enter; if
				// both are used up, neither loop runs.
				if (currentIndex == currentFrameTriggerEvents.Length)
				{
					while (previousIndex < previousFrameTriggerEvents.Length)
					{
						StatefulTriggerEvent prevEvent = previousFrameTriggerEvents[previousIndex++];
						prevEvent.State = EventOverlapState.Exit;
						resultList.Add(prevEvent);
					}
				}
				else if (previousIndex == previousFrameTriggerEvents.Length)
				{
					while (currentIndex < currentFrameTriggerEvents.Length)
					{
						StatefulTriggerEvent currentEvent = currentFrameTriggerEvents[currentIndex++];
						currentEvent.State = EventOverlapState.Enter;
						resultList.Add(currentEvent);
					}
				}
			}

			void AddTriggerEventsToDynamicBuffers(
				in NativeList<StatefulTriggerEvent> triggerEventList,
				ref BufferLookup<StatefulTriggerEvent> bufferFromEntity,
				in ComponentLookup<ExcludeFromTriggerEventConversion> eventExcludes)
			{
				int length = triggerEventList.Length;
				for (int i = 0; i < length; i++)
				{
					StatefulTriggerEvent triggerEvent = triggerEventList[i];

					// An event goes to both entities. An entity without the buffer or ActivateTag,
					// or with the exclude tag, is skipped.
					if (bufferFromEntity.HasBuffer(triggerEvent.EntityA) && !eventExcludes.HasComponent(triggerEvent.EntityA) && IsActive(triggerEvent.EntityA))
						bufferFromEntity[triggerEvent.EntityA].Add(triggerEvent);
					if (bufferFromEntity.HasBuffer(triggerEvent.EntityB) && !eventExcludes.HasComponent(triggerEvent.EntityB) && IsActive(triggerEvent.EntityB))
						bufferFromEntity[triggerEvent.EntityB].Add(triggerEvent);
				}
			}

			bool IsActive(Entity entity)
			{
				return ActivateTagLookupRO.HasComponent(entity);
			}
		}
	}
}

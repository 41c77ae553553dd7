/*
 * Keeps one process-wide registry of racing line data containers, assigning each a new integer id
 * from a running counter and indexing it by that id. Containers built through the get-or-create
 * path are also indexed by their serialized source, so equal serialized data yields the same
 * container. Disposing one container drops both index entries, queues removal of the matching
 * entity components in the main DOTS world and deletes the container. Dispose deletes every
 * registered container and nulls both maps, which are rebuilt lazily on the next creation.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.DOTS;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;

namespace Drasario.RacingLine.DOTS
{
	[StaticConstructorAttribute]
	public sealed class RacingLineDataContainersManager : TrueSingleton<RacingLineDataContainersManager>, IDisposable
	{
		/// <summary>
		/// The finalizer runs the same cleanup as an explicit Dispose call.
		/// </summary>
		~RacingLineDataContainersManager()
		{
			Dispose();
		}

		public void Dispose()
		{
			// Both maps are null-checked, so a second call, or a call before anything was created,
			// does nothing.
			if (_racingLineDataContainersPerId != null)
			{
				foreach (var container in _racingLineDataContainersPerId)
				{
					container.Value.Delete();
				}

				_racingLineDataContainersPerId.Clear();
				_racingLineDataContainersPerId = null;
			}

			if (_containerIdPerSerializedRacingLine != null)
			{
				_containerIdPerSerializedRacingLine.Clear();
				_containerIdPerSerializedRacingLine = null;
			}
		}

		public bool TryGetRacingLineContainer(int containerId, out RacingLineDataContainer racingLineDataContainer)
		{
			if (_racingLineDataContainersPerId != null && _racingLineDataContainersPerId.TryGetValue(containerId, out racingLineDataContainer))
			{
				return true;
			}

			racingLineDataContainer = null;

			return false;
		}

		public RacingLineDataContainer GetOrCreateRacingLineContainerFromSerializedRacingLine(SerializedRacingLineContainer serializedRacingLineContainer)
		{
			// A hit needs both maps to exist and the serialized container to match an existing key
			// through the custom comparer.
			if (_racingLineDataContainersPerId != null && _containerIdPerSerializedRacingLine != null && _containerIdPerSerializedRacingLine.TryGetValue(serializedRacingLineContainer, out int containerId))
			{
				if (_racingLineDataContainersPerId.TryGetValue(containerId, out RacingLineDataContainer racingLineDataContainer))
				{
					return racingLineDataContainer;
				}
				else
				{
					// The serialized map pointed at an id that the id map no longer holds, so null
					// is returned instead of creating a duplicate.
					Logger.LogError(GetType().Name, "Could not find a RacingLineDataContainer with id : " + containerId);

					return null;
				}
			}
			else
			{
				// Containers made on this path are always created as data owners and are then
				// recorded under their serialized source for later reuse.
				RacingLineDataContainer racingLineDataContainer = CreateRacingLineDataContainer(serializedRacingLineContainer, true);

				_containerIdPerSerializedRacingLine ??= new Dictionary<SerializedRacingLineContainer, int>(new SerializedRacingLineContainerEqualityComparer());

				_containerIdPerSerializedRacingLine.Add(serializedRacingLineContainer, racingLineDataContainer.Id);

				return racingLineDataContainer;
			}
		}

		public RacingLineDataContainer CreateRacingLineDataContainer(SerializedRacingLineContainer serializedRacingLineContainer, bool isDataOwner, bool bakeData = true)
		{
			// The current counter value is passed as the new container's id before the increment,
			// so the first call gets 0, the next 1, and so on.
			RacingLineDataContainer racingLineDataContainer = serializedRacingLineContainer.CreateRacingLineContainerFromData(_lastContainerId, isDataOwner, bakeData);

			_lastContainerId++;

			_racingLineDataContainersPerId ??= new Dictionary<int, RacingLineDataContainer>();

			_racingLineDataContainersPerId.Add(racingLineDataContainer.Id, racingLineDataContainer);

			return racingLineDataContainer;
		}

		/// <summary>
		/// Does nothing when the id is unknown or no container has been created yet.
		/// </summary>
		public void DisposeRacingLineDataContainer(int containerId)
		{
			
			if (_racingLineDataContainersPerId != null && _racingLineDataContainersPerId.TryGetValue(containerId, out RacingLineDataContainer racingLineDataContainer))
			{
				if (_containerIdPerSerializedRacingLine != null)
				{
					SerializedRacingLineContainer key = null;

					// Linear reverse lookup: only the first serialized key mapped to this id is
					// removed.
					foreach (var container in _containerIdPerSerializedRacingLine)
					{
						if (container.Value == racingLineDataContainer.Id)
						{
							key = container.Key;
							break;
						}
					}

					if(key != null)
					{
						_containerIdPerSerializedRacingLine.Remove(key);
					}
				}
				
				// The entity cleanup is queued before the container is removed from the map and
				// deleted.
				RemoveRacingLineContainerEntities(containerId);
				
				_racingLineDataContainersPerId.Remove(containerId);
				racingLineDataContainer.Delete();
			}
		}
		

		/// <summary>
		/// Does nothing if there is no DOTS manager instance or no main world.
		/// </summary>
		private void RemoveRacingLineContainerEntities(int containerId)
		{
			if (CommonDOTSManager.HasInstance)
			{
				World world = CommonDOTSManager.Instance.GetMainWorld();

				if (world != null)
				{
					EntityCommandBufferSystem entityCommandBufferSystem = world.GetExistingSystemManaged<BeginFixedStepSimulationEntityCommandBufferSystem>();
					EntityCommandBuffer entityCommandBuffer = entityCommandBufferSystem.CreateCommandBuffer();
						
					ComponentTypeHandle<RacingLineContainer> racingLineContainerTypeHandleRO = entityCommandBufferSystem.GetComponentTypeHandle<RacingLineContainer>(true);
					EntityTypeHandle entityTypeHandle = entityCommandBufferSystem.GetEntityTypeHandle();
					// Disabled entities are included so that their components are also removed.
					EntityQuery entityQuery = world.EntityManager.CreateEntityQuery(new EntityQueryDesc
					{
						All = new[] { ComponentType.ReadOnly<RacingLineContainer>() },
						Options = EntityQueryOptions.IncludeDisabledEntities
					});

					RemoveRacingLineContainerJob job = new RemoveRacingLineContainerJob
					{
						ContainerId = containerId,
						EntityCommandBuffer = entityCommandBuffer,
						RacingLineContainerTypeHandleRO = racingLineContainerTypeHandleRO,
						EntityTypeHandle = entityTypeHandle
					};
					JobHandle jobHandle = job.Schedule(entityQuery, default(JobHandle));
						
					// The job is completed at once, so the command buffer is fully recorded before
					// its system plays it back on its next update.
					jobHandle.Complete();
						
					entityCommandBufferSystem.AddJobHandleForProducer(jobHandle);
				}
			}
		}

		/// <summary>
		/// Burst-compiled chunk job that records a component removal for each entity whose racing
		/// line points to the given container id.
		/// </summary>
		[BurstCompile]
		private struct RemoveRacingLineContainerJob : IJobChunk
		{
			public int ContainerId;
			
			public EntityCommandBuffer EntityCommandBuffer;

			[ReadOnly]
			public ComponentTypeHandle<RacingLineContainer> RacingLineContainerTypeHandleRO;
			
			[ReadOnly]
			public EntityTypeHandle EntityTypeHandle;
			
			public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
			{
				NativeArray<RacingLineContainer> racingLineContainers = chunk.GetNativeArray(ref RacingLineContainerTypeHandleRO);
				NativeArray<Entity> entities = chunk.GetNativeArray(EntityTypeHandle);
				
				for (int i = 0, chunkEntityCount = entities.Length; i < chunkEntityCount; i++)
				{
					RacingLineContainer racingLineContainer = racingLineContainers[i];
					
					if (racingLineContainer.racingLine.ContainerId == ContainerId)
					{
						EntityCommandBuffer.RemoveComponent<RacingLineContainer>(entities[i]);
					}
				}
			}
		}
		
		/// <summary>
		/// Next id to hand out; it only grows, so ids of deleted containers are not reused.
		/// </summary>
		private int _lastContainerId;

		private Dictionary<int, RacingLineDataContainer> _racingLineDataContainersPerId;

		/// <summary>
		/// Keyed with the custom comparer, so two distinct serialized objects with equal data share
		/// one entry.
		/// </summary>
		private Dictionary<SerializedRacingLineContainer, int> _containerIdPerSerializedRacingLine;
		
		/// <summary>
		/// Matches serialized containers by version and racing line data rather than by reference.
		/// </summary>
		private class SerializedRacingLineContainerEqualityComparer : EqualityComparer<SerializedRacingLineContainer>
		{
			public override bool Equals(SerializedRacingLineContainer x, SerializedRacingLineContainer y)
			{
				return x.Version == y.Version && SerializedRacingLineContainer.HaveSameRacingLineData(x, y);
			}

			public override int GetHashCode(SerializedRacingLineContainer obj)
			{
				// Every instance of the same runtime type gets the same hash, so lookups all land
				// in one bucket and the match is decided by Equals.
				return obj.GetType().GetHashCode();
			}
		}
	}
}

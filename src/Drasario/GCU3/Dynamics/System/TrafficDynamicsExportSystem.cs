/*
 * Publishes a per-entity snapshot of traffic car pedal, steering, material and air-time values
 * each update, for lookup by entity. OnUpdate takes the map to write from a double-buffered
 * container, clears it and sizes it to the query. It then schedules a parallel chunk job that adds
 * one TrafficDynamicsExportInfos per matching entity, and hands the map and job handle back to the
 * container. TryReadTrafficDynamicsInfos reads the current or previous map from the same
 * container.
 */
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Collections;
using Drasario.DOTS;
using Drasario.Physics.Dynamics;
using Drasario.Physics.DOTS;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine.Scripting;

namespace Drasario.GCU3.Dynamics.System
{
	/// <summary>
	/// Read-only snapshot whose fields are all set by the constructor below.
	/// </summary>
	public readonly struct TrafficDynamicsExportInfos
	{
		public readonly float EnginePedalPosition;
		public readonly float BrakingPedalPosition;
		public readonly float SteeringPosition;
		public readonly PhysicsMaterialExtraInfosBlob PhysicsMaterialExtraInfosBlob;
		public readonly bool IsTooLongInTheAir;
		public TrafficDynamicsExportInfos(in NativeTrafficDynamics nativeTrafficDynamics)
		{
			EnginePedalPosition = nativeTrafficDynamics.EnginePedalPosition;
			BrakingPedalPosition = nativeTrafficDynamics.BrakingPedalPosition;
			SteeringPosition = nativeTrafficDynamics.SteeringPosition;
			PhysicsMaterialExtraInfosBlob = nativeTrafficDynamics.PhysicsMaterialExtraInfosBlob;
			IsTooLongInTheAir = nativeTrafficDynamics.IsTooLongInTheAir;
		}
	}

	[UpdateInGroup(typeof(ExportSystemGroup))]
	[RequireMatchingQueriesForUpdate]
	[BurstCompile]
	public partial struct TrafficDynamicsExportSystem : ISystem
	{
		/// <summary>
		/// Only the initial capacity of each map; larger entity counts are handled by the growth
		/// step in OnUpdate.
		/// </summary>
		private static readonly int NUMBER_OF_TRAFFIC_CARS;

		[Preserve]
		static TrafficDynamicsExportSystem()
		{
			NUMBER_OF_TRAFFIC_CARS = 50;
		}

		private EntityQuery _trafficDynamicsInfosQuery;

		private DoubleBufferedJobifiedDataContainer<UnsafeParallelHashMap<Entity, TrafficDynamicsExportInfos>> _bufferedTrafficDynamicsInfosPerEntityContainer;

		private ComponentTypeHandle<TrafficDynamicsComponentData> _trafficDynamicsComponentDataTypeRO;

		/// <summary>
		/// Index 1 selects the previous frame's map and 0 the current one; if no map can be read,
		/// or the entity was not exported, it returns false with default infos.
		/// </summary>
		internal bool TryReadTrafficDynamicsInfos(Entity entity, out TrafficDynamicsExportInfos dynamicsInfos, bool usePreviousFrame)
		{
			UnsafeParallelHashMap<Entity, TrafficDynamicsExportInfos> currentTrafficInfos = default;
			if (_bufferedTrafficDynamicsInfosPerEntityContainer.TryReadCachedData(out currentTrafficInfos, usePreviousFrame ? 1u : 0u))
			{
				return currentTrafficInfos.TryGetValue(entity, out dynamicsInfos);
			}
			dynamicsInfos = default;
			return false;
		}

		public void OnCreate(ref SystemState state)
		{
			_bufferedTrafficDynamicsInfosPerEntityContainer = default;
			// Both maps are persistent and live until OnDestroy; each starts with room for 50
			// entries.
			_bufferedTrafficDynamicsInfosPerEntityContainer.CachedDataBuffer0 = new UnsafeParallelHashMap<Entity, TrafficDynamicsExportInfos>(NUMBER_OF_TRAFFIC_CARS, Allocator.Persistent);
			_bufferedTrafficDynamicsInfosPerEntityContainer.CachedDataBuffer1 = new UnsafeParallelHashMap<Entity, TrafficDynamicsExportInfos>(NUMBER_OF_TRAFFIC_CARS, Allocator.Persistent);

			// Only entities carrying all three components are exported; with
			// RequireMatchingQueriesForUpdate, OnUpdate is skipped while none match.
			_trafficDynamicsInfosQuery = state.GetEntityQuery(
				ComponentType.ReadOnly<ActivateTag>(),
				ComponentType.ReadOnly<TrafficDynamicsComponentData>(),
				ComponentType.ReadOnly<DynamicsInfosExportTag>()
			);

			_trafficDynamicsComponentDataTypeRO = state.GetComponentTypeHandle<TrafficDynamicsComponentData>(isReadOnly: true);
		}

		public void OnDestroy(ref SystemState state)
		{
			_bufferedTrafficDynamicsInfosPerEntityContainer.Dispose();
		}

		[BurstCompile]
		public void OnUpdate(ref SystemState state)
		{
			_trafficDynamicsComponentDataTypeRO.Update(ref state);

			UnsafeParallelHashMap<Entity, TrafficDynamicsExportInfos> trafficDynamicsInfosPerEntity = default;
			_bufferedTrafficDynamicsInfosPerEntityContainer.PrepareDataBufferingScheduling(out trafficDynamicsInfosPerEntity);

			// Clearing drops entries from the last time this buffer was written, so entities no
			// longer matching do not linger.
			trafficDynamicsInfosPerEntity.Clear();
			var entityCount = _trafficDynamicsInfosQuery.CalculateEntityCount();
			// A parallel writer cannot grow the map, so capacity must cover every entity before
			// the job runs. Growth at least doubles: 60 entities on capacity 50 give max(60,100) =
			// 100; 120 give 120.
			if (entityCount > trafficDynamicsInfosPerEntity.Capacity)
			{
				var capacity = math.max(entityCount, trafficDynamicsInfosPerEntity.Capacity * 2);
				trafficDynamicsInfosPerEntity.Capacity = capacity;
			}

			#region Populate Dynamics Infos Per Entity (managed transforms updates in the same time)
			var trafficDynamicsInfosJob = new TrafficDynamicsExportInfosJob
			{
				EntityTypeHandle = state.GetEntityTypeHandle(),
				TrafficDynamicsComponentDataTypeRO = _trafficDynamicsComponentDataTypeRO,

				TrafficDynamicsInfosPerEntity = trafficDynamicsInfosPerEntity.AsParallelWriter(),
			};

			state.Dependency = trafficDynamicsInfosJob.ScheduleParallel(_trafficDynamicsInfosQuery, state.Dependency);

			_bufferedTrafficDynamicsInfosPerEntityContainer.EndDataBufferingScheduling(trafficDynamicsInfosPerEntity, state.Dependency);
			#endregion
		}

		[BurstCompile]
		private struct TrafficDynamicsExportInfosJob : IJobChunk
		{
			[ReadOnly] public EntityTypeHandle EntityTypeHandle;
			[ReadOnly] public ComponentTypeHandle<TrafficDynamicsComponentData> TrafficDynamicsComponentDataTypeRO;

			public UnsafeParallelHashMap<Entity, TrafficDynamicsExportInfos>.ParallelWriter TrafficDynamicsInfosPerEntity;

			public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
			{
				var count = chunk.Count;
				var entitiesInChunk = chunk.GetNativeArray(EntityTypeHandle);
				var trafficDynamicsComponentData = chunk.GetNativeArray(ref TrafficDynamicsComponentDataTypeRO);

				for (var i = 0; i < count; i++)
				{
					var entity = entitiesInChunk[i];
					var tdc = trafficDynamicsComponentData[i];

					// Each entity sits in exactly one chunk slot, so keys never collide and TryAdd
					// inserts every entity while capacity holds.
					TrafficDynamicsInfosPerEntity.TryAdd(entity, new TrafficDynamicsExportInfos(in tdc.NativeTrafficDynamics));
				}
			}
		}
	}
}

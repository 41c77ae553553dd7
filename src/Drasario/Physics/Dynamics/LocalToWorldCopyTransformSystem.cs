/*
 * In PostTransformSystemGroup, hands the LocalToWorld of each active entity with
 * TransformRefComponentData to CopyTransformsJob, which is scheduled over a matching
 * TransformAccessArray. Entities with DynamicsCopyTransformExcludeTag or
 * ControlFromLocalTransformComponentData are left out. The access array and the LocalToWorld list
 * are both built from the same query in the same update.
 */
using Drasario.DOTS;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Physics.Systems;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Jobs;
using static Unity.Mathematics.math;

namespace Drasario.Physics.Dynamics {
	[UpdateInGroup(typeof(PostTransformSystemGroup))]
	[BurstCompile]
	public partial struct LocalToWorldCopyTransformSystem : ISystem {
		private EntityQuery _localToWorldQuery;
		private ComponentTypeHandle<TransformRefComponentData> _transformComponentDataTypeHandleRO;
		private TransformAccessArray _dynamicsTransformAccessArray;

		public void OnCreate(ref SystemState state) {
			_localToWorldQuery = state.GetEntityQuery(
				ComponentType.ReadOnly<ActivateTag>(),
				ComponentType.ReadOnly<TransformRefComponentData>(),
				ComponentType.ReadOnly<LocalToWorld>(),
				ComponentType.Exclude<DynamicsCopyTransformExcludeTag>(),
				ComponentType.Exclude<ControlFromLocalTransformComponentData>()
			);
			state.RequireForUpdate(_localToWorldQuery);
			// Starts with capacity 64 and lives for the system's lifetime; OnDestroy disposes it.
			_dynamicsTransformAccessArray = new TransformAccessArray(64);
			_transformComponentDataTypeHandleRO = state.GetComponentTypeHandle<TransformRefComponentData>(true);
		}

		public void OnDestroy(ref SystemState state) {
			_dynamicsTransformAccessArray.Dispose();
		}

		[BurstCompile]
		public void OnUpdate(ref SystemState state) {
			_transformComponentDataTypeHandleRO.Update(ref state);
			// Refills the access array from the query every update, so it follows entities as they
			// are added or removed.
			TransformAccessArrayHelper.FillTransformAccessArrayFromQuery(ref _dynamicsTransformAccessArray, _localToWorldQuery);
			var localToWorlds = _localToWorldQuery.ToComponentDataListAsync<LocalToWorld>(Allocator.TempJob, out var getLocalToWorldListJobHandle);
			var copyTransformsJob = new CopyTransformsJob {
				LocalToWorlds = localToWorlds
			};
			// Waits on the async list gather, because the job reads that list.
			var copyTransformsJobHandle = copyTransformsJob.Schedule(_dynamicsTransformAccessArray, getLocalToWorldListJobHandle);
			state.Dependency = JobHandle.CombineDependencies(copyTransformsJobHandle, state.Dependency);
			// Disposal is deferred until the combined dependency completes, after the job has
			// finished with the list.
			localToWorlds.Dispose(state.Dependency);
		}
	}
}

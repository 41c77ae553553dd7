/*
 * Turns this frame's stateful collision events into CollisionEventArgs for every active entity
 * that has DynamicsComponentData and a StatefulCollisionEvent buffer. It runs first in
 * CollisionSystemGroup. OnCreate caches the query, lookups and handles of two other systems.
 * OnUpdate refreshes them and schedules a parallel chunk job. For each entity, the job fills its
 * own CollisionEventArgs buffer, appends the same args to a shared list owned by
 * DynamicsCollisionEventUpdateSystem, and pushes debug segments to DebugDrawSystem. The job handle
 * is passed to that update system so it can wait before reading the list.
 */
using System;
using System.Runtime.CompilerServices;
using Drasario.DOTS;
using Drasario.Physics.DOTS;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using Math = Unity.Physics.Math;

using static Unity.Mathematics.math;
using Unity.Physics;
using Unity.Physics.Extensions;
using Unity.Entities.Serialization;
using Debug = UnityEngine.Debug;
using CollisionWorld = Unity.Physics.CollisionWorld;

namespace Drasario.Physics.Dynamics {
	[BurstCompile]
	[UpdateInGroup(typeof(CollisionSystemGroup), OrderFirst = true)]
	public partial struct DynamicsPrepareCollisionEventSystem : ISystem {
		/// <summary>
		/// Handle of the system that owns the shared event list and accepts this system's job
		/// dependency.
		/// </summary>
		private SystemHandle _dynamicsCollisionEventUpdateSystemHandle;
		private EntityQuery _eventEntityQuery;
		private SystemHandle _debugDrawSystemHandle;
		/// <summary>
		/// Cached type handles and lookups; each one is refreshed at the start of OnUpdate before
		/// it is given to the job.
		/// </summary>
		private ComponentTypeHandle<DynamicsComponentData> _dynamicsComponentDataTypeRO;
		private ComponentLookup<DynamicsComponentData> _dynamicsComponentDataFromEntityRO;
		private ComponentLookup<PhysicsCollider> _physicsColliderFromEntityRO;
		private ComponentLookup<DynamicsDataBlobContainer> _dynamicsDataBlobContainerFromEntityRO;
		private ComponentLookup<PhysicsMaterialExtraInfosComponentData> _physicsMaterialExtraInfosComponentDataFromEntityRO;
		private BufferLookup<StatefulCollisionEvent> _statefulCollisionEventBufferFromEntityRO;
		private BufferLookup<CollisionEventArgs> _collisionEventArgsBufferFromEntityRW;
		private EntityTypeHandle _entityTypeHandle;

		public void OnCreate(ref SystemState state) {
			// Both system handles are resolved once here and reused on every update.
			_dynamicsCollisionEventUpdateSystemHandle = state.World.Unmanaged.GetExistingUnmanagedSystem<DynamicsCollisionEventUpdateSystem>();
			_debugDrawSystemHandle = state.World.Unmanaged.GetExistingUnmanagedSystem<DebugDrawSystem>();
			_eventEntityQuery = state.GetEntityQuery(
				new EntityQueryDesc {
					All = new ComponentType[] {
						ComponentType.ReadOnly<DynamicsComponentData>(),
						ComponentType.ReadOnly<ActivateTag>(),
						ComponentType.ReadOnly<StatefulCollisionEvent>(),
					}
				}
			);
			_dynamicsComponentDataTypeRO = state.GetComponentTypeHandle<DynamicsComponentData>(true);
			_dynamicsComponentDataFromEntityRO = state.GetComponentLookup<DynamicsComponentData>(true);
			_physicsColliderFromEntityRO = state.GetComponentLookup<PhysicsCollider>(true);
			_dynamicsDataBlobContainerFromEntityRO = state.GetComponentLookup<DynamicsDataBlobContainer>(true);
			_physicsMaterialExtraInfosComponentDataFromEntityRO = state.GetComponentLookup<PhysicsMaterialExtraInfosComponentData>(true);
			_statefulCollisionEventBufferFromEntityRO = state.GetBufferLookup<StatefulCollisionEvent>(true);
			// Only the CollisionEventArgs buffer lookup is writable; the job only reads the
			// others.
			_collisionEventArgsBufferFromEntityRW = state.GetBufferLookup<CollisionEventArgs>(false);
			_entityTypeHandle = state.GetEntityTypeHandle();
			// The system skips its update when no entity matches the query.
			state.RequireForUpdate(_eventEntityQuery);
		}

		[BurstCompile]
		public void OnUpdate(ref SystemState state) {
			// Type handles and lookups go stale after structural changes, so they must be updated
			// each frame before scheduling.
			_dynamicsComponentDataTypeRO.Update(ref state);
			_dynamicsComponentDataFromEntityRO.Update(ref state);
			_physicsColliderFromEntityRO.Update(ref state);
			_dynamicsDataBlobContainerFromEntityRO.Update(ref state);
			_physicsMaterialExtraInfosComponentDataFromEntityRO.Update(ref state);
			_statefulCollisionEventBufferFromEntityRO.Update(ref state);
			_collisionEventArgsBufferFromEntityRW.Update(ref state);
			_entityTypeHandle.Update(ref state);
			
			ref var debugDrawSystem = ref state.WorldUnmanaged.GetUnsafeSystemRef<DebugDrawSystem>(_debugDrawSystemHandle);
			ref var dynamicsCollisionEventUpdateSystem = ref state.WorldUnmanaged.GetUnsafeSystemRef<DynamicsCollisionEventUpdateSystem>(_dynamicsCollisionEventUpdateSystemHandle);
			// The matching entity count goes to the update system when it hands out the list
			// writer. The job appends with AddNoResize, which never grows the list.
			var eventCount = _eventEntityQuery.CalculateEntityCount();
			var prepareCollisionEventJob = new PrepareCollisionEventJob {
				CollisionEventArgsBufferFromEntityRW = _collisionEventArgsBufferFromEntityRW,
				DynamicsComponentDataFromEntityRO = _dynamicsComponentDataFromEntityRO,
				PhysicsColliderFromEntityRO = _physicsColliderFromEntityRO,
				PhysicsMaterialExtraInfosComponentDataFromEntityRO = _physicsMaterialExtraInfosComponentDataFromEntityRO,
				DynamicsDataBlobContainerFromEntityRO = _dynamicsDataBlobContainerFromEntityRO,
				DynamicsComponentDataHandleRO = _dynamicsComponentDataTypeRO,
				StatefulCollisionEventBufferFromEntityRO = _statefulCollisionEventBufferFromEntityRO,
				EntityTypeHandleRO = _entityTypeHandle,
				EventArgsParallelWriter = dynamicsCollisionEventUpdateSystem.GetOrCreateCollisionEventArgsParallelWriter(eventCount),
				DebugDrawSegmentsParallelWriter = debugDrawSystem.SegmentsPersistentParallelWriter
			};
			// Chains onto the incoming dependency, so earlier writers to these components finish
			// first.
			state.Dependency = prepareCollisionEventJob.ScheduleParallel(_eventEntityQuery, state.Dependency);
			// Lets the update system wait on this job before it reads the shared list.
			dynamicsCollisionEventUpdateSystem.AddInputDependency(state.Dependency);
		}

		[BurstCompile]
		private struct PrepareCollisionEventJob : IJobChunk {
			[ReadOnly] internal ComponentLookup<DynamicsComponentData> DynamicsComponentDataFromEntityRO;
			[ReadOnly] internal ComponentLookup<PhysicsCollider> PhysicsColliderFromEntityRO;
			[ReadOnly] internal ComponentLookup<DynamicsDataBlobContainer> DynamicsDataBlobContainerFromEntityRO;
			[ReadOnly] internal ComponentLookup<PhysicsMaterialExtraInfosComponentData> PhysicsMaterialExtraInfosComponentDataFromEntityRO;
			/// <summary>
			/// Lifts the parallel-write check on the buffer lookup; each entity writes only its own
			/// buffer, so no two chunks write the same buffer.
			/// </summary>
			[NativeDisableParallelForRestriction] internal BufferLookup<CollisionEventArgs> CollisionEventArgsBufferFromEntityRW;
			[ReadOnly] internal ComponentTypeHandle<DynamicsComponentData> DynamicsComponentDataHandleRO;
			[ReadOnly] internal BufferLookup<StatefulCollisionEvent> StatefulCollisionEventBufferFromEntityRO;
			[ReadOnly] internal EntityTypeHandle EntityTypeHandleRO;

			/// <summary>
			/// Shared across all worker threads; the entries from different chunks end up in no
			/// fixed order.
			/// </summary>
			public NativeList<CollisionEventArgs>.ParallelWriter EventArgsParallelWriter;
			public NativeList<DebugDrawSystem.Segment>.ParallelWriter DebugDrawSegmentsParallelWriter;
			
			public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask,
				in v128 chunkEnabledMask) {
				var dynamicsComponentDataArray = chunk.GetNativeArray(ref DynamicsComponentDataHandleRO);
				var entityArray = chunk.GetNativeArray(EntityTypeHandleRO);
				// Visits only enabled entities when useEnabledMask is set, and every entity in the
				// chunk otherwise.
				var enumerator = new ChunkEntityEnumerator(useEnabledMask, chunkEnabledMask, chunk.Count);
				while (enumerator.NextEntityIndex(out var i)) {
					var entity = entityArray[i];
					var statefulCollisionEventBuffer = StatefulCollisionEventBufferFromEntityRO[entity];
					var collisionEventArgsBuffer = CollisionEventArgsBufferFromEntityRW[entity];
					// Clearing first leaves the buffer holding only this frame's events.
					collisionEventArgsBuffer.Clear();
					var dynamicsComponentData = dynamicsComponentDataArray[i];
					// The blob is read from NativeDynamics.EntityECS, not from the chunk entity,
					// with a direct index and no HasComponent check.
					var dynamicsDataBlob = DynamicsDataBlobContainerFromEntityRO[dynamicsComponentData.NativeDynamics.EntityECS];
					// At most four events are used per entity; with 6 events, only indices 0 to 3
					// become args.
					var eventArgsCountToWrite = math.min(statefulCollisionEventBuffer.Length, 4);
					for (var j = 0; j < eventArgsCountToWrite; j++) {
						var statefulCollisionEvent = statefulCollisionEventBuffer[j];
						// The other side of the event is resolved relative to EntityECS.
						var otherEntity = statefulCollisionEvent.GetOtherEntity(dynamicsComponentData.NativeDynamics.EntityECS);
						// These defaults remain when the other entity lacks a component or is
						// Entity.Null.
						DynamicsComponentData otherDynamicsComponentData = default;
						DynamicsDataBlobContainer otherDynamicsDataBlobContainer = default;
						PhysicsCollider bodyAPhysicsCollider = default, bodyBPhysicsCollider = default;
						PhysicsMaterialExtraInfosComponentData physicsMaterialExtraInfosComponentData = default;
						if (this.PhysicsColliderFromEntityRO.HasComponent(entity)) {
							bodyAPhysicsCollider = this.PhysicsColliderFromEntityRO[entity];
						}

						// With no other entity, all of its data, including its collider, stays
						// default.
						if (otherEntity != Entity.Null) {
							if (this.DynamicsComponentDataFromEntityRO.HasComponent(otherEntity)) {
								otherDynamicsComponentData = this.DynamicsComponentDataFromEntityRO[otherEntity];
							}

							if (this.DynamicsDataBlobContainerFromEntityRO.HasComponent(otherEntity)) {
								otherDynamicsDataBlobContainer = this.DynamicsDataBlobContainerFromEntityRO[otherEntity];
							}

							if (this.PhysicsMaterialExtraInfosComponentDataFromEntityRO.HasComponent(otherEntity)) {
								physicsMaterialExtraInfosComponentData = this.PhysicsMaterialExtraInfosComponentDataFromEntityRO[otherEntity];
							}

							if (this.PhysicsColliderFromEntityRO.HasComponent(otherEntity)) {
								bodyBPhysicsCollider = this.PhysicsColliderFromEntityRO[otherEntity];
							}
						}

						// Reorders the colliders to match the event. If the chunk entity is
						// EntityA, its own collider is used for A. Otherwise the other entity's
						// collider is used. For example, with EntityA = X and EntityB = the chunk
						// entity, A gets X's collider.
						var bodyACollider = entity == statefulCollisionEvent.EntityA ? bodyAPhysicsCollider : bodyBPhysicsCollider;
						// For the same reason, body B gets the other entity's collider only when
						// that entity is EntityB, and the chunk entity's own collider otherwise.
						var bodyBCollider = otherEntity == statefulCollisionEvent.EntityB ? bodyBPhysicsCollider : bodyAPhysicsCollider;
						// The args are keyed on EntityECS, the same entity the other side was
						// resolved from.
						var collisionEventArgs = new CollisionEventArgs(dynamicsComponentData.NativeDynamics.EntityECS);
						collisionEventArgs.FillFromStatefulCollisionEvent(in statefulCollisionEvent, in this.PhysicsColliderFromEntityRO, in bodyACollider, in bodyBCollider, in dynamicsComponentData.NativeDynamics, in dynamicsDataBlob.BlobReference, in physicsMaterialExtraInfosComponentData, in otherDynamicsComponentData.NativeDynamics, in otherDynamicsDataBlobContainer.BlobReference);
						collisionEventArgs.DebugDraw(this.DebugDrawSegmentsParallelWriter, in dynamicsComponentData.NativeDynamics, in dynamicsDataBlob.BlobReference);
						// Each arg is written twice: to the entity's own buffer and to the shared
						// list for DynamicsCollisionEventUpdateSystem.
						collisionEventArgsBuffer.Add(collisionEventArgs);
						this.EventArgsParallelWriter.AddNoResize(collisionEventArgs);
					}
				}
			}
		}
	}
}

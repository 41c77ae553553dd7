/*
 * Once per fixed step, this system computes a local velocity for each active carry collider that
 * can translate locally. The velocity pushes the collider up out of the ground. It runs in
 * ConstrainedDynamicsUpdateSystemGroup after ConstrainedDynamicsGroundCollisionUpdateSystem, and
 * it does nothing until a FixedDeltaTimeComponentData singleton exists. For each entity, the job
 * places the carry offset using the parent's LocalTransform and the optional local rotation. It
 * then measures how far that point sits below the ground, less the collider's center-to-ground
 * offset. Finally, it writes the velocity that reaches the corrective position in one step.
 */
using Drasario.DOTS;
using Drasario.Physics.DOTS;

using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Transforms;

namespace Drasario.Physics.Dynamics
{
    [BurstCompile]
	[UpdateInGroup(typeof(ConstrainedDynamicsUpdateSystemGroup))]
	[UpdateAfter(typeof(ConstrainedDynamicsGroundCollisionUpdateSystem))]
	[RequireMatchingQueriesForUpdate]
	public partial struct ConstrainedDynamicsCarryLocalPositionUpdateSystem : ISystem
    {
        /// <summary>
        /// The query requires all five listed components, including ActivateTag.
        /// LocalRotatingCarryColliderComponentData is not required and is checked per chunk in the
        /// job.
        /// </summary>
        private EntityQuery _entityQuery;
        private ComponentTypeHandle<LocalTranslatingCarryColliderComponentData> _localTranslatingCarryColliderComponentDataTypeRW;
        private ComponentTypeHandle<CarryColliderComponentData> _carryColliderComponentDataTypeRO;
        private ComponentTypeHandle<LocalRotatingCarryColliderComponentData> _localRotatingCarryColliderComponentDataTypeRO;
        private ComponentTypeHandle<DynamicsComponentData> _dynamicsComponentDataTypeRO;
        private ComponentTypeHandle<GroundColliderDynamicsComponentData> _groundColliderDynamicsComponentDataTypeRO;
        /// <summary>
        /// This is a lookup rather than a chunk handle because the parent entity can live in any
        /// chunk.
        /// </summary>
        private ComponentLookup<LocalTransform> _localTransformFromEntityRO;

        public void OnCreate(ref SystemState state)
        {
			_entityQuery = state.GetEntityQuery(new EntityQueryDesc[] { 
				new EntityQueryDesc()
				{
					All = new ComponentType[]
					{
						ComponentType.ReadWrite<LocalTranslatingCarryColliderComponentData>(),
						ComponentType.ReadOnly<CarryColliderComponentData>(),
                        ComponentType.ReadOnly<DynamicsComponentData>(),
                        ComponentType.ReadOnly<GroundColliderDynamicsComponentData>(),
                        ComponentType.ReadOnly<ActivateTag>(),
                    }
				} 
			});

            // Passing false requests write access; true marks the other handles read-only.
            _localTranslatingCarryColliderComponentDataTypeRW = state.GetComponentTypeHandle<LocalTranslatingCarryColliderComponentData>(false);
            _carryColliderComponentDataTypeRO = state.GetComponentTypeHandle<CarryColliderComponentData>(true);
            _localRotatingCarryColliderComponentDataTypeRO = state.GetComponentTypeHandle<LocalRotatingCarryColliderComponentData>(true);
            _dynamicsComponentDataTypeRO = state.GetComponentTypeHandle<DynamicsComponentData>(true);
            _groundColliderDynamicsComponentDataTypeRO = state.GetComponentTypeHandle<GroundColliderDynamicsComponentData>(true);

            _localTransformFromEntityRO = state.GetComponentLookup<LocalTransform>(true);

            // Together with RequireMatchingQueriesForUpdate, this skips OnUpdate entirely when no
            // entity matches.
            state.RequireForUpdate(_entityQuery);
        }
                
        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {

			// Without the fixed delta time singleton, the frame is skipped and every LocalVelocity
			// keeps its previous value.
			if (!SystemAPI.TryGetSingleton(out FixedDeltaTimeComponentData fdt))
			{
				return;
			}

            // Handles and lookups cached in OnCreate must be refreshed every update before they
            // are given to a job.
            _localTranslatingCarryColliderComponentDataTypeRW.Update(ref state);
            _carryColliderComponentDataTypeRO.Update(ref state);
            _localRotatingCarryColliderComponentDataTypeRO.Update(ref state);
            _dynamicsComponentDataTypeRO.Update(ref state);
            _groundColliderDynamicsComponentDataTypeRO.Update(ref state);
            _localTransformFromEntityRO.Update(ref state);
            
			ConstrainedDynamicsCarryLocalPositionUpdateJob constrainedDynamicsCarryLocalPositionUpdateJob = new ConstrainedDynamicsCarryLocalPositionUpdateJob()
			{
				LocalTranslatingCarryColliderComponentDataTypeRW = _localTranslatingCarryColliderComponentDataTypeRW,
                CarryColliderComponentDataTypeRO = _carryColliderComponentDataTypeRO,
                LocalRotatingCarryColliderComponentDataTypeRO = _localRotatingCarryColliderComponentDataTypeRO,
                DynamicsComponentDataTypeRO = _dynamicsComponentDataTypeRO,
                GroundColliderDynamicsComponentDataTypeRO = _groundColliderDynamicsComponentDataTypeRO,
                LocalTransformFromEntityRO = _localTransformFromEntityRO,
                DeltaTime = fdt.DeltaTime
			};

			// Chunks run in parallel. Each entity writes only its own LocalTranslating component,
			// and parents are read only through the read-only lookup.
			state.Dependency = constrainedDynamicsCarryLocalPositionUpdateJob.ScheduleParallel(_entityQuery, state.Dependency);
		}

        [BurstCompile]
        public partial struct ConstrainedDynamicsCarryLocalPositionUpdateJob : IJobChunk
        {
            public ComponentTypeHandle<LocalTranslatingCarryColliderComponentData> LocalTranslatingCarryColliderComponentDataTypeRW;
            [ReadOnly]
            public ComponentTypeHandle<CarryColliderComponentData> CarryColliderComponentDataTypeRO;
            [ReadOnly]
            public ComponentTypeHandle<LocalRotatingCarryColliderComponentData> LocalRotatingCarryColliderComponentDataTypeRO;
            [ReadOnly]
            public ComponentTypeHandle<DynamicsComponentData> DynamicsComponentDataTypeRO;
            [ReadOnly]
            public ComponentTypeHandle<GroundColliderDynamicsComponentData> GroundColliderDynamicsComponentDataTypeRO;
            [ReadOnly]
            public ComponentLookup<LocalTransform> LocalTransformFromEntityRO;

            /// <summary>
            /// This value is the divisor for the velocity, so it must be non-zero to give a finite
            /// result.
            /// </summary>
            [ReadOnly]
            public float DeltaTime;

            public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
            {
                var localTranslatingCarryColliderComponentDataNativeArray = chunk.GetNativeArray(ref LocalTranslatingCarryColliderComponentDataTypeRW);
                var carryColliderComponentDataNativeArray = chunk.GetNativeArray(ref CarryColliderComponentDataTypeRO);
                var dynamicsComponentDataNativeArray = chunk.GetNativeArray(ref DynamicsComponentDataTypeRO);
                var groundColliderDynamicsComponentDataNativeArray = chunk.GetNativeArray(ref GroundColliderDynamicsComponentDataTypeRO);

                // The enumerator honours the enabled mask, so disabled entities in the chunk are
                // skipped.
                var chunkEntityEnumerator = new ChunkEntityEnumerator(useEnabledMask, chunkEnabledMask, chunk.Count);
				while (chunkEntityEnumerator.NextEntityIndex(out int i))
				{
                    var carryColliderComponentData = carryColliderComponentDataNativeArray[i];
                    // Entities without a parent are skipped, and their LocalVelocity is left
                    // unchanged.
                    if (carryColliderComponentData.ParentEntity == Entity.Null)
                    {
                        continue;
                    }
                    var localTranslatingCarryColliderComponentData = localTranslatingCarryColliderComponentDataNativeArray[i];
                    var dynamicsComponentData = dynamicsComponentDataNativeArray[i];
                    var groundColliderDynamicsComponentData = groundColliderDynamicsComponentDataNativeArray[i];

                    // Chunks without a rotating component fall back to the LocalRotation of
                    // DEFAULT.
                    var localRotatingCarryColliderComponentData = LocalRotatingCarryColliderComponentData.DEFAULT;
                    if (chunk.Has(ref LocalRotatingCarryColliderComponentDataTypeRO))
                    {
                        localRotatingCarryColliderComponentData = chunk.GetNativeArray(ref LocalRotatingCarryColliderComponentDataTypeRO)[i];
                    }
                    LocalTransform localTransformParent = LocalTransformFromEntityRO[carryColliderComponentData.ParentEntity];
                    // The point is the parent position plus the parent rotation applied to the
                    // locally rotated placement offset. The parent's scale is not applied.
                    float3 pos = localTransformParent.Position + math.mul(localTransformParent.Rotation, math.mul(localRotatingCarryColliderComponentData.LocalRotation, carryColliderComponentData.PlacementOffset));

                    // Subtracting the center-to-ground offset makes the distance negative when the
                    // collider sits closer to the ground than that offset. For example, a signed
                    // distance of 0.3 with an offset of 0.5 gives -0.2.
                    float distance = dynamicsComponentData.NativeDynamics.Ground.SignedDistanceToPoint(pos) - groundColliderDynamicsComponentData.NativeGroundColliderDynamics.OffsetBetweenCenterAndGround;
                    // This is the cosine between the ground normal and that same normal rotated by
                    // the parent. It is 1 when the parent's rotation leaves the normal unchanged
                    // and falls as the parent tilts away from it.
                    float dotNormal= math.dot(math.mul(localTransformParent.Rotation, dynamicsComponentData.NativeDynamics.Ground.Normal), dynamicsComponentData.NativeDynamics.Ground.Normal);

                    // Clamping to at most 0 means only penetration is corrected. Above the ground,
                    // the target local position is zero.
                    distance = math.min(distance, 0f);

                    float3 newPos = float3.zero;
                    // When the tilt factor is 0.01 or less, the target stays zero instead of
                    // dividing by a near-zero value.
                    if ( dotNormal > 0.01f)
                    {
                        // The correction is along world up, scaled by the tilt factor. With a
                        // distance of -0.2 and a dot of 1, newPos is (0,0.2,0); with a dot of 0.5,
                        // it is (0,0.4,0).
                        newPos = -math.up() * distance / dotNormal;
                    }
                    // This velocity reaches newPos from the current LocalPosition in one step.
                    // With LocalPosition (0,0.1,0), newPos (0,0.2,0) and DeltaTime 0.02, it is
                    // (0,5,0). LocalPosition itself is only read here.
                    localTranslatingCarryColliderComponentData.LocalVelocity = (newPos - localTranslatingCarryColliderComponentData.LocalPosition) / DeltaTime;
                    // The element was copied out of the array, so it must be written back for the
                    // change to persist.
                    localTranslatingCarryColliderComponentDataNativeArray[i] = localTranslatingCarryColliderComponentData;
                }
            }
        }
    }
}

/*
 * Each step after dynamics, carry-collider entities are driven by a parent entity's dynamics
 * state. For each active, non-remote entity that is not controlled from LocalTransform, the job
 * reads the parent's DynamicsComponentData through a shared lookup and passes the parent's angular
 * velocity and a derived linear velocity into the child's NativeDynamics. It then copies the
 * child's resulting position and rotation into LocalTransform and LocalToWorld. Entities are split
 * into two queries by AfterCarryColliderTag, and the same job runs on both. The second run is
 * chained on the first, so tagged entities see whatever the first pass wrote for untagged parents.
 */
using Drasario.DOTS;
using Drasario.Physics.SyncMultiplayer;
using Unity.Assertions;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Transforms;
using MathUtils = Drasario.DOTS.MathUtils;

namespace Drasario.Physics.Dynamics
{
    [UpdateInGroup(typeof(PostDynamicsUpdateSystemGroup))]
    [RequireMatchingQueriesForUpdate]
    [BurstCompile]
    public partial struct NativeDynamicsCarryColliderUpdateSystem : ISystem
    {
        /// <summary>
        /// Entities without AfterCarryColliderTag; these are handled by the first of the two
        /// scheduled passes.
        /// </summary>
        private EntityQuery _dynamicsCarryColliderGroup;
        /// <summary>
        /// Entities carrying AfterCarryColliderTag; these are handled only after the first pass has
        /// completed.
        /// </summary>
        private EntityQuery _dynamicsCarryAfterColliderGroup;
        /// <summary>
        /// Holds both queries so RequireAnyForUpdate can test them together; it is allocated
        /// Persistent in OnCreate and must be disposed in OnDestroy.
        /// </summary>
        private NativeArray<EntityQuery> _entityQueryArray;

        /// <summary>
        /// Cached type handles go stale after structural changes, so OnUpdate refreshes every one
        /// of them before copying them into the job.
        /// </summary>
        private EntityTypeHandle _entityTypeHandleRO;
        private ComponentTypeHandle<LocalTransform> _localTransformTypeRW;
        private ComponentTypeHandle<LocalToWorld> _localToWorldTypeRW;

        private ComponentTypeHandle<DynamicsDataBlobContainer> _dynamicsDataBlobContainerTypeRO;
        private ComponentTypeHandle<CarryColliderComponentData> _carryColliderComponentDataTypeRO;
        private ComponentTypeHandle<LocalRotatingCarryColliderComponentData> _localRotatingCarryColliderComponentDataTypeRO;
        private ComponentTypeHandle<LocalTranslatingCarryColliderComponentData> _localTranslatingCarryColliderComponentDataTypeRO;
        /// <summary>
        /// Writable lookup, because the job reads each parent's data and writes each child's data
        /// by entity through it, instead of through a chunk array.
        /// </summary>
        private ComponentLookup<DynamicsComponentData> _dynamicsComponentDataFromEntityRW;

        public void OnCreate(ref SystemState state)
        {
            // Excluding AfterCarryColliderTag keeps this query disjoint from the second one, so no
            // entity is processed twice in a step.
            _dynamicsCarryColliderGroup = state.GetEntityQuery(new EntityQueryDesc[1]
            {
                new EntityQueryDesc
                {
                    All = new ComponentType[6]
                    {
                        ComponentType.ReadWrite<DynamicsComponentData>(),
                        ComponentType.ReadWrite<LocalTransform>(),
                        ComponentType.ReadWrite<LocalToWorld>(),
                        ComponentType.ReadOnly<DynamicsDataBlobContainer>(),
                        ComponentType.ReadOnly<CarryColliderComponentData>(),
                        ComponentType.ReadOnly<ActivateTag>(),
                    },
                    None = new ComponentType[3]
                    {
                        ComponentType.ReadOnly<AfterCarryColliderTag>(),
                        ComponentType.ReadOnly<ControlFromLocalTransformComponentData>(),
                        ComponentType.ReadOnly<RemoteDynamicsTag>(),
                    },
                },
            });
            // Same required and excluded components as the first query, plus AfterCarryColliderTag
            // as a requirement.
            _dynamicsCarryAfterColliderGroup = state.GetEntityQuery(new EntityQueryDesc[1]
            {
                new EntityQueryDesc
                {
                    All = new ComponentType[7]
                    {
                        ComponentType.ReadWrite<DynamicsComponentData>(),
                        ComponentType.ReadWrite<LocalTransform>(),
                        ComponentType.ReadWrite<LocalToWorld>(),
                        ComponentType.ReadOnly<DynamicsDataBlobContainer>(),
                        ComponentType.ReadOnly<CarryColliderComponentData>(),
                        ComponentType.ReadOnly<ActivateTag>(),
                        ComponentType.ReadOnly<AfterCarryColliderTag>(),
                    },
                    None = new ComponentType[2]
                    {
                        ComponentType.ReadOnly<ControlFromLocalTransformComponentData>(),
                        ComponentType.ReadOnly<RemoteDynamicsTag>(),
                    },
                },
            });
            
            _entityTypeHandleRO = state.GetEntityTypeHandle();
            _localTransformTypeRW = state.GetComponentTypeHandle<LocalTransform>();
            _localToWorldTypeRW = state.GetComponentTypeHandle<LocalToWorld>();
            
            // The true argument marks the handle read-only, which matches the [ReadOnly] fields it
            // is assigned to in the job.
            _dynamicsDataBlobContainerTypeRO = state.GetComponentTypeHandle<DynamicsDataBlobContainer>(true);
            _carryColliderComponentDataTypeRO = state.GetComponentTypeHandle<CarryColliderComponentData>(true);
            _localRotatingCarryColliderComponentDataTypeRO =
                state.GetComponentTypeHandle<LocalRotatingCarryColliderComponentData>(true);
            _localTranslatingCarryColliderComponentDataTypeRO =
                state.GetComponentTypeHandle<LocalTranslatingCarryColliderComponentData>(true);
            // The false argument gives write access; this is needed for the write-back at the end
            // of the job loop.
            _dynamicsComponentDataFromEntityRW = state.GetComponentLookup<DynamicsComponentData>(false);
            
            // The array must outlive OnCreate because RequireAnyForUpdate keeps using it, so a
            // Temp allocation would not do.
            _entityQueryArray = new NativeArray<EntityQuery>(2, Allocator.Persistent);
            _entityQueryArray[0] = _dynamicsCarryColliderGroup;
            _entityQueryArray[1] = _dynamicsCarryAfterColliderGroup;

            state.RequireAnyForUpdate(_entityQueryArray); // Execute system OnUpdate if at least one query of `_entityQueryArray` is not empty
        }

        [BurstCompile]
        public void OnDestroy(ref SystemState state)
        {
            // Frees the persistent array created in OnCreate; without this the allocation would
            // leak when the system is destroyed.
            _entityQueryArray.Dispose();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Early exit if there are no needed singletons
            if (!SystemAPI.TryGetSingleton(out FixedDeltaTimeComponentData fixedDeltaTimeComponentData))
                return;
            
            // Must run before the job struct is built, because the job receives copies of these
            // handles.
            _entityTypeHandleRO.Update(ref state);
            _localTransformTypeRW.Update(ref state);
            _localToWorldTypeRW.Update(ref state);

            _dynamicsDataBlobContainerTypeRO.Update(ref state);
            _carryColliderComponentDataTypeRO.Update(ref state);
            _localRotatingCarryColliderComponentDataTypeRO.Update(ref state);
            _localTranslatingCarryColliderComponentDataTypeRO.Update(ref state);
            _dynamicsComponentDataFromEntityRW.Update(ref state);

            // One job value is scheduled twice; both copies carry the same lookup and handles.
            NativeDynamicsCarryColliderUpdateJob nativeDynamicsCarryColliderUpdateJob =
                new NativeDynamicsCarryColliderUpdateJob()
                {
                    EntityTypeHandleRO = _entityTypeHandleRO,
                    LocalTransformTypeRW = _localTransformTypeRW,
                    LocalToWorldTypeRW = _localToWorldTypeRW,
                    DynamicsDataBlobContainerTypeRO = _dynamicsDataBlobContainerTypeRO,
                    CarryColliderComponentDataTypeRO = _carryColliderComponentDataTypeRO,
                    LocalRotatingCarryColliderComponentDataTypeRO = _localRotatingCarryColliderComponentDataTypeRO,
                    LocalTranslatingCarryColliderComponentDataTypeRO =
                        _localTranslatingCarryColliderComponentDataTypeRO,
                    DynamicsComponentDataFromEntityRW = _dynamicsComponentDataFromEntityRW,
                    DeltaTime = fixedDeltaTimeComponentData.DeltaTime,
                };

            // First pass: untagged carry colliders, chained after earlier work on
            // state.Dependency.
            state.Dependency = nativeDynamicsCarryColliderUpdateJob.ScheduleParallel(_dynamicsCarryColliderGroup, state.Dependency);
            // The second pass depends on the first pass's handle, so tagged entities start only
            // after every untagged entity's data has been written.
            state.Dependency = nativeDynamicsCarryColliderUpdateJob.ScheduleParallel(_dynamicsCarryAfterColliderGroup, state.Dependency);
        }

        /// <summary>
        /// Leaves the child's dynamics untouched when ParentEntity is Entity.Null or has no
        /// DynamicsComponentData; the job still copies the child's current pose into its transforms
        /// afterwards.
        /// </summary>
        private static void UpdatePhysicsCarryCollider(ref DynamicsComponentData dynamicsComponentData,
            in DynamicsDataBlobContainer dynamicsDataBlobContainer,
            in CarryColliderComponentData carryColliderComponentData,
            in LocalRotatingCarryColliderComponentData localRotatingCarryColliderComponentData,
            in LocalTranslatingCarryColliderComponentData localTranslatingCarryColliderComponentData,
            in ComponentLookup<DynamicsComponentData> dynamicsComponentDataFromEntityRO
        )
        {
            if (carryColliderComponentData.ParentEntity != Entity.Null)
            {
                if (dynamicsComponentDataFromEntityRO.HasComponent(carryColliderComponentData.ParentEntity))
                {
                    // The parent's data is copied by value, so later writes to the child cannot
                    // change the values read here.
                    DynamicsComponentData parentDynamicsComponentData = dynamicsComponentDataFromEntityRO[carryColliderComponentData.ParentEntity];

                    // Target angular velocity is the parent's angular velocity plus the local spin
                    // rotated into world space by the parent's rotation. For example, with an
                    // identity parent rotation, parent angular velocity (0,1,0) and local spin
                    // (0,0,2), the target is (0,1,2).
                    dynamicsComponentData.NativeDynamics.ForceAngularImpulseFromAngularVelocity(
                        in dynamicsDataBlobContainer.BlobReference,
                        parentDynamicsComponentData.NativeDynamics.AngularVelocity +
                        math.mul(parentDynamicsComponentData.NativeDynamics.Rotation,
                            localRotatingCarryColliderComponentData.LocalAngularVelocity));

                    float3 globalPosition;
                    float3 globalVelocity;
                    // In this case the offset and velocity are used as given, and no LocalRotation
                    // or LocalAngularVelocity is applied.
                    if (localRotatingCarryColliderComponentData.IsPositionOffsetGlobal)
                    {
                        globalPosition = carryColliderComponentData.PlacementOffset +
                                         localTranslatingCarryColliderComponentData.LocalPosition;
                        globalVelocity = localTranslatingCarryColliderComponentData.LocalVelocity;
                    }
                    else
                    {
                        // The summed offset is rotated by LocalRotation. Its velocity is ω×r plus
                        // the rotated local velocity, which is the velocity of a point at r
                        // spinning at LocalAngularVelocity. For example, offset (1,0,0), spin
                        // (0,0,1) and zero local velocity give (0,1,0).
                        globalPosition = math.mul(localRotatingCarryColliderComponentData.LocalRotation,
                            carryColliderComponentData.PlacementOffset +
                            localTranslatingCarryColliderComponentData.LocalPosition);
                        globalVelocity =
                            math.cross(localRotatingCarryColliderComponentData.LocalAngularVelocity, globalPosition) +
                            math.mul(localRotatingCarryColliderComponentData.LocalRotation,
                                localTranslatingCarryColliderComponentData.LocalVelocity);
                    }

                    // The helper receives the offset, the offset velocity and the parent's
                    // position, rotation, velocity and angular velocity. Its position output is
                    // discarded, and only addVelocity is used.
                    DynamicsCarryColliderUpdateSystemHelper.UpdatePositionAndVelocity(
                        globalPosition, globalVelocity, parentDynamicsComponentData.NativeDynamics.Position,
                        parentDynamicsComponentData.NativeDynamics.Rotation,
                        parentDynamicsComponentData.NativeDynamics.Velocity,
                        parentDynamicsComponentData.NativeDynamics.AngularVelocity,
                        out float3 _, out float3 addVelocity);

                    // Only the velocity output is applied to the child, together with the child's
                    // own blob.
                    dynamicsComponentData.NativeDynamics.ForceImpulseFromVelocity(
                        in dynamicsDataBlobContainer.BlobReference, addVelocity);
                }
            }
        }

        [BurstCompile]
        private struct NativeDynamicsCarryColliderUpdateJob : IJobChunk
        {
            /// <summary>
            /// This attribute lifts the parallel-job check that would otherwise forbid indexed
            /// writes to the lookup. The job writes only at the processed entity and reads parents.
            /// </summary>
            [NativeDisableParallelForRestriction]
            public ComponentLookup<DynamicsComponentData> DynamicsComponentDataFromEntityRW;

            public ComponentTypeHandle<LocalTransform> LocalTransformTypeRW;
            public ComponentTypeHandle<LocalToWorld> LocalToWorldTypeRW;

            [ReadOnly] public EntityTypeHandle EntityTypeHandleRO;
            [ReadOnly] public ComponentTypeHandle<DynamicsDataBlobContainer> DynamicsDataBlobContainerTypeRO;
            [ReadOnly] public ComponentTypeHandle<CarryColliderComponentData> CarryColliderComponentDataTypeRO;

            [ReadOnly] public ComponentTypeHandle<LocalRotatingCarryColliderComponentData>
                LocalRotatingCarryColliderComponentDataTypeRO;

            [ReadOnly] public ComponentTypeHandle<LocalTranslatingCarryColliderComponentData>
                LocalTranslatingCarryColliderComponentDataTypeRO;

            [ReadOnly] public float DeltaTime;

            /// <summary>
            /// Processes one chunk: for each enabled entity it loads its components, updates its
            /// dynamics from the parent, syncs the transforms and writes all three values back.
            /// </summary>
            public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
            {
                NativeArray<Entity> entityArray = chunk.GetNativeArray(EntityTypeHandleRO);
                NativeArray<LocalTransform> localTransformsArray = chunk.GetNativeArray(ref LocalTransformTypeRW);
                NativeArray<LocalToWorld> localToWorldArray = chunk.GetNativeArray(ref LocalToWorldTypeRW);

                NativeArray<DynamicsDataBlobContainer> dynamicsDataBlobContainerArray = chunk.GetNativeArray(ref DynamicsDataBlobContainerTypeRO);
                NativeArray<CarryColliderComponentData> carryColliderComponentDataArray = chunk.GetNativeArray(ref CarryColliderComponentDataTypeRO);

                // When useEnabledMask is set, the enumerator skips entities whose enableable query
                // components are disabled.
                ChunkEntityEnumerator chunkEntityEnumerator = new ChunkEntityEnumerator(useEnabledMask, chunkEnabledMask, chunk.Count);

                while (chunkEntityEnumerator.NextEntityIndex(out var i))
                {
                    Entity entity = entityArray[i];
                    // Read through the lookup rather than a chunk array, because the same lookup
                    // also supplies parent data and receives the write-back below.
                    DynamicsComponentData dynamicsComponentData = DynamicsComponentDataFromEntityRW[entity];

                    LocalTransform localTransform = localTransformsArray[i];
                    LocalToWorld localToWorld = localToWorldArray[i];
                    DynamicsDataBlobContainer dynamicsDataBlobContainer = dynamicsDataBlobContainerArray[i];

                    CarryColliderComponentData carryColliderComponentData = carryColliderComponentDataArray[i];

                    // These components are optional in both queries; chunks lacking them fall back
                    // to the DEFAULT values.
                    LocalRotatingCarryColliderComponentData localRotatingCarryColliderComponentData =
                        LocalRotatingCarryColliderComponentData.DEFAULT;
                    // chunk.Has tells whether this chunk's archetype contains the component, so
                    // GetNativeArray is only called where the data exists.
                    if (chunk.Has(ref LocalRotatingCarryColliderComponentDataTypeRO))
                    {
                        localRotatingCarryColliderComponentData =
                            chunk.GetNativeArray(ref LocalRotatingCarryColliderComponentDataTypeRO)[i];
                    }

                    LocalTranslatingCarryColliderComponentData localTranslatingCarryColliderComponentData =
                        LocalTranslatingCarryColliderComponentData.DEFAULT;
                    if (chunk.Has(ref LocalTranslatingCarryColliderComponentDataTypeRO))
                    {
                        localTranslatingCarryColliderComponentData =
                            chunk.GetNativeArray(ref LocalTranslatingCarryColliderComponentDataTypeRO)[i];
                    }

                    // The lookup is passed as the parent source, so a parent written by the first
                    // pass is seen here by tagged children.
                    UpdatePhysicsCarryCollider(ref dynamicsComponentData,
                        in dynamicsDataBlobContainer, in carryColliderComponentData,
                        in localRotatingCarryColliderComponentData, in localTranslatingCarryColliderComponentData,
                        in DynamicsComponentDataFromEntityRW);

                    // The child's dynamics pose is now authoritative; only position and rotation
                    // are copied, and the existing scale is kept.
                    localTransform.Position = dynamicsComponentData.NativeDynamics.Position;
                    localTransform.Rotation = dynamicsComponentData.NativeDynamics.Rotation;

                    // The matrix is rebuilt here from the updated LocalTransform, so LocalToWorld
                    // matches the new pose within this step.
                    localToWorld.Value = localTransform.ToMatrix();

                    // All three values are local copies, so without these writes every change made
                    // in this iteration would be lost.
                    DynamicsComponentDataFromEntityRW[entity] = dynamicsComponentData;
                    localTransformsArray[i] = localTransform;
                    localToWorldArray[i] = localToWorld;
                }
            }
        }
    }
}

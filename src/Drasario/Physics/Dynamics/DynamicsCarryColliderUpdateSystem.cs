/*
 * Each fixed step after physics, this system snaps carried entities onto a parent entity and keeps
 * their dynamics state in step with that pose. An entity qualifies if it has
 * CarryColliderComponentData and ActivateTag and has neither
 * ControlFromLocalTransformComponentData nor RemoteDynamicsTag. Its rotation and position come
 * from the parent's LocalTransform plus a fixed offset and an optional local spin and slide. If it
 * has PhysicsVelocity, its velocity is also rebuilt from the parent's velocity. All jobs run in
 * one chain through state.Dependency: the untagged transform pass, the AfterCarryColliderTag pass,
 * the DynamicsComponentData sync, and then the integration of local spin and slide for the next
 * step. The transform jobs share the same LocalTransform and PhysicsVelocity lookups, which they
 * use both to read parents and to write the carried entity.
 */
namespace Drasario.Physics.Dynamics
{
    using Unity.Assertions;
    using Unity.Burst;
    using Unity.Burst.Intrinsics;
    using Unity.Collections;
    using Unity.Collections.LowLevel.Unsafe;
    using Unity.Entities;
    using Unity.Mathematics;
    using Unity.Physics;
    using Unity.Physics.Systems;
    using Unity.Transforms;

    [UpdateInGroup(typeof(AfterPhysicsSystemGroup))]
    [BurstCompile]
    public partial struct DynamicsCarryColliderUpdateSystem : ISystem
    {
        /// <summary>
        /// Physics followers for the first transform pass: entities with PhysicsVelocity and
        /// without AfterCarryColliderTag.
        /// </summary>
        private EntityQuery _dynamicsCarryColliderGroup;
        /// <summary>
        /// Physics followers for the second pass: the same filter as the first-pass group, but
        /// AfterCarryColliderTag is required instead of excluded.
        /// </summary>
        private EntityQuery _dynamicsCarryAfterColliderGroup;
        /// <summary>
        /// Physics followers whose DynamicsComponentData is overwritten after both transform
        /// passes. This group does not filter on AfterCarryColliderTag.
        /// </summary>
        private EntityQuery _dynamicsUpdateAfterColliderGroup;
        /// <summary>
        /// Any active entity with a local spin. Unlike the transform groups, it does not exclude
        /// ControlFromLocalTransformComponentData or RemoteDynamicsTag, so the spin also advances
        /// for entities that are not moved here.
        /// </summary>
        private EntityQuery _updateLocalRotationCarryColliderGroup;
        /// <summary>
        /// Any active entity with a local slide. Like the spin group, it has no exclusions, so the
        /// slide advances even where the transform is not driven by this system.
        /// </summary>
        private EntityQuery _updateLocalTranslationCarryColliderGroup;

        /// <summary>
        /// Transform-only followers without PhysicsVelocity and without AfterCarryColliderTag.
        /// Excluding PhysicsVelocity keeps these four transform groups disjoint, so each qualifying
        /// entity is moved by exactly one transform job.
        /// </summary>
        private EntityQuery _dynamicsCarryColliderNoPhysicsGroup;
        /// <summary>
        /// Transform-only followers that carry AfterCarryColliderTag and so run in the second pass.
        /// </summary>
        private EntityQuery _dynamicsCarryAfterColliderNoPhysicsGroup;
        /// <summary>
        /// Transform-only followers whose dynamics are synced from the parent's
        /// DynamicsComponentData. An entity without DynamicsDataBlobContainer is not matched, so
        /// its dynamics are not synced.
        /// </summary>
        private EntityQuery _dynamicsUpdateAfterColliderNoPhysicsGroup;

        /// <summary>
        /// Holds all eight queries so that a single RequireAnyForUpdate call can gate the system on
        /// them.
        /// </summary>
        private NativeArray<EntityQuery> _entityQueryArray;

        /// <summary>
        /// Read-only handle shared by every job that reads the parent link and the offsets.
        /// </summary>
        private ComponentTypeHandle<CarryColliderComponentData> _carryColliderComponentDataRO;

        /// <summary>
        /// Read-only handle used by the transform jobs, which only read the spin.
        /// </summary>
        private ComponentTypeHandle<LocalRotatingCarryColliderComponentData>
            _localRotatingCarryColliderComponentDataTypeRO;

        /// <summary>
        /// Writable handle for the same component, used only by the job that integrates the spin.
        /// </summary>
        private ComponentTypeHandle<LocalRotatingCarryColliderComponentData>
            _localRotatingCarryColliderComponentDataTypeRW;

        private ComponentTypeHandle<LocalTranslatingCarryColliderComponentData>
            _localTranslatingCarryColliderComponentDataTypeRO;

        private ComponentTypeHandle<LocalTranslatingCarryColliderComponentData>
            _localTranslatingCarryColliderComponentDataTypeRW;

        /// <summary>
        /// Read-only handles used by the dynamics-sync jobs, which read the chunk arrays directly
        /// instead of going through lookups.
        /// </summary>
        private ComponentTypeHandle<PhysicsVelocity> _physicsVelocityTypeRO;
        private ComponentTypeHandle<LocalTransform> _localTransformTypeRO;
        /// <summary>
        /// Writable handle through which each sync job writes only the entity being iterated.
        /// </summary>
        private ComponentTypeHandle<DynamicsComponentData> _dynamicsComponentDataTypeRW;
        private ComponentTypeHandle<DynamicsDataBlobContainer> _dynamicsDataBlobContainerRO;

        /// <summary>
        /// Writable lookups that the transform jobs use to read any parent and to write the carried
        /// entity.
        /// </summary>
        private ComponentLookup<LocalTransform> _localTransformFromEntityRW;
        private ComponentLookup<PhysicsVelocity> _physicsVelocityFromEntityRW;
        /// <summary>
        /// Read-only lookup for the parent's dynamics state in the transform-only sync.
        /// </summary>
        private ComponentLookup<DynamicsComponentData> _dynamicsComponentDataFromEntityRO;

        /// <inheritdoc cref="ISystem.OnCreate"/>
        public void OnCreate(ref SystemState state)
        {
            // Defines the first-pass physics group. Entities controlled from their LocalTransform
            // and remote dynamics entities are left out of every transform group.
            _dynamicsCarryColliderGroup = state.GetEntityQuery(new EntityQueryDesc[]
            {
                new EntityQueryDesc
                {
                    All = new ComponentType[] {ComponentType.ReadWrite<PhysicsVelocity>()
                        , ComponentType.ReadWrite<LocalTransform>(), ComponentType.ReadOnly<CarryColliderComponentData>(), ComponentType.ReadOnly<Drasario.DOTS.ActivateTag>()
                    },
                    None = new ComponentType[] { ComponentType.ReadOnly<AfterCarryColliderTag>(), ComponentType.ReadOnly<ControlFromLocalTransformComponentData>(), ComponentType.ReadOnly<Drasario.Physics.SyncMultiplayer.RemoteDynamicsTag>()}
                }
            });
            // Matches the first-pass physics group with PhysicsVelocity moved from the required
            // set to the excluded set.
            _dynamicsCarryColliderNoPhysicsGroup = state.GetEntityQuery(new EntityQueryDesc[]
            {
                new EntityQueryDesc
                {
                    All = new ComponentType[]
                    {
                        ComponentType.ReadWrite<LocalTransform>(), ComponentType.ReadOnly<CarryColliderComponentData>(), ComponentType.ReadOnly<Drasario.DOTS.ActivateTag>()
                    },
                    None = new ComponentType[]
                    {
                        ComponentType.ReadOnly<PhysicsVelocity>(), ComponentType.ReadOnly<AfterCarryColliderTag>(), ComponentType.ReadOnly<ControlFromLocalTransformComponentData>(), ComponentType.ReadOnly<Drasario.Physics.SyncMultiplayer.RemoteDynamicsTag>()
                    }
                }
            });
            // Requires AfterCarryColliderTag, which sends these entities to the second pass.
            _dynamicsCarryAfterColliderGroup = state.GetEntityQuery(new EntityQueryDesc[]
            {
                new EntityQueryDesc
                {
                    All = new ComponentType[]
                    {
                        ComponentType.ReadWrite<PhysicsVelocity>(), ComponentType.ReadWrite<LocalTransform>(),
                        ComponentType.ReadOnly<CarryColliderComponentData>(), ComponentType.ReadOnly<Drasario.DOTS.ActivateTag>(), ComponentType.ReadOnly<AfterCarryColliderTag>()
                    },
                    None = new ComponentType[] {ComponentType.ReadOnly<ControlFromLocalTransformComponentData>(), ComponentType.ReadOnly<Drasario.Physics.SyncMultiplayer.RemoteDynamicsTag>()}
                }
            });
            // The second-pass transform-only group, which excludes PhysicsVelocity just as the
            // first-pass transform-only group does.
            _dynamicsCarryAfterColliderNoPhysicsGroup = state.GetEntityQuery(new EntityQueryDesc[]
            {
                new EntityQueryDesc
                {
                    All = new ComponentType[]
                    {
                        ComponentType.ReadWrite<LocalTransform>(),
                        ComponentType.ReadOnly<CarryColliderComponentData>(), ComponentType.ReadOnly<Drasario.DOTS.ActivateTag>(), ComponentType.ReadOnly<AfterCarryColliderTag>()
                    },
                    None = new ComponentType[] { ComponentType.ReadOnly<PhysicsVelocity>(), ComponentType.ReadOnly<ControlFromLocalTransformComponentData>(), ComponentType.ReadOnly<Drasario.Physics.SyncMultiplayer.RemoteDynamicsTag>()}
                }
            });
            // Because AfterCarryColliderTag is not filtered, entities from both physics passes are
            // selected for the sync.
            _dynamicsUpdateAfterColliderGroup = state.GetEntityQuery(new EntityQueryDesc[]
            {
                new EntityQueryDesc
                {
                    All = new ComponentType[]
                    {
                        ComponentType.ReadOnly<PhysicsVelocity>(), ComponentType.ReadOnly<LocalTransform>(),
                        ComponentType.ReadOnly<CarryColliderComponentData>(), ComponentType.ReadOnly<Drasario.DOTS.ActivateTag>(),
                        ComponentType.ReadWrite<DynamicsComponentData>()
                    },
                    None = new ComponentType[] { ComponentType.ReadOnly<ControlFromLocalTransformComponentData>(), ComponentType.ReadOnly<Drasario.Physics.SyncMultiplayer.RemoteDynamicsTag>()}
                }
            });
            // DynamicsDataBlobContainer is required because the sync samples the parent's point
            // velocity through its blob.
            _dynamicsUpdateAfterColliderNoPhysicsGroup = state.GetEntityQuery(new EntityQueryDesc[]
            {
                new EntityQueryDesc
                {
                    All = new ComponentType[]
                    {
                        ComponentType.ReadOnly<LocalTransform>(), ComponentType.ReadOnly<CarryColliderComponentData>(), ComponentType.ReadOnly<Drasario.DOTS.ActivateTag>(), ComponentType.ReadWrite<DynamicsComponentData>(), ComponentType.ReadOnly<DynamicsDataBlobContainer>()
                    },
                    None = new ComponentType[] { 
                        ComponentType.ReadOnly<PhysicsVelocity>(), 
                        ComponentType.ReadOnly<ControlFromLocalTransformComponentData>(),
                        ComponentType.ReadOnly<Drasario.Physics.SyncMultiplayer.RemoteDynamicsTag>()
                    }
                }
            });
            // Only the rotating component and ActivateTag are required, so no parent link is
            // needed for the spin to advance.
            _updateLocalRotationCarryColliderGroup = state.GetEntityQuery(new EntityQueryDesc[]
            {
                new EntityQueryDesc
                {
                    All = new ComponentType[] {ComponentType.ReadOnly<LocalRotatingCarryColliderComponentData>(), ComponentType.ReadOnly<Drasario.DOTS.ActivateTag>()
                    }
                }
            });
            // The slide group mirrors the spin group, with only the translating component and
            // ActivateTag required.
            _updateLocalTranslationCarryColliderGroup = state.GetEntityQuery(new EntityQueryDesc[]
            {
                new EntityQueryDesc
                {
                    All = new ComponentType[] {ComponentType.ReadOnly<LocalTranslatingCarryColliderComponentData>(), ComponentType.ReadOnly<Drasario.DOTS.ActivateTag>()
                    }
                }
            });
            
            // Handles are created once here and refreshed each update. The same component type
            // gets both a read-only and a writable handle so each job can declare only the access
            // it needs.
            _carryColliderComponentDataRO =
                state.GetComponentTypeHandle<CarryColliderComponentData>(isReadOnly: true);
            _localRotatingCarryColliderComponentDataTypeRO =
                state.GetComponentTypeHandle<LocalRotatingCarryColliderComponentData>(isReadOnly: true);
            _localRotatingCarryColliderComponentDataTypeRW =
                state.GetComponentTypeHandle<LocalRotatingCarryColliderComponentData>(isReadOnly: false);
            _localTranslatingCarryColliderComponentDataTypeRO =
                state.GetComponentTypeHandle<LocalTranslatingCarryColliderComponentData>(isReadOnly: true);
            _localTranslatingCarryColliderComponentDataTypeRW =
                state.GetComponentTypeHandle<LocalTranslatingCarryColliderComponentData>(isReadOnly: false);
            _physicsVelocityTypeRO = state.GetComponentTypeHandle<PhysicsVelocity>(isReadOnly: true);
            _localTransformTypeRO = state.GetComponentTypeHandle<LocalTransform>(isReadOnly: true);
            _dynamicsComponentDataTypeRW = state.GetComponentTypeHandle<DynamicsComponentData>(isReadOnly: false);
            _dynamicsDataBlobContainerRO = state.GetComponentTypeHandle<DynamicsDataBlobContainer>(isReadOnly: true);

            // A lookup reaches any entity, not just the chunk being iterated. This is what lets a
            // child read its parent's components.
            _localTransformFromEntityRW = state.GetComponentLookup<LocalTransform>(isReadOnly: false);
            _physicsVelocityFromEntityRW = state.GetComponentLookup<PhysicsVelocity>(isReadOnly: false);
            _dynamicsComponentDataFromEntityRO = state.GetComponentLookup<DynamicsComponentData>(isReadOnly: true);

            // All eight queries are registered so the system updates when any of them has
            // entities. The array is persistent and is disposed in OnDestroy.
            _entityQueryArray = new NativeArray<EntityQuery>(8, Allocator.Persistent);
            // The array order has no effect on behaviour, since RequireAnyForUpdate only checks
            // whether any of the queries matches at least one entity.
            _entityQueryArray[0] = _dynamicsCarryColliderGroup;
            _entityQueryArray[1] = _dynamicsCarryColliderNoPhysicsGroup;
            _entityQueryArray[2] = _dynamicsCarryAfterColliderGroup;
            _entityQueryArray[3] = _dynamicsCarryAfterColliderNoPhysicsGroup;
            _entityQueryArray[4] = _dynamicsUpdateAfterColliderGroup;
            _entityQueryArray[5] = _dynamicsUpdateAfterColliderNoPhysicsGroup;
            _entityQueryArray[6] = _updateLocalRotationCarryColliderGroup;
            _entityQueryArray[7] = _updateLocalTranslationCarryColliderGroup;

            // The system is skipped when all eight queries are empty.
            state.RequireAnyForUpdate(_entityQueryArray);
        }

        /// <inheritdoc cref="ISystem.OnDestroy"/>
        [BurstCompile]
        public void OnDestroy(ref SystemState state)
        {
            // The persistent array from OnCreate is released here. The queries themselves belong
            // to the system state.
            _entityQueryArray.Dispose();
        }

        /// <inheritdoc cref="ISystem.OnUpdate"/>
        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            
            // Without the fixed-step singleton, nothing runs, not even the transform follow.
            // Dependencies are left unchanged.
            if (!SystemAPI.TryGetSingleton<Drasario.DOTS.FixedDeltaTimeComponentData>(out Drasario.DOTS.FixedDeltaTimeComponentData fixedDeltaTimeComponentData))
            {
                return;
            }
            // Type handles and lookups must be refreshed every update before they are used in
            // jobs, or the safety system throws on stale handles.
            _carryColliderComponentDataRO.Update(ref state);
            _localRotatingCarryColliderComponentDataTypeRO.Update(ref state);
            _localRotatingCarryColliderComponentDataTypeRW.Update(ref state);
            _localTranslatingCarryColliderComponentDataTypeRO.Update(ref state);
            _localTranslatingCarryColliderComponentDataTypeRW.Update(ref state);
            _physicsVelocityTypeRO.Update(ref state);
            _localTransformTypeRO.Update(ref state);
            _dynamicsComponentDataTypeRW.Update(ref state);
            _dynamicsDataBlobContainerRO.Update(ref state);

            _localTransformFromEntityRW.Update(ref state);
            _physicsVelocityFromEntityRW.Update(ref state);
            _dynamicsComponentDataFromEntityRO.Update(ref state);
           
            // Builds the first-pass physics job. The entity handle is needed because this job
            // reads and writes the entity itself through lookups instead of chunk arrays.
            UpdatePhysicsCarryColliderJob updatePhysicsCarryColliderJob = new UpdatePhysicsCarryColliderJob()
            {
                EntityHandle = SystemAPI.GetEntityTypeHandle()
                , CarryColliderComponentDataRO = _carryColliderComponentDataRO
                , LocalRotatingCarryColliderComponentDataRO = _localRotatingCarryColliderComponentDataTypeRO
                , LocalTranslatingCarryColliderComponentDataRO = _localTranslatingCarryColliderComponentDataTypeRO
                , LocalTransformFromEntityRW = _localTransformFromEntityRW
                , PhysicsVelocityFromEntityRW = _physicsVelocityFromEntityRW
            };

            // The first pass moves entities without AfterCarryColliderTag. Entities whose parent
            // is also carried are tagged so they run in the later pass and read their parent's
            // already-updated pose.
            state.Dependency = updatePhysicsCarryColliderJob.ScheduleParallel(_dynamicsCarryColliderGroup, state.Dependency);

            // The transform-only job has no velocity lookup, because its entities have no
            // PhysicsVelocity and the parent's velocity is never read.
            UpdateNoPhysicsCarryColliderJob updateNoPhysicsCarryColliderJob = new UpdateNoPhysicsCarryColliderJob()
            {
                EntityHandle = SystemAPI.GetEntityTypeHandle()
                , CarryColliderComponentDataRO = _carryColliderComponentDataRO
                , LocalRotatingCarryColliderComponentDataRO = _localRotatingCarryColliderComponentDataTypeRO
                , LocalTranslatingCarryColliderComponentDataRO = _localTranslatingCarryColliderComponentDataTypeRO
                , LocalTransformFromEntityRW = _localTransformFromEntityRW
            };

            // This job is chained after the physics pass. A transform-only child of a physics
            // parent from the first group therefore reads the parent's pose as just rewritten, and
            // the two writers of the shared LocalTransform lookup never overlap.
            state.Dependency = updateNoPhysicsCarryColliderJob.ScheduleParallel(_dynamicsCarryColliderNoPhysicsGroup, state.Dependency);

            // A second job instance with the same settings as the first-pass job. Only the query
            // it is scheduled on differs.
            UpdatePhysicsCarryColliderJob updateAfterPhysicsCarryColliderJob = new UpdatePhysicsCarryColliderJob()
            {
                EntityHandle = SystemAPI.GetEntityTypeHandle()
                , CarryColliderComponentDataRO = _carryColliderComponentDataRO
                , LocalRotatingCarryColliderComponentDataRO = _localRotatingCarryColliderComponentDataTypeRO
                , LocalTranslatingCarryColliderComponentDataRO = _localTranslatingCarryColliderComponentDataTypeRO
                , LocalTransformFromEntityRW = _localTransformFromEntityRW
                , PhysicsVelocityFromEntityRW = _physicsVelocityFromEntityRW
            };

            // This is the second pass for entities tagged AfterCarryColliderTag. Because it is
            // scheduled after the first two jobs, a parent in the first group is already
            // positioned. Only one level of carried-on-carried is handled this way.
            state.Dependency = updateAfterPhysicsCarryColliderJob.ScheduleParallel(_dynamicsCarryAfterColliderGroup, state.Dependency);
            // The transform-only half of the second pass. It runs after the physics half of the
            // second pass, so it can read a second-pass physics parent's new pose.
            UpdateNoPhysicsCarryColliderJob updateNoAfterPhysicsCarryColliderJob = new UpdateNoPhysicsCarryColliderJob()
            {
                EntityHandle = SystemAPI.GetEntityTypeHandle()
                , CarryColliderComponentDataRO = _carryColliderComponentDataRO
                , LocalRotatingCarryColliderComponentDataRO = _localRotatingCarryColliderComponentDataTypeRO
                , LocalTranslatingCarryColliderComponentDataRO = _localTranslatingCarryColliderComponentDataTypeRO
                , LocalTransformFromEntityRW = _localTransformFromEntityRW
            };

            // After this job, every carried entity's pose for the step is final and the dynamics
            // sync can read it from chunk arrays.
            state.Dependency = updateNoAfterPhysicsCarryColliderJob.ScheduleParallel(_dynamicsCarryAfterColliderNoPhysicsGroup, state.Dependency);

            // DynamicsComponentData is synced only after both passes, so it reflects the final
            // transform and velocity of this step.
            UpdateDynamicsFromPhysicsCarryColliderJob updateDynamicsFromPhysicsCarryColliderJob =
                new UpdateDynamicsFromPhysicsCarryColliderJob()
                { 
                    PhysicsVelocityTypeRO = _physicsVelocityTypeRO
                    , LocalTransformTypeRO = _localTransformTypeRO
                    , CarryColliderComponentDataRO = _carryColliderComponentDataRO
                    , DynamicsComponentDataRW = _dynamicsComponentDataTypeRW
                };

            // This query has no AfterCarryColliderTag filter, so entities from both passes are
            // synced here.
            state.Dependency = updateDynamicsFromPhysicsCarryColliderJob.ScheduleParallel(
                _dynamicsUpdateAfterColliderGroup, state.Dependency);

            // The transform-only sync also needs the parent lookup and the blob container, because
            // the velocity is derived from the parent's dynamics state.
            UpdateDynamicsFromNoPhysicsCarryColliderJob updateDynamicsFromNoPhysicsCarryColliderJob =
                new UpdateDynamicsFromNoPhysicsCarryColliderJob()
                {
                    LocalTransformTypeRO = _localTransformTypeRO
                    , CarryColliderComponentDataRO = _carryColliderComponentDataRO
                    , DynamicsComponentDataRW = _dynamicsComponentDataTypeRW
                    , DynamicsComponentDataFromEntityRO = _dynamicsComponentDataFromEntityRO
                    , DynamicsDataBlobContainerRO = _dynamicsDataBlobContainerRO
                };

            // Uses Schedule rather than ScheduleParallel, so the chunks run one after another on a
            // single worker. When a parent is also in this query, whether the child sees the
            // parent's synced state depends on chunk order.
            state.Dependency = updateDynamicsFromNoPhysicsCarryColliderJob.Schedule(
                _dynamicsUpdateAfterColliderNoPhysicsGroup, state.Dependency);

            // The local spin and slide advance after the transforms are applied, so the offsets
            // written this step use the state from the end of the previous step. The new values
            // take effect on the next step.
            UpdateLocalRotationCarryColliderJob updateLocalRotationCarryColliderJob =
                new UpdateLocalRotationCarryColliderJob()
                {
                    DeltaTime = fixedDeltaTimeComponentData.DeltaTime
                    , LocalRotatingCarryColliderComponentDataRW = _localRotatingCarryColliderComponentDataTypeRW
                };

            // The spin job only touches its own component, but it is still chained after the
            // syncs. This ensures that the transform passes of this step read the spin value from
            // before the integration.
            state.Dependency = updateLocalRotationCarryColliderJob.ScheduleParallel(
                _updateLocalRotationCarryColliderGroup, state.Dependency);

            // The slide job is chained after the spin job, so the two run one after the other in
            // the same chain even though they write different components.
            UpdateLocalTranslationCarryColliderJob updateLocalTranslationCarryColliderJob =
                new UpdateLocalTranslationCarryColliderJob()
                {
                    DeltaTime = fixedDeltaTimeComponentData.DeltaTime
                    , LocalTranslatingCarryColliderComponentDataRW = _localTranslatingCarryColliderComponentDataTypeRW
                };

            // This is the last job in the chain. Its result becomes the system's output dependency
            // for later systems.
            state.Dependency = updateLocalTranslationCarryColliderJob.ScheduleParallel(
                _updateLocalTranslationCarryColliderGroup, state.Dependency);
        }

        [BurstCompile]
        private partial struct UpdatePhysicsCarryColliderJob : IJobChunk
        {
            [ReadOnly]
            public EntityTypeHandle EntityHandle;
            [ReadOnly]
            public ComponentTypeHandle<CarryColliderComponentData> CarryColliderComponentDataRO;
            [ReadOnly]
            public ComponentTypeHandle<LocalRotatingCarryColliderComponentData> LocalRotatingCarryColliderComponentDataRO;
            [ReadOnly]
            public ComponentTypeHandle<LocalTranslatingCarryColliderComponentData> LocalTranslatingCarryColliderComponentDataRO;
            /// <summary>
            /// Writes go through a lookup on any entity, so the parallel-for safety check is
            /// disabled here. Each chunk iteration writes only its own entity, but it reads the
            /// parent through the same lookup. A parent that is itself carried in this query may be
            /// read before or after its own update.
            /// </summary>
            [NativeDisableParallelForRestriction]
            public ComponentLookup<LocalTransform> LocalTransformFromEntityRW;
            /// <summary>
            /// The same rule applies as for LocalTransformFromEntityRW: only the iterated entity is
            /// written, while the parent's velocity is only read.
            /// </summary>
            [NativeDisableParallelForRestriction]
            public ComponentLookup<PhysicsVelocity> PhysicsVelocityFromEntityRW;

            /// <summary>
            /// DeltaTime is not used by this job, and the system never assigns it.
            /// </summary>
            [ReadOnly]
            public float DeltaTime;

            /// <summary>
            /// Runs once per chunk. Entity values go through the lookups, and only the parent link
            /// and the optional local-motion data come from chunk arrays.
            /// </summary>
            public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
            {
                // The carry data is read from the chunk by index, which is valid because every
                // entity in this query has the component.
                NativeArray<CarryColliderComponentData> carryColliderComponentDatas = chunk.GetNativeArray(ref CarryColliderComponentDataRO);
                NativeArray<Entity> entities = chunk.GetNativeArray(EntityHandle);

                // If useEnabledMask is false, every entity in the chunk is visited. Otherwise only
                // entities flagged in chunkEnabledMask are visited.
                var enabledMask = new ChunkEntityEnumerator(useEnabledMask, chunkEnabledMask, chunk.Count);

                while (enabledMask.NextEntityIndex(out int i))
                {
                    Entity entity = entities[i];
                    
                    // The entity's own values are read through the lookup rather than a chunk
                    // array, so the same lookup instance serves both the entity and its parent.
                    PhysicsVelocity physicsVelocity = PhysicsVelocityFromEntityRW[entity];
                    LocalTransform localTransform = LocalTransformFromEntityRW[entity];
                    CarryColliderComponentData carryColliderComponentData = carryColliderComponentDatas[i];
                    // An entity without the optional component falls back to DEFAULT. The same
                    // formula then covers plain carried colliders with no local motion.
                    LocalRotatingCarryColliderComponentData localRotatingCarryColliderComponentData = LocalRotatingCarryColliderComponentData.DEFAULT;
                    LocalTranslatingCarryColliderComponentData localTranslatingCarryColliderComponentData = LocalTranslatingCarryColliderComponentData.DEFAULT;

                    // All entities in a chunk share one archetype, so this check gives the same
                    // answer for each of them.
                    if (chunk.Has(ref LocalRotatingCarryColliderComponentDataRO))
                    {
                        localRotatingCarryColliderComponentData = chunk.GetNativeArray(ref LocalRotatingCarryColliderComponentDataRO)[i];
                    }
                    if (chunk.Has(ref LocalTranslatingCarryColliderComponentDataRO))
                    {
                        localTranslatingCarryColliderComponentData = chunk.GetNativeArray(ref LocalTranslatingCarryColliderComponentDataRO)[i];
                    }

                    // Both lookups are passed in so the helper can read the parent. The entity's
                    // own copies are modified by ref and stored back afterwards.
                    DynamicsCarryColliderUpdateSystem.UpdatePhysicsCarryCollider(ref physicsVelocity, ref localTransform,
                        in carryColliderComponentData, in localRotatingCarryColliderComponentData, in localTranslatingCarryColliderComponentData, 
                        in LocalTransformFromEntityRW, in PhysicsVelocityFromEntityRW);

                    // The entity is written back through the lookup so the change is visible to
                    // later jobs and to the AfterCarryCollider pass, which reads parents through
                    // the same lookup.
                    PhysicsVelocityFromEntityRW[entity] = physicsVelocity;
                    LocalTransformFromEntityRW[entity] = localTransform;
                }
            }
        }

        [BurstCompile]
        private partial struct UpdateNoPhysicsCarryColliderJob : IJobChunk
        {
            [ReadOnly]
            public EntityTypeHandle EntityHandle;
            [ReadOnly]
            public ComponentTypeHandle<CarryColliderComponentData> CarryColliderComponentDataRO;
            [ReadOnly]
            public ComponentTypeHandle<LocalRotatingCarryColliderComponentData> LocalRotatingCarryColliderComponentDataRO;
            [ReadOnly]
            public ComponentTypeHandle<LocalTranslatingCarryColliderComponentData> LocalTranslatingCarryColliderComponentDataRO;
            [NativeDisableParallelForRestriction]
            public ComponentLookup<LocalTransform> LocalTransformFromEntityRW;

            /// <summary>
            /// This mirrors the physics job without velocity. The parent is read through the same
            /// lookup that receives this entity's new pose.
            /// </summary>
            public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
            {
                NativeArray<CarryColliderComponentData> carryColliderComponentDatas = chunk.GetNativeArray(ref CarryColliderComponentDataRO);
                NativeArray<Entity> entities = chunk.GetNativeArray(EntityHandle);

                var enabledMask = new ChunkEntityEnumerator(useEnabledMask, chunkEnabledMask, chunk.Count);

                while (enabledMask.NextEntityIndex(out int i))
                {
                    Entity entity = entities[i];
                    
                    // The entity's transform is read through the lookup, not a chunk array, so the
                    // read and the write-back go through the same container.
                    LocalTransform localTransform = LocalTransformFromEntityRW[entity];
                    CarryColliderComponentData carryColliderComponentData = carryColliderComponentDatas[i];
                    LocalRotatingCarryColliderComponentData localRotatingCarryColliderComponentData = LocalRotatingCarryColliderComponentData.DEFAULT;
                    LocalTranslatingCarryColliderComponentData localTranslatingCarryColliderComponentData = LocalTranslatingCarryColliderComponentData.DEFAULT;

                    // As in the physics job, a missing component leaves the DEFAULT value in
                    // place, so the same formula handles both cases.
                    if (chunk.Has(ref LocalRotatingCarryColliderComponentDataRO))
                    {
                        localRotatingCarryColliderComponentData = chunk.GetNativeArray(ref LocalRotatingCarryColliderComponentDataRO)[i];
                    }
                    if (chunk.Has(ref LocalTranslatingCarryColliderComponentDataRO))
                    {
                        localTranslatingCarryColliderComponentData = chunk.GetNativeArray(ref LocalTranslatingCarryColliderComponentDataRO)[i];
                    }

                    // Only the transform lookup is needed, because the helper reads the parent's
                    // LocalTransform alone.
                    DynamicsCarryColliderUpdateSystem.UpdateNoPhysicsCarryCollider(ref localTransform,
                        in carryColliderComponentData, in localRotatingCarryColliderComponentData, in localTranslatingCarryColliderComponentData, 
                        in LocalTransformFromEntityRW);

                    // The new pose is stored by entity, so a later job reading this entity as a
                    // parent sees it.
                    LocalTransformFromEntityRW[entity] = localTransform;
                }
            }
        }

        [BurstCompile]
        private partial struct UpdateDynamicsFromPhysicsCarryColliderJob : IJobChunk
        {
            /// <summary>
            /// This handle is writable, but each iteration writes only its own index in the chunk
            /// array. This is why no parallel restriction has to be disabled.
            /// </summary>
            public ComponentTypeHandle<DynamicsComponentData> DynamicsComponentDataRW;
            [ReadOnly]
            public ComponentTypeHandle<PhysicsVelocity> PhysicsVelocityTypeRO;
            [ReadOnly]
            public ComponentTypeHandle<LocalTransform> LocalTransformTypeRO;
            [ReadOnly]
            public ComponentTypeHandle<CarryColliderComponentData> CarryColliderComponentDataRO;

            /// <summary>
            /// The final velocity and pose are copied into the dynamics state from chunk arrays.
            /// The earlier jobs in the chain have already written them.
            /// </summary>
            public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
            {
                NativeArray<PhysicsVelocity> physicsVelocityComponentDatas = chunk.GetNativeArray(ref PhysicsVelocityTypeRO);
                NativeArray<LocalTransform> localTransformComponentDatas = chunk.GetNativeArray(ref LocalTransformTypeRO);
                NativeArray<CarryColliderComponentData> carryColliderComponentDatas = chunk.GetNativeArray(ref CarryColliderComponentDataRO);
                // The native array returns struct copies, so a change is kept only through the
                // store at the end of the loop.
                NativeArray<DynamicsComponentData> dynamicsComponentDatas = chunk.GetNativeArray(ref DynamicsComponentDataRW);

                var enabledMask = new ChunkEntityEnumerator(useEnabledMask, chunkEnabledMask, chunk.Count);

                // A carried entity without a parent is still visited, but the helper leaves its
                // data unchanged.
                while (enabledMask.NextEntityIndex(out int i))
                {
                    PhysicsVelocity physicsVelocity = physicsVelocityComponentDatas[i];
                    LocalTransform localTransform = localTransformComponentDatas[i];
                    CarryColliderComponentData carryColliderComponentData = carryColliderComponentDatas[i];
                    DynamicsComponentData dynamicsComponentData = dynamicsComponentDatas[i];

                    DynamicsCarryColliderUpdateSystem.UpdateDynamicsFromPhysicsCarryCollider(ref dynamicsComponentData,
                        in physicsVelocity, in localTransform, in carryColliderComponentData);

                    // Without this store, the modified copy would be discarded and the dynamics
                    // state would keep last step's values.
                    dynamicsComponentDatas[i] = dynamicsComponentData;
                }
            }
        }

        [BurstCompile]
        private partial struct UpdateDynamicsFromNoPhysicsCarryColliderJob : IJobChunk
        {
            /// <summary>
            /// Writes the iterated entity's dynamics state, while the lookup below reads other
            /// entities' dynamics state of the same type.
            /// </summary>
            public ComponentTypeHandle<DynamicsComponentData> DynamicsComponentDataRW;
            [ReadOnly]
            public ComponentTypeHandle<LocalTransform> LocalTransformTypeRO;
            [ReadOnly]
            public ComponentTypeHandle<CarryColliderComponentData> CarryColliderComponentDataRO;
            [ReadOnly]
            public ComponentTypeHandle<DynamicsDataBlobContainer> DynamicsDataBlobContainerRO;
            /// <summary>
            /// The lookup and the writable handle cover the same component type. Disabling the
            /// container safety check lets both be used in one job to read the parent's state.
            /// </summary>
            [ReadOnly]
            [NativeDisableContainerSafetyRestriction]
            public ComponentLookup<DynamicsComponentData> DynamicsComponentDataFromEntityRO;

            /// <summary>
            /// Uses the child's final transform together with the parent's dynamics state to
            /// rebuild the child's dynamics. The velocity comes from the parent because the child
            /// has no PhysicsVelocity of its own.
            /// </summary>
            public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
            {
                NativeArray<LocalTransform> localTransformComponentDatas = chunk.GetNativeArray(ref LocalTransformTypeRO);
                NativeArray<CarryColliderComponentData> carryColliderComponentDatas = chunk.GetNativeArray(ref CarryColliderComponentDataRO);
                // The blob container is guaranteed by the query, so the array can be indexed for
                // each entity.
                NativeArray<DynamicsDataBlobContainer> dynamicsDataBlobContainerComponentDatas = chunk.GetNativeArray(ref DynamicsDataBlobContainerRO);
                NativeArray<DynamicsComponentData> dynamicsComponentDatas = chunk.GetNativeArray(ref DynamicsComponentDataRW);

                var enabledMask = new ChunkEntityEnumerator(useEnabledMask, chunkEnabledMask, chunk.Count);

                while (enabledMask.NextEntityIndex(out int i))
                {
                    LocalTransform localTransform = localTransformComponentDatas[i];
                    CarryColliderComponentData carryColliderComponentData = carryColliderComponentDatas[i];
                    DynamicsComponentData dynamicsComponentData = dynamicsComponentDatas[i];
                    // Only the blob reference is passed on, and it is used to evaluate the
                    // parent's point velocity.
                    DynamicsDataBlobContainer dynamicsDataBlobContainer = dynamicsDataBlobContainerComponentDatas[i];

                    // The lookup is passed in so the helper can fetch the parent's dynamics state
                    // by entity.
                    DynamicsCarryColliderUpdateSystem.UpdateDynamicsFromNoPhysicsCarryCollider(ref dynamicsComponentData,
                        in localTransform, in carryColliderComponentData, in DynamicsComponentDataFromEntityRO, in dynamicsDataBlobContainer.BlobReference);

                    dynamicsComponentDatas[i] = dynamicsComponentData;
                }
            }
        }

        [BurstCompile]
        private partial struct UpdateLocalRotationCarryColliderJob : IJobChunk
        {
            /// <summary>
            /// The spin is updated in place. It is the only component this job touches.
            /// </summary>
            public ComponentTypeHandle<LocalRotatingCarryColliderComponentData> LocalRotatingCarryColliderComponentDataRW;

            [ReadOnly]
            public float DeltaTime;

            public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
            {
                // This job needs only the spin component, because the spin is integrated without
                // looking at any parent.
                NativeArray<LocalRotatingCarryColliderComponentData> localRotatingCarryColliderComponentDataRWs = chunk.GetNativeArray(ref LocalRotatingCarryColliderComponentDataRW);

                var enabledMask = new ChunkEntityEnumerator(useEnabledMask, chunkEnabledMask, chunk.Count);
                // Each entity is handled on its own, so chunks can run in parallel without any
                // shared writes.
                while (enabledMask.NextEntityIndex(out int i))
                {
                    LocalRotatingCarryColliderComponentData localRotatingCarryColliderComponentData = localRotatingCarryColliderComponentDataRWs[i];

                    // The orientation is integrated with the local angular velocity over the fixed
                    // step. It accumulates without bound, but as a quaternion it stays bounded.
                    Unity.Physics.Integrator.IntegrateOrientation(ref localRotatingCarryColliderComponentData.LocalRotation, localRotatingCarryColliderComponentData.LocalAngularVelocity, DeltaTime);

                    // The integrated orientation is stored back. The transform passes of the next
                    // step will read it.
                    localRotatingCarryColliderComponentDataRWs[i] = localRotatingCarryColliderComponentData;
                }
            }
        }

        [BurstCompile]
        private partial struct UpdateLocalTranslationCarryColliderJob : IJobChunk
        {
            /// <summary>
            /// The slide is updated in place, independently of any parent or transform.
            /// </summary>
            public ComponentTypeHandle<LocalTranslatingCarryColliderComponentData> LocalTranslatingCarryColliderComponentDataRW;

            [ReadOnly]
            public float DeltaTime;

            public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
            {
                // This job needs only the slide component, because the slide is integrated without
                // looking at any parent.
                NativeArray<LocalTranslatingCarryColliderComponentData> localTranslatingCarryColliderComponentDataRWs = chunk.GetNativeArray(ref LocalTranslatingCarryColliderComponentDataRW);

                var enabledMask = new ChunkEntityEnumerator(useEnabledMask, chunkEnabledMask, chunk.Count);
                while (enabledMask.NextEntityIndex(out int i))
                {
                    LocalTranslatingCarryColliderComponentData localTranslatingCarryColliderComponentData = localTranslatingCarryColliderComponentDataRWs[i];

                    // Position integrates as LocalPosition += LocalVelocity * DeltaTime. For
                    // example, a velocity of (1,0,0) over 0.02 s moves the position by 0.02 along
                    // x.
                    Unity.Physics.Integrator.IntegratePosition(ref localTranslatingCarryColliderComponentData.LocalPosition, localTranslatingCarryColliderComponentData.LocalVelocity, DeltaTime);

                    // The store keeps the new LocalPosition. Without it, the integration would be
                    // lost because the loop works on a copy.
                    localTranslatingCarryColliderComponentDataRWs[i] = localTranslatingCarryColliderComponentData;
                }
            }
        }

        /// <summary>
        /// Computes a physics follower's new rotation, angular velocity, position and linear
        /// velocity. The parameters named RO receive the jobs' writable lookups, but this method
        /// only reads them.
        /// </summary>
        private static void UpdatePhysicsCarryCollider(ref PhysicsVelocity physicsVelocity, ref LocalTransform localTransform
            , in CarryColliderComponentData carryColliderComponentData
            , in LocalRotatingCarryColliderComponentData localRotatingCarryColliderComponentData
            , in LocalTranslatingCarryColliderComponentData localTranslatingCarryColliderComponentData, in ComponentLookup<LocalTransform> localTransformFromEntityRO, in ComponentLookup<PhysicsVelocity> physicsVelocityFromEntityRO)
        {
            // If the parent is Entity.Null, nothing is changed, so the job writes back the pose
            // and velocity exactly as it read them.
            if (carryColliderComponentData.ParentEntity != Entity.Null)
            {
                // A parent without both LocalTransform and PhysicsVelocity leaves the child
                // untouched for this step, and so does a destroyed parent. No exception is thrown,
                // and the child keeps its last pose and velocity.
                if (localTransformFromEntityRO.HasComponent(carryColliderComponentData.ParentEntity)
                    && physicsVelocityFromEntityRO.HasComponent(carryColliderComponentData.ParentEntity))
                {
                    // The parent's pose is read through the lookup. If the parent was moved by an
                    // earlier job in the chain, this is its updated pose.
                    LocalTransform parentLocalTransform = localTransformFromEntityRO[carryColliderComponentData.ParentEntity];
                    PhysicsVelocity parentPhysicsVelocity = physicsVelocityFromEntityRO[carryColliderComponentData.ParentEntity];

                    // Rotations compose right to left: the fixed RotationOffset comes first, then
                    // the accumulated local spin, then the parent's rotation. Changing the
                    // multiplication order changes which frame each rotation is expressed in.
                    localTransform.Rotation = math.mul(parentLocalTransform.Rotation, math.mul(localRotatingCarryColliderComponentData.LocalRotation, carryColliderComponentData.RotationOffset));

                    // The local angular velocity is stored in the parent's frame, so it is rotated
                    // into world space before being added to the parent's world angular velocity.
                    physicsVelocity.Angular = parentPhysicsVelocity.Angular + math.mul(parentLocalTransform.Rotation, localRotatingCarryColliderComponentData.LocalAngularVelocity);

                    // These two values are set in both branches below and then passed to the
                    // helper, which turns them into a world position and velocity.
                    float3 placementPosition;
                    float3 localVelocity;

                    // When IsPositionOffsetGlobal is set, the local spin moves only the
                    // orientation and not the position. The offset is then not swung around, and
                    // the spin adds no tangential velocity.
                    if (localRotatingCarryColliderComponentData.IsPositionOffsetGlobal)
                    {
                        // The offset and slide are simply added. For example, PlacementOffset
                        // (1,0,0) plus LocalPosition (0,0.5,0) gives (1,0.5,0), whatever the local
                        // spin is.
                        placementPosition = carryColliderComponentData.PlacementOffset + localTranslatingCarryColliderComponentData.LocalPosition;
                        localVelocity = localTranslatingCarryColliderComponentData.LocalVelocity;
                    }
                    else
                    {
                        // The offset and slide are swung by the local spin. For example, with
                        // LocalRotation at 90 degrees about z and offset (1,0,0), the placement
                        // becomes (0,1,0).
                        placementPosition = math.mul(localRotatingCarryColliderComponentData.LocalRotation, carryColliderComponentData.PlacementOffset + localTranslatingCarryColliderComponentData.LocalPosition);
                        // This is the rigid-body relation v = ω × r plus the rotated slide
                        // velocity. For example, with ω = (0,0,1) rad/s and r = (2,0,0), ω × r =
                        // (0,2,0), a speed of 2 units per second around the local axis.
                        localVelocity = math.cross(localRotatingCarryColliderComponentData.LocalAngularVelocity, placementPosition) + math.mul(localRotatingCarryColliderComponentData.LocalRotation, localTranslatingCarryColliderComponentData.LocalVelocity);
                    }

                    // The parent's linear and angular velocity are passed in so the child also
                    // picks up the velocity caused by the parent's spin at the child's offset.
                    // Without them, the child would lag behind a turning parent.
                    DynamicsCarryColliderUpdateSystemHelper.UpdatePositionAndVelocity(placementPosition, localVelocity, parentLocalTransform.Position, parentLocalTransform.Rotation, parentPhysicsVelocity.Linear, parentPhysicsVelocity.Angular
                        , out localTransform.Position
                        , out physicsVelocity.Linear);
                }
            }
        }

        /// <summary>
        /// The transform-only counterpart of UpdatePhysicsCarryCollider. It uses the same rotation
        /// and placement math but computes no velocity.
        /// </summary>
        private static void UpdateNoPhysicsCarryCollider(
            ref LocalTransform localTransform, in CarryColliderComponentData carryColliderComponentData,
            in LocalRotatingCarryColliderComponentData localRotatingCarryColliderComponentData,
            in LocalTranslatingCarryColliderComponentData localTranslatingCarryColliderComponentData,
            in ComponentLookup<LocalTransform> localTransformFromEntityRO)
        {
            // If the parent is Entity.Null, the transform is left as read, and the job stores it
            // back unchanged.
            if (carryColliderComponentData.ParentEntity != Entity.Null)
            {
                // Non-physics followers need only the parent's transform, so a parent without
                // PhysicsVelocity is enough here.
                if (localTransformFromEntityRO.HasComponent(carryColliderComponentData.ParentEntity))
                {
                    // The parent may be a physics or a transform-only entity. Only its
                    // LocalTransform is used.
                    LocalTransform parentLocalTransform = localTransformFromEntityRO[carryColliderComponentData.ParentEntity];

                    // The composition is the same as in the physics variant. For example, with
                    // identity LocalRotation and RotationOffset, the child takes the parent's
                    // rotation exactly.
                    localTransform.Rotation = math.mul(parentLocalTransform.Rotation,
                        math.mul(localRotatingCarryColliderComponentData.LocalRotation,
                            carryColliderComponentData.RotationOffset));

                    float3 placementPosition;

                    // As in the physics variant, a global offset is added without being rotated by
                    // the local spin.
                    if (localRotatingCarryColliderComponentData.IsPositionOffsetGlobal)
                    {
                        placementPosition = carryColliderComponentData.PlacementOffset +
                                            localTranslatingCarryColliderComponentData.LocalPosition;
                    }
                    else
                    {
                        // The offset is turned by the local spin before the parent's pose is
                        // applied.
                        placementPosition = math.mul(localRotatingCarryColliderComponentData.LocalRotation,
                            carryColliderComponentData.PlacementOffset +
                            localTranslatingCarryColliderComponentData.LocalPosition);
                    }

                    // Only the position is produced here. The child's velocity, if needed, is
                    // derived later from the parent's dynamics state.
                    localTransform.Position = DynamicsCarryColliderUpdateSystemHelper.UpdatePosition(
                        placementPosition, parentLocalTransform.Position, parentLocalTransform.Rotation);
                }
            }
        }

        /// <summary>
        /// Copies the follower's final pose and velocity into its dynamics state. No values are
        /// computed here; it only mirrors what the transform passes wrote.
        /// </summary>
        private static void UpdateDynamicsFromPhysicsCarryCollider(
            ref DynamicsComponentData dynamicsComponentData, in PhysicsVelocity physicsVelocity, in LocalTransform localTransform, in CarryColliderComponentData carryColliderComponentData)
        {
            // Without a parent, the dynamics state keeps its own values and is not overwritten
            // from the transform.
            if (carryColliderComponentData.ParentEntity != Entity.Null)
            {
                // Position and rotation come straight from the LocalTransform set earlier in the
                // chain.
                dynamicsComponentData.NativeDynamics.Position = localTransform.Position;
                dynamicsComponentData.NativeDynamics.Rotation = localTransform.Rotation;
                // Force setters are used so the dynamics state takes the physics velocity
                // directly, matching the pose written just above.
                dynamicsComponentData.NativeDynamics.ForceVelocity(physicsVelocity.Linear);
                dynamicsComponentData.NativeDynamics.ForceAngularVelocity(physicsVelocity.Angular);
            }
        }

        /// <summary>
        /// Rebuilds a transform-only follower's dynamics state from its final pose and its parent's
        /// dynamics. The blob is passed through to the point-velocity query.
        /// </summary>
        private static void UpdateDynamicsFromNoPhysicsCarryCollider(ref DynamicsComponentData dynamicsComponentData, in LocalTransform localTransform, in CarryColliderComponentData carryColliderComponentData, in ComponentLookup<DynamicsComponentData> componentDataFromEntityRO, in BlobAssetReference<DynamicsDataBlob> dynamicsDataBlobReference)
        {
            // The parent link is read once and used for both the null check and the lookup.
            Entity parentEntity = carryColliderComponentData.ParentEntity;

            if (parentEntity != Entity.Null)
            {
                // The velocity comes from the parent's dynamics state rather than from
                // PhysicsVelocity, because this entity has none. If the parent has no
                // DynamicsComponentData, the sync is skipped.
                if (componentDataFromEntityRO.HasComponent(parentEntity))
                {
                    // The parent's dynamics state is read as a copy. If the parent is synced by
                    // this same job, the copy may be from before or after its own sync.
                    DynamicsComponentData dynamicsComponentDataParent = componentDataFromEntityRO[parentEntity];

                    // The point velocity is sampled at the child's world position, so a child far
                    // from a spinning parent gets a larger tangential speed.
                    float3 velocity = dynamicsComponentDataParent.NativeDynamics.GetVelocityAtPosition(in dynamicsDataBlobReference, localTransform.Position);
                    // The pose is mirrored from the transform, the same way as in the physics
                    // sync.
                    dynamicsComponentData.NativeDynamics.Position = localTransform.Position;
                    dynamicsComponentData.NativeDynamics.Rotation = localTransform.Rotation;
                    dynamicsComponentData.NativeDynamics.ForceVelocity(velocity);
                    // The child inherits only the parent's angular velocity. Any local spin from
                    // LocalRotatingCarryColliderComponentData is not included here.
                    dynamicsComponentData.NativeDynamics.ForceAngularVelocity(dynamicsComponentDataParent.NativeDynamics.AngularVelocity);
                }
            }
        }
    }
}

/*
 * Applies gravity once per fixed step to every active constrained body that is not driven from its
 * local transform or tagged remote. It runs after DynamicsPreUpdateAndSimulateSystem and before
 * ground collision, so ground collision works on dynamics that already include gravity. OnUpdate
 * returns early when no FixedDeltaTimeComponentData singleton exists. Otherwise it refreshes its
 * type handles and schedules a parallel chunk job that copies each entity's dynamics, lets the
 * gravity component simulate on it with the entity's blob data and the step length, and writes the
 * dynamics back. The constant-speed system in the same group is ordered after this one.
 */
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Drasario.DOTS;
using Drasario.Physics.DOTS;
using Drasario.Physics.SyncMultiplayer;

namespace Drasario.Physics.Dynamics
{
    [UpdateInGroup(typeof(ConstrainedDynamicsUpdateSystemGroup))]
    [UpdateAfter(typeof(DynamicsPreUpdateAndSimulateSystem))]
    [UpdateBefore(typeof(ConstrainedDynamicsGroundCollisionUpdateSystem))]
    [RequireMatchingQueriesForUpdate]
    [BurstCompile]
    public partial struct DynamicsGravityApplicationUpdateSystem : ISystem
    {
        // Queries part.
        private EntityQuery _gravityApplierDynamicsEntityQuery;

        // Type handles part.
        private ComponentTypeHandle<DynamicsComponentData> _dynamicsComponentDataTypeRW;
        /// <summary>
        /// Read-only, because the gravity settings are consulted and never written back, which lets
        /// parallel chunks share them.
        /// </summary>
        private ComponentTypeHandle<GravityApplierDynamicsComponentData> _gravityApplierDynamicsComponentDataTypeRO;
        private ComponentTypeHandle<DynamicsDataBlobContainer> _dynamicsDataBlobContainerTypeRO;


        /// <summary>
        /// Query and handles are built once. RequireMatchingQueriesForUpdate skips OnUpdate in
        /// frames where no entity has all the required components without the excluded ones.
        /// </summary>
        public void OnCreate(ref SystemState state)
        {
            // Setup of queries.
            _gravityApplierDynamicsEntityQuery = state.GetEntityQuery
                (
                        new EntityQueryDesc
                        {
                            All = new[]
                            {
                                ComponentType.ReadWrite<DynamicsComponentData>(),
                                ComponentType.ReadOnly<GravityApplierDynamicsComponentData>(),
                                ComponentType.ReadOnly<DynamicsDataBlobContainer>(),
                                ComponentType.ReadOnly<ConstrainedDynamicsTag>(),
                                ComponentType.ReadOnly<ActivateTag>(),
                            },
                            None = new[]
                            {
                                ComponentType.ReadOnly<ControlFromLocalTransformComponentData>(),
                                ComponentType.ReadOnly<RemoteDynamicsTag>(),
                            }
                        }
                );

            // Statics values part.
            _dynamicsComponentDataTypeRW = state.GetComponentTypeHandle<DynamicsComponentData>(isReadOnly: false);
            // Handles captured here must be refreshed in OnUpdate before each use.
            _gravityApplierDynamicsComponentDataTypeRO = state.GetComponentTypeHandle<GravityApplierDynamicsComponentData>(isReadOnly: true);
            _dynamicsDataBlobContainerTypeRO = state.GetComponentTypeHandle<DynamicsDataBlobContainer>(isReadOnly: true);
        }


        /// <summary>
        /// Without the fixed delta time singleton, nothing is scheduled and state.Dependency stays
        /// as it was. Gravity is skipped for that frame rather than applied with a default step.
        /// </summary>
        [BurstCompile]
        public void OnUpdate([NoAlias] ref SystemState state)
        {
            // We must have a valid fixed delta time for this system to be updated.
            if (!SystemAPI.TryGetSingleton(out FixedDeltaTimeComponentData fixedDeltaTime))
                return;

            // Update of the type handles part.
            _dynamicsComponentDataTypeRW.Update(ref state);
            // All three handles are refreshed before being copied into the job, so the job sees
            // the current chunk layout.
            _gravityApplierDynamicsComponentDataTypeRO.Update(ref state);
            _dynamicsDataBlobContainerTypeRO.Update(ref state);


            // Job creation time!
            DynamicsGravityApplicationUpdateJob dynamicsGravityApplicationUpdateJob = new DynamicsGravityApplicationUpdateJob()
            {
                DynamicsComponentDataTypeRW = _dynamicsComponentDataTypeRW,
                GravityApplierDynamicsComponentDataTypeRO = _gravityApplierDynamicsComponentDataTypeRO,
                DynamicsDataBlobContainerTypeRO = _dynamicsDataBlobContainerTypeRO,
                // Some readonly or like parameters part.
                DeltaTime = fixedDeltaTime.DeltaTime,
            };

            // Finally, we schedule that job.
            state.Dependency = dynamicsGravityApplicationUpdateJob.ScheduleParallel(_gravityApplierDynamicsEntityQuery, state.Dependency);
        }


        [BurstCompile]
        private partial struct DynamicsGravityApplicationUpdateJob : IJobChunk
        {
            /// <summary>
            /// The only handle the job writes through. ScheduleParallel is valid because each
            /// entity's dynamics is written only at its own index.
            /// </summary>
            public ComponentTypeHandle<DynamicsComponentData> DynamicsComponentDataTypeRW;
            [ReadOnly]
            public ComponentTypeHandle<GravityApplierDynamicsComponentData> GravityApplierDynamicsComponentDataTypeRO;
            [ReadOnly] public ComponentTypeHandle<DynamicsDataBlobContainer> DynamicsDataBlobContainerTypeRO;

            /// <summary>
            /// One value shared by every entity in this run: the fixed step from the singleton. For
            /// example, a step of 50 per second gives 0.02.
            /// </summary>
            [ReadOnly]
            public float DeltaTime;


            /// <summary>
            /// The enabled mask from the scheduler is forwarded to the enumerator so that entities
            /// with a disabled enableable component are skipped.
            /// </summary>
            public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
            {
                // Array unpacking.
                var dynamicsComponentDataArray = chunk.GetNativeArray(ref DynamicsComponentDataTypeRW);
                var gravityApplierDynamicsComponentDataArray = chunk.GetNativeArray(ref GravityApplierDynamicsComponentDataTypeRO);
                var dynamicsDataBlobContainerArray = chunk.GetNativeArray(ref DynamicsDataBlobContainerTypeRO);


                // Enumerating.
                ChunkEntityEnumerator chunkEntityEnumerator = new(useEnabledMask, chunkEnabledMask, chunk.Count);
                // Yields every index up to chunk.Count - 1 when useEnabledMask is false, and
                // otherwise only the enabled ones.
                while (chunkEntityEnumerator.NextEntityIndex(out var index))
                {
                    // Copied out so Simulate can change it through ref; the chunk is only updated
                    // by the final write.
                    DynamicsComponentData dynamicsComponentData = dynamicsComponentDataArray[index];

                    // Used only for its Simulate method and never stored back, so any state kept
                    // in this copy does not carry to the next step.
                    GravityApplierDynamicsComponentData gravityApplierDynamicsComponentData = gravityApplierDynamicsComponentDataArray[index];
                    // Supplies the blob reference that Simulate reads together with the dynamics
                    // and DeltaTime.
                    DynamicsDataBlobContainer dynamicsDataBlobContainer = dynamicsDataBlobContainerArray[index];

                    // Simulate!
                    gravityApplierDynamicsComponentData.NativeGravityApplierDynamics.Simulate(ref dynamicsComponentData.NativeDynamics, in dynamicsDataBlobContainer.BlobReference, DeltaTime);

                    // Without this write-back, the gravity change applied to the local copy would
                    // be lost.
                    dynamicsComponentDataArray[index] = dynamicsComponentData;
                }
            }
        }
    }
}

/*
 * Moves every active constrained body that is not driven from its local transform or tagged remote
 * by its constant-speed rule each frame, after gravity is applied and before ground collision is
 * resolved. OnCreate builds the query and three type handles. OnUpdate refreshes them and
 * schedules a parallel chunk job that copies each entity's dynamics data, lets the constant-speed
 * component simulate on it using the entity's blob data, and writes the dynamics back. Unlike the
 * gravity and bouncing-wall systems, it takes no delta time and does not wait for a fixed-step
 * singleton.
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
    [UpdateAfter(typeof(DynamicsGravityApplicationUpdateSystem))]
    [UpdateBefore(typeof(ConstrainedDynamicsGroundCollisionUpdateSystem))]
    [RequireMatchingQueriesForUpdate]
    [BurstCompile]
    public partial struct DynamicsConstantSpeedUpdateSystem : ISystem
    {
        // Queries part.
        private EntityQuery _constantSpeedDynamicsEntityQuery;

        // Type handles part.
        private ComponentTypeHandle<DynamicsComponentData> _dynamicsComponentDataTypeRW;
        /// <summary>
        /// Read-only, because the constant-speed settings are only consulted and never written
        /// back, which lets parallel chunks share them.
        /// </summary>
        private ComponentTypeHandle<ConstantSpeedDynamicsComponentData> _constantSpeedDynamicsComponentDataTypeRO;
        private ComponentTypeHandle<DynamicsDataBlobContainer> _dynamicsDataBlobContainerTypeRO;



        /// <summary>
        /// The filter matches the gravity system: entities with
        /// ControlFromLocalTransformComponentData or RemoteDynamicsTag are excluded, so only bodies
        /// this system steps are touched.
        /// </summary>
        public void OnCreate(ref SystemState state)
        {
            // Setup of queries.
            _constantSpeedDynamicsEntityQuery = state.GetEntityQuery
                (
                        new EntityQueryDesc
                        {
                            All = new[]
                            {
                                ComponentType.ReadWrite<DynamicsComponentData>(),
                                ComponentType.ReadOnly<ConstantSpeedDynamicsComponentData>(),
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
            _constantSpeedDynamicsComponentDataTypeRO = state.GetComponentTypeHandle<ConstantSpeedDynamicsComponentData>(isReadOnly: true);
            _dynamicsDataBlobContainerTypeRO = state.GetComponentTypeHandle<DynamicsDataBlobContainer>(isReadOnly: true);
        }


        /// <summary>
        /// Runs every frame the query matches, with no delta-time gate. The handles are refreshed
        /// first because ones captured in OnCreate can be stale.
        /// </summary>
        [BurstCompile]
        public void OnUpdate([NoAlias] ref SystemState state)
        {
            // Update of the type handles part.
            _dynamicsComponentDataTypeRW.Update(ref state);
            _constantSpeedDynamicsComponentDataTypeRO.Update(ref state);
            _dynamicsDataBlobContainerTypeRO.Update(ref state);


            // Job creation time!
            DynamicsConstantSpeedUpdateJob dynamicsConstantSpeedUpdateJob = new DynamicsConstantSpeedUpdateJob()
            {
                DynamicsComponentDataTypeRW = _dynamicsComponentDataTypeRW,
                ConstantSpeedDynamicsComponentDataTypeRO = _constantSpeedDynamicsComponentDataTypeRO,
                DynamicsDataBlobContainerTypeRO = _dynamicsDataBlobContainerTypeRO,
            };

            // Finally, we schedule that job.
            state.Dependency = dynamicsConstantSpeedUpdateJob.ScheduleParallel(_constantSpeedDynamicsEntityQuery, state.Dependency);
        }


        [BurstCompile]
        private partial struct DynamicsConstantSpeedUpdateJob : IJobChunk
        {
            /// <summary>
            /// The only handle the job writes through. ScheduleParallel is allowed because each
            /// entity's dynamics is written only at its own index in its own chunk.
            /// </summary>
            public ComponentTypeHandle<DynamicsComponentData> DynamicsComponentDataTypeRW;
            [ReadOnly] public ComponentTypeHandle<ConstantSpeedDynamicsComponentData> ConstantSpeedDynamicsComponentDataTypeRO;
            [ReadOnly] public ComponentTypeHandle<DynamicsDataBlobContainer> DynamicsDataBlobContainerTypeRO;


            /// <summary>
            /// The enabled mask from the scheduler is forwarded to the enumerator so that entities
            /// with a disabled enableable component are skipped.
            /// </summary>
            public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
            {
                // Array unpacking.
                var dynamicsComponentDataArray = chunk.GetNativeArray(ref DynamicsComponentDataTypeRW);
                var constantSpeedDynamicsComponentDataArray = chunk.GetNativeArray(ref ConstantSpeedDynamicsComponentDataTypeRO);
                var dynamicsDataBlobContainerArray = chunk.GetNativeArray(ref DynamicsDataBlobContainerTypeRO);


                // Enumerating.
                ChunkEntityEnumerator chunkEntityEnumerator = new(useEnabledMask, chunkEnabledMask, chunk.Count);
                // Walks the chunk's indices, or only the enabled ones when useEnabledMask is true;
                // for example, a chunk of 4 with index 1 disabled yields 0, 2 and 3.
                while (chunkEntityEnumerator.NextEntityIndex(out var index))
                {
                    // Copied out so Simulate can modify it through ref; the change only lands in
                    // the chunk at the final write.
                    DynamicsComponentData dynamicsComponentData = dynamicsComponentDataArray[index];

                    // Used only for its Simulate method; this copy is never stored back to the
                    // chunk.
                    ConstantSpeedDynamicsComponentData constantSpeedDynamicsComponentData = constantSpeedDynamicsComponentDataArray[index];
                    // Supplies the blob reference that Simulate reads alongside the dynamics.
                    DynamicsDataBlobContainer dynamicsDataBlobContainer = dynamicsDataBlobContainerArray[index];

                    // Simulate!
                    constantSpeedDynamicsComponentData.NativeConstantSpeedDynamics.Simulate(ref dynamicsComponentData.NativeDynamics, in dynamicsDataBlobContainer.BlobReference);

                    // Without this write-back, the ref changes made to the local copy would be
                    // lost.
                    dynamicsComponentDataArray[index] = dynamicsComponentData;
                }
            }
        }
    }
}

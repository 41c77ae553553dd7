/*
 * Schedules a parallel chunk job that calls PreUpdate and then PreSimulate on the NativeDynamics
 * of every activated constrained-dynamics entity. It skips entities that carry
 * ControlFromLocalTransformComponentData or the remote dynamics tag. The system runs first in
 * ConstrainedDynamicsUpdateSystemGroup and takes the fixed delta time and the physics world from
 * singletons. Each entity's component is copied, updated and written back.
 */
using Drasario.DOTS;
using Drasario.Physics.DOTS;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Physics;

namespace Drasario.Physics.Dynamics {

    [UpdateInGroup(typeof(ConstrainedDynamicsUpdateSystemGroup), OrderFirst = true)]
    [BurstCompile]
    public partial struct DynamicsPreUpdateAndSimulateSystem : ISystem
    {
        private EntityQuery _constrainedDynamicsEntityQuery;

        private ComponentTypeHandle<DynamicsComponentData> _dynamicsComponentDataTypeRW;
        private ComponentTypeHandle<DynamicsDataBlobContainer> _dynamicsDataBlobContainerTypeRO;

        public void OnCreate(ref SystemState state)
        {
            // The query also requires ActivateTag and ConstrainedDynamicsTag. Entities driven from
            // their local transform or by a remote peer are listed under None and fall outside the
            // job.
            _constrainedDynamicsEntityQuery = state.GetEntityQuery(new EntityQueryDesc[]
            {
                new EntityQueryDesc
                {
                    All = new ComponentType[]{ComponentType.ReadWrite<DynamicsComponentData>(), ComponentType.ReadOnly<DynamicsDataBlobContainer>(), ComponentType.ReadOnly<ConstrainedDynamicsTag>(),
                                              ComponentType.ReadOnly<ActivateTag>()},
                    None = new ComponentType[]{ComponentType.ReadOnly<ControlFromLocalTransformComponentData>(),
                                               ComponentType.ReadOnly<SyncMultiplayer.RemoteDynamicsTag>()}
                }
            });

            // The false argument gives a read-write handle because the job writes
            // DynamicsComponentData back. The blob container handle is read-only.
            _dynamicsComponentDataTypeRW = state.GetComponentTypeHandle<DynamicsComponentData>(false);
            _dynamicsDataBlobContainerTypeRO = state.GetComponentTypeHandle<DynamicsDataBlobContainer>(true);

            // With this requirement the system does not update at all while the query matches
            // nothing.
            state.RequireForUpdate(_constrainedDynamicsEntityQuery);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // If either singleton is missing, the system returns without scheduling anything and
            // leaves state.Dependency unchanged.
            if (!SystemAPI.TryGetSingleton(out PhysicsWorldSingleton physicsWorldSingleton))
            {
                return;
            }

            if (!SystemAPI.TryGetSingleton(out FixedDeltaTimeComponentData fixedDeltaTimeComponentData))
            {
                return;
            }

            // Type handles must be refreshed each update before they go into a job. Without this,
            // a handle captured in OnCreate would be stale after structural changes.
            _dynamicsComponentDataTypeRW.Update(ref state);
            _dynamicsDataBlobContainerTypeRO.Update(ref state);

            var dynamicsPreUpdateJob = new DynamicsPreUpdateJob
            {
                DynamicsComponentDataTypeRW = _dynamicsComponentDataTypeRW,
                DynamicsDataBlobContainerTypeRO = _dynamicsDataBlobContainerTypeRO,
                PhysicsWorld = physicsWorldSingleton.PhysicsWorld,
                DeltaTime = fixedDeltaTimeComponentData.DeltaTime
            };

            // Chaining on state.Dependency makes the job wait for earlier jobs on these
            // components. Storing the result lets later systems wait for this job in turn.
            state.Dependency = dynamicsPreUpdateJob.ScheduleParallel(_constrainedDynamicsEntityQuery, state.Dependency);
        }

        [BurstCompile]
        private partial struct DynamicsPreUpdateJob : IJobChunk
        {
            public ComponentTypeHandle<DynamicsComponentData> DynamicsComponentDataTypeRW;
            [ReadOnly] public ComponentTypeHandle<DynamicsDataBlobContainer> DynamicsDataBlobContainerTypeRO;
            [ReadOnly] public PhysicsWorld PhysicsWorld;
            [ReadOnly] public float DeltaTime;

            public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
            {
                var dynamicsComponentDataArray = chunk.GetNativeArray(ref DynamicsComponentDataTypeRW);
                var dynamicsDataBlobContainerArray = chunk.GetNativeArray(ref DynamicsDataBlobContainerTypeRO);

                // When useEnabledMask is true, the enumerator visits only the entities set in
                // chunkEnabledMask. Otherwise it visits indices 0 to chunk.Count - 1.
                var enabledEntityEnumerator = new ChunkEntityEnumerator(useEnabledMask, chunkEnabledMask, chunk.Count);
                while (enabledEntityEnumerator.NextEntityIndex(out int i))
                {
                    // This is a copy of the struct, so changes are lost unless written back to the
                    // array.
                    var dynamicsComponentData = dynamicsComponentDataArray[i];
                    var dynamicsDataBlobContainer = dynamicsDataBlobContainerArray[i];

                    // Entities that do not pre-update automatically are skipped, and their
                    // component is not rewritten.
                    if (!dynamicsComponentData.NativeDynamics.IsDynamicsPreUpdatedAutomatically)
                    {
                        continue;
                    }

                    // PreUpdate, which receives the physics world, runs before PreSimulate, which
                    // reads the blob configuration. Both use the same DeltaTime.
                    dynamicsComponentData.NativeDynamics.PreUpdate(DeltaTime, PhysicsWorld);
                    dynamicsComponentData.NativeDynamics.PreSimulate(DeltaTime, in dynamicsDataBlobContainer.BlobReference);

                    // Writes the modified copy back into the chunk.
                    dynamicsComponentDataArray[i] = dynamicsComponentData;
                }
            }
        }
    }
}

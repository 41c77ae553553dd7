/*
 * Copies each GameObject Transform's pose into the matching entity's LocalToWorld and
 * LocalTransform, running first in the pre-fixed-step group so physics starts the step from the
 * GameObject positions. Each update a helper refills a persistent TransformAccessArray from the
 * query, and both components are gathered asynchronously into temporary lists. A parallel
 * transform job then overwrites list entries at the same index as each Transform, after which the
 * lists are copied back into the query's entities and disposed. The code relies on the access
 * array and the query enumerating entities in the same order. A separate system group is declared
 * to run first after the post-begin fixed-step command buffer group.
 */
using Drasario.DOTS;
using Drasario.Physics.Dynamics;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Transforms;
using UnityEngine.Jobs;

namespace Drasario.Physics.DOTS
{
    [UpdateInGroup(typeof(PreFixedStepSimulationSystemGroup), OrderFirst = true)]
    [BurstCompile]
    public partial struct GameObjectToPhysicsUpdateSystem : ISystem
    {
        private EntityQuery _controlFromLocalTransformQuery;
        private TransformAccessArray _dynamicsTransformAccessArray;

        public void OnCreate(ref SystemState state)
        {
            _controlFromLocalTransformQuery = state.GetEntityQuery(
                ComponentType.ReadWrite<LocalToWorld>(), ComponentType.ReadWrite<LocalTransform>(),
                ComponentType.ReadOnly<ControlFromLocalTransformComponentData>(),
                ComponentType.ReadOnly<TransformRefComponentData>());
            state.RequireForUpdate(_controlFromLocalTransformQuery);

            // Starts with capacity 64 and lives across updates, being refilled rather than
            // reallocated each frame; OnDestroy releases it.
            _dynamicsTransformAccessArray = new TransformAccessArray(64);
        }

        public void OnDestroy(ref SystemState state)
        {
            _dynamicsTransformAccessArray.Dispose();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            TransformAccessArrayHelper.FillTransformAccessArrayFromQuery(ref _dynamicsTransformAccessArray, _controlFromLocalTransformQuery);

            // Both lists are filled by jobs, so their handles must be merged into Dependency
            // before the transform job reads or writes them.
            var localToWorlds = _controlFromLocalTransformQuery.ToComponentDataListAsync<LocalToWorld>(Allocator.TempJob, out var localToWorldJob);
            var localTransforms = _controlFromLocalTransformQuery.ToComponentDataListAsync<LocalTransform>(Allocator.TempJob, out var localTransformJob);
            
            var job = new GameObjectToPhysicsUpdateJob
            {
                LocalToWorlds = localToWorlds,
                LocalTransforms = localTransforms
            };
            state.Dependency = JobHandle.CombineDependencies(localToWorldJob, state.Dependency);
            state.Dependency = JobHandle.CombineDependencies(localTransformJob, state.Dependency);
            // The transform job waits on both gather jobs, because otherwise it could index into
            // lists that are still being filled.
            state.Dependency = job.Schedule(_dynamicsTransformAccessArray, state.Dependency);

            // Each copy-back is chained after the transform job and after the previous copy, so
            // entities receive the updated values only once the job has written them.
            _controlFromLocalTransformQuery.CopyFromComponentDataListAsync<LocalToWorld>(localToWorlds, state.Dependency, out var copyLocalToWorldJob);
            state.Dependency = JobHandle.CombineDependencies(copyLocalToWorldJob, state.Dependency);
            _controlFromLocalTransformQuery.CopyFromComponentDataListAsync<LocalTransform>(localTransforms, state.Dependency, out var copyLocalTransformJob);
            state.Dependency = JobHandle.CombineDependencies(copyLocalTransformJob, state.Dependency);
            
            // Disposal is deferred until the copy-back jobs have finished reading the lists.
            localToWorlds.Dispose(state.Dependency);
            localTransforms.Dispose(state.Dependency);
        }

        [BurstCompile]
        public partial struct GameObjectToPhysicsUpdateJob : IJobParallelForTransform
        {
            /// <summary>
            /// Lifts the parallel-for write restriction; each Execute call writes only its own
            /// index, so workers never touch the same element.
            /// </summary>
            [NativeDisableParallelForRestriction] public NativeList<LocalToWorld> LocalToWorlds;
            [NativeDisableParallelForRestriction] public NativeList<LocalTransform> LocalTransforms;
            
            public void Execute(int index, TransformAccess transform)
            {
                // If a list holds fewer entries than the access array has transforms, the extra
                // transforms are skipped instead of writing out of range.
                if (LocalToWorlds.Length > index)
                {
                    var localToWorld = LocalToWorlds[index];
                    localToWorld.Value = transform.localToWorldMatrix;
                    LocalToWorlds[index] = localToWorld;
                }

                if (LocalTransforms.Length > index)
                {
                    // Scale is forced to 1, so any GameObject scale reaches LocalToWorld through
                    // the matrix but is dropped from LocalTransform.
                    var localTransform = LocalTransform.FromPositionRotationScale(transform.position, transform.rotation, 1);
                    LocalTransforms[index] = localTransform;
                }
            }
        }
    }
    
    [UpdateInGroup(typeof(PostBeginFixedStepSimulationEntityCommandBufferSystemGroup), OrderFirst = true)]
    public partial class TeleportDynamicsSystemGroup : ComponentSystemGroup
    {
        /// <summary>
        /// Preserve keeps the parameterless constructor from being stripped, since the group is
        /// created through reflection.
        /// </summary>
        [UnityEngine.Scripting.Preserve]
        public TeleportDynamicsSystemGroup() { }
    }
}

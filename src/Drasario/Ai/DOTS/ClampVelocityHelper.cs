/*
 * Sets an AI behaviour's ClampedVelocityData by queuing a command on the main thread and writing
 * it later from a Burst job. TrySetClampedVelocity resolves the AI entity from a dynamics entity,
 * appends a command to the manager's shared persistent list and registers
 * ScheduleSetClampedVelocityJob with AiSimulationJobSchedulerSystem. That callback copies the list
 * into a job-owned array, clears it and schedules a job after the given dependency that writes
 * each command into its entity's component. Commands are applied in the order queued, so for one
 * entity the last call wins.
 */
#region DEPENDENCIES

using Drasario.DOTS;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;

#endregion

namespace Drasario.Ai.DOTS
{
    public class ClampVelocityHelper
    {
        #region Methods

        /// <summary>
        /// Returns false without queuing when no created world exists or the dynamics entity maps
        /// to no AI entity; true means queued, not yet applied.
        /// </summary>
        public bool TrySetClampedVelocity(Entity dynamicsEntity, bool useClampedVelocity, float velocityMin, float velocityMax)
        {
            if (IAiManager.TryGetCreatedInstanceWorld(out World world)
                && IAiManager.Instance.TryGetAiBehaviourMainEntityFromDynamicsEntity(dynamicsEntity, out Entity aiEntity))
            {
                AiSimulationJobSchedulerSystem aiSimulationJobSchedulerSystem = world.GetExistingSystemManaged<AiSimulationJobSchedulerSystem>();
                ClampedVelocityData clampedVelocityData = new ClampedVelocityData()
                {
                    useClampedVelocity = useClampedVelocity,
                    velocityRange = new Unity.Mathematics.float2(velocityMin, velocityMax)
                };
                SetClampedVelocityDataCommand setClampedVelocityDataCommand = new SetClampedVelocityDataCommand()
                {
                    AiEntity = aiEntity,
                    ClampedVelocityData = clampedVelocityData,
                };
                // The list is created lazily with the Persistent allocator on first use and reused
                // on later calls.
                if (!IAiManager.Instance.CachedClampedVelocityDataCommandList.IsCreated)
                {
                    IAiManager.Instance.CachedClampedVelocityDataCommandList = new NativeList<SetClampedVelocityDataCommand>(Allocator.Persistent);
                }
                IAiManager.Instance.CachedClampedVelocityDataCommandList.Add(setClampedVelocityDataCommand);

                // A callback is registered on every call; one that runs after the list was drained
                // copies an empty array and its job writes nothing.
                aiSimulationJobSchedulerSystem.AddJobCallback(ScheduleSetClampedVelocityJob);


                return true;
            }

            return false;
        }

        internal JobHandle ScheduleSetClampedVelocityJob(JobHandle dependency)
        {
            // Without a world or a created list, the dependency passes through unchanged and no
            // job is scheduled.
            if (IAiManager.TryGetCreatedInstanceWorld(out World world))
            {
                if (IAiManager.Instance.CachedClampedVelocityDataCommandList.IsCreated)
                {
                    AiSimulationJobSchedulerSystem aiSimulationJobSchedulerSystem = world.GetExistingSystemManaged<AiSimulationJobSchedulerSystem>();

                    //* Get the components we will need from the Job & write to
                    ComponentLookup<ClampedVelocityData> ClampedVelocityDataFromEntityRW = aiSimulationJobSchedulerSystem.GetComponentLookup<ClampedVelocityData>(false);

                    SetClampedVelocityDataJob setClampedVelocityDataJob = new SetClampedVelocityDataJob()
                    {

                        setClampedVelocityDataCommandArray = IAiManager.Instance.CachedClampedVelocityDataCommandList.ToArray(Allocator.TempJob),
                        ClampedVelocityDataFromEntityRW = ClampedVelocityDataFromEntityRW

                    };

                    // Clearing right after the copy makes each queued command apply exactly once.
                    IAiManager.Instance.CachedClampedVelocityDataCommandList.Clear();

                    // Chaining on dependency keeps this write from running alongside earlier jobs
                    // in the chain.
                    return setClampedVelocityDataJob.Schedule(dependency);
                }
            }

            return dependency;
        }

        #endregion

        #region Types

        [Unity.Burst.BurstCompile]
        internal struct SetClampedVelocityDataJob : IJob
        {
            #region Properties

            /// <summary>
            /// The TempJob copy is freed when the job completes, so the scheduling code never
            /// disposes it.
            /// </summary>
            [DeallocateOnJobCompletion] public NativeArray<SetClampedVelocityDataCommand> setClampedVelocityDataCommandArray;

            public ComponentLookup<ClampedVelocityData> ClampedVelocityDataFromEntityRW;

            #endregion

            #region Methods

            public void Execute()
            {
                if (setClampedVelocityDataCommandArray.IsCreated)
                {
                    int setClampedVelocityDataCommandCount = setClampedVelocityDataCommandArray.Length;
                    for (int commandIndex = 0; commandIndex < setClampedVelocityDataCommandCount; ++commandIndex)
                    {
                        SetClampedVelocityDataCommand setClampedVelocityData = setClampedVelocityDataCommandArray[commandIndex];
                        // Entities lacking the component, such as one destroyed since queuing, are
                        // skipped silently.
                        if (ClampedVelocityDataFromEntityRW.HasComponent(setClampedVelocityData.AiEntity))
                        {
                            // Commands run in queue order, so two for the same entity leave the
                            // later value.
                            ClampedVelocityDataFromEntityRW[setClampedVelocityData.AiEntity] = setClampedVelocityData.ClampedVelocityData;
                        }
                    }
                }
            }

            #endregion
        }

        #endregion
    }

}

using Drasario.DOTS;
using Unity.Burst;
using Unity.Entities;

namespace Drasario.RacingLine.DOTS
{
    /// <summary>
    /// The checkpoints' side of the (re)initialization that InitializeCheckpointsData asks for: the car's initial crossed
    /// checkpoint becomes its last one, and the one after it its target (the start line, from before the start).
    /// </summary>
    [UpdateInGroup(typeof(RacingLineSystemGroup))]
    [UpdateAfter(typeof(RacingLineInitializationSystem))]
    [UpdateBefore(typeof(CheckpointIntersectionsSystem))]
    [BurstCompile]
    public partial struct CheckpointsInitializationSystem : ISystem
    {
        [BurstCompile]
        private partial struct CheckpointsInitializationJob : IJobEntity
        {
            public void Execute(ref CrossedCheckpoint crossedCheckpoint, in InitialCrossedCheckpoint initialCrossedCheckpoint, in RacingLineContainer racingLineContainer,
                                in InitializeCheckpointsData initializeCheckpointsData, in ActivateTag activateTag)
            {
                crossedCheckpoint.LastCheckpointId = initialCrossedCheckpoint.id;
                crossedCheckpoint.TargetCheckpointId = racingLineContainer.racingLine.GetNextCheckpointId(initialCrossedCheckpoint.id);
            }
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            state.Dependency = new CheckpointsInitializationJob().ScheduleParallel(state.Dependency);
        }
    }
}

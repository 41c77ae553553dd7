/*
 * Advances an accumulated elapsed-time counter on the AI manager entity by the world's frame delta
 * time each update. The system runs first in the AI initialization group and before the skills
 * modifiers system, so later systems in that frame read the already-advanced value.
 */
using Unity.Burst;
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// This system updates the AI manager elapsed time since the game started. This time is used by
    /// other systems to compute path state values.
    /// </summary>
    [UpdateInGroup(typeof(AiInitializationSystemGroup), OrderFirst = true), UpdateBefore(typeof(AiSkillsModifiersSystem))]
    [BurstCompile]
    public partial struct AiUpdateElapsedTimeSinceStartupSystem : ISystem
    {
        EntityQuery _aiManagerQuery;

        [BurstCompile]
        partial struct UpdateElapsedTimeSinceStartupJob : IJobEntity
        {
            public float DeltaTime;

            [BurstCompile]
            public void Execute(ref AiElapsedTimeSinceStartup aiElapsedTimeSinceStartup)
            {
                // The value is a running sum of world delta times, so it follows the world clock
                // rather than any real-time source.
                aiElapsedTimeSinceStartup.Value += DeltaTime;
            }
        }
        
        public void OnCreate(ref SystemState state)
        {
            _aiManagerQuery = state.GetEntityQuery(ComponentType.ReadOnly<AiManagementTag>(),
                ComponentType.ReadWrite<AiElapsedTimeSinceStartup>());
            // The system is skipped while no entity has both the management tag and the
            // elapsed-time component.
            state.RequireForUpdate(_aiManagerQuery);
        }

        public void OnDestroy(ref SystemState state)
        {
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var time = state.WorldUnmanaged.Time;
            
            var updateElapsedTimeSinceStartupJob = new UpdateElapsedTimeSinceStartupJob()
            {
                DeltaTime = time.DeltaTime
            };

            // Chaining onto state.Dependency orders this job after earlier jobs that touch these
            // components and lets later systems wait on it.
            state.Dependency = updateElapsedTimeSinceStartupJob.ScheduleParallel(_aiManagerQuery, state.Dependency);
        }
    }
}

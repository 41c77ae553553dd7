/*
 * Derives per-frame timing figures for the graphical smoothing of physics bodies and turns
 * smoothing off for selected entities, running in the transform group ahead of the smoothing and
 * local-to-world systems. Each update reads the most recent fixed-step time from the physics
 * buffer. It then runs a job on the main thread that writes elapsed-time deltas and a clamped
 * look-ahead fraction into a singleton. After that it schedules two chained parallel jobs that
 * clear ApplySmoothing. The singleton keeps the last physics and frame elapsed times between
 * updates, so its deltas span from the last frame in which physics advanced.
 */
using Drasario.DOTS;
using Drasario.Physics.Dynamics;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Physics.GraphicsIntegration;
using Unity.Transforms;

namespace Drasario.Physics.DOTS
{
    [UpdateInGroup(typeof(TransformSystemGroup))]
    [UpdateBefore(typeof(LocalToWorldSystem))]
    [UpdateBefore(typeof(SmoothRigidBodiesGraphicalMotion))]
    [BurstCompile]
    public partial struct PhysicsGraphicalSmoothingSystem : ISystem
    {
        /// <summary>
        /// Entities whose smoothing may be turned off by their dynamics settings; only entities
        /// carrying ActivateTag match.
        /// </summary>
        EntityQuery _entityQueryPhysicsGraphicalSmoothingDynamicsComponentData;
        /// <summary>
        /// Entities driven from their local transform; smoothing is turned off on every match.
        /// </summary>
        EntityQuery _entityQueryPhysicsGraphicalSmoothingControlFromLocalTransform;
        /// <summary>
        /// Smallest advance in physics elapsed time that counts as a new physics step; a smaller
        /// delta leaves the stored last times unchanged.
        /// </summary>
        public static readonly float MIN_CURRENT_TIME = 0.001f;

        public void OnCreate(ref SystemState systemState)
        {
            _entityQueryPhysicsGraphicalSmoothingDynamicsComponentData = systemState.GetEntityQuery(
                ComponentType.ReadWrite<PhysicsGraphicalSmoothing>(),
                ComponentType.ReadOnly<DynamicsComponentData>(),
                ComponentType.ReadOnly<ActivateTag>());

            _entityQueryPhysicsGraphicalSmoothingControlFromLocalTransform = systemState.GetEntityQuery(
                ComponentType.ReadWrite<PhysicsGraphicalSmoothing>(),
                ComponentType.ReadOnly<ControlFromLocalTransformComponentData>(),
                ComponentType.ReadOnly<ActivateTag>());

            // The update runs only once the smoothing singleton exists, since OnUpdate writes to
            // it through GetSingletonRW.
            systemState.RequireForUpdate<PhysicsGraphicalSmoothingSingletonComponentData>();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState systemState)
        {
            // Only the first element of the buffer is read; when the buffer is empty, the default
            // struct with zero elapsed and delta time is passed on.
            var PhysicsTimeStepBuffer = SystemAPI.GetBuffer<Unity.Physics.GraphicsIntegration.MostRecentFixedTime>(SystemAPI.GetSingletonEntity<Unity.Physics.GraphicsIntegration.MostRecentFixedTime>());
            Unity.Physics.GraphicsIntegration.MostRecentFixedTime physicsTimeBuffer = new Unity.Physics.GraphicsIntegration.MostRecentFixedTime();

            if (PhysicsTimeStepBuffer.Length > 0)
            {
                physicsTimeBuffer = PhysicsTimeStepBuffer[0];
            }

            var physicsGraphicalSmoothingSingletonRefRW = SystemAPI.GetSingletonRW<PhysicsGraphicalSmoothingSingletonComponentData>();

            var PhysicsGraphicalSmoothingSingletonJob = new PhysicsGraphicalSmoothingSingletonJob
            {
                PhysicsGraphicalSmoothingSingletonRW = physicsGraphicalSmoothingSingletonRefRW,
                UpdatedPhysicsElapsedTime = (float)physicsTimeBuffer.ElapsedTime,
                UpdatedScenaricElapsedTime = (float)systemState.WorldUnmanaged.Time.ElapsedTime,
                DeltaTime = (float)physicsTimeBuffer.DeltaTime
            };
            // Run executes synchronously, so the singleton holds this frame's values before the
            // entity jobs are scheduled.
            PhysicsGraphicalSmoothingSingletonJob.Run();
            // Chaining through Dependency makes the second job wait for the first, so an entity
            // matched by both queries is never written by both jobs at once.
            systemState.Dependency = new PhysicsGraphicalSmoothingDynamicsComponentDataJob().ScheduleParallel(
                _entityQueryPhysicsGraphicalSmoothingDynamicsComponentData,
                systemState.Dependency);
            systemState.Dependency = new PhysicsGraphicalSmoothingControlFromLocalTransformJob().ScheduleParallel(
                _entityQueryPhysicsGraphicalSmoothingControlFromLocalTransform,
                systemState.Dependency);
        }

        [BurstCompile]
        private partial struct PhysicsGraphicalSmoothingDynamicsComponentDataJob : IJobEntity
        {
            [BurstCompile]
            public void Execute(ref PhysicsGraphicalSmoothing physicsGraphicalSmoothing, in DynamicsComponentData dynamicsComponentData)
            {
                // This job only clears ApplySmoothing; nothing in it sets the value back to
                // nonzero.
                if(dynamicsComponentData.NativeDynamics.IsSimulationPaused || dynamicsComponentData.NativeDynamics.DontApplyGraphicalSmoothing)
                {
                    physicsGraphicalSmoothing.ApplySmoothing = 0;
                }
            }
        }

        [BurstCompile]
        private partial struct PhysicsGraphicalSmoothingControlFromLocalTransformJob : IJobEntity
        {
            [BurstCompile]
            public void Execute(ref PhysicsGraphicalSmoothing physicsGraphicalSmoothing)
            {
                physicsGraphicalSmoothing.ApplySmoothing = 0;
            }
        }

        [BurstCompile]
        public struct PhysicsGraphicalSmoothingSingletonJob : IJob
        {
            /// <summary>
            /// RefRW holds a pointer to the singleton, which the job safety checks would reject
            /// without this attribute.
            /// </summary>
            [NativeDisableUnsafePtrRestriction] internal RefRW<PhysicsGraphicalSmoothingSingletonComponentData> PhysicsGraphicalSmoothingSingletonRW;
            [ReadOnly] internal float UpdatedPhysicsElapsedTime;
            [ReadOnly] internal float UpdatedScenaricElapsedTime;
            [ReadOnly] internal float DeltaTime;

            [BurstCompile]
            public void Execute()
            {
                // Both deltas are measured from the times stored at the last physics advance, not
                // from the previous frame, so they keep growing over frames in which physics did
                // not step.
                PhysicsGraphicalSmoothingSingletonRW.ValueRW.CurrentPhysicsDeltaTime = UpdatedPhysicsElapsedTime - PhysicsGraphicalSmoothingSingletonRW.ValueRW.LastPhysicsElapsedTime;
                PhysicsGraphicalSmoothingSingletonRW.ValueRW.CurrentScenaricDeltaTime = UpdatedScenaricElapsedTime - PhysicsGraphicalSmoothingSingletonRW.ValueRW.LastScenaricElapsedTime;
                PhysicsGraphicalSmoothingSingletonRW.ValueRW.FixedDeltaTime = DeltaTime;

                // For example, a physics elapsed time of 1.02 after a stored 1.00 gives 0.02,
                // which is above 0.001, so both stored times advance to the current values.
                if(PhysicsGraphicalSmoothingSingletonRW.ValueRW.CurrentPhysicsDeltaTime > MIN_CURRENT_TIME)
                { // mean world is updated
                    PhysicsGraphicalSmoothingSingletonRW.ValueRW.LastPhysicsElapsedTime = UpdatedPhysicsElapsedTime;
                    PhysicsGraphicalSmoothingSingletonRW.ValueRW.LastScenaricElapsedTime = UpdatedScenaricElapsedTime;
                }

                // Fraction of a fixed step by which frame time leads physics time: frame 1.01,
                // physics 1.00 and step 0.02 give 0.5, while a lead of 0.05 gives 2.5, which is
                // clamped to 1.
                PhysicsGraphicalSmoothingSingletonRW.ValueRW.NormalizedTimeAhead = math.clamp(
                    (UpdatedScenaricElapsedTime - UpdatedPhysicsElapsedTime) / DeltaTime, 
                    0f, 
                    1f);

                // Lead in seconds, capped at one step: 0.5 × 0.02 = 0.01.
                PhysicsGraphicalSmoothingSingletonRW.ValueRW.TimeAhead = PhysicsGraphicalSmoothingSingletonRW.ValueRW.NormalizedTimeAhead * DeltaTime;

                // Uses the unclamped lead, so the 0.05 case sets this true while the 0.01 case
                // leaves it false.
                PhysicsGraphicalSmoothingSingletonRW.ValueRW.IsScenaricTimeTooMuchInFront = (UpdatedScenaricElapsedTime - UpdatedPhysicsElapsedTime) > DeltaTime;
            }
        }
    }
}

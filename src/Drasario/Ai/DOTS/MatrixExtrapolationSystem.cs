/*
 * Fills the matrix extrapolation buffer of every active AI entity each frame with predicted world
 * matrices, one for each time offset listed in the entity's settings blob. Ordered first in
 * AiInitializationSystemGroup, it builds a starting state from the entity's current transform and
 * motion and steps that state forward through the offsets in a parallel entity job. The job's
 * handle is chained into the system dependency, so later systems wait for the buffer to be
 * written.
 */
using Unity.Entities;
using Unity.Burst;
using Unity.Mathematics;
using Drasario.DOTS;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// System responsible for matrix extrapolation.
    /// </summary>
    [UpdateInGroup(typeof(AiInitializationSystemGroup), OrderFirst = true)]
    [BurstCompile]
    public partial struct MatrixExtrapolationSystem : ISystem
    { 
        private EntityQuery _query;

        public void OnCreate(ref SystemState state)
        {
            _query = state.GetEntityQuery(new ComponentType[]
            {
                ComponentType.ReadOnly<ActivateTag>(),
                ComponentType.ReadOnly<AiExtrapolationSettingsBlobContainer>(),
                ComponentType.ReadOnly<AiLocalToWorld>(),
                ComponentType.ReadOnly<AiMotion>(),
                ComponentType.ReadWrite<MatrixExtrapolationData>()
            });
            // OnUpdate is skipped entirely while no entity has all five components.
            state.RequireForUpdate(_query);
        }

        [BurstCompile]
        private partial struct ComputeMatrixExtrapolation : IJobEntity
        {
            [BurstCompile]
            public void Execute(
            ref DynamicBuffer<MatrixExtrapolationData> matrixExtrapolationDataBuffer,
                in AiLocalToWorld localToWorld,
                in AiExtrapolationSettingsBlobContainer extrapolationSettings,
                in AiMotion motion)
            {
                // The buffer is rebuilt from scratch each frame; without clearing, new predictions
                // would be appended after the previous frame's entries. With an empty times array,
                // the buffer ends up empty.
                matrixExtrapolationDataBuffer.Clear();

                // Create ai extrapolation parameters in place
                var inputParameters = new MatrixExtrapolationParameters
                {
                    position = localToWorld.Position,
                    linearVelocity = motion.linearVelocity,
                    linearAcceleration = motion.linearAcceleration,

                    rotation = localToWorld.Rotation,
                    angularVelocity = motion.angularVelocity,
                    angularAcceleration = motion.angularAcceleration
                };

                // Blob contents are reached by ref through Value, so the settings are read in
                // place.
                var blobRef = extrapolationSettings.blobReference;
                ref var extrapolationSettingsBlob = ref blobRef.Value;

                float lastExtrapolationTime = 0;
                float extrapolationTimeStep = extrapolationSettingsBlob.extrapolationTimeStep;
                ref var extrapolationTimes = ref extrapolationSettingsBlob.extrapolationTimes;
                for (int i = 0; i < extrapolationTimes.Length; i++)
                {
                    float extrapolationTime = extrapolationTimes[i];

                    // The same inputParameters variable is passed by ref on every call together
                    // with the previous offset, so each call continues from whatever state the one
                    // before left. For times 0.5 and 1.0, the calls receive (0.5, 0) and then
                    // (1.0, 0.5).
                    AiExtrapolationHelper.ComputeMatrixExtrapolationData(
                        extrapolationTimeStep,
                        extrapolationTime, lastExtrapolationTime,
                        ref inputParameters, 
                        out var extrapolationData);

                    // Entries are added in the same order as the blob's times, so buffer index i
                    // matches extrapolationTimes[i].
                    matrixExtrapolationDataBuffer.Add(extrapolationData);
                    lastExtrapolationTime = extrapolationTime;
                }
            }
        }

        /// <summary>
        /// Passing in and storing state.Dependency makes the job wait for earlier writers and lets
        /// later systems depend on its completion.
        /// </summary>
        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Schedule ComputeMatrixExtrapolation job
            state.Dependency = new ComputeMatrixExtrapolation().ScheduleParallel(_query, state.Dependency);
        }

        public void OnDestroy(ref SystemState state) { }
    }
}

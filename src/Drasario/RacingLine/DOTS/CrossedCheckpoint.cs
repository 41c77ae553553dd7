/*
 * Defines the per-entity CrossedCheckpoint component, which holds the last and target checkpoint
 * ids and intersection states. Alongside it is a helper that schedules one checkpoint intersection
 * query as a Burst job. The job calls TryComputeCheckpointIntersectionState and writes the result
 * into the first slot of a caller-owned native array. The caller must complete the returned handle
 * before reading that slot.
 */
using Unity.Entities;
using Unity.Transforms;
using Unity.Collections;
using Unity.Burst;
using Unity.Jobs;
using Unity.Mathematics;

namespace Drasario.RacingLine.DOTS
{
    public struct CrossedCheckpoint : IComponentData
    {
        public CheckpointId LastCheckpointId;
        public CheckpointId TargetCheckpointId;
    
        public CheckpointIntersectionState ClosestCheckpointIntersectionState;
        public CheckpointIntersectionDirection CheckpointDirection;
        public CheckpointIntersectionState LastCheckpointIntersectionState;
        public CheckpointIntersectionDirection LastCheckpointDirection;

        /// <summary>
        /// Only the two ids are set to NULL_ID; the states and directions keep their enum defaults.
        /// </summary>
        public static readonly CrossedCheckpoint NULL = new CrossedCheckpoint()
        {
            LastCheckpointId = CheckpointId.NULL_ID,
            TargetCheckpointId = CheckpointId.NULL_ID
        };
    }

    /// <summary>
    /// Checkpoint intersection requests as scheduleable jobs
    /// </summary>
    public static class CheckpointIntersectionRequestsJobsHelpers
    {
        /// <summary>
        /// Compute intersection between checkpoint and bounds. State returned is either Behind, Intersecting or Ahead
        /// </summary>
        internal static JobHandle ScheduleCheckpointIntersectionStateJob(RacingLineRegistrationData boundsRacingLineRegistrationData, CheckpointId checkpointId, CheckpointIntersectionBounds bounds, float4x4 boundsLocalToWorldMatrix, RacingLine racingLine, float3 velocity, NativeArray<CheckpointIntersectionRequestResult> result, float maxDistanceToCheckpoint = 50.0F, JobHandle dependency = new JobHandle())
        {
            // By default a checkpoint more than 50 units along the line is skipped as too far, and
            // the job has no dependency.
            var checkpointIntersectionStateJob = new CheckpointIntersectionStateJob()
            {
                boundsRacingLineRegistrationData = boundsRacingLineRegistrationData,
                checkpointId = checkpointId,
                bounds = bounds,
                boundsLocalToWorldMatrix = boundsLocalToWorldMatrix,
                racingLine = racingLine,
                velocity = velocity,
                result = result,
                maxDistanceToCheckpoint = maxDistanceToCheckpoint
            };

            return checkpointIntersectionStateJob.Schedule(dependency);
        }

        #region Jobs Definitions

        /// <summary>
        /// Compute the intersection between checkpoint and bounds
        /// State returned is either Behind, Intersecting or Ahead
        /// </summary>
        [BurstCompile]
        public struct CheckpointIntersectionStateJob : IJob
        {
            public RacingLineRegistrationData boundsRacingLineRegistrationData;
            public CheckpointId checkpointId;
            internal CheckpointIntersectionBounds bounds;
            public float4x4 boundsLocalToWorldMatrix;
            [ReadOnly]
            public RacingLine racingLine;
            public float3 velocity;
            [WriteOnly]
            public NativeArray<CheckpointIntersectionRequestResult> result;
            public float maxDistanceToCheckpoint;

            public void Execute()
            {
                CheckpointIntersectionRequests.TryComputeCheckpointIntersectionState(boundsRacingLineRegistrationData, checkpointId, bounds, boundsLocalToWorldMatrix, racingLine, velocity, out CheckpointIntersectionRequestResult intersectionState, maxDistanceToCheckpoint);
                // The boolean return is dropped, so callers tell failure and too-far apart through
                // IsSuccess and IsTooFarToCheck in the stored result. The array needs at least one
                // element.
                result[0] = intersectionState;
            }
        }
        #endregion
    }
}

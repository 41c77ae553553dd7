using System;
using Unity.Entities;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Burst;
using Drasario.DOTS;
using Drasario.RacingLine.DOTS;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Collection of Job definitions and their schedulers for extrapolation.
    /// The schedule methods can be used for the jobsafe version of the extrapolation calculation.
    /// The respective jobs can also be used inside different jobs with other tasks.
    /// </summary>
    public static class AiExtrapolationJobs
    {
        /// <summary>
        /// Schedules a single-threaded job that writes the extrapolated parameters into
        /// outputParameters; the caller keeps ownership of the array and reads it only after
        /// completing the returned handle.
        /// </summary>
        public static JobHandle ScheduleExtrapolateMatrixJob(
            float extrapolationTimeStep, float extrapolationTime,
            MatrixExtrapolationParameters inputParameters, 
            NativeArray<MatrixExtrapolationParameters> outputParameters, 
            JobHandle dependencies = default)
        {
            var job = new ExtrapolateMatrixJob
            {
                extrapolationTimeStep = extrapolationTimeStep,
                extrapolationTime = extrapolationTime,
                inputParameters = inputParameters,
                outputParamaters = outputParameters
            };

            // The new handle replaces the incoming one so callers can chain further work after
            // this job.
            dependencies = job.Schedule(dependencies);
            return dependencies;
        }

        /// <summary>
        /// lastExtrapolationTime is the offset of the previous sample, so a caller walking several
        /// offsets passes the prior one here, starting at 0.
        /// </summary>
        public static JobHandle ScheduleComputeMatrixExtrapolationDataJob(
            float extrapolationTimeStep,
            float extrapolationTime, float lastExtrapolationTime,
            MatrixExtrapolationParameters inputParameters, 
            NativeArray<MatrixExtrapolationData> outputData, 
            JobHandle dependencies = default)
        {
            // outputData needs at least one element because the job writes only index 0.
            var job = new ComputeMatrixExtrapolationDataJob
            {
                extrapolationTimeStep = extrapolationTimeStep,
                extrapolationTime = extrapolationTime,
                lastExtrapolationTime = lastExtrapolationTime,
                inputParameters = inputParameters,
                outputData = outputData
            };

            dependencies = job.Schedule(dependencies);
            return dependencies;
        }
    }

    /// <summary>
    /// Wraps the helper so a single prediction can run off the main thread or inside other job
    /// code.
    /// </summary>
    [BurstCompile]
    public struct ComputeMatrixExtrapolationDataJob : IJob
    {
        public float extrapolationTime;
        public float extrapolationTimeStep;
        public float lastExtrapolationTime;

        public MatrixExtrapolationParameters inputParameters;
        public NativeArray<MatrixExtrapolationData> outputData;

        public void Execute()
        {
            // The job receives the starting state, so first advance it to the previous offset.
            if (lastExtrapolationTime > 0f)
            {
                AiExtrapolationHelper.ComputeMatrixExtrapolationData(
                    extrapolationTimeStep,
                    lastExtrapolationTime, 0f,
                    ref inputParameters, out _);
            }

            AiExtrapolationHelper.ComputeMatrixExtrapolationData(
                extrapolationTimeStep,
                extrapolationTime, lastExtrapolationTime,
                ref inputParameters, out var extrapolationData);

            // Only the first element is written; any further elements of the array are left
            // untouched.
            outputData[0] = extrapolationData;
        }
    }
}

/*
 * Wraps heatmap preparation calls in single-threaded jobs and provides static helpers that build
 * and schedule them. The helpers copy their arguments into a job struct, schedule it after the
 * given dependencies and return the new handle. Callers must complete that handle, or chain
 * further work on it, before reading the filled buffer or output array.
 */
using Drasario.DOTS;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;

namespace Drasario.Ai.DOTS
{
    [BurstCompile]
    public struct ComputeBaseAttractionMapFromPathJob : IJob
    {
        /// <summary>
        /// Filled in place by the shared helper, which receives it by reference.
        /// </summary>
        public DynamicBuffer<AttractionMapElement> mapToFill;
        public MapTrackData mapTrackData;
        public AttractionMapParameters attractionMapParameters;
        /// <summary>
        /// Extra width beyond the track, forwarded unchanged to the helper.
        /// </summary>
        public float additionalBorderWidth;
        public byte mapResolution;

        public void Execute()
        {
            // The whole computation happens in the shared static helper, so this job adds only
            // scheduling.
            HeatMapRequests.ComputeBaseAttractionMapFromPath(ref mapToFill, mapTrackData, mapResolution, in attractionMapParameters, additionalBorderWidth);
        }
    }

    public static class HeatMapRequestsJobs
    {
        /// <summary>
        /// The result appears in mapBaseDataOutput only once the returned handle has completed.
        /// </summary>
        public static JobHandle ScheduleComputeMapBaseDataJob(
            DynamicBuffer<PathNode> pathNodes,
            IndexedPathRegistrationData pathRegistrationData,
            byte mapResolution,
            NativeArray<MapBaseData> mapBaseDataOutput,
            float additionalBorderWidth = 0f,
            JobHandle dependencies = default)
        {
            dependencies = new ComputeMapBaseDataJob { pathNodes = pathNodes, mapBaseDataOutput = mapBaseDataOutput, mapResolution = mapResolution, pathRegistrationData = pathRegistrationData, additionalBorderWidth = additionalBorderWidth }.Schedule(dependencies);
            return dependencies;
        }

        /// <summary>
        /// The parameters are copied into the job struct at scheduling time. Later changes to the
        /// caller's copy do not affect the job.
        /// </summary>
        public static JobHandle ScheduleComputeBaseAttractionMapFromPathJob(
            DynamicBuffer<AttractionMapElement> mapToFill,
            MapTrackData mapTrackData,
            byte mapResolution,
            in AttractionMapParameters attractionMapParameters,
            float additionalBorderWidth = 0f,
            JobHandle dependencies = default)
        {
            dependencies = new ComputeBaseAttractionMapFromPathJob { mapToFill = mapToFill, mapTrackData = mapTrackData, attractionMapParameters = attractionMapParameters, additionalBorderWidth = additionalBorderWidth, mapResolution = mapResolution }.Schedule(dependencies);
            return dependencies;
        }
    }
}

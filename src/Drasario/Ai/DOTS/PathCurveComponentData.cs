/*
 * Dynamic buffer element wrappers that store PathCurve and PathDataPoint values in per-entity
 * buffers, with inline capacities from PathComponentsConstants before a buffer moves to heap
 * memory.
 */
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Ai.DOTS
{
    [InternalBufferCapacity(PathComponentsConstants.CURVES_START_CAPACITY)]
    public struct PathCurveData : IBufferElementData
    {
        public PathCurve curve;

        public PathCurveData(PathCurve curve)
        {
            this.curve = curve;
        }
    }

    [InternalBufferCapacity(PathComponentsConstants.DATA_POINTS_START_CAPACITY)]
    public struct PathDataPointData : IBufferElementData
    {
        public PathDataPoint dataPoint;

        public PathDataPointData(PathDataPoint dataPoint)
        {
            this.dataPoint = dataPoint;
        }
    }
}

/*
 * Immutable record of one data point placed on a path. It holds its own id, the curve it belongs
 * to and where it is registered along the path. It also carries its tag mask, position, normal,
 * curvature radius, lateral deviation and ratio to the next node.
 */
using Drasario.RacingLine.DOTS;
using Unity.Mathematics;

namespace Drasario.Ai.DOTS
{
    public readonly struct PathDataPoint
    {
        public readonly PathDataPointId id;
        public readonly PathCurveId curveId;
        public readonly PathRegistrationData pathRegistrationData;
        public readonly int tagsMask;
        public readonly float3 position;
        public readonly float3 normal;
        public readonly float curvatureRadius;
        public readonly float lateralDeviation;
        public readonly float ratioToNextNode;

        /// <summary>
        /// Takes the tag mask, position, normal and lateral deviation from the racing line point,
        /// while the curvature radius and ratio come from the caller; ratio is stored as
        /// ratioToNextNode.
        /// </summary>
        public PathDataPoint(PathDataPointId id, PathCurveId curveId, PathRegistrationData pathRegistrationData,
            float curvatureRadius, float ratio, RacingLineDataPoint racingLineDataPoint)
            : this(id, curveId, pathRegistrationData, racingLineDataPoint.tagMask, racingLineDataPoint.position,
                racingLineDataPoint.normal, curvatureRadius, racingLineDataPoint.lateralDeviation, ratio)
        {
        }

        public PathDataPoint(PathDataPointId id, PathCurveId curveId, PathRegistrationData pathRegistrationData,
            int tags, float3 position, float3 normal, float curvatureRadius, float lateralDeviation, float ratioToNextNode)
        {
            this.id = id;
            this.curveId = curveId;
            this.pathRegistrationData = pathRegistrationData;
            this.tagsMask = tags;
            this.curvatureRadius = curvatureRadius;
            this.position = position;
            this.normal = normal;
            this.lateralDeviation = lateralDeviation;
            this.ratioToNextNode = ratioToNextNode;
        }
    }
}

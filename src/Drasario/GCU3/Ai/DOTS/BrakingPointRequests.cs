/*
 * Derives vehicle-specific speeds from path geometry. Each braking data point gets a maximum curve
 * velocity from its tightest radius, and each cached curve gets start and end velocities. The
 * closest upcoming braking point is also recorded for a car's path position. Every velocity comes
 * from VelocityEstimationsHelpers.GetCarMaxCurveVelocity, using the same vehicle dynamics, motion
 * limits and physics delta time.
 */
using System.Runtime.CompilerServices;
using Drasario.Ai.DOTS;
using Drasario.RacingLine.DOTS;
using Drasario.Vehicle.DOTS;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.GCU3.Ai.DOTS
{
    using RacingLine = Drasario.RacingLine;
    /// <summary>
    /// Per-data-point braking target: the id links it back to its PathDataPointData, plus the
    /// radius used and the maximum velocity through it.
    /// </summary>
    public struct BrakingPointData
    {
        public PathDataPointId dataPointId;
        public float velocity;
        public float absBrakingCurvatureRadius;

        public BrakingPointData(PathDataPointId dataPointId, float velocity, float absBrakingCurvatureRadius)
        {
            this.dataPointId = dataPointId;
            this.velocity = velocity;
            this.absBrakingCurvatureRadius = absBrakingCurvatureRadius;
        }
    }
    
    public static class BrakingPointRequests
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static NativeList<BrakingPointData> UpdateBrakingPointVelocity(in DynamicBuffer<PathDataPointData> pathDataPointsData, 
            in RacingLine.DOTS.RacingLine racingLine, in DynamicBuffer<PathNode> pathNodes,
            in DynamicBuffer<RacingLinePathNodeData> racingLinePathNodeData, in NativeVehicleDynamicsInfos nativeVehicleDynamicsInfos,
            in AiMotion aiMotion, float physicsDeltaTime)
        {
            // Temp allocation: the caller receives a list whose memory Unity releases at the end
            // of the frame, so it must not be kept beyond that.
            NativeList<BrakingPointData> brakingPointsData = new(Allocator.Temp);
            
            int count = pathDataPointsData.Length;

            // Adds exactly one entry per data point, in buffer order, so index i matches
            // pathDataPointsData[i].
            for (int i = 0; i < count; i++)
            {
                var pathPointData = pathDataPointsData[i];
                var rawAbsBrakingCurvatureRadius = math.abs(pathPointData.dataPoint.curvatureRadius);
                var brakingPointData = new BrakingPointData(pathPointData.dataPoint.id, 0.0f, 0.0f);
                
                // Recomputes the radius from the path nodes at the data point's own registration,
                // as a second estimate alongside the stored radius.
                float physicCurvatureRadius = PathHelpers.ComputeCurvatureFromPathNodes(PathHelpers
                        .ComputeIndexedPathRegistration(pathPointData.dataPoint.pathRegistrationData, pathNodes), 
                    pathNodes, 1, 
                    out float currentPositionRatio, out float currentNodeIndex);

                float absPhysicsCurvatureRadius = math.abs(physicCurvatureRadius);
                // Keeps the tighter of the two radii. Example: a stored -80 becomes 80, and a
                // computed 60 replaces it, so the velocity is estimated for 60.
                if (absPhysicsCurvatureRadius < rawAbsBrakingCurvatureRadius)
                    rawAbsBrakingCurvatureRadius = absPhysicsCurvatureRadius;
                
                brakingPointData.absBrakingCurvatureRadius = rawAbsBrakingCurvatureRadius; 
                brakingPointData.velocity = VelocityEstimationsHelpers.GetCarMaxCurveVelocity(in nativeVehicleDynamicsInfos, in aiMotion.maxVelocityScale, 
                    in aiMotion.maxHorizontalSpeed, aiMotion.invMass, rawAbsBrakingCurvatureRadius, physicsDeltaTime);

                brakingPointsData.Add(brakingPointData);
            }

            return brakingPointsData;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void UpdateCurvesVelocity(ref DynamicBuffer<PathCurveData> pathCurveData,
            in NativeVehicleDynamicsInfos nativeVehicleDynamicsInfos, in AiMotion aiMotion, float physicsDeltaTime)
        {
            
            
            int count = pathCurveData.Length;

            for (int i = 0; i < count; i++)
            {
                // The buffer indexer returns a copy, so the curve is edited locally and written
                // back at the end of the iteration.
                var cachedCurve = pathCurveData[i];
                
                var pathCurveVelocityData = cachedCurve.curve.curveBakedData.pathCurveVelocityData;
                var pathCurveCurvatureData = cachedCurve.curve.curveRawData.pathCurveCurvatureRadiusData;

                var startingVelocity = VelocityEstimationsHelpers.GetCarMaxCurveVelocity(in nativeVehicleDynamicsInfos, in aiMotion.maxVelocityScale, in aiMotion.maxHorizontalSpeed,
                                                                                         aiMotion.invMass, math.abs(pathCurveCurvatureData.curveStartCurvatureRadius), 
                                                                                         physicsDeltaTime) ;
                
                // Start and end velocities are computed independently from the absolute start and
                // end radii, so the sign of each radius is ignored.
                var endVelocity = VelocityEstimationsHelpers.GetCarMaxCurveVelocity(in nativeVehicleDynamicsInfos, in aiMotion.maxVelocityScale, in aiMotion.maxHorizontalSpeed,
                    aiMotion.invMass, math.abs(pathCurveCurvatureData.curveEndCurvatureRadius),
                    physicsDeltaTime);
                                                                    
                                                                    
                pathCurveVelocityData.curveStartVelocity = startingVelocity;
                pathCurveVelocityData.curveEndVelocity = endVelocity;

                cachedCurve.curve.curveBakedData.pathCurveVelocityData = pathCurveVelocityData;
                // Without this write-back, the new velocities would be lost with the local copy.
                pathCurveData[i] = cachedCurve;
            }
        }

        /// <summary>
        /// Sets nextBrakingPointId and hasFoundNextBrakingPoint from the first data point only and
        /// resets remainingBrakingPointsInCurve; an empty buffer leaves NO_ID and false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void FindClosestBrakingPoint(ref Drasario.Ai.DOTS.ClosestZoneData closestZoneData, in DynamicBuffer<PathDataPointData> pathDataPointData, in IndexedPathRegistrationData pathRegistrationData)
        {
            bool hasfoundValidPathRegistration = false;
            bool hasFoundNextBrakingPoint = false;
            PathDataPointId nextBrakingPointId = PathDataPointId.NO_ID;
            
            // Braking point = dataPoint
            var pathDataPointDataLength = pathDataPointData.Length;
            if (pathDataPointDataLength > 0)
            {
                var dataPoint = pathDataPointData[0];
                var brakingPointRegistration = dataPoint.dataPoint.pathRegistrationData;

                if (brakingPointRegistration != PathRegistrationData.NULL)
                {
                    hasfoundValidPathRegistration = true;

                    // A valid first point counts as next only when IsPathRegistrationLocatedAfter
                    // holds for it against the car's registration.
                    if (PathHelpers.IsPathRegistrationLocatedAfter(in brakingPointRegistration,
                            in pathRegistrationData.pathRegistrationData))
                    {
                        hasFoundNextBrakingPoint = true;
                        nextBrakingPointId = dataPoint.dataPoint.id;
                    }
                }

                // A first point with a NULL registration cannot be placed on the path, so it is
                // taken as the next braking point unconditionally.
                if (!hasfoundValidPathRegistration)
                {
                    nextBrakingPointId = pathDataPointData[0].dataPoint.id;
                    hasFoundNextBrakingPoint = true;
                }
            }

            closestZoneData.nextBrakingPointId = nextBrakingPointId;
            
            closestZoneData.hasFoundNextBrakingPoint = hasFoundNextBrakingPoint;
            closestZoneData.remainingBrakingPointsInCurve = 0;
        }
    }
}

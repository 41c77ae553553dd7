/*
 * Estimates how far before a braking point a car must start braking. It walks backward along the
 * path nodes in fixed steps and rebuilds, at each step, the speed the car could have had there.
 * TryComputeCarBrakingDistanceFromPath reads its inputs from a
 * BrakingDistanceComputationParameters value and reports through a
 * BrakingDistanceComputationResult. During the walk, a tighter curve found behind the current
 * braking point replaces it and restarts the distance count. The two lookup helpers find a braking
 * point's index, or a path data point, by id with linear scans.
 */
using Drasario.Common;
using System.Runtime.CompilerServices;
using Drasario.Ai.DOTS;
using Drasario.DOTS;
using Drasario.Vehicle;
using Drasario.Vehicle.DOTS;
using Unity.Assertions;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.GCU3.Ai.DOTS
{
    /// <summary>
    /// Inputs for one braking-distance search: the braking point is where the backward walk starts,
    /// and the braker's velocity and registration decide where it stops.
    /// </summary>
    internal readonly struct BrakingDistanceComputationParameters
    {
        public readonly IndexedPathRegistrationData brakingPointRegistration;
        public readonly IndexedPathRegistrationData brakerRegistration;
        public readonly float brakingPointVelocity;
        public readonly float brakingAbsCurvatureRadius;
        public readonly float brakerVelocity;
        /// <summary>
        /// Path length of each backward step, 5 by default; the returned distance is a sum of these
        /// steps counted since the last braking-point change.
        /// </summary>
        public readonly float distanceStep;
        /// <summary>
        /// Scales the starting radius and every radius sampled on the walk; because both sides of
        /// the tightening test are scaled alike, it only changes the radius passed to the velocity,
        /// pedal and steering estimates.
        /// </summary>
        public readonly float brakingPointCurvatureRadiusModifier;
        public readonly float steeringPosition;
        
        public BrakingDistanceComputationParameters(IndexedPathRegistrationData brakingPointRegistration, IndexedPathRegistrationData brakerRegistration, 
            float brakingPointVelocity, float brakingAbsCurvatureRadius, float brakerVelocity, float steeringPosition, float brakingPointCurvatureRadiusModifier = 1.0f, float distanceStep = 5.0f)
        {
            this.brakingPointRegistration = brakingPointRegistration;
            this.brakerRegistration = brakerRegistration;
            this.brakingPointVelocity = brakingPointVelocity;
            this.brakingAbsCurvatureRadius = brakingAbsCurvatureRadius;
            this.brakerVelocity = brakerVelocity;
            this.brakingPointCurvatureRadiusModifier = brakingPointCurvatureRadiusModifier;
            this.distanceStep = distanceStep;
            this.steeringPosition = steeringPosition;
        }
    }

    /// <summary>
    /// Outcome of a braking-distance search: the distance back from the chosen braking point, that
    /// point's velocity and registration, and whether the braker was reached.
    /// </summary>
    internal readonly struct BrakingDistanceComputationResult
    {
        public readonly float brakingDistance;
        public readonly float minVelocity;
        public readonly IndexedPathRegistrationData minVelocityRegistration;
        public readonly bool isInBrakingZone;

        /// <summary>
        /// Sentinel with float.MinValue distance and velocity, distinct from the failure result of
        /// the one-argument constructor, which uses float.MaxValue distance.
        /// </summary>
        public static readonly BrakingDistanceComputationResult NULL = new BrakingDistanceComputationResult(float.MinValue, float.MinValue, IndexedPathRegistrationData.NULL, false); 

        public BrakingDistanceComputationResult(float brakingDistance, float minVelocity, IndexedPathRegistrationData minVelocityRegistration, bool isInBrakingZone)
        {
            this.brakingDistance = brakingDistance;
            this.minVelocity = minVelocity;
            this.minVelocityRegistration = minVelocityRegistration;
            this.isInBrakingZone = isInBrakingZone;
        }

        /// <summary>
        /// Failure result built on every early return: keeps the caller's braking-point velocity,
        /// sets distance to float.MaxValue and carries no registration.
        /// </summary>
        public BrakingDistanceComputationResult(float minVelocity)
        {
            this.brakingDistance = float.MaxValue;
            this.minVelocity = minVelocity;
            this.minVelocityRegistration = IndexedPathRegistrationData.NULL;
            this.isInBrakingZone = false;
        }
    }

    public static class BrakingHelpers
    {
        /// <summary>
        /// Returns false, with the one-argument failure result, when the start point is NULL or
        /// when path traversal, curvature sampling or deceleration estimation fails at any step;
        /// otherwise returns true with the accumulated distance.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool TryComputeCarBrakingDistanceFromPath(DynamicBuffer<PathNode> pathNodes, in BrakingDistanceComputationParameters brakingDistanceComputationParameters,
            in NativeVehicleDynamicsInfos nativeDynamicsInfos, in NativeVehicleDynamics nativeDynamics, in AiMotion aiMotion, float physicsDeltaTime, 
            ref NativeMotionData brakingMotionData, in SteeringTargetSettingsBlob steeringTargetSettingsBlob, ref AnimationCurve steeringTargetCoefFromCurvatureRadiusCurve, 
            in SteeringTargetData steeringTargetData,
            out BrakingDistanceComputationResult brakingDistanceComputationResult)
        {
            IndexedPathRegistrationData brakingPointRegistration = brakingDistanceComputationParameters.brakingPointRegistration;
            
            if(brakingPointRegistration.pathRegistrationData == PathRegistrationData.NULL)
            {
                brakingDistanceComputationResult = new BrakingDistanceComputationResult(brakingDistanceComputationParameters.brakingPointVelocity);
                return false;
            }
            
            float minVelocity = brakingDistanceComputationParameters.brakingPointVelocity;
            // Current tightest radius; later samples are compared against it to detect a tighter
            // curve behind the start point.
            float minAbsCurvatureRadius = brakingDistanceComputationParameters.brakingAbsCurvatureRadius * brakingDistanceComputationParameters.brakingPointCurvatureRadiusModifier;

            IndexedPathRegistrationData lastIndexedPathRegistration = brakingPointRegistration;
            float velocity = minVelocity;
            float distanceStep = brakingDistanceComputationParameters.distanceStep;
            float totalDistance = 0.0f;
            bool isInBrakingZone = false;
            bool continueToSearch = false;

            SteeringControl steeringControl = nativeDynamics.SteeringControl;
            
            IndexedPathRegistrationData neighbourIndexedPathRegistration;

            // Exits only when the braker is found in the braking zone or when the rebuilt velocity
            // exceeds the braker's velocity; every failure returns from inside the loop.
            while(!isInBrakingZone && !continueToSearch)
            {
                // A negative distance steps toward the path start, and with clampToPathEnds false
                // a failed traversal ends the search as a failure.
                if (!PathTraversalRequests.TryTraversePath(lastIndexedPathRegistration, -distanceStep, pathNodes,
                    out neighbourIndexedPathRegistration, clampToPathEnds: false))
                {
                    brakingDistanceComputationResult = new BrakingDistanceComputationResult(brakingDistanceComputationParameters.brakingPointVelocity);
                    return false;
                }

                lastIndexedPathRegistration = neighbourIndexedPathRegistration;
                totalDistance += distanceStep;
                
                // The sampled value is used as a radius here: its absolute value, scaled by the
                // modifier, feeds every later estimate.
                if(!PathHelpers.TryComputeAheadCurvatureFromPathNodes(in neighbourIndexedPathRegistration, pathNodes, in steeringTargetData, out float curvature, out float _))
                {
                    brakingDistanceComputationResult = new BrakingDistanceComputationResult(brakingDistanceComputationParameters.brakingPointVelocity);
                    return false;
                }
                
                float absNeighbourCurvatureRadius = math.abs(curvature) * brakingDistanceComputationParameters.brakingPointCurvatureRadiusModifier;

                // We are on a new braking point, miss or new data
                if(Utils.Utils.DivideAndGetAbs(absNeighbourCurvatureRadius, minAbsCurvatureRadius) < 0.98f)
                {
                    float neighbourVelocity = VelocityEstimationsHelpers.GetCarMaxCurveVelocity(in nativeDynamicsInfos,
                         in aiMotion.maxVelocityScale, in aiMotion.maxHorizontalSpeed, aiMotion.invMass, absNeighbourCurvatureRadius, physicsDeltaTime);

                    minAbsCurvatureRadius = absNeighbourCurvatureRadius;
                    minVelocity = neighbourVelocity;

                    brakingPointRegistration = neighbourIndexedPathRegistration;
                    
                    lastIndexedPathRegistration = brakingPointRegistration;
                    velocity = minVelocity;
                    // Distance and velocity restart from the new, slower point, so the result
                    // measures from the tightest curve found.
                    totalDistance = 0.0f;
                    continue;
                }

                // The pedal limit and the steering needed to hold this radius at the current
                // velocity both feed the deceleration estimate below.
                float maxBrakingPedalPosition = PathFollowingRequests.GetMaxBrakingPedalPositionFromAbsCurvatureRadius(absNeighbourCurvatureRadius);

                float steeringTargetDistance = SteeringComputationHelpers.ComputeSteeringTargetDistance(in steeringTargetSettingsBlob,
                        curvature, velocity, ref steeringTargetCoefFromCurvatureRadiusCurve);

                float absAngle = MathUtils.ComputeAbsAngleFromCurvatureRadius(absNeighbourCurvatureRadius, steeringTargetDistance);
        
                float neededSteeringPosition = steeringControl.GetPositionFromAngle(absAngle, velocity * Common.Constants.MpsToKmph);


                if (!MotionDataAnalysisHelpers.TryEstimateBrakingDeceleration(velocity, neededSteeringPosition, ref brakingMotionData, 
                        out float brakingCoef, out float brakingCst))
                {
                    brakingDistanceComputationResult = new BrakingDistanceComputationResult(brakingDistanceComputationParameters.brakingPointVelocity);
                    return false;
                }
				
                // A zero velocity gives a float.MaxValue time step and a zero decrease coefficient
                // instead of a division by zero.
                float timeStep = math.select(distanceStep / velocity, float.MaxValue, velocity == 0.0f);
                float velocityEvolution = ((brakingCoef * maxBrakingPedalPosition) + brakingCst) * timeStep;
                float decreaseCoef = math.select(-velocityEvolution / velocity, 0.0f, velocity == 0.0f);

                // Clamped because in the data we gather with relative physics delta time, the difference is not clear enough in the curve
                // But we clamp it to very low acceleration because the physics delta time allows more precision in the performance estimation
                velocity -= velocityEvolution * math.clamp(1.0f - 7.0f * decreaseCoef, 0.7f, 1.0f);

                // While the rebuilt velocity is still at or below the braker's, the walk continues
                // until the braker's registration relates to the current step as
                // IsPathRegistrationLocatedAfter requires.
                if(velocity <= brakingDistanceComputationParameters.brakerVelocity)
                {
                    isInBrakingZone = PathHelpers.IsPathRegistrationLocatedAfter(
                        in brakingDistanceComputationParameters.brakerRegistration.pathRegistrationData, in neighbourIndexedPathRegistration.pathRegistrationData);
                }
                else
                {
                    continueToSearch = true;
                }
            }
            
            // Reports the last braking point chosen, which may lie behind the one passed in.
            brakingDistanceComputationResult = new BrakingDistanceComputationResult(totalDistance, minVelocity, brakingPointRegistration, isInBrakingZone);
            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static int GetPathBrakingPointIndex(PathDataPointId pathBrakingPointId, NativeList<BrakingPointData> brakingPointsData)
        {
            int length = brakingPointsData.Length;
            
            for (int i = 0; i < length; i++)
            {
                if (brakingPointsData[i].dataPointId == pathBrakingPointId)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Linear scan that returns the first matching data point; on a miss the output is default
        /// and the result false.
        /// </summary>
        internal static bool TryGetPathDataPointById(in PathDataPointId pathDataPointId, in DynamicBuffer<PathDataPointData> pathDataPointsData, out PathDataPoint pathDataPoint)
        {
            int count = pathDataPointsData.Length;

            for (int i = 0; i < count; i++)
            {
                if (pathDataPointsData[i].dataPoint.id == pathDataPointId)
                {
                    pathDataPoint = pathDataPointsData[i].dataPoint; 
                    return true;
                }
            }

            pathDataPoint = default;
            return false;
        }
    }
}

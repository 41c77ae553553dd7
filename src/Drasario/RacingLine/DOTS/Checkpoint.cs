/*
 * Decides where a body's box sits relative to a checkpoint plane on the racing line, and sets up
 * the ECS components and jobs that track checkpoint crossings.
 * TryComputeCheckpointIntersectionState first rejects unregistered bounds, unknown checkpoints and
 * checkpoints farther along the line than a limit. ComputeCheckpointIntersection then moves four
 * local points of the bounds into world space and measures their signed distances to the plane. It
 * turns the closest distance into Behind, Intersection or Ahead, and adds a travel direction and a
 * time estimate. CheckpointsHelper builds those four points from a box and records component
 * additions through entity command buffers in Burst jobs. It registers each job handle with the
 * command buffer system so that playback waits for the job.
 */
using Drasario.Common;
using Drasario.RacingLine.DOTS.Mathematics;
using System;
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Physics;
using Plane = Drasario.RacingLine.DOTS.Mathematics.Plane;

namespace Drasario.RacingLine.DOTS
{
    using static math;

    /// <summary>
    /// Useful struct to display checkpoint debug in Runtime.Analysis
    /// </summary>
    internal struct CheckpointIntersectionBounds
    {
        public float3 LocalFrontCenter;
        public float3 LocalRightCenter;
        public float3 LocalLeftCenter;
        public float3 LocalRearCenter;

        /// <summary>
        /// Full constructor
        /// </summary>
        public CheckpointIntersectionBounds(float3 localFrontCenter, float3 localRightCenter, float3 localLeftCenter, float3 localRearCenter, float radius)
        {
            LocalFrontCenter = localFrontCenter;
            LocalRightCenter = localRightCenter;
            LocalLeftCenter = localLeftCenter;
            LocalRearCenter = localRearCenter;
        }

        /// <summary>
        /// All four points sit at the local origin, so every plane distance is the same value and
        /// the bounds act as a single point.
        /// </summary>
        public static readonly CheckpointIntersectionBounds NULL = new CheckpointIntersectionBounds()
        {
            LocalFrontCenter = Unity.Mathematics.float3.zero,
            LocalRightCenter = Unity.Mathematics.float3.zero,
            LocalLeftCenter = Unity.Mathematics.float3.zero,
            LocalRearCenter = Unity.Mathematics.float3.zero
        };
    }

    // used for external query
    public readonly struct DistanceToCheckpointRequestResult
    {
        /// <summary>
        /// Zero when the four points straddle the plane, otherwise the distance of the point
        /// nearest to it. GetIntersectionState reads a positive value as Behind and a negative one
        /// as Ahead.
        /// </summary>
        public readonly float boundsSignedDistanceToCheckpoint;
        /// <summary>
        /// The largest or smallest of the four distances, chosen by whether the rear-to-front axis
        /// points along the plane normal. Only this value feeds the time estimate.
        /// </summary>
        public readonly float frontSignedDistance;
        [Obsolete("This value not updated anymore. Please do not use it.")]
        public readonly float trackToCheckpointOrientationSign;

        public DistanceToCheckpointRequestResult(float boundsSignedDistanceToCheckpoint, float frontSignedDistance, float trackToCheckpointOrientationSign)
        {
            this.boundsSignedDistanceToCheckpoint = boundsSignedDistanceToCheckpoint;
            this.frontSignedDistance = frontSignedDistance;
            this.trackToCheckpointOrientationSign = trackToCheckpointOrientationSign;
        }

        /// <summary>
        /// MaxValue distances mean nothing was measured. Both the too-far result and the failure
        /// results carry this value.
        /// </summary>
        public static readonly DistanceToCheckpointRequestResult NULL = new DistanceToCheckpointRequestResult(float.MaxValue, float.MaxValue, 0);
    }

    // used for external query
    public readonly struct CheckpointIntersectionRequestResult
    {
        public readonly bool IsSuccess;
        public readonly CheckpointIntersectionState IntersectionState;
        public readonly CheckpointIntersectionDirection IntersectionDirection;
        public readonly DistanceToCheckpointRequestResult DistanceToCheckpointRequestResult;
        /// <summary>
        /// In seconds, and only nonzero when the state is Intersection;
        /// ComputeCheckpointIntersection derives it.
        /// </summary>
        public readonly float EstimatedTimeSinceIntersection;
        [Obsolete("This value not updated anymore. Please do not use it.")]
        public readonly CheckpointId CheckpointId;
        /// <summary>
        /// True only through the single-argument constructor, which
        /// TryComputeCheckpointIntersectionState uses when the checkpoint lies beyond
        /// maxDistanceToCheckpoint.
        /// </summary>
        public readonly bool IsTooFarToCheck;

        public CheckpointIntersectionRequestResult(bool isSuccess, CheckpointIntersectionState intersectionState, CheckpointIntersectionDirection checkpointIntersectionDirection,
            DistanceToCheckpointRequestResult distanceToCheckpointRequestResult, CheckpointId checkpointId, float estimatedTimeSinceIntersection)
        {
            IsSuccess = isSuccess;
            IntersectionState = intersectionState;
            IntersectionDirection = checkpointIntersectionDirection;
            DistanceToCheckpointRequestResult = distanceToCheckpointRequestResult;
            EstimatedTimeSinceIntersection = estimatedTimeSinceIntersection;
            CheckpointId = checkpointId;
            IsTooFarToCheck = false;
        }

        /// <summary>
        /// IsSuccess is always false here. Passing true tells callers the query was skipped for
        /// distance rather than failing on a lookup.
        /// </summary>
        public CheckpointIntersectionRequestResult(bool isTooFarToCheck)
        {
            IsSuccess = false;
            IntersectionState = CheckpointIntersectionState.Undefined;
            IntersectionDirection = CheckpointIntersectionDirection.Undefined;
            DistanceToCheckpointRequestResult = DistanceToCheckpointRequestResult.NULL;
            EstimatedTimeSinceIntersection = 0;
            CheckpointId = CheckpointId.NULL_ID;
            IsTooFarToCheck = isTooFarToCheck;
        }

        /// <summary>
        /// Returned when the registration data is NULL or the checkpoint index or plane lookup
        /// fails; IsTooFarToCheck stays false in that case.
        /// </summary>
        public static readonly CheckpointIntersectionRequestResult NULL = new CheckpointIntersectionRequestResult(false, CheckpointIntersectionState.Undefined,
            CheckpointIntersectionDirection.Undefined, DistanceToCheckpointRequestResult.NULL, CheckpointId.NULL_ID, 0.0f);
    }

    /// <summary>
    /// Checkpoint intersection requests (quering if an object is behind a checkpoint, ahead of it or intersecting it, given a speed vector)
    /// </summary>
    public static class CheckpointIntersectionRequests
    {
        /// <summary>
        /// Compute intersection between checkpoint and bounds. State returned is either Behind, Intersecting or Ahead
        /// </summary>
        /// <param name="boundsRacingLineRegistrationData">Registration data of the bounds</param>
        /// <param name="checkpointId">Checkpoint id to query the intersection on</param>
        /// <param name="bounds">Checkpoint intersection bounds</param>
        /// <param name="boundsLocalToWorldMatrix">Ltw matrix of the intersection bounds</param>
        /// <param name="velocity">Velocity of the object you want to check intersection with checkpoint </param>
        /// <param name="result"/>
        /// <param name="maxDistanceToCheckpoint">Distance up to which query will be done. If too far away, query will not be fully computed</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool TryComputeCheckpointIntersectionState(RacingLineRegistrationData boundsRacingLineRegistrationData, CheckpointId checkpointId,
            CheckpointIntersectionBounds bounds, float4x4 boundsLocalToWorldMatrix,
            RacingLine racingLine, float3 velocity, out CheckpointIntersectionRequestResult result, float maxDistanceToCheckpoint)
        {
            // Bounds not registered on the racing line have no position along it, so neither the
            // distance check nor the plane test can run.
            if (boundsRacingLineRegistrationData == RacingLineRegistrationData.NULL)
            {
                result = CheckpointIntersectionRequestResult.NULL;
                return false;
            }

            // The id is turned into an index first, because the registration data and plane
            // lookups below work by index.
            int checkpointIndex = racingLine.GetCheckpointIndexFromId(checkpointId);
            if (!racingLine.TryGetCheckpointRegistrationData(checkpointIndex, out var checkpointRegistrationData))
            {
                result = CheckpointIntersectionRequestResult.NULL;
                return false;
            }

            // This is the normalized gap between the bounds' link and the checkpoint's link,
            // scaled by the main route length to approximate a distance. For example, 0.02 × 3000
            // = 60 exceeds the default limit of 50, so the call returns a too-far result without
            // doing any plane math.
            float minAbsNormalizedDistanceBetweenLinks = RacingLineDistancesRequests.GetMinAbsNormalizedDistanceBetweenLinks(boundsRacingLineRegistrationData, checkpointRegistrationData, racingLine);
            
            float maxDistanceToBoundsLinkStart = minAbsNormalizedDistanceBetweenLinks * racingLine.GetMainRouteLength();
            if (maxDistanceToBoundsLinkStart > maxDistanceToCheckpoint)
            {
                result = new CheckpointIntersectionRequestResult(true);
                return false;
            }

            // A checkpoint can have registration data and still lack a plane; that case fails like
            // a missing checkpoint, not like a too-far one.
            if (!racingLine.TryGetCheckpointPlane(checkpointIndex, out var checkpointPlane))
            {
                result = CheckpointIntersectionRequestResult.NULL;
                return false;
            }

            // The normal of the from-gate of the checkpoint's link stands for the road's forward
            // direction. It is used only to orient the travel direction.
            var roadDirection = racingLine.GetGateNormal(racingLine.GetGateLinkGatesIds(checkpointRegistrationData.linkId).fromGateId);
            result = ComputeCheckpointIntersection(roadDirection, checkpointPlane, bounds, boundsLocalToWorldMatrix, velocity);
            // Returns true whenever the plane test ran, whatever state it found.
            return true;
        }

        /// <summary>
        /// Compute intersection between checkpoint and bounds. State returned is either Behind, Intersecting or Ahead
        /// </summary>
        internal static CheckpointIntersectionRequestResult ComputeCheckpointIntersection(float3 roadDirection, Plane checkpointPlane,
            CheckpointIntersectionBounds bounds, float4x4 boundsLocalToWorldMatrix, float3 velocity)
        {
            // The direction depends only on velocity and the plane, not on where the bounds are.
            var checkpointIntersectionDirection = ComputeIntersectionDirection(velocity, checkpointPlane, roadDirection);

            // Positive when the world-space vector from the rear point to the front point points
            // along the plane normal. This decides which extreme distance stands for the front.
            var isFacingCheckpointNormalSign = dot(checkpointPlane.Normal, math.mul(boundsLocalToWorldMatrix, new float4(bounds.LocalFrontCenter, 1.0f)).xyz
                                                                - math.mul(boundsLocalToWorldMatrix, new float4(bounds.LocalRearCenter, 1.0f)).xyz) > 0;

            var distanceToCheckpointRequestResult = GetDistancesToCheckpoint(checkpointPlane, bounds, boundsLocalToWorldMatrix, isFacingCheckpointNormalSign);
            // For example, distances of front 2, right 1, left 1 and rear -1 give a min of -1 and
            // a max of 2, so the signed distance is 0 and the state is Intersection. Distances all
            // between 1 and 3 give 1 and Behind, and all between -3 and -1 give -1 and Ahead.
            var intersectionState = GetIntersectionState(distanceToCheckpointRequestResult.boundsSignedDistanceToCheckpoint);

            float estimatedTimeSinceIntersection = 0;
            if (intersectionState == CheckpointIntersectionState.Intersection)
            {
                // time since closest intersection = distance / speed of bounds along normal
                var speedAlongNormal = dot(velocity, checkpointPlane.Normal);
                // The check guards against zero speed. A negative speed along the normal gives a
                // negative quotient, which max clamps to 0. For example, a front distance of 1.5
                // and a speed of 3 along the normal give 0.5.
                estimatedTimeSinceIntersection = speedAlongNormal != 0 ? max(abs(distanceToCheckpointRequestResult.frontSignedDistance) / speedAlongNormal, 0) : 0;
            }
            // The checkpoint id is left as NULL_ID and success is always true here, because lookup
            // failures are handled by the caller.
            return new CheckpointIntersectionRequestResult(true, intersectionState, checkpointIntersectionDirection, distanceToCheckpointRequestResult, CheckpointId.NULL_ID, estimatedTimeSinceIntersection);
        }

        /// <summary>
        /// Projects the velocity onto the plane normal and flips it when the normal points against
        /// the road, so Forward means moving with the road. Zero speed along the normal counts as
        /// Forward.
        /// </summary>
        internal static CheckpointIntersectionDirection ComputeIntersectionDirection(float3 velocity, Plane checkpointPlane, float3 roadDirection)
        {
            float velocityAlongNormal = dot(velocity, checkpointPlane.Normal);

            // consider checkpointPlane and roadDirection are expressed in the same reference (local of track)
            // if the normal is in opposite direction to the RoadDirection, then the orientation sign is -1
            if ((int)sign(dot(checkpointPlane.Normal, roadDirection)) == -1.0f)
            {
                velocityAlongNormal = -velocityAlongNormal;
            }

            return velocityAlongNormal >= 0.0f ? CheckpointIntersectionDirection.Forward : CheckpointIntersectionDirection.Backward;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static DistanceToCheckpointRequestResult GetDistancesToCheckpoint(Plane checkpointPlane, CheckpointIntersectionBounds bounds, float4x4 boundsLocalToWorldMatrix,
            bool isFacingCheckpointNormal)
        {
            // x is the smallest and y the largest of the four signed plane distances.
            var minAndMaxDistancesToCheckpointVectorCompononent = GetMinAndMaxDistancesToCheckpoint(checkpointPlane, bounds, boundsLocalToWorldMatrix);

            float signedMinDistance = minAndMaxDistancesToCheckpointVectorCompononent.x;
            float maxWrappingDistance = minAndMaxDistancesToCheckpointVectorCompononent.y;

            // minDistance rules:
            // - 0 if bounds are intersecting checkpoint plane (proximity with the plane matters - this distance is a min - not width of the bounds)
            // - distance if bounds are not intersecting checkpoint plane

            float boundsSignedDistanceToCheckpoint;
            // Differing signs mean points lie on both sides of the plane. A point exactly on the
            // plane while the others are on one side also counts, since sign(0) is 0.
            if (sign(signedMinDistance) != sign(maxWrappingDistance))
            {
                boundsSignedDistanceToCheckpoint = 0;
            }
            else
            {
                // for sign detection reasons, prefer a negative value to a positive value
                boundsSignedDistanceToCheckpoint = sign(signedMinDistance) < 0 ? maxWrappingDistance : signedMinDistance;
            }

            // distance to the checkpoint of the front center based on its orientation
            // orientation is computed based on the direction from bounds rear to bounds front center and checkpoint normal
            float frontCenterSignedDistance = isFacingCheckpointNormal ? maxWrappingDistance : signedMinDistance;

            // The orientation sign is no longer computed and is always 0.
            return new DistanceToCheckpointRequestResult(boundsSignedDistanceToCheckpoint, frontCenterSignedDistance, 0);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static float2 GetMinAndMaxDistancesToCheckpoint(Plane checkpointPlane, CheckpointIntersectionBounds bounds, float4x4 boundsLocalToWorldMatrix)
        {
            // Each local point becomes a homogeneous point with w = 1, so the matrix's translation
            // applies before the plane distance is taken.
            float distanceFrontPoint = checkpointPlane.GetDistanceToPoint(math.mul(boundsLocalToWorldMatrix, new float4(bounds.LocalFrontCenter, 1.0f)).xyz);
            float distanceRightPoint = checkpointPlane.GetDistanceToPoint(math.mul(boundsLocalToWorldMatrix, new float4(bounds.LocalRightCenter, 1.0f)).xyz);
            float distanceLeftPoint = checkpointPlane.GetDistanceToPoint(math.mul(boundsLocalToWorldMatrix, new float4(bounds.LocalLeftCenter, 1.0f)).xyz);
            float distanceRearPoint = checkpointPlane.GetDistanceToPoint(math.mul(boundsLocalToWorldMatrix, new float4(bounds.LocalRearCenter, 1.0f)).xyz);

            // Only the extremes are kept, so which of the four points produced them is lost.
            float minDistance = math.cmin(new float4(distanceFrontPoint, distanceRightPoint, distanceLeftPoint, distanceRearPoint));
            float maxDistance = math.cmax(new float4(distanceFrontPoint, distanceRightPoint, distanceLeftPoint, distanceRearPoint));
            return new float2(minDistance, maxDistance);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static CheckpointIntersectionState GetIntersectionState(float signedMinDistanceToCheckpoint)
        {
            // Exactly 0 is caught first. The sign is used only to separate Behind from everything
            // else, so any value that is not zero and not of sign +1 falls through to Ahead.
            float minDistanceToCheckpointSign = math.sign(signedMinDistanceToCheckpoint);

            // if the min distance between object bounds and checkpoint plane == 0, that means object is intersection checkpoint plane
            if (signedMinDistanceToCheckpoint == 0)
            {
                return CheckpointIntersectionState.Intersection;
            }
            // if the distance to checkpoint is positive, it means the object is behind checkpoint as minDistance is der min distance between the 2 and signed based on intersection orientation (2 first choices intersection / behind)
            else if (minDistanceToCheckpointSign == 1.0f)
            {
                return CheckpointIntersectionState.Behind;
            }

            // if not behind nor intersection, it's ahead !
            return CheckpointIntersectionState.Ahead;
        }
    }

    /// <summary>
    /// Static helpers that queue checkpoint components through entity command buffers; nothing is
    /// written to the entity until the buffer plays back.
    /// </summary>
    public static class CheckpointsHelper
    {
        #region interface

        /// <summary>
        /// method about checkpoint or Track Boundary
        /// Check if lap is Finished based on previous and latest crossed checkpoint
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsLapFinished(CheckpointId previousCrossedCheckpointId, CheckpointId crossedCheckpointId, RacingLine racingLine)
        {
            // A lap ends on reaching the start checkpoint, coming either straight from
            // BEFORE_START_ID or from the checkpoint whose next is the start. Crossing the start
            // from any other checkpoint does not count.
            return racingLine.IsStartCheckpoint(crossedCheckpointId) && (previousCrossedCheckpointId == CheckpointId.BEFORE_START_ID || racingLine.IsNextCheckpoint(previousCrossedCheckpointId, crossedCheckpointId));
        }

        #endregion

        #region EntityCommandBuffer

        /// <summary>
        /// Adds a default InitialCrossedCheckpoint, the bounds, and a CrossedCheckpoint holding
        /// only the last and target ids. Its state and direction fields keep their default values.
        /// </summary>
        internal static EntityCommandBuffer AddCheckpointsIntersectionComponents(Entity entity, EntityCommandBuffer entityCommandBuffer, CheckpointCreationData data)
        {
            entityCommandBuffer.AddComponent<InitialCrossedCheckpoint>(entity);
            entityCommandBuffer.AddComponent(entity, new CheckpointIntersectionBoundsContainer { bounds = data.bounds });
            entityCommandBuffer.AddComponent(entity, new CrossedCheckpoint { LastCheckpointId = data.lastCheckpointId, TargetCheckpointId = data.targetCheckpointId });

            return entityCommandBuffer;
        }

        /// <summary>
        /// SetComponent only succeeds at playback if InitialCrossedCheckpoint is already on the
        /// entity, as AddCheckpointsIntersectionComponents adds it. The InitializeCheckpointsData
        /// tag is queued first.
        /// </summary>
        public static EntityCommandBuffer PrepareCheckpointInitializationComponents(Entity entity, EntityCommandBuffer entityCommandBuffer, CheckpointId initialCheckpointId)
        {
            entityCommandBuffer.AddComponent<InitializeCheckpointsData>(entity);
            entityCommandBuffer.SetComponent(entity, new InitialCrossedCheckpoint { id = initialCheckpointId });

            return entityCommandBuffer;
        }

        /// <summary>
        /// Adds only the tag, so the id already stored in InitialCrossedCheckpoint is left
        /// unchanged.
        /// </summary>
        internal static EntityCommandBuffer PrepareCheckpointsReinitializationComponents(Entity entity, EntityCommandBuffer entityCommandBuffer)
        {
            entityCommandBuffer.AddComponent<InitializeCheckpointsData>(entity);

            return entityCommandBuffer;
        }

        #endregion

        #region Jobs schedule

        /// <summary>
        /// to call from main thread
        /// use the bound aabb to addComponents
        /// </summary>
        public static JobHandle ScheduleCheckpointsCreation(Entity entity, Aabb aabb, World world)
        {
            // Unity.Physics Aabb.Extents is the full size (Max minus Min), so half of it puts the
            // front and rear points on the box faces along local z. The side points land on the
            // faces along local x, all at the centre's height.
            var localFrontCenter = aabb.Center + new float3(0, 0, aabb.Extents.z * 0.5f);
            var localRightCenter = aabb.Center + new float3(aabb.Extents.x * 0.5f, 0, 0);
            var localLeftCenter = aabb.Center - new float3(aabb.Extents.x * 0.5f, 0, 0);
            var localRearCenter = aabb.Center - new float3(0, 0, aabb.Extents.z * 0.5f);

            return ScheduleCheckpointsAnalysisComponentsCreation(entity, localFrontCenter, localRightCenter, localLeftCenter, localRearCenter, world);
        }

        /// <summary>
        /// to call from main thread
        /// use given size to add components
        /// </summary>
        public static JobHandle ScheduleCheckpointsCreation(Entity entity, float3 center, float3 size, World world)
        {
            // Same layout from an explicit size. A size of (2, 1, 4) centred at the origin gives
            // front (0,0,2), right (1,0,0), left (-1,0,0) and rear (0,0,-2).
            var halfSize = size * 0.5f;
            var localFrontCenter = center + new float3(0, 0, halfSize.z);
            var localRightCenter = center + new float3(halfSize.x, 0, 0);
            var localLeftCenter = center - new float3(halfSize.x, 0, 0);
            var localRearCenter = center - new float3(0, 0, halfSize.z);

            return ScheduleCheckpointsAnalysisComponentsCreation(entity, localFrontCenter, localRightCenter, localLeftCenter, localRearCenter, world);
        }

        public static JobHandle ScheduleCheckpointsAnalysisComponentsCreation(Entity entity, float3 localFrontCenter, float3 localRightCenter, float3 localLeftCenter, float3 localRearCenter, World world)
        {
            // Uses the begin-simulation buffer, so the components appear when that system next
            // plays back after the job has run.
            var systemWithGlobalEntityCommand = world.GetExistingSystemManaged<BeginSimulationEntityCommandBufferSystem>();
            var commandBuffer = systemWithGlobalEntityCommand.CreateCommandBuffer();

            AddCheckpointComponentsJob job = new AddCheckpointComponentsJob()
            {
                entity = entity,
                entityCommandsBuffer = commandBuffer,
                localFrontCenter = localFrontCenter,
                localRightCenter = localRightCenter,
                localLeftCenter = localLeftCenter,
                localRearCenter = localRearCenter
            };

            var jobHandle = job.Schedule();

            // The handle also goes to RacingLineAnalysisEventsSystem. AddJobHandleForProducer
            // below stops the buffer from playing back before the job has recorded its commands.
            world.GetExistingSystemManaged<RacingLineAnalysisEventsSystem>().AddJobHandleFromRacingLineAnalysisSystem(jobHandle);

            systemWithGlobalEntityCommand.AddJobHandleForProducer(jobHandle);

            return jobHandle;
        }

        #endregion

        #region Jobs definitions

        /// <summary>
        /// Records the component additions on a worker thread. Its bounds are stored with NULL_ID
        /// as both the last and target ids.
        /// </summary>
        [BurstCompile]
        public struct AddCheckpointComponentsJob : IJob
        {
            public EntityCommandBuffer entityCommandsBuffer;
            [ReadOnly] public Entity entity;
            [ReadOnly] public float3 localFrontCenter;
            [ReadOnly] public float3 localRightCenter;
            [ReadOnly] public float3 localLeftCenter;
            [ReadOnly] public float3 localRearCenter;

            public void Execute()
            {
                var bounds = new CheckpointIntersectionBounds()
                {
                    LocalFrontCenter = localFrontCenter,
                    LocalRightCenter = localRightCenter,
                    LocalLeftCenter = localLeftCenter,
                    LocalRearCenter = localRearCenter
                };
                AddCheckpointsIntersectionComponents(entity, entityCommandsBuffer, new CheckpointCreationData(CheckpointId.NULL_ID, CheckpointId.NULL_ID, bounds));
            }
        }

        /// <summary>
        /// Burst job wrapper that runs PrepareCheckpointInitializationComponents with the given
        /// entity and initial id.
        /// </summary>
        [BurstCompile]
        public struct PrepareCheckpointsInitializationComponentsJob : IJob
        {
            public EntityCommandBuffer entityCommandsBuffer;
            [ReadOnly] public Entity entity;
            [ReadOnly] public CheckpointId initialCheckpointId;

            public void Execute()
            {
                PrepareCheckpointInitializationComponents(entity, entityCommandsBuffer, initialCheckpointId);
            }
        }

        /// <summary>
        /// Burst job wrapper that only queues the InitializeCheckpointsData tag for the entity.
        /// </summary>
        [BurstCompile]
        internal struct PrepareCheckpointsReinitializationComponentsJob : IJob
        {
            public EntityCommandBuffer entityCommandsBuffer;
            [ReadOnly] public Entity entity;

            public void Execute()
            {
                PrepareCheckpointsReinitializationComponents(entity, entityCommandsBuffer);
            }
        }

        #endregion

        /// <summary>
        /// A NULL_ID initial checkpoint logs a warning and returns a default handle with no job
        /// scheduled. Otherwise the commands go to the end-simulation buffer.
        /// </summary>
        public static JobHandle ScheduleCheckpointsInitializationPreparation(Entity entity, World world, CheckpointId initialCheckpointId)
        {
            if (initialCheckpointId == CheckpointId.NULL_ID)
            {
                IDrasarioLogger.LogWarning<RacingLineDOTSLoggerTag>("initialCheckpointId is equals to checkpoint null id. Stop checkpoint preparation.");
                return default;
            }

            var systemWithGlobalEntityCommand = world.GetExistingSystemManaged<EndSimulationEntityCommandBufferSystem>();
            var commandBuffer = systemWithGlobalEntityCommand.CreateCommandBuffer();

            PrepareCheckpointsInitializationComponentsJob job = new PrepareCheckpointsInitializationComponentsJob()
            {
                entity = entity,
                entityCommandsBuffer = commandBuffer,
                initialCheckpointId = initialCheckpointId
            };

            var jobHandle = job.Schedule();
            systemWithGlobalEntityCommand.AddJobHandleForProducer(jobHandle);

            return jobHandle;
        }

        /// <summary>
        /// Same pattern with no id check. The handle goes only to the buffer system and is not
        /// returned, so callers cannot wait on it.
        /// </summary>
        public static void ScheduleCheckpointsReinitializationPreparation(Entity entity, World world)
        {
            var systemWithGlobalEntityCommand = world.GetExistingSystemManaged<EndSimulationEntityCommandBufferSystem>();
            var commandBuffer = systemWithGlobalEntityCommand.CreateCommandBuffer();

            PrepareCheckpointsReinitializationComponentsJob job = new PrepareCheckpointsReinitializationComponentsJob()
            {
                entity = entity,
                entityCommandsBuffer = commandBuffer
            };

            var jobHandle = job.Schedule();
            systemWithGlobalEntityCommand.AddJobHandleForProducer(jobHandle);
        }
    }

    /// <summary>
    /// Marker type used to tag checkpoint log messages.
    /// </summary>
    internal class CheckpointLoggerTag : ILoggerTag { }
}

/*
 * Creates and updates the per-pair entities that an owner car uses to track one target car.
 * Creation goes through a command buffer and queues an entity with owner and target references,
 * zeroed opponent, avoidance and racing-line components, optional avoidance settings, and a
 * pre-sized ring buffer of gap samples. The local-space opponent data and racing-line distance
 * computed here are inputs to the avoidance step. That step turns them into in-front, on-side,
 * overlap and lane flags, a nose-to-tail gap, a closing rate drawn from the ring buffer, and a
 * time to collision. The gap and the time feed the follow-speed estimates, which use braking data
 * to return an owner speed, or float.MaxValue when they find no limit.
 */
using System;
using System.Runtime.CompilerServices;
using Drasario.AI.Physics.DOTS;
using Drasario.DOTS;
using Drasario.RacingLine.DOTS;
using Drasario.Vehicle.DOTS;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Profiling;

namespace Drasario.Ai.DOTS
{
    public static class AiOpponentsHelper
    {
        private static readonly ProfilerMarker _updatePerfMarker                                   = new ProfilerMarker(ProfilerCategory.Ai, "AiOpponentsHelper.UpdateClrData");
        private static readonly ProfilerMarker _computeBoundsOverlappingInDirectionPerfMarker      = new ProfilerMarker(ProfilerCategory.Ai, "AiOpponentsHelper.ComputeBoundsOverlappingInDirection");
        private static readonly ProfilerMarker _computeOpponentRelativeDistancePerfMarker         = new ProfilerMarker(ProfilerCategory.Ai, "AiOpponentsHelper.ComputeOpponentRacingLineData");
        private static readonly ProfilerMarker _computeFollowSpeedPerfMarker                       = new ProfilerMarker(ProfilerCategory.Ai, "AiOpponentsHelper.ComputeFollowSpeed");

        /// <summary>
        /// Queues a pair entity keyed by behaviour ids, with the owner id as a shared component.
        /// The Entity it returns is the command buffer's deferred placeholder, so it is usable only
        /// in later commands of the same buffer until playback creates the real entity.
        /// </summary>
        [Obsolete("This version will be deleted soon. Used other CreateAiOpponentDataEntity method.")]
        public static Entity CreateAiOpponentDataEntity(EntityCommandBuffer entityCommandBuffer, AiBehaviourId ownerId, AiBehaviourId targetId, float avoidanceUpdateRate, in BlobAssetReference<AiAvoidanceSettingsBlob> avoidanceSettingsBlob)
        {
            Entity opponentAvoidanceDataEntity = entityCommandBuffer.CreateEntity();

            entityCommandBuffer.AddSharedComponent(opponentAvoidanceDataEntity, new AiOpponentDataOwnerId { value = ownerId });
            entityCommandBuffer.AddComponent(opponentAvoidanceDataEntity, new AiOpponentDataTargetId { value = targetId });
            entityCommandBuffer.AddComponent<ActivateTag>(opponentAvoidanceDataEntity);

            // These components are added with default values, so until the first update every
            // field in them is zero or false.
            entityCommandBuffer.AddComponent<AiOpponentData>(opponentAvoidanceDataEntity);
            entityCommandBuffer.AddComponent<AiOpponentAvoidanceData>(opponentAvoidanceDataEntity);
            entityCommandBuffer.AddComponent<AiOpponentRacingLineData>(opponentAvoidanceDataEntity);
            entityCommandBuffer.AddComponent<AiOpponentAvoidanceRacingLineData>(opponentAvoidanceDataEntity);
            // When no settings blob has been created, the sampling period falls back to 1 and no
            // settings container is added, so code that reads AiAvoidanceSettingsBlobContainer
            // must allow it to be missing.
            float clrSamplingPeriod = 1f;
            if (avoidanceSettingsBlob.IsCreated)
            {
                clrSamplingPeriod = avoidanceSettingsBlob.Value.clrSamplingPeriod;
                entityCommandBuffer.AddComponent<AiAvoidanceSettingsBlobContainer>(opponentAvoidanceDataEntity, new AiAvoidanceSettingsBlobContainer { blobReference = avoidanceSettingsBlob });
            }

            var clrData = new AiOpponentClrData(avoidanceUpdateRate, clrSamplingPeriod);
            entityCommandBuffer.AddComponent(opponentAvoidanceDataEntity, clrData);
            DynamicBuffer<AiOpponentClrDistance> clrDistances = entityCommandBuffer.AddBuffer<AiOpponentClrDistance>(opponentAvoidanceDataEntity);
            // The buffer is filled with clrDistancesCount zeroed samples because UpdateClrData
            // writes by ring index instead of appending. On an empty buffer those indexed writes
            // would fall out of range. The zeros are also the first history that the closing-rate
            // formula reads.
            clrDistances.Capacity = clrData.clrDistancesCount;

            for (int i = 0; i < clrData.clrDistancesCount; i++)
            {
                clrDistances.Add(new AiOpponentClrDistance());
            }

            return opponentAvoidanceDataEntity;
        }

        /// <summary>
        /// Current form of the creator: owner and target are stored as Entity references in
        /// per-entity components instead of behaviour ids. The other components, the
        /// sampling-period fallback and the pre-filled sample buffer match the id-based overload.
        /// </summary>
        public static Entity CreateAiOpponentDataEntity(EntityCommandBuffer entityCommandBuffer, Entity ownerEntity, Entity targetEntity, bool forceParallelisation, float avoidanceUpdateRate, in BlobAssetReference<AiAvoidanceSettingsBlob> avoidanceSettingsBlob)
        {
            Entity opponentAvoidanceDataEntity = entityCommandBuffer.CreateEntity();

            if (forceParallelisation)
            {
                entityCommandBuffer.AddComponent(opponentAvoidanceDataEntity, new AiOpponentDataOwnerEntity { value = ownerEntity });
                entityCommandBuffer.AddComponent(opponentAvoidanceDataEntity, new AiOpponentDataTargetEntity { value = targetEntity });
            }
            else
            {
                entityCommandBuffer.AddComponent(opponentAvoidanceDataEntity, new AiOpponentDataOwnerEntity { value = ownerEntity });
                entityCommandBuffer.AddComponent(opponentAvoidanceDataEntity, new AiOpponentDataTargetEntity { value = targetEntity });
            }
            
            entityCommandBuffer.AddComponent<ActivateTag>(opponentAvoidanceDataEntity);
            entityCommandBuffer.AddComponent<AiOpponentData>(opponentAvoidanceDataEntity);
            entityCommandBuffer.AddComponent<AiOpponentAvoidanceData>(opponentAvoidanceDataEntity);
            entityCommandBuffer.AddComponent<AiOpponentRacingLineData>(opponentAvoidanceDataEntity);
            entityCommandBuffer.AddComponent<AiOpponentAvoidanceRacingLineData>(opponentAvoidanceDataEntity);

            float clrSamplingPeriod = 1f;
            if (avoidanceSettingsBlob.IsCreated)
            {
                clrSamplingPeriod = avoidanceSettingsBlob.Value.clrSamplingPeriod;
                entityCommandBuffer.AddComponent<AiAvoidanceSettingsBlobContainer>(opponentAvoidanceDataEntity, new AiAvoidanceSettingsBlobContainer { blobReference = avoidanceSettingsBlob });
            }

            var clrData = new AiOpponentClrData(avoidanceUpdateRate, clrSamplingPeriod);
            entityCommandBuffer.AddComponent(opponentAvoidanceDataEntity, clrData);
            DynamicBuffer<AiOpponentClrDistance> clrDistances = entityCommandBuffer.AddBuffer<AiOpponentClrDistance>(opponentAvoidanceDataEntity);
            clrDistances.Capacity = clrData.clrDistancesCount;

            for (int i = 0; i < clrData.clrDistancesCount; i++)
            {
                clrDistances.Add(new AiOpponentClrDistance());
            }

            return opponentAvoidanceDataEntity;
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static AiOpponentData ComputeOpponentData(AiOpponentDataComputeParameters parameters)
        {
            // A full 4x4 inverse maps world points and directions into the owner's frame. Velocity
            // and acceleration are differenced in world space first, so each vector needs only one
            // transform.
            float4x4 ownerInverseLocalToWorld = math.inverse(parameters.ownerLocalToWorld);
            float3 relativeWorldVelocity = (parameters.worldTargetVelocity - parameters.worldOwnerVelocity);
            float3 relativeWorldAcceleration = parameters.worldTargetAcceleration - parameters.worldOwnerAcceleration;
            float3 opponentRelativePosition = MathUtils.GetRelativePosition(ownerInverseLocalToWorld, parameters.worldTargetPosition);

            // relativeSquareDistance skips a square root, so compare it with squared thresholds.
            // Example: owner deviation 1.5 and target deviation -0.5 give relativeLateralDeviation
            // -2.
            var curOpponentData = new AiOpponentData
            {
                relativePosition            = opponentRelativePosition,
                relativeVelocity            = MathUtils.GetRelativeDirection(ownerInverseLocalToWorld, relativeWorldVelocity),
                relativeAcceleration        = MathUtils.GetRelativeDirection(ownerInverseLocalToWorld, relativeWorldAcceleration),
                relativeLateralDeviation    = parameters.targetLateralDeviation - parameters.ownerLateralDeviation,
                relativeSquareDistance      = math.lengthsq(opponentRelativePosition)
            };

            return curOpponentData;
        }

        /// <summary>
        /// Avoidance for a pair without racing-line data: the target's longitudinal offset in the
        /// owner's space stands in for the distance along the racing line. Lane, follow-speed and
        /// eligibility fields need racing-line and motion data and are left as they were. Pushes one
        /// closing-rate sample per call.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void ComputeAvoidanceData(ref AiOpponentAvoidanceData avoidanceData, ref AiOpponentClrData clrData,
            ref DynamicBuffer<AiOpponentClrDistance> clrDistances, AiOpponentData opponentData, AiBound ownerBound, AiBound targetBound)
        {
            float3 opponentRelativePosition = opponentData.relativePosition;
            float opponentRelativeDistance = opponentRelativePosition.z;

            // Unity.Physics Aabb.Extents is the full size (Max - Min), so halving it gives half
            // sizes, and abs keeps them positive. Example: Extents.x 1.9 gives a half width of
            // 0.95.
            float ownerHalfWidth = math.abs(ownerBound.value.Extents.x) * 0.5f;
            float ownerHalfLength = math.abs(ownerBound.value.Extents.z) * 0.5f;
            float targetHalfWidth = math.abs(targetBound.value.Extents.x) * 0.5f;
            float targetHalfLength = math.abs(targetBound.value.Extents.z) * 0.5f;
            // This stores the target's half width, not the owner's, the same as in the racing-line
            // variant.
            avoidanceData.vehicleHalfWidth = targetHalfWidth;

            bool isOpponentAhead = ComputeIsOpponentAheadOnRacingLine(opponentRelativeDistance);
            // Because the local z is passed as both distances, the on-side test reduces to |z|
            // being below the summed half lengths.
            bool isOpponentOnSide = ComputeIsOpponentOnSide(opponentRelativePosition.z, targetHalfLength, ownerHalfLength, opponentRelativeDistance);
            // The reach speed comes from whatever longitudinalVelocity the component already
            // holds. On a freshly created entity that is zero, so only the 10 reach applies.
            avoidanceData.isOpponentInFront = ComputeIsOpponentInFront(isOpponentAhead, opponentRelativeDistance, avoidanceData.longitudinalVelocity, opponentRelativePosition.x, targetHalfWidth, ownerHalfWidth);
            avoidanceData.isOpponentOnSide = isOpponentOnSide;
            avoidanceData.isOpponentBoundOverlaping = ComputeIsOpponentBoundsOverlaping(opponentData.relativeLateralDeviation, ownerHalfWidth, targetHalfWidth, isOpponentOnSide);
            avoidanceData.isOpponentAhead = isOpponentAhead;
            avoidanceData.pathRelativeDistance = opponentRelativeDistance;

            float noseToTail = ComputeNoseToTail(isOpponentAhead, opponentRelativeDistance, ownerBound.value.Center.z, ownerHalfLength, targetBound.value.Center.z, targetHalfLength);
            avoidanceData.noseToTail = noseToTail;

            // The new gap must go into the ring buffer before currentCLR is read, or the rate and
            // the time to collision would lag one sample behind.
            UpdateClrData(noseToTail, ref clrData, ref clrDistances);
            avoidanceData.clr = clrData.currentCLR;
            avoidanceData.timeToCollision = ComputeTimeToCollision(isOpponentAhead, isOpponentOnSide, math.abs(noseToTail), clrData.currentCLR);
        }

        /// <summary>
        /// Full avoidance update for a pair that has racing-line data. Gaps are measured along the
        /// racing line, while the local x and z still decide lateral reach and side-by-side. It
        /// writes the same fields as ComputeAvoidanceData plus same-lane and follow-speed
        /// eligibility, and pushes one closing-rate sample.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void ComputeAvoidanceRacingLineData(ref AiOpponentAvoidanceData avoidanceData, ref AiOpponentAvoidanceRacingLineData avoidanceRacingLineData,
            ref AiOpponentClrData clrData, ref DynamicBuffer<AiOpponentClrDistance> clrDistances,
            in AiOpponentAvoidanceDataComputeParameters avoidanceComputeParameters, in AiOpponentBoundsFlatIntersectionData aiOpponentBoundsFlatIntersectionData)
        {
            float3 opponentRelativePosition = avoidanceComputeParameters.opponentData.relativePosition;
            float opponentRelativeRacingLineDistance = avoidanceComputeParameters.opponentRacingLineData.relativeRacingLineDistance;

            float ownerHalfWidth = math.abs(avoidanceComputeParameters.ownerBound.value.Extents.x) * 0.5f;
            float ownerHalfLength = math.abs(avoidanceComputeParameters.ownerBound.value.Extents.z) * 0.5f;

            float targetHalfWidth = math.abs(avoidanceComputeParameters.targetBound.value.Extents.x) * 0.5f;
            float targetHalfLength = math.abs(avoidanceComputeParameters.targetBound.value.Extents.z) * 0.5f;

            // The target's longitudinal velocity is stored here, and ComputeAvoidanceData later
            // reads it as its reach speed.
            avoidanceData.longitudinalVelocity = avoidanceComputeParameters.targetLongitudinalVelocity;
            avoidanceData.vehicleHalfWidth = targetHalfWidth;

            // We detect an opponent if it is ahead of the racing line
            bool isOpponentAheadOnRacingLine = ComputeIsOpponentAheadOnRacingLine(opponentRelativeRacingLineDistance);
            avoidanceRacingLineData.isOpponentAheadOnRacingLine = isOpponentAheadOnRacingLine;

            // We detect an opponent in front of the car if :
            // - It's at a reachable distance on our racing line
            bool isOpponentInLane = ComputeIsOpponentInFront(isOpponentAheadOnRacingLine, opponentRelativeRacingLineDistance, avoidanceComputeParameters.ownerLongitudinalVelocity, opponentRelativePosition.x, targetHalfWidth, ownerHalfWidth);
            avoidanceData.isOpponentInFront = isOpponentInLane;

            // We detect an opponent on side if :
            // - The distance between opponent and our car on Z is too low
            bool isOpponentOnSide = ComputeIsOpponentOnSide(opponentRelativePosition.z, targetHalfLength, ownerHalfLength, opponentRelativeRacingLineDistance);
            avoidanceData.isOpponentOnSide = isOpponentOnSide;

            // We detect that bounds are overlaping :
            // - The distance between opponent and our car on X is to low to dodge around him
            // - It's not also on side
            bool isOpponentBoundsOverlaping = ComputeIsOpponentBoundsOverlaping(avoidanceComputeParameters.opponentData.relativeLateralDeviation, ownerHalfWidth, targetHalfWidth, isOpponentOnSide);
            avoidanceData.isOpponentBoundOverlaping = isOpponentBoundsOverlaping;

            // math.sign returns 0 for 0, so a car exactly on the line matches only another car
            // that is also exactly at 0.
            bool isOpponentOnSameLane = ComputeIsOpponentOnSameLane(avoidanceComputeParameters.opponentRacingLineData.areOnSameRoute, avoidanceComputeParameters.ownerLateralDeviation, avoidanceComputeParameters.targetLateralDeviation);
            avoidanceData.isOpponentOnSameLane = isOpponentOnSameLane;

            avoidanceData.isOpponentAhead = isOpponentAheadOnRacingLine;
            avoidanceData.pathRelativeDistance = opponentRelativeRacingLineDistance;

            float noseToTail = ComputeNoseToTail(isOpponentAheadOnRacingLine, opponentRelativeRacingLineDistance, avoidanceComputeParameters.ownerBound.value.Center.z, ownerHalfLength, avoidanceComputeParameters.targetBound.value.Center.z, targetHalfLength);

            avoidanceData.noseToTail = noseToTail;

            // Update CLR data
            UpdateClrData(noseToTail, ref clrData, ref clrDistances);

            float clr = clrData.currentCLR;
            avoidanceData.clr = clr;

            float absoluteNoseToTail = math.abs(noseToTail);

            float timeToCollision = ComputeTimeToCollision(isOpponentAheadOnRacingLine, isOpponentOnSide, absoluteNoseToTail, clr);
            avoidanceData.timeToCollision = timeToCollision;

            // A target that the flat bounds data reports as overlapping laterally and physically
            // ahead is eligible even when the racing-line reach test above fails.
            bool isEligibleForFollowSpeed = IsEligibleToFollowSpeed(in aiOpponentBoundsFlatIntersectionData, isOpponentInLane);
            avoidanceData.isEligibleForFollowSpeed = isEligibleForFollowSpeed;
        }

        /// <summary>
        /// Runs the step simulation with both steering positions at 0 and the owner's nose-to-tail
        /// safety distance, then clamps when asked to. A float.MaxValue result is clamped too, so
        /// with clamping on, an unlimited answer becomes velocityRange.y.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static float ComputeFollowSpeed(float timeToCollision, float noseToTail, ref MotionDataContainer ownerMotionDataIntervalContainer, ref MotionDataContainer targetMotionDataIntervalContainer, in AiOpponentAvoidanceDataComputeParameters avoidanceComputeParameters)
        {
            float followSpeed = ComputeFollowSpeed(timeToCollision, noseToTail,
                0f, 0f,
                avoidanceComputeParameters.ownerLongitudinalVelocity, ref ownerMotionDataIntervalContainer,
                avoidanceComputeParameters.targetLongitudinalVelocity, ref targetMotionDataIntervalContainer,
                avoidanceComputeParameters.ownerSafetyDistance.noseToTailDistance);

            ClampedVelocityData clampedVelocityData = avoidanceComputeParameters.ownerClampedVelocityData;
            if (clampedVelocityData.useClampedVelocity)
            {
                followSpeed = math.clamp(followSpeed, clampedVelocityData.velocityRange.x, clampedVelocityData.velocityRange.y);
            }

            return followSpeed;
        }

        /// <summary>
        /// Advances a ring buffer of gap samples. The index moves one slot modulo clrDistancesCount
        /// and overwrites the oldest sample, so the count must be non-zero and the buffer must hold
        /// at least that many elements. Example: with count 5, index 4 wraps to 0. previousCLR is
        /// kept before the rate is recomputed.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void UpdateClrData(float newDistance, ref AiOpponentClrData clrData, ref DynamicBuffer<AiOpponentClrDistance> clrDistances)
        {
            clrData.previousCLR = clrData.currentCLR;
            int newIndex = (clrData.currentDistanceIndex + 1) % clrData.clrDistancesCount;
            clrData.currentDistanceIndex = newIndex;
            clrDistances[newIndex] = new AiOpponentClrDistance { value = newDistance };
            clrData.currentCLR = ComputeCLR(clrData, in clrDistances);
        }

        /// <summary>
        /// cur_d is the sample clrIndexOffset slots back minus the newest one, so a shrinking gap
        /// gives a positive value. prev_d is the same difference one slot earlier, and adding their
        /// change extrapolates one step before dividing by realClrSamplingPeriod. Example: gaps 10,
        /// 9, 8, 7 ending at the newest, with offset 2 and period 0.5, give cur_d 2, prev_d 2 and a
        /// CLR of 4.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static float ComputeCLR(AiOpponentClrData clrData, in DynamicBuffer<AiOpponentClrDistance> clrDistances)
        {
            int currentIndex = clrData.currentDistanceIndex;
            int indexOffset = clrData.clrIndexOffset;
            int n = clrData.clrDistancesCount;
            float deltaT = clrData.realClrSamplingPeriod;
            // Adding n before % keeps every index non-negative only while clrIndexOffset + 1 ≤
            // clrDistancesCount. Otherwise C# % returns a negative remainder.
            float cur_d = clrDistances[(currentIndex - indexOffset + n) % n].value - clrDistances[currentIndex].value;
            float prev_d = clrDistances[(currentIndex - indexOffset - 1 + n) % n].value - clrDistances[(currentIndex - 1 + n) % n].value;
            float deltaD = cur_d - prev_d;
            return (cur_d + deltaD) / deltaT;
        }

        /// <summary>
        /// Signed lateral offset of the other car from the reference car. Example: reference 1.0
        /// and other -0.5 give -1.5.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float ComputePathRelativeLateralDeviation(float referenceLateralDeviation, float otherLateralDeviation)
        {
            return otherLateralDeviation - referenceLateralDeviation;
        }

        /// <summary>
        /// Measures the other car's box against the reference car along the reference car's right
        /// and forward axes, starting from the reference position. The reference range is its Aabb
        /// Min..Max on x and then on z, read as offsets around that position. The other car's
        /// inverse is computed once and used by both passes.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static AiOpponentBoundsFlatIntersectionData ComputeBoundsFlatOverlapping(in AiLocalToWorld referenceLocalToWorld, in AiBound referenceBounds, in AiLocalToWorld otherLocalToWorld, in AiBound otherBounds)
        {
            float3 referenceBoundsPosition = referenceLocalToWorld.Position;
            float4x4 otherWorldToLocal = math.inverse(otherLocalToWorld.value);
            
            // LATERAL
            {
                float3 rightDirection = referenceLocalToWorld.Right;
                ComputeBoundsOverlappingInDirection(in rightDirection, in referenceBoundsPosition, new float2(referenceBounds.value.Min.x, referenceBounds.value.Max.x), in otherBounds.value, in otherLocalToWorld.value, in otherWorldToLocal, out float2 lateralOffsetRange, out float2 lateralOverlappingRatioRange);

                // FRONTAL
                float3 forwardDirection = referenceLocalToWorld.Forward;
                ComputeBoundsOverlappingInDirection(in forwardDirection, in referenceBoundsPosition, new float2(referenceBounds.value.Min.z, referenceBounds.value.Max.z), in otherBounds.value, in otherLocalToWorld.value, in otherWorldToLocal, out float2 frontalOffsetRange, out float2 frontalOverlappingRatioRange);
                return new AiOpponentBoundsFlatIntersectionData(lateralOverlappingRatioRange, frontalOverlappingRatioRange, lateralOffsetRange, frontalOffsetRange);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void ComputeBoundsOverlappingInDirection(in float3 direction, in float3 referencePosition, in float2 referenceBoundsAxisRange, in Aabb otherBounds, in float4x4 otherLocalToWorld, in float4x4 otherWorldToLocal, out float2 offsetRange, out float2 overlappingRatioRange)
        {
            // c1 is treated as the near end of the other box along the direction and c0 as the far
            // end. Each end is projected onto the axis and checked against the reference range
            // separately.
            float3x2 otherBoundFarthestPositions = BoundsUtils.GetBoundFarthestPositions(direction, otherBounds, otherLocalToWorld, otherWorldToLocal);

            float3 minPosition = otherBoundFarthestPositions.c1;
            float3 maxPosition = otherBoundFarthestPositions.c0;

            float otherBoundMinAxisOffset = math.dot(minPosition - referencePosition, direction);
            float otherBoundMaxAxisOffset = math.dot(maxPosition - referencePosition, direction);

            float referenceBoundMinAxisOffset = referenceBoundsAxisRange.x;
            float referenceBoundMaxAxisOffset = referenceBoundsAxisRange.y;
            float referenceAxisOffsetRange = referenceBoundMaxAxisOffset - referenceBoundMinAxisOffset;

            {
                bool isBoundOverlapping = otherBoundMinAxisOffset >= referenceBoundMinAxisOffset && otherBoundMinAxisOffset <= referenceBoundMaxAxisOffset;
                if (isBoundOverlapping)
                {
                    // Inside the range, an end gets its fractional position and an offset of 0.
                    // Example: a range of -1..1 with the near end at 0.5 gives a ratio of 0.75.
                    overlappingRatioRange.x = (otherBoundMinAxisOffset - referenceBoundMinAxisOffset) / referenceAxisOffsetRange;
                    offsetRange.x = 0f;
                }
                else
                {
                    overlappingRatioRange.x = float.MinValue;
                    // Outside the range, the ratio is float.MinValue. The offset is measured from
                    // the max edge when the end is on the positive side of the reference position,
                    // and from the min edge otherwise. Example: with a range of -1..1, an end at 3
                    // gives 2 and an end at -4 gives -3. A box spanning the whole range leaves
                    // both ratios at float.MinValue.
                    offsetRange.x = otherBoundMinAxisOffset > 0f ? otherBoundMinAxisOffset - referenceBoundMaxAxisOffset : otherBoundMinAxisOffset - referenceBoundMinAxisOffset;
                }
            }

            {
                bool isBoundOverlapping = otherBoundMaxAxisOffset >= referenceBoundMinAxisOffset && otherBoundMaxAxisOffset <= referenceBoundMaxAxisOffset;
                if (isBoundOverlapping)
                {
                    overlappingRatioRange.y = (otherBoundMaxAxisOffset - referenceBoundMinAxisOffset) / referenceAxisOffsetRange;
                    offsetRange.y = 0f;
                }
                else
                {
                    overlappingRatioRange.y = float.MinValue;
                    offsetRange.y = otherBoundMaxAxisOffset > 0f ? otherBoundMaxAxisOffset - referenceBoundMaxAxisOffset : otherBoundMaxAxisOffset - referenceBoundMinAxisOffset;
                }
            }
        }

        /// <summary>
        /// Signed distance of the target along the racing line, positive when it is ahead. If
        /// either link has no route, it returns AiOpponentRacingLineData.NULL.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static AiOpponentRacingLineData ComputeOpponentRacingLineData(AiOpponentRacingLineDataComputeParameters parameters)
        {
            RacingLine.DOTS.RacingLine racingLine                   = parameters.racingLine;
            RacingLineRegistrationData ownerRacingLineRegistration  = parameters.ownerRegistration;
            RacingLineRegistrationData targetRacingLineRegistration = parameters.targetRegistration;
            
            bool hasOwnerRouteId  = racingLine.TryGetRouteIdFromLink(ownerRacingLineRegistration.linkId, out var ownerRouteId);
            bool hasTargetRouteId = racingLine.TryGetRouteIdFromLink(targetRacingLineRegistration.linkId, out var targetRouteId);
            if (!hasOwnerRouteId || !hasTargetRouteId)
            {
                return AiOpponentRacingLineData.NULL;
            }

            // relativeDistance keeps float.MaxValue when the routes differ and neither connects
            // into the other. That value then reads as ahead but beyond the in-front reach, and
            // never as on side.
            bool areOnSameRoute     = ownerRouteId == targetRouteId;
            float relativeDistance  = float.MaxValue;

            if (areOnSameRoute)
            {
                relativeDistance = RacingLineAnalysisHelpers.GetRouteDistance(racingLine, ownerRouteId, ownerRacingLineRegistration, targetRacingLineRegistration);
            }
            else
            {
                var ownerRacingLineRouteConnection = racingLine.GetRouteConnection(ownerRouteId);
                var targetRacingLineRouteConnection = racingLine.GetRouteConnection(targetRouteId);

                // The target's route connects into the owner's route, so the merging distance is
                // taken with the owner's route as the destination.
                if (ownerRouteId == targetRacingLineRouteConnection.toRouteId)
                {
                    relativeDistance = RacingLineAnalysisHelpers.GetMergingRouteDistance(racingLine, ownerRouteId, targetRouteId, ownerRacingLineRegistration, targetRacingLineRegistration);
                }
                else if (targetRouteId == ownerRacingLineRouteConnection.toRouteId)
                {
                    // Here the owner's route flows into the target's, so the call is made from the
                    // target's side and negated to keep the sign relative to the owner.
                    relativeDistance = RacingLineAnalysisHelpers.GetMergingRouteDistance(racingLine, targetRouteId, ownerRouteId, targetRacingLineRegistration, ownerRacingLineRegistration);
                    relativeDistance = -relativeDistance;
                }
            }

            var aiOpponentRacingLineData = new AiOpponentRacingLineData
            {
                areOnSameRoute             = areOnSameRoute,
                relativeRacingLineDistance = relativeDistance
            };

            return aiOpponentRacingLineData;
        }

        /// <summary>
        /// Zero counts as not ahead, so a target level with the owner takes the behind branches of
        /// ComputeNoseToTail and ComputeTimeToCollision.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool ComputeIsOpponentAheadOnRacingLine(float relativeRacingLineDistance)
        {
            return relativeRacingLineDistance > 0;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool ComputeIsOpponentInFront(bool isOpponentAheadOnRacingLine, float relativeRacingLineDistance, float ownerLongitudinalVelocity, float relativePositionX, float targetHalfWidth, float ownerHalfWidth)
        {
            if (isOpponentAheadOnRacingLine)
            {
                // The reach is max(10, 2 × owner speed). Example: at speed 20 the target counts up
                // to 40 ahead, and x 1.2 against half widths 1.0 and 0.95 gives 1.2 − 1.95 < 0, so
                // it is in front.
                if (relativeRacingLineDistance < 10f || relativeRacingLineDistance < ownerLongitudinalVelocity * 2f)
                {
                    return math.abs(relativePositionX) - targetHalfWidth - ownerHalfWidth < 0f;
                }
            }
            return false;
        }

        /// <summary>
        /// Example: half lengths 2.2 and 2.3 make a window of 4.5. A racing-line gap of 3 with
        /// local z 2.8 is on side, while a gap of 6 is not, even if z is small.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool ComputeIsOpponentOnSide(float relativePositionZ, float targetHalfLength, float ownerHalfLength, float relativeRacingLineDistance)
        {
            return math.abs(relativeRacingLineDistance) - targetHalfLength - ownerHalfLength < 0f && math.abs(relativePositionZ) - targetHalfLength - ownerHalfLength < 0f;
        }

        /// <summary>
        /// By default the lateral window is 95% of the summed half widths. Example: half widths 1.0
        /// and 0.95 give 1.8525, so a deviation difference of 1.8 overlaps and 1.9 does not. A
        /// side-by-side target never counts.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool ComputeIsOpponentBoundsOverlaping(float relativeLateralDeviation, float ownerHalfWidth, float targetHalfWidth, bool isOpponentOnSide, float safetyWidthRatio = 0.95f)
        {
            float safetyLateralDistance = (targetHalfWidth + ownerHalfWidth) * safetyWidthRatio;
            return !isOpponentOnSide && math.abs(relativeLateralDeviation) < safetyLateralDistance;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool ComputeIsOpponentOnSameLane(bool isOnSameRoute, float ownerLateralDeviation, float targetLateralDeviation)
        {
            return isOnSameRoute && math.sign(ownerLateralDeviation) == math.sign(targetLateralDeviation);
        }

        /// <summary>
        /// Ahead, it subtracts the owner's front extent and the target's rear extent (center z plus
        /// or minus half length) from the gap. Behind, it adds the owner's rear extent and the
        /// target's front extent. Clamping keeps ahead results at or above 0 and behind results at
        /// or below 0, so 0 means touching or overlapping. Example: centers 0 and half lengths 2.2
        /// and 2.3 turn a gap of 10 into 5.5 and a gap of -10 into -5.5.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float ComputeNoseToTail(bool isOpponentAheadOnRacingLine, float relativeRacingLineDistance, float ownerCenterZOffset, float ownerHalfLength, float targetCenterZOffset, float targetHalfLength)
        {
            // Frontal distance between bounds
            float noseToTail;
            if (isOpponentAheadOnRacingLine)
            {
                noseToTail = relativeRacingLineDistance - math.abs(ownerCenterZOffset + ownerHalfLength) - math.abs(targetCenterZOffset - targetHalfLength);
                noseToTail = math.max(noseToTail, 0);
            }
            else
            {
                noseToTail = relativeRacingLineDistance + math.abs(ownerCenterZOffset - ownerHalfLength) + math.abs(targetCenterZOffset + targetHalfLength);
                noseToTail = math.min(noseToTail, 0);
            }

            return noseToTail;
        }

        /// <summary>
        /// Side by side, or touching while ahead, gives 0. Ahead, the time is gap over CLR when
        /// closing (5.5 / 2.75 = 2), otherwise float.MaxValue. Behind, a negative CLR gives a
        /// negative time, otherwise float.MinValue.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float ComputeTimeToCollision(bool isOpponentAhead, bool isOpponentOnSide, float absNoseToTail, float clr)
        {
            float timeToCollision;
            if (isOpponentOnSide || (isOpponentAhead && absNoseToTail == 0f))
            {
                timeToCollision = 0f;
            }
            else
            {
                if (isOpponentAhead)
                {
                    timeToCollision = clr > 0f ? absNoseToTail / clr : float.MaxValue;
                }
                else
                {
                    timeToCollision = clr < 0f ? absNoseToTail / clr : float.MinValue;
                }
            }

            return timeToCollision;
        }

        /// <summary>
        /// Steps both cars forward with estimated braking to see whether the gap closes. It returns
        /// a speed for the owner, or float.MaxValue when no collision is projected, an estimate
        /// fails, or the time to collision is outside 0..5.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float ComputeFollowSpeed(float timeToCollision, float noseToTail, float ownerSteeringPosition, float targetSteeringPosition,
                                               float ownerLongitudinalVelocity, ref MotionDataContainer ownerMotionDataIntervalContainer,
                                               float targetLongitudinalVelocity, ref MotionDataContainer targetMotionDataIntervalContainer,
                                               float noseToTailSafetyDistance = 0f, float minTimeStep = 0.1f, int maxSteps = 10)
        {
            // Adjust noseToTail by a safety distance
            noseToTail -= noseToTailSafetyDistance;

            // A gap that is already inside the safety distance returns 30% of the target's speed
            // without simulating.
            if (noseToTail <= 0f)
            {
                return targetLongitudinalVelocity * 0.3f;
            }

            const float maxSimulationTime = 5f;
            if ((timeToCollision < 0f) || (timeToCollision > maxSimulationTime))
            {
                return float.MaxValue;
            }

            // Time step to start with and max number of steps
            float deltaT = minTimeStep;

            // Compute number of steps needed to reach maximum time to collision threshold value with minimum time steps present
            // (maximum number of steps managed ; we are augmenting time step otherwise)
            int remainingSteps = (int)math.floor(timeToCollision / deltaT);
            // Steps are minTimeStep long up to maxSteps. Beyond that the count is capped and the
            // step is stretched. Example: a time to collision of 2 gives 20 steps, capped to 10
            // steps of 0.2.
            if (remainingSteps > maxSteps)
            {
                remainingSteps = maxSteps;
                deltaT = timeToCollision / remainingSteps;
            }

            // Step factoring for to reduce simulation steps
            // Caps the time to collision projection to a minimum step size
            // Caps it to a minimal step size
            float minStepFactor = 2f;
            float minStepArg = 1f;
            // deltaT0 is the remainder that extends the simulated span to max(2 × ttc, 1).
            // Example: ttc 2 adds a final step of 4 − 2 = 2. Ttc 0.35 gives 3 steps of 0.1 plus a
            // final 0.7, covering 1.0 in all.
            float deltaT0 = math.max((timeToCollision * minStepFactor), minStepArg) - (remainingSteps * deltaT);

            float targetLongitudinalDeceleration, otherTargetLongitudinalDeceleration;
            float ownerLongitudinalDeceleration, otherOwnerLongitudinalDeceleration;

            // Initial velocities
            float otherLongitudinalVelocity = targetLongitudinalVelocity;
            float otherNoseToTail = noseToTail;

            // To compute for each step
            float curDeltaT;
            float t = 0f;

            int numSteps = deltaT0 > 0f ? remainingSteps + 1 : remainingSteps;

            // Compute velocities at T0, T1, ... Tn
            for (int i = 0; i < numSteps; i++)
            {
                curDeltaT = i == numSteps - 1 && deltaT0 > 0f ? deltaT0 : deltaT;

                // For each car, the two estimated braking components are summed and added to its
                // speed, floored at 0, and the gap changes by the difference in their speeds. If
                // the estimate fails for either car, the method returns float.MaxValue.
                if (MotionDataAnalysisHelpers.TryEstimateBrakingDeceleration(otherLongitudinalVelocity, targetSteeringPosition, ref targetMotionDataIntervalContainer.brakingLevelMotionData, out targetLongitudinalDeceleration, out otherTargetLongitudinalDeceleration)
                    && MotionDataAnalysisHelpers.TryEstimateBrakingDeceleration(ownerLongitudinalVelocity, ownerSteeringPosition, ref ownerMotionDataIntervalContainer.brakingLevelMotionData, out ownerLongitudinalDeceleration, out otherOwnerLongitudinalDeceleration))
                {
                    otherLongitudinalVelocity = math.max(0f, otherLongitudinalVelocity + (targetLongitudinalDeceleration + otherTargetLongitudinalDeceleration) * curDeltaT);
                    ownerLongitudinalVelocity = math.max(0f, ownerLongitudinalVelocity + (ownerLongitudinalDeceleration + otherOwnerLongitudinalDeceleration) * curDeltaT);

                    // Adapts the safety distance to both speed variations
                    otherNoseToTail += (otherLongitudinalVelocity - ownerLongitudinalVelocity) * curDeltaT;

                    t += curDeltaT;

                    // We know we will collide ; we compute the projected speed at the contact point for the owner
                    if (otherNoseToTail < 0f)
                    {
                        break;
                    }
                    else if (otherLongitudinalVelocity == 0f)
                    {
                        break;
                    }
                }
                else
                {
                    return float.MaxValue;
                }
            }

            if (otherNoseToTail < 0f)
            {
                // After a contact, the owner's braking is integrated backwards over the elapsed t,
                // starting from the target's speed at contact: first the fractional remainder,
                // then whole deltaT steps. Example: t 2.3 with deltaT 0.2 gives one step of about
                // 0.1, then 11 steps of 0.2.
                int intSteps = (int)math.floor(t / deltaT);
                float frac = t - (intSteps * deltaT);
                int startI = frac > 0f ? intSteps + 1 : intSteps;

                float newVelocity = otherLongitudinalVelocity;

                for (int i = startI - 1; i >= 0; i--)
                {
                    curDeltaT = i == startI - 1 && frac != 0f ? frac : deltaT;
                    if (MotionDataAnalysisHelpers.TryEstimateBrakingDeceleration(newVelocity, ownerSteeringPosition, ref ownerMotionDataIntervalContainer.brakingLevelMotionData, out float ownerCurrentLateralAcceleration, out float ownerCurrentLongitudinalAcceleration))
                    {
                        newVelocity -= (ownerCurrentLateralAcceleration + ownerCurrentLongitudinalAcceleration) * curDeltaT;
                        newVelocity = math.max(0f, newVelocity);
                    }
                    else
                    {
                        return float.MaxValue;
                    }
                }

                return newVelocity;
            }
            else
            {
                // If the target stopped before the gap closed, half the target's starting speed is
                // returned. Otherwise nothing limits the owner.
                if (otherLongitudinalVelocity == 0f)
                {
                    return targetLongitudinalVelocity * 0.5f;
                }
                else
                {
                    return float.MaxValue;
                }
            }
        }

        /// <summary>
        /// Closed-form variant that assumes constant accelerations, with the result floored at 1. A
        /// negative time or float.MaxValue returns float.MaxValue.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float ComputeFollowSpeed(float timeToCollision, float noseToTail, float ownerLongitudinalVelocity, float ownerLongitudinalAcceleration, ref MotionDataContainer ownerMotionDataIntervalContainer, float targetLongitudinalVelocity, float targetLongitudinalAcceleration, ref MotionDataContainer targetMotionDataIntervalContainer)
        {
            if (timeToCollision < 0f || timeToCollision == float.MaxValue)
            {
                return float.MaxValue;
            }

            float ownerLongitudinalBrakingDeceleration;
            bool ownerHasBrakingDeceleration = MotionDataAnalysisHelpers.TryEstimateBrakingDeceleration(ownerLongitudinalVelocity, ref ownerMotionDataIntervalContainer.brakingLevelMotionData, out ownerLongitudinalBrakingDeceleration);

            float targetLongitudinalBrakingDeceleration;
            bool targetHasBrakingDeceleration = MotionDataAnalysisHelpers.TryEstimateBrakingDeceleration(targetLongitudinalVelocity, ref targetMotionDataIntervalContainer.brakingLevelMotionData, out targetLongitudinalBrakingDeceleration);

            if (!ownerHasBrakingDeceleration)
            {
                // Assume no deceleration because we are slower than minimum threshold
                ownerLongitudinalBrakingDeceleration = 0f;
            }

            if (!targetHasBrakingDeceleration)
            {
                targetLongitudinalBrakingDeceleration = 0f;
            }

            // In order to keep safe distance from other car and prevent ownerCar arrives at contact point when otherCar has displaced away due to deceleration, we decrease accelerations a bit more : percieved accelerations provided for all possible types of accelerations of other (acceleration, deceleration, constant speed)
            float ownerAcceleration = math.max(ownerLongitudinalBrakingDeceleration + ownerLongitudinalAcceleration, math.min(ownerLongitudinalBrakingDeceleration, ownerLongitudinalAcceleration));
            float targetAcceleration = math.max(targetLongitudinalBrakingDeceleration + targetLongitudinalAcceleration, math.min(targetLongitudinalBrakingDeceleration, targetLongitudinalAcceleration));

            // Example: target speed 20, accelerations −2 and −3, ttc 2 and gap 10 give 20 + (0.5 ×
            // 1 × 4 + 10) / 2 = 26.
            float desiredVelocity = targetLongitudinalVelocity + (0.5f * (targetAcceleration - ownerAcceleration) * timeToCollision * timeToCollision + noseToTail) / timeToCollision;

            return math.max(desiredVelocity, 1f); // Minimum velocity is 1m/s
        }

        /// <summary>
        /// Eligible when the lane-based in-front test passes, or when the flat bounds data overlaps
        /// laterally and reports the target physically ahead.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsEligibleToFollowSpeed(in AiOpponentBoundsFlatIntersectionData aiOpponentBoundsFlatIntersectionData, bool isOpponentInFront)
        {
            return isOpponentInFront || IsFrontObstacleFromBounds(in aiOpponentBoundsFlatIntersectionData);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsFrontObstacleFromBounds(in AiOpponentBoundsFlatIntersectionData aiOpponentBoundsFlatIntersectionData)
        {
            return aiOpponentBoundsFlatIntersectionData.IsOverlappingLaterally() && HasOpponentPriority(in aiOpponentBoundsFlatIntersectionData);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool HasOpponentPriority(in AiOpponentBoundsFlatIntersectionData aiOpponentBoundsFlatIntersectionData)
        {
            return aiOpponentBoundsFlatIntersectionData.IsPhysicallyAhead();
        }
    }
}

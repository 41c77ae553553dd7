/*
 * Static, inlined helpers that turn racing line queries and vehicle dynamics into a dashed guide
 * mesh. ComputeTraversalRequestsDistances lays out where along the line to sample.
 * ComputeNextTurnData picks the turn whose braking point comes first. UpdateRacingLineMesh
 * consumes both through the shared RacingLineMeshTopologyData and writes four vertices and four
 * colors per dash. Per-dash color coefficients live in the mesh's images data between frames, are
 * eased toward a target each frame, and are reset when the vehicle passes their dash.
 */
using System;
using System.Runtime.CompilerServices;
using Drasario.Common;
using Drasario.DOTS;
using Drasario.RacingLine.DOTS;
using Drasario.Vehicle.DOTS;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace Drasario.Racing.RacingLine
{
    public static class RacingLineMeshUtility
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ComputeTraversalRequestsDistances(
            in RacingLineDataCacheSystem.RacingLineUserData userData, in RacingLineMeshImagesSettings drawSettings,
            ref NativeArray<float> traversalDistances, float initialCrossedDistance)
        {
            // Fills 1 + 2 * ImagesCount entries, so traversalDistances must be at least that long.
            // Entry 0 places the first sample, and each image then gets a gap entry followed by a
            // dash-length entry.
            int traversalDistancesIndex = 0;
            float imagePeriod = drawSettings.ImageLength + drawSettings.ImageInterval;
            // The phase of the distance travelled since initialCrossedDistance, taken modulo one
            // dash period, anchors the dashes to the track instead of to the vehicle. For example,
            // with length 2 and interval 1 the period is 3; a travelled distance of 10 gives phase
            // 1, and with offset 0.5 the first entry is -1 - 0.5 - 1 = -2.5. C# % keeps the sign
            // of the dividend, so a negative travelled distance gives a negative phase.
            traversalDistances[traversalDistancesIndex] =
                -((userData.crossedDistance - initialCrossedDistance) % imagePeriod) -
                drawSettings.InitialCrossedDistanceOffset - drawSettings.ImageInterval;
            traversalDistancesIndex++;
            for (int i = 0; i < drawSettings.ImagesCount; i++)
            {
                traversalDistances[traversalDistancesIndex] = drawSettings.ImageInterval;
                traversalDistancesIndex++;
                traversalDistances[traversalDistancesIndex] = drawSettings.ImageLength;
                traversalDistancesIndex++;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static NextTurnData ComputeNextTurnData(
            in MotionDataContainer motionDataIntervalContainer,
            in VehicleDynamicsInfosComponentData dynamicsInfosComponentData,
            in VehicleDynamicsComponentData dynamicsComponentData,
            in NativeList<RacingLineTurn> turns,
            in RacingLineMeshBrakingDistanceSettings brakingDistanceSettings, float timeStep)
        {
            NativeVehicleDynamics nativeVehicleDynamics = dynamicsComponentData.NativeVehicleDynamics;
            var absoluteLongitudinalVelocity = nativeVehicleDynamics.LongitudinalVelocity;
            var turnsCount = turns.Length;

            // -1 means no turn was selected, and the method then falls through to the "no turn"
            // result.
            var targetTurnIndex = -1;
            var minDistance = float.MaxValue;
            var targetTurnEstimatedBrakingDistance = 0f;

            for (var turnIndex = 0; turnIndex < turnsCount; turnIndex++)
            {
                var turnEstimatedBrakingDistance = ComputeTurnEstimatedBrakingDistance(
                    turns[turnIndex],
                    absoluteLongitudinalVelocity,
                    in dynamicsInfosComponentData, in dynamicsComponentData,
                    motionDataIntervalContainer,
                    brakingDistanceSettings.VelocityCautionCoefficient, timeStep,
                    brakingDistanceSettings.TurnMaxVelocityCoefficient, brakingDistanceSettings.TurnCurvatureCoefficient,
                    brakingDistanceSettings.ReactionTimeToBrake
                );
                // This is the distance left before braking must start for this turn. The turn with
                // the smallest such distance wins even if it lies farther away: turn A at 100
                // needing 60 gives 40, turn B at 70 needing 10 gives 60, so A is chosen.
                var distToCurveStart = turns[turnIndex].curveDistanceOffset - turnEstimatedBrakingDistance;
                
                // The strict comparison keeps the earliest turn on ties. A negative value, meaning
                // the braking point is already behind the vehicle, is also eligible and beats any
                // positive one.
                if (distToCurveStart < minDistance)
                {
                    minDistance = distToCurveStart;
                    targetTurnEstimatedBrakingDistance = turnEstimatedBrakingDistance;
                    targetTurnIndex = turnIndex;
                }
            }

            // Turns are found only when the list is non-empty, so an empty list returns the same
            // values the topology data is initialised with.
            if (targetTurnIndex > -1)
            {
                return new NextTurnData(true, turns[targetTurnIndex].curveDistanceOffset,
                    targetTurnEstimatedBrakingDistance);
            }

            return new NextTurnData(false, float.MaxValue, 0);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void UpdateRacingLineMesh(float3 vehiclePosition, float deltaTime, ref RacingLineMeshData racingLineMeshData,
            ref int previousFirstImageIndex,
            in RacingLineMeshTopologyData racingLineMeshTopologyData, ref RacingLineMeshDrawSettings drawSettings)
        {
            // The braking distance is read here from the previous ComputeNextTurnData result
            // stored in the shared slot, not recomputed.
            var nextTurnData = racingLineMeshTopologyData.nextTurnData;
            var nextTurnEstimatedBrakingDistance = nextTurnData[0].nextTurnEstimatedBrakingDistance;

            var imagesSettings = drawSettings.ImagesSettings;
            var imagePeriod = imagesSettings.ImageLength + imagesSettings.ImageInterval;
            
            var drawingData = racingLineMeshTopologyData.drawingData;
            var userCrossedDistance = drawingData[0].UserCrossedDistance;
            // The number of whole dash periods travelled, wrapped to the image count, gives the
            // ring-buffer slot of the first dash. For example, period 3, 10 images and a distance
            // of 47 give floor(15.67) = 15, so slot 5. The abs makes travel in either direction
            // count forward.
            var firstImageIndex = (int)(FloatExtensions.Modulo(math.floor(math.abs(
                userCrossedDistance - drawingData[0].InitialLength)
                / imagePeriod), imagesSettings.ImagesCount));
            
            ResetRacingLineMeshImageData(firstImageIndex, ref previousFirstImageIndex,
                ref racingLineMeshData.ImagesData, imagesSettings.ImagesCount);

            // Peak warning strength for the braking zone comes from the braking distance through
            // ClampedIntervalLerp over the 0 to 5 interval; per-dash colors are later eased toward
            // this value.
            var wrongColorCoefficient =
                MathUtils.ClampedIntervalLerp(nextTurnEstimatedBrakingDistance, 0, 5, 0, 1);

            var rawImagesCount = imagesSettings.ImagesCount;
            // Registration data holds one leading point plus a start and end point per dash, so a
            // list of length L describes (L - 1) / 2 dashes.
            var foundImagesDataCount =
                (racingLineMeshTopologyData.requestRegistrationDataList.Length - 1) / 2;
            // When the request found some dashes but not all, for example near the end of the
            // line, the missing ones are padded. When it found none, positions keep whatever they
            // last held.
            if (foundImagesDataCount > 0 && foundImagesDataCount < rawImagesCount)
            {
                FillUnusedRegistrationData(racingLineMeshTopologyData.requestRegistrationDataPositions,
                    racingLineMeshTopologyData.requestRegistrationDataRightDirections, rawImagesCount,
                    foundImagesDataCount);
            }

            UpdateRacingLineMeshData(vehiclePosition, firstImageIndex, ref racingLineMeshData,
                racingLineMeshTopologyData, ref drawSettings,
                wrongColorCoefficient, deltaTime, imagePeriod);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static float ComputeTurnEstimatedBrakingDistance(RacingLineTurn turn,
            float longitudinalVelocity, in VehicleDynamicsInfosComponentData dynamicsInfosComponentData,
            in VehicleDynamicsComponentData dynamicsComponentData, MotionDataContainer motionDataIntervalContainer,
            float velocityCautionCoefficient, float timeStep,
            float turnMaxVelocityCoefficient, float turnCurvatureCoefficient, float reactionTimeToBrake)
        {
            var targetIntervalBrakingDistance = 0f;

            // A zero coefficient disables the estimate entirely; this also prevents the division
            // by turnCurvatureCoefficient below.
            if (turnCurvatureCoefficient == 0)
            {
                return 0f;
            }

            if (turn.apexLinkId != RacingLineGateLinkId.NULL &&
                turn.curveDistanceOffset + turn.apexDistanceFromCurveStart >= 0)
            {
                // A caution coefficient near 0 would divide by zero, so the radius is instead
                // treated as effectively straight at 100000. Larger caution coefficients shrink
                // the radius and therefore lower the allowed curve speed.
                var curvatureRadius =
                    Mathf.Approximately(velocityCautionCoefficient, 0f)
                        ? 100000f
                        : Mathf.Abs(turn.PseudoCurvatureRadius) / velocityCautionCoefficient;
                var turnMaxVelocity = VelocityEstimationsHelpers.GetCarMaxCurveVelocity(
                    dynamicsInfosComponentData.NativeVehicleDynamicsInfos, dynamicsComponentData.NativeVehicleDynamics,
                    curvatureRadius, timeStep);
                turnMaxVelocity *= turnMaxVelocityCoefficient;

                
                // The radius used for the curvature widening is scaled separately from the one
                // used for the speed limit.
                curvatureRadius = curvatureRadius / turnCurvatureCoefficient;
                // The widening applies only when the radius is non-zero and a non-zero estimate
                // was produced. Otherwise the value written by TryEstimateBrakingDistance is
                // returned unchanged.
                if (!Mathf.Approximately(curvatureRadius, 0f) && MotionDataAnalysisHelpers.TryEstimateBrakingDistance(longitudinalVelocity,
                    turnMaxVelocity, ref motionDataIntervalContainer.brakingLevelMotionData,
                    out targetIntervalBrakingDistance) && !Mathf.Approximately(targetIntervalBrakingDistance,0f))
                {
                    // The inverse radius is used as an angle in radians, and dividing by its
                    // cosine lengthens the distance slightly on tight turns. For example, a 40 m
                    // estimate with radius 50 gives angle 0.02 and about 40.008 m; at 30 m/s with
                    // a 0.5 s reaction time, 15 m is then added, for about 55 m in total.
                    float turnAngle = 1 / curvatureRadius;
                    targetIntervalBrakingDistance =  targetIntervalBrakingDistance / math.cos(turnAngle);
                    targetIntervalBrakingDistance += longitudinalVelocity * reactionTimeToBrake;
                }
                
            }

            return targetIntervalBrakingDistance;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void ResetRacingLineMeshImageData(int firstImageIndex, ref int previousFirstImageIndex,
            ref NativeArray<RacingLineImageData> imagesData, int imagesCount)
        {
            // -1 marks the first update, when there is nothing to clear and the current slot is
            // only recorded.
            if (previousFirstImageIndex != -1)
            {
                // Walks forward from the old first slot to the new one and zeroes every slot
                // passed, so a slot reused for a new dash ahead starts neutral. A backward jump
                // wraps around: previous 8, new 1 and 10 images reset slots 8, 9 and 0.
                // firstImageIndex must lie within 0 to imagesCount - 1, or the loop never reaches
                // it.
                while (firstImageIndex != previousFirstImageIndex)
                {
                    imagesData[previousFirstImageIndex] = new RacingLineImageData()
                    {
                        colorCoefficient = 0,
                    };
                    previousFirstImageIndex =
                        (int)FloatExtensions.Modulo(previousFirstImageIndex + 1, imagesCount);
                }
            }
            else
            {
                previousFirstImageIndex = firstImageIndex;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void FillUnusedRegistrationData(NativeArray<float3> requestRegistrationDataPositions,
            NativeArray<float3> requestRegistrationDataDirections, int imagesCount, int foundImagesDataCount)
        {
            // Every missing dash copies both endpoints of the last found dash, so the missing
            // dashes collapse onto it rather than keeping stale positions. For example, with 10
            // images and 3 found, dashes 3 to 9 copy entries 5 and 6.
            for (var imageIndex = foundImagesDataCount; imageIndex < imagesCount; imageIndex++)
            {
                var registrationEndIndex = imageIndex * 2 + 1;
                var foundImagesEndDataIndex = (foundImagesDataCount - 1) * 2 + 1;
                requestRegistrationDataPositions[registrationEndIndex] = requestRegistrationDataPositions[foundImagesEndDataIndex];
                requestRegistrationDataPositions[registrationEndIndex + 1] =
                    requestRegistrationDataPositions[foundImagesEndDataIndex + 1];
                requestRegistrationDataDirections[registrationEndIndex] =
                    requestRegistrationDataDirections[foundImagesEndDataIndex];
                requestRegistrationDataDirections[registrationEndIndex + 1] =
                    requestRegistrationDataDirections[foundImagesEndDataIndex + 1];
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void UpdateRacingLineMeshData(float3 vehiclePosition, int firstImageIndex,
            ref RacingLineMeshData racingLineMeshData,
            in RacingLineMeshTopologyData racingLineMeshTopologyData, ref RacingLineMeshDrawSettings drawSettings,
            float wrongColorCoefficient, float deltaTime, float imagePeriod)
        {
            RacingLineMeshGeometrySettings geometrySettings = drawSettings.GeometrySettings;
            RacingLineMeshColorSettings colorSettings = drawSettings.RacingLineMeshColorSettings;
            RacingLineMeshImagesSettings imagesSettings = drawSettings.ImagesSettings;
            float halfImageWidth = imagesSettings.ImageWidth * 0.5f;

            // Cache all arrays to avoid multiple access during the loop
            var vertices = racingLineMeshData.Vertices;
            var colors = racingLineMeshData.Colors;
            var imagesData = racingLineMeshData.ImagesData;

            var drawingData = racingLineMeshTopologyData.drawingData;
            // Dashes are laid out from the drawing data's initial length in steps of one period,
            // so dash k starts at relative distance k * imagePeriod.
            float currentLength = drawingData[0].InitialLength;
            
            var nextTurnData = racingLineMeshTopologyData.nextTurnData;
            var nextTurnDataZero = nextTurnData[0];
            var distanceToNextTurn = nextTurnDataZero.distanceToNextTurn;
            var nextTurnEstimatedBrakingDistance = nextTurnDataZero.nextTurnEstimatedBrakingDistance;

            // The braking zone runs from the braking point to that point plus the braking
            // distance, measured from the first dash. A turn at 50 needing 30 gives a zone from 20
            // to 50. If the braking point is already behind, the zone starts at 0 and ends at the
            // braking distance.
            float brakingDistanceStart = Math.Max(distanceToNextTurn - nextTurnEstimatedBrakingDistance, 0);
            float brakingDistanceEnd = brakingDistanceStart + nextTurnEstimatedBrakingDistance;

            var isColored3d = drawSettings.RacingLineDrawMode == RacingLineDrawMode.Colored3d;

            float imageInitialStart = currentLength;
            float relativeStart = 0.0f;

            var imagesCount = imagesSettings.ImagesCount;
            // Vertices and registration data are indexed by imageOffset, in distance order, while
            // the eased color state uses the rotated slot, so each slot's state stays with the
            // same track dash as that dash draws closer.
            for (var imageOffset = 0; imageOffset < imagesCount; imageOffset++)
            {
                var imageIndex = (int)FloatExtensions.Modulo(firstImageIndex + imageOffset, imagesCount);
                var imageData = imagesData[imageIndex];

                relativeStart = currentLength - imageInitialStart;
                float normalizedImageStart = relativeStart * geometrySettings.InvTotalLength;

                //Height
                var heightOffset = math.lerp(geometrySettings.MeshHeightOffsetBegin,
                    geometrySettings.MeshHeightOffsetEnd, normalizedImageStart);

                //Color
                float colorCoefficient = 0;
                float intervalLength = 1;
                // Dashes before the zone and after it get a target that ramps with their distance
                // from the zone over WrongColorTransitionDistance. Dashes inside the zone get the
                // full warning, and their easing runs five times faster through intervalLength.
                if (nextTurnEstimatedBrakingDistance > 0)
                {
                    var relativeStartToBrakingDistanceStart = brakingDistanceStart - relativeStart;
                    if (relativeStartToBrakingDistanceStart > 0)
                    {
                        colorCoefficient = MathUtils.ClampedIntervalLerp(relativeStartToBrakingDistanceStart,
                            colorSettings.WrongColorTransitionDistance,
                            0, 0,
                            wrongColorCoefficient);
                    }
                    else
                    {
                        var relativeStartToBrakingDistanceEnd = brakingDistanceEnd - relativeStart;
                        if (relativeStartToBrakingDistanceEnd < 0)
                        {
                            colorCoefficient = MathUtils.ClampedIntervalLerp(relativeStartToBrakingDistanceEnd,
                                -colorSettings.WrongColorTransitionDistance,
                                0,
                                0,
                                wrongColorCoefficient);
                        }
                        else
                        {
                            colorCoefficient = wrongColorCoefficient;
                            intervalLength = 5;
                        }
                    }
                }

                // The coefficient moves toward its target by at most intervalLength * velocity *
                // deltaTime per frame, using the wrong-color velocity when rising and the
                // good-color velocity when falling. For example, from 0.2 toward 1 at velocity 2
                // with deltaTime 0.016, it reaches 0.232, or 0.36 inside the zone.
                if (colorCoefficient > imageData.colorCoefficient)
                {
                    colorCoefficient = math.min(
                        imageData.colorCoefficient + intervalLength * colorSettings.WrongColorTransitionVelocity * deltaTime,
                        colorCoefficient);
                }
                else if (colorCoefficient < imageData.colorCoefficient)
                {
                    colorCoefficient = math.max(
                        imageData.colorCoefficient - intervalLength * colorSettings.GoodColorTransitionVelocity * deltaTime,
                        colorCoefficient);
                }

                imageData.colorCoefficient = colorCoefficient;

                // Registration entry 2k + 1 is dash k's start and 2k + 2 is its end. Positions are
                // made relative to the vehicle, and the quad is widened along the right direction
                // sampled at each end.
                var start = racingLineMeshTopologyData.requestRegistrationDataPositions[imageOffset * 2 + 1] -
                            vehiclePosition;
                start.y += heightOffset;
                // Each dash owns four consecutive vertices: start left, start right, end left and
                // end right.
                var index = imageOffset * 4;
                var normal = racingLineMeshTopologyData.requestRegistrationDataRightDirections[imageOffset * 2 + 1];

                vertices[index++] = (start - normal * halfImageWidth);
                vertices[index++] = (start + normal * halfImageWidth);

                var end = racingLineMeshTopologyData.requestRegistrationDataPositions[imageOffset * 2 + 2] -
                          vehiclePosition;

                if (isColored3d)
                {
                    // In Colored3d mode only the end is raised, because the start vertices are
                    // already written. The dash therefore tilts upward by up to one dash length as
                    // the warning grows.
                    heightOffset += colorCoefficient * imagesSettings.ImageLength;
                }

                end.y += heightOffset;
                normal = racingLineMeshTopologyData.requestRegistrationDataRightDirections[imageOffset * 2 + 2];

                vertices[index++] = (end - normal * halfImageWidth);
                vertices[index++] = (end + normal * halfImageWidth);

                // All four vertices share one color, so each dash is drawn in a single uniform
                // color.
                Color color = GetColor(relativeStart, colorCoefficient, ref drawSettings.RacingLineMeshColorSettings,
                    drawSettings.RacingLineDrawMode);
                index = imageOffset * 4;

                colors[index] = color;
                colors[++index] = color;
                colors[++index] = color;
                colors[++index] = color;
                currentLength += imagePeriod;

                imagesData[imageIndex] = imageData;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static Color GetColor(float relativeLength, float coefficient,
            ref RacingLineMeshColorSettings colorSettings,
            RacingLineDrawMode racingLineDrawMode)
        {
            Color color;

            // SingleColor2d ignores the warning coefficient. Every mode fades alpha with distance
            // along the line, between FadeBeginDist and FadeEndDist.
            if (racingLineDrawMode == RacingLineDrawMode.SingleColor2d)
            {
                color = colorSettings.SingleColor;
            }
            else
            {
                color = GetColor3d(coefficient, ref colorSettings);
            }

            color.a = MathUtils.ClampedIntervalLerp(relativeLength, colorSettings.FadeBeginDist,
                colorSettings.FadeEndDist, 0, 1);
            return color;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static Color GetColor3d(float coefficient, ref RacingLineMeshColorSettings colorSettings)
        {
            // The curve remaps the coefficient, and the result drives a two-segment gradient: good
            // to intermediate below 0.5, intermediate to wrong above it. For example, 0.25 lands
            // halfway between good and intermediate, and 0.75 lands halfway between intermediate
            // and wrong.
            coefficient =
                AnimationCurveEvaluator.Evaluate(coefficient,
                    ref colorSettings.ColorCurve);
            Color color;
            if (coefficient < 0.5f)
            {
                var t = 2f * coefficient;
                color = Color.Lerp(colorSettings.ColorGood, colorSettings.ColorInter, t);
            }
            else
            {
                var t = 2f * coefficient - 1f;
                color = Color.Lerp(colorSettings.ColorInter, colorSettings.ColorWrong, t);
            }

            return color;
        }
    }
}

/*
 * Turns raw AI control positions into final steering, throttle and braking values for two driving
 * situations, a braking zone and a curve. Each public entry point first asks
 * MotionDataAnalysisHelpers for throttle and braking that reach the target velocity within a
 * situation-specific time. If that fails, the raw pedals are kept, and the raw steering is kept in
 * every case. The result then goes through a private shaping step that limits pedals by steering
 * angle, scales controls by the grip coefficient through the blob's control ratios, and adds the
 * steering offset before clamping steering to -1..1.
 */
using Drasario.Ai.DOTS;
using Drasario.Vehicle.DOTS;
using Unity.Mathematics;

namespace Drasario.GCU3.Ai.DOTS
{
    public static class GCU3PathFollowingControlsHelper
    {
        public static ControlsPosition ComputeBrakingControlsPosition(ref MotionDataContainer    motionDataContainer,
                                                                      ref DrivingSettingsBlob  drivingSettingsBlob,
                                                                      in  ControlsPosition     rawControlsPosition,
                                                                      in  PathLateralDeviation pathLateralDeviation,
                                                                      in  float                targetVelocity,
                                                                      in  TrackCurvatureRadius curvatureRadius,
                                                                      in  SteeringTargetData   steeringTargetData,
                                                                      in  VehicleDynamicsComponentData vehicleDynamicsComponentData,
                                                                      bool                     isMovingSlowly,
                                                                      float                    gripSafetyCoefficient,
                                                                      float                    aiLongitudinalVelocity,
                                                                      float                    steeringPositionOffset)
        {
            var brakingZoneDrivingData = drivingSettingsBlob.brakingZoneDrivingData;
            var steeringPositionTarget = rawControlsPosition.steeringPosition;
            var controlsPosition = new ControlsPosition(steeringPositionTarget, rawControlsPosition.throttlePosition, rawControlsPosition.brakingPosition);
            // When the try call fails, throttle and braking stay as given in rawControlsPosition;
            // steering is never replaced here.
            if (MotionDataAnalysisHelpers.TryComputeVelocityControls(aiLongitudinalVelocity, targetVelocity, brakingZoneDrivingData.brakingZoneTimeToReachVelocity,
                    ref motionDataContainer.globalLevelMotionData, out var throttleLevelTarget, out var brakingLevelTarget))
            {
                controlsPosition = new ControlsPosition(steeringPositionTarget, throttleLevelTarget, brakingLevelTarget);
            }

            // Only the target curvature radius and the steering target angle are passed on from
            // those structs.
            return ComputeBrakingZonePathFollowingControlTargets(controlsPosition, ref drivingSettingsBlob, in pathLateralDeviation, in vehicleDynamicsComponentData.NativeVehicleDynamics, aiLongitudinalVelocity, targetVelocity,
                curvatureRadius.targetCurvatureRadius, steeringTargetData.angle, gripSafetyCoefficient, steeringPositionOffset, isMovingSlowly);
        }

        public static ControlsPosition ComputeZoneControlsPosition(ref MotionDataContainer motionDataContainer, ref DrivingSettingsBlob drivingSettingsBlob,
                                                                    in  ControlsPosition   rawControlsPosition, in VehicleDynamicsComponentData vehicleDynamicsComponentData,
                                                                    float                  targetVelocity, float gripSafetyCoefficient, float aiLongitudinalVelocity,
                                                                    float                  steeringPositionOffset, float steeringAngleTarget)
        {
            var curveDrivingData = drivingSettingsBlob.curveDrivingData;
            var steeringPositionTarget = rawControlsPosition.steeringPosition;
            var controlsPositionResult = new ControlsPosition(steeringPositionTarget, rawControlsPosition.throttlePosition, rawControlsPosition.brakingPosition);
            // This mirrors the braking-zone path but uses the curve timing from curveDrivingData.
            if (MotionDataAnalysisHelpers.TryComputeVelocityControls(aiLongitudinalVelocity, targetVelocity, curveDrivingData.curveTimeToReachVelocity,
                    ref motionDataContainer.globalLevelMotionData, out var throttleLevelTarget, out var brakingLevelTarget))
            {
                controlsPositionResult = new ControlsPosition(steeringPositionTarget, throttleLevelTarget, brakingLevelTarget);
            }
            return ComputeCurvePathFollowingControlTargets(controlsPositionResult, in vehicleDynamicsComponentData.NativeVehicleDynamics, ref drivingSettingsBlob, targetVelocity,
                           gripSafetyCoefficient, steeringPositionOffset, steeringAngleTarget, aiLongitudinalVelocity);
        }
    
        private static ControlsPosition ComputeBrakingZonePathFollowingControlTargets(in  ControlsPosition     rawControlsPosition, ref DrivingSettingsBlob drivingSettingsBlob,
                                                                                       in  PathLateralDeviation pathLateralDeviation, in NativeVehicleDynamics nativeVehicleDynamics,
                                                                                       in  float                aiLongitudinalVelocity, in float brakingTargetSpeed, in float curvatureRadius,
                                                                                       in  float                steeringAngleTarget, float gripCoefficient, float steeringPositionOffset, bool isMovingSlowly)
        {
            ref readonly var brakingZoneDrivingData = ref drivingSettingsBlob.brakingZoneDrivingData;
            var controlsPosition = new ControlsPosition(rawControlsPosition.steeringPosition, rawControlsPosition.throttlePosition, rawControlsPosition.brakingPosition);
            var absLateralDeviation = math.abs(pathLateralDeviation.value);
            var absSteeringAngleTarget = math.abs(steeringAngleTarget);
            var absCurvatureRadius = math.abs(curvatureRadius);
            var minSteeringAngleToSteeringDuringBraking = brakingZoneDrivingData.minSteeringAngleToSteeringDuringBraking;
            // Below the steering-angle threshold the car is treated as braking in a straight line:
            // steering is scaled by a fixed ratio and offset without grip scaling, and braking
            // gets no steering-angle cap.
            if (absSteeringAngleTarget < minSteeringAngleToSteeringDuringBraking)
            {
                controlsPosition.steeringPosition *= brakingZoneDrivingData.straightLineBrakingSteeringPositionRatio;
                controlsPosition.steeringPosition = math.clamp(controlsPosition.steeringPosition + steeringPositionOffset, -1.0f, 1.0f);
            }
            // Trajectory lateral deviation based controls.
            else
            {
                var sameTurnToSteer = new bool();
                // sameTurnToSteer is true when the deviation is moving away from the path. For
                // example, a value of 0.5 after 0.3 gives sign +1 twice (true), while 0.5 after
                // 0.7 gives -1 against +1 (false). With no deviation and no change, both signs are
                // 0, which also counts as true.
                var lateralDeviationVariationSign = math.sign(pathLateralDeviation.value - pathLateralDeviation.previousValue);
                var lateralDeviationSign = math.sign(pathLateralDeviation.value);
                if (lateralDeviationVariationSign == lateralDeviationSign)
                {
                    sameTurnToSteer = true;
                }
                else
                {
                    sameTurnToSteer = false;
                }

                // If this check or the deviation range check fails, steering keeps its raw value
                // with no offset added, and braking is not limited by steering angle.
                if (!isMovingSlowly && sameTurnToSteer)
                {
                    if (absLateralDeviation >= brakingZoneDrivingData.minTrajectoryBrakingLateralDeviationRange)
                    {
                        var steeringRatioMax = brakingZoneDrivingData.trajectoryBrakingMaxSteeringRatio;
                        // ComputeControlRatio moves from the max ratio at grip 0 to the base ratio
                        // at grip 1.
                        var steeringControlRatio = ComputeControlRatio(gripCoefficient, brakingZoneDrivingData.trajectoryBrakingSteeringControlRatio, brakingZoneDrivingData.maxTrajectoryBrakingSteeringControlRatio);
                        controlsPosition.steeringPosition = AdjutSteeringWithGrip(controlsPosition.steeringPosition, gripCoefficient, steeringPositionOffset, steeringControlRatio, steeringRatioMax);
                        // The steering angle is recomputed from the clamped position so that the
                        // braking cap below matches the steering actually commanded.
                        absSteeringAngleTarget = nativeVehicleDynamics.SteeringControl.GetAngleFromPosition(math.abs(controlsPosition.steeringPosition));
                        controlsPosition.brakingPosition = math.min(controlsPosition.brakingPosition,
                            PathFollowingRequests.GetMaxBrakingPedalPositionFromAbsSteeringAngle(absSteeringAngleTarget, 5.0f));
                    }
                }
            }

            // This braking scale applies on every branch above. With grip 1 the factor is 1
            // whatever the ratio; with grip 0 it is 1 minus the max pedal ratio, so a ratio of 0.4
            // leaves 60% of the braking.
            var brakingPedalControlRatio = ComputeControlRatio(gripCoefficient, brakingZoneDrivingData.trajectoryBrakingPedalControlRatio, brakingZoneDrivingData.maxTrajectoryBrakingPedalControlRatio);
            controlsPosition.brakingPosition = AdjustBrakingWithGrip(controlsPosition.brakingPosition, gripCoefficient, brakingPedalControlRatio);
            return controlsPosition;
        }
    
        private static ControlsPosition ComputeCurvePathFollowingControlTargets(in  ControlsPosition   rawControlsPosition, in  NativeVehicleDynamics nativeVehicleDynamics,
                                                                                 ref DrivingSettingsBlob drivingSettingsBlob, float velocityTarget, float gripCoefficient,
                                                                                 float                  steeringPositionOffset, float steeringAngleTarget, float aiLongitudinalVelocity)
        {
            var controlsPosition = new ControlsPosition(rawControlsPosition.steeringPosition, rawControlsPosition.throttlePosition, rawControlsPosition.brakingPosition);
            ref readonly var drivingData = ref drivingSettingsBlob.curveDrivingData;
            var absSteeringAngleTarget = math.abs(steeringAngleTarget);
            var deltaVelocity = aiLongitudinalVelocity - velocityTarget;
            // A positive delta means the car is faster than the target, so only braking is used.
            // An exact match falls to the throttle branch, where braking is also zeroed.
            if (deltaVelocity > 0.0f)
            {
                //Only apply brake.
                controlsPosition.throttlePosition = 0.0f;
                // An excess at or under minDeltaVelocityToUseBraking releases the brake fully.
                // Above it, braking is capped by steering angle only when the angle passes its own
                // threshold.
                if (deltaVelocity > drivingData.minDeltaVelocityToUseBraking)
                {
                    if (absSteeringAngleTarget > drivingData.minAbsSteeringAngleToLimitBrakingInCurve)
                    {
                        controlsPosition.brakingPosition = math.min(controlsPosition.brakingPosition,
                            PathFollowingRequests.GetMaxBrakingPedalPositionFromAbsSteeringAngle(absSteeringAngleTarget, 5.0f));
                    }
                }
                else
                {
                    controlsPosition.brakingPosition = 0.0f;
                }

                var brakingPedalControlRatio = drivingData.curveBrakingControlRatio;
                // The scale factor is 1 - r + r*grip, so with r 0.5 and grip 0.6 the braking keeps
                // 80%.
                controlsPosition.brakingPosition *= 1.0f - brakingPedalControlRatio + brakingPedalControlRatio * gripCoefficient;
            }
            else
            {
                //Only apply throttle.
                controlsPosition.brakingPosition = 0.0f;
                // deltaVelocity is zero or negative here; for example, 20 against a target of 25
                // gives -5. Throttle is kept only while the delta stays below
                // maxDeltaVelocityToUseThrottle, and is zeroed otherwise.
                if (deltaVelocity < drivingData.maxDeltaVelocityToUseThrottle)
                {
                    if (absSteeringAngleTarget > drivingData.minAbsSteeringAngleToLimitThrottleInCurve)
                    {
                        // The braking-pedal limit is reused for throttle but mapped to 0.1 + 0.9
                        // times its value, so 0.5 becomes 0.55 and the cap is never below 0.1 for
                        // a limit of zero or more.
                        controlsPosition.throttlePosition = math.min(controlsPosition.throttlePosition,
                            PathFollowingRequests.GetMaxBrakingPedalPositionFromAbsSteeringAngle(absSteeringAngleTarget, 5.0f) * 0.9f + 0.1f);
                    }

                    var throttlePedalControlRatio = drivingData.curveThrottleControlRatio;
                    controlsPosition.throttlePosition *= 1.0f - throttlePedalControlRatio + throttlePedalControlRatio * gripCoefficient;
                }
                else
                {
                    controlsPosition.throttlePosition = 0.0f;
                }
            }

            // In every curve case, steering is scaled by grip and offset, then clamped to -1..1.
            var steeringControlRatio = drivingData.curveSteeringControlRatio;
            controlsPosition.steeringPosition *= 1.0f - steeringControlRatio + steeringControlRatio * gripCoefficient;
            controlsPosition.steeringPosition = math.clamp(controlsPosition.steeringPosition + steeringPositionOffset, -1.0f, 1.0f);
            return controlsPosition;
        }
    
        private static float AdjutSteeringWithGrip(float steeringPosition, float gripCoefficient, float steeringPositionOffset, float steeringControlRatio, float maxSteeringRatio)
        {
            // Steering is limited symmetrically to ±coefficient before the offset is added. With
            // maxSteeringRatio 0.8, ratio 0.5 and grip 0.6, the coefficient is 0.8 × 0.8 = 0.64,
            // so a steering of 0.9 becomes 0.64, and an offset of 0.1 makes it 0.74.
            var coefficient = maxSteeringRatio * (1.0f - steeringControlRatio + steeringControlRatio * gripCoefficient);
            return math.clamp(math.clamp(steeringPosition, -coefficient, coefficient) + steeringPositionOffset, -1.0f, 1.0f);
        }
        /// <summary>
        /// Uses the same 1 - r + r*grip scaling as the curve braking, so grip 1 leaves braking
        /// unchanged.
        /// </summary>
        private static float AdjustBrakingWithGrip(float brakingPosition, float gripCoefficient, float brakingControlRatio)
        {
            return brakingPosition * (1.0f - brakingControlRatio + brakingControlRatio * gripCoefficient);
        }
        private static float AdjustThrottleWithGrip(float throttlePosition, float gripCoefficient, float throttleControlRatio)
        {
            return throttlePosition * (1.0f - throttleControlRatio + throttleControlRatio * gripCoefficient);
        }
        /// <summary>
        /// The lerp arguments are reversed so that low grip yields the max ratio: min 0.2, max 0.6
        /// and grip 0.25 give 0.6 + (0.2 - 0.6) × 0.25 = 0.5.
        /// </summary>
        private static float ComputeControlRatio(float gripCoefficient, float minControlRatio, float maxControlRatio)
        {
            return math.lerp(maxControlRatio, minControlRatio, gripCoefficient);
        }
    }
}

/*
 * Turns raw steering, throttle and braking positions into path-following control targets by
 * scaling each one with a grip coefficient. The scaling depends on the driving mode: default
 * driving, a curve, or a braking zone. Per-mode tuning ratios come from the structs here, read
 * through a DrivingSettingsBlob, and ComputeControlRatio blends each min/max pair by grip.
 * PathFollowingRequests registers the components an entity needs through an EntityCommandBuffer.
 * Each compute method works on a copy of the raw ControlsPosition, and where steering is adjusted,
 * the offset from ComputeSteeringTargetOffset is added after grip scaling and clamped to [-1, 1].
 */
using System.Runtime.CompilerServices;
using Drasario.Serialization;
using Drasario.Vehicle.DOTS;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Request owning path-following data.
    /// </summary>
    public struct PathFollowingControlTargets : IComponentData
    {
        /// <summary>
        /// The controls position this component carries. It is the only field the constructor takes
        /// from its caller.
        /// </summary>
        public ControlsPosition value;
        /// <summary>
        /// The three enable flags and the accelerator and brake values are all reset by the
        /// constructor, with flags false and values 0.
        /// </summary>
        public bool enableExternalBrake;
        public bool enableExternalTorqueMotor;
        public bool enableExternalTorqueBrakes;
        public float accelerator;
        public float brake;

        /// <summary>
        /// Wraps a controls position and starts with no external brake or torque control and zero
        /// accelerator and brake. AddComponent&lt;PathFollowingControlTargets&gt; in
        /// AddPathFollowingComponentsToEntity adds the default struct instead, so there the
        /// controls position is also default.
        /// </summary>
        public PathFollowingControlTargets(ControlsPosition value)
        {
            this.value = value;
            enableExternalBrake = false;
            enableExternalTorqueMotor = false;
            enableExternalTorqueBrakes = false;
            accelerator = 0f;
            brake = 0f;
        }
    }

    /// <summary>
    /// Request owning the closest zone data; this component is owned by <see cref="PathFollowingSystemGroup"/>.
    /// </summary>
    public struct ClosestZoneData : IComponentData
    {
        /// <summary>
        /// Whether a closest zone was found; the constructor takes this flag, the zone and its
        /// index together from the caller.
        /// </summary>
        public bool                   hasFoundClosestZone;
        public int                    zoneIndex;
        public PathCurve              zone;
        public bool                   isInZone;
        public bool                   hasFoundNextBrakingPoint;
        public PathDataPointId        nextBrakingPointId;
        /// <summary>
        /// Stored as a byte, so the count is limited to the range 0 to 255.
        /// </summary>
        public byte                   remainingBrakingPointsInCurve;

        /// <summary>
        /// Starts with no next braking point: hasFoundNextBrakingPoint is false, nextBrakingPointId
        /// is PathDataPointId.NO_ID and the remaining count is 0. The isRegistrationInZone argument
        /// is stored as isInZone.
        /// </summary>
        public ClosestZoneData(bool hasFoundClosestZone, PathCurve zone, int zoneIndex, bool isRegistrationInZone)
        {
            this.hasFoundClosestZone           = hasFoundClosestZone;
            this.zone                          = zone;
            this.zoneIndex                     = zoneIndex;
            this.isInZone                      = isRegistrationInZone;
            this.hasFoundNextBrakingPoint      = false;
            this.nextBrakingPointId            = PathDataPointId.NO_ID;
            this.remainingBrakingPointsInCurve = 0;
        }
    }

    /// <summary>
    /// In braking zone data, control is controlled by controlling velocity (the velocity target is set to the target velocity of the closest zone), these data are used to tweak the controls to improve behaviour;
    /// they are entity-specific data.
    /// </summary>
    public struct BrakingZoneDrivingData
    {
        [Tooltip("The time (in s) to reach the target velocity in a braking zone.")]
        [DtdSerializeField]
        public float brakingZoneTimeToReachVelocity;

        /// <summary>
        /// Compared against the absolute steering angle target in
        /// ComputeBrakingZonePathFollowingControlTargets. Below it, steering is not grip-limited
        /// and the raw throttle is not zeroed.
        /// </summary>
        [Tooltip("If the steering angle (in rad) is inferior to this value, the vehicle should almost not steer during the braking.")]
        [DtdSerializeField]
        public float minSteeringAngleToSteeringDuringBraking;
        [Tooltip("The ratio [0;1] applied to the steering position when the steering angle is low.")]
        [DtdSerializeField]
        public float straightLineBrakingSteeringPositionRatio;

        /// <summary>
        /// Base value of ComputeDeviationThreshold. There it is multiplied by a speed factor in [0,
        /// 1], the grip coefficient and a curvature factor in [0.4, 1], so the effective threshold
        /// never exceeds this value times grip when grip is non-negative.
        /// </summary>
        [Tooltip("If the vehicle has a higher lateral deviation than this value, it should brake less to regain some control and follow the trajectory.")]
        [DtdSerializeField]
        public float minTrajectoryBrakingLateralDeviationRange;

        /// <summary>
        /// This value and maxTrajectoryBrakingSteeringControlRatio are the ends that
        /// ComputeControlRatio blends by grip: grip 1 yields this value, grip 0 yields the max.
        /// </summary>
        [Tooltip("The minimum ratio [0;1] of the control coefficient that is linked to the steering when the vehicle tries to stick to its trajectory during the braking. The higher the value, the more the steering position is decreased by a low control coefficient.")]
        [DtdSerializeField]
        public float trajectoryBrakingSteeringControlRatio;
        [Tooltip("The maximum ratio [0;1] of the control coefficient that is linked to the steering when the vehicle tries to stick to its trajectory during the braking. The higher the value, the more the steering position is decreased by a low control coefficient.")]
        [DtdSerializeField]
        public float maxTrajectoryBrakingSteeringControlRatio;
        /// <summary>
        /// Multiplies the grip-based steering limit in AdjutSteeringWithGrip. For example, 0.5 with
        /// a grip factor of 0.8 caps steering at ±0.4 before the offset is added.
        /// </summary>
        [Tooltip("The ratio [0;1] applied to the max steering when the vehicle tries to stick to its trajectory during the braking.")]
        [DtdSerializeField]
        public float trajectoryBrakingMaxSteeringRatio;

        /// <summary>
        /// Paired with maxTrajectoryBrakingPedalControlRatio the same way, and used to scale the
        /// braking pedal chosen in the braking zone.
        /// </summary>
        [Tooltip("The minimum ratio [0;1] of the control coefficient that is linked to the braking pedal when the vehicle tries to stick to its trajectory during the braking." +
                 "The higher the value, the more the braking pedal position is decreased by a low control coefficient.")]
        [DtdSerializeField]
        public float trajectoryBrakingPedalControlRatio;
        [Tooltip("The maximum ratio [0;1] of the control coefficient that is linked to the braking pedal when the vehicle tries to stick to its trajectory during the braking." +
                 "The higher the value, the more the braking pedal position is decreased by a low control coefficient.")]
        [DtdSerializeField]
        public float maxTrajectoryBrakingPedalControlRatio;

        /// <summary>
        /// The argument order differs from the field order: the pedal control ratio is the seventh
        /// argument, and the two max ratios come last with defaults of 0.8 for steering and 1.0 for
        /// the pedal.
        /// </summary>
        public BrakingZoneDrivingData(float brakingZoneTimeToReachVelocity, float minSteeringAngleToSteeringDuringBraking, float straightLineBrakingSteeringPositionRatio, float minTrajectoryBrakingLateralDeviationRange, float trajectoryBrakingSteeringControlRatio, float trajectoryBrakingMaxSteeringRatio,float trajectoryBrakingPedalControlRatio, float maxTrajectoryBrakingSteeringControlRatio = 0.8f, float maxTrajectoryBrakingPedalControlRatio = 1.0f)
        {
            this.brakingZoneTimeToReachVelocity                = brakingZoneTimeToReachVelocity;
            this.minSteeringAngleToSteeringDuringBraking       = minSteeringAngleToSteeringDuringBraking;
            this.straightLineBrakingSteeringPositionRatio      = straightLineBrakingSteeringPositionRatio;
            this.minTrajectoryBrakingLateralDeviationRange     = minTrajectoryBrakingLateralDeviationRange;

            //Steering
            this.trajectoryBrakingSteeringControlRatio         = trajectoryBrakingSteeringControlRatio;
            this.maxTrajectoryBrakingSteeringControlRatio      = maxTrajectoryBrakingSteeringControlRatio;
            this.trajectoryBrakingMaxSteeringRatio             = trajectoryBrakingMaxSteeringRatio;

            //Braking pedal
            this.trajectoryBrakingPedalControlRatio            = trajectoryBrakingPedalControlRatio;
            this.maxTrajectoryBrakingPedalControlRatio         = maxTrajectoryBrakingPedalControlRatio;
        }
    }

    /// <summary>
    /// In curve driving, control is controlled by controlling velocity (the velocity target is set to the target velocity of the closest zone), these data are used to tweak the controls to improve behaviour.
    /// </summary>
    public struct CurveDrivingData
    {
        [Tooltip("The time (in s) to reach the target velocity in a curve, outside of a brakign zone.")]
        [DtdSerializeField]
        public float curveTimeToReachVelocity;
        /// <summary>
        /// The curve braking branch needs current minus target velocity to be strictly above this
        /// value.
        /// </summary>
        [Tooltip("The min difference between the current velocity and the target velocity (current - target) to use the braking in a curve.")]
        [DtdSerializeField]
        public float minDeltaVelocityToUseBraking;
        /// <summary>
        /// The curve throttle branch needs current minus target velocity to be at or below this
        /// value. The throttle check comes first, so it wins where both ranges overlap.
        /// </summary>
        [Tooltip("The max difference between the current velocity and the target velocity (current - target) to use the throttle in a curve.")]
        [DtdSerializeField]
        public float maxDeltaVelocityToUseThrottle;
        /// <summary>
        /// In the current curve method, braking is grip-adjusted only when the absolute steering
        /// angle is at or below this value. The obsolete overload applies the pedal cap only above
        /// it.
        /// </summary>
        [Tooltip("The minimum absolute steering angle (in rad) to limit the braking in the curves.")]
        [DtdSerializeField]
        public float minAbsSteeringAngleToLimitBrakingInCurve;
        /// <summary>
        /// The throttle counterpart of the braking angle limit; the same opposite use applies
        /// between the two curve methods.
        /// </summary>
        [Tooltip("The minimum absolute steering angle (in rad) to limit the throttle in the curves.")]
        [DtdSerializeField]
        public float minAbsSteeringAngleToLimitThrottleInCurve;

        /// <summary>
        /// Min end of the throttle ratio blend in ComputeControlRatio, reached at grip 1; the max
        /// field below is reached at grip 0.
        /// </summary>
        [Tooltip("The minimum ratio [0;1] of the control coefficient that is linked to the throttle when the vehicle is in a curve." +
                 "The higher the value, the more the steering position is decreased by a low control coefficient.")]
        [DtdSerializeField]
        public float curveThrottleControlRatio;
        [Tooltip("The maximum ratio [0;1] of the control coefficient that is linked to the throttle when the vehicle is in a curve." +
                 "The higher the value, the more the steering position is decreased by a low control coefficient.")]
        [DtdSerializeField]
        public float maxCurveThrottleControlRatio;

        /// <summary>
        /// Min end of the curve braking ratio blend. The obsolete overload uses only this value,
        /// not the max.
        /// </summary>
        [Tooltip("The minimum ratio [0;1] of the control coefficient that is linked to the braking when the vehicle is in a curve. " +
                 "The higher the value, the more the steering position is decreased by a low control coefficient.")]
        [DtdSerializeField]
        public float curveBrakingControlRatio;
        [Tooltip("The maximum ratio [0;1] of the control coefficient that is linked to the braking when the vehicle is in a curve. " +
                 "The higher the value, the more the steering position is decreased by a low control coefficient.")]
        [DtdSerializeField]
        public float maxCurveBrakingControlRatio;

        /// <summary>
        /// Min end of the curve steering ratio blend. It feeds the steering limit in
        /// AdjutSteeringWithGrip.
        /// </summary>
        [Tooltip("The minimum ratio [0;1] of the control coefficient that is linked to the steering when the vehicle is in a curve." +
                 "The higher the value, the more the steering position is decreased by a low control coefficient.")]
        [DtdSerializeField]
        public float curveSteeringControlRatio;
        [Tooltip("The maximum ratio [0;1] of the control coefficient that is linked to the steering when the vehicle is in a curve." +
                 "The higher the value, the more the steering position is decreased by a low control coefficient.")]
        [DtdSerializeField]
        public float maxCurveSteeringControlRatio;

        /// <summary>
        /// The three max ratios default to 1.0, so at zero grip each control is scaled by 1 - 1 + 0
        /// = 0 unless a max is given.
        /// </summary>
        public CurveDrivingData(float curveTimeToReachVelocity, float minDeltaVelocityToUseBraking, float maxDeltaVelocityToUseThrottle, 
                                float minAbsSteeringAngleToLimitBrakingInCurve, float minAbsSteeringAngleToLimitThrottleInCurve, 
                                float curveThrottleControlRatio, float curveBrakingControlRatio, float curveSteeringControlRatio, 
                                float maxCurveThrottleControlRatio = 1.0f, float maxCurveBrakingControlRatio = 1.0f, float maxCurveSteeringControlRatio = 1.0f)
        {
            this.curveTimeToReachVelocity                 = curveTimeToReachVelocity;
            this.minDeltaVelocityToUseBraking             = minDeltaVelocityToUseBraking;
            this.maxDeltaVelocityToUseThrottle            = maxDeltaVelocityToUseThrottle;
            this.minAbsSteeringAngleToLimitBrakingInCurve = minAbsSteeringAngleToLimitBrakingInCurve;
            this.minAbsSteeringAngleToLimitThrottleInCurve= minAbsSteeringAngleToLimitThrottleInCurve;

            //throttle.
            this.curveThrottleControlRatio                = curveThrottleControlRatio;
            this.maxCurveThrottleControlRatio             = maxCurveThrottleControlRatio;

            //braking.
            this.curveBrakingControlRatio                 = curveBrakingControlRatio;
            this.maxCurveBrakingControlRatio              = maxCurveBrakingControlRatio;

            //steering.
            this.curveSteeringControlRatio                = curveSteeringControlRatio;
            this.maxCurveSteeringControlRatio             = maxCurveSteeringControlRatio;
        }
    }

    /// <summary>
    /// In default driving, these data are used to tweak the controls to improve behaviour.
    /// </summary>
    public struct DefaultDrivingData
    {
        /// <summary>
        /// Min and max ends of the default-mode throttle ratio blend, used by
        /// ComputeDefaultPathFollowingControlTargets.
        /// </summary>
        [Tooltip("The minimum ratio [0;1] of the control coefficient that is linked to the throttle when the vehicle is in a curve." +
                 "The higher the value, the more the steering position is decreased by a low control coefficient.")]
        [DtdSerializeField]
        public float defaultThrottleControlRatio;
        [Tooltip("The maximum ratio [0;1] of the control coefficient that is linked to the throttle when the vehicle is in a curve." +
                 "The higher the value, the more the steering position is decreased by a low control coefficient.")]
        [DtdSerializeField]
        public float maxDefaultThrottleControlRatio;

        /// <summary>
        /// Min and max ends of the default-mode braking ratio blend.
        /// </summary>
        [Tooltip("The minimum ratio [0;1] of the control coefficient that is linked to the braking when the vehicle is in a curve." +
                 "The higher the value, the more the steering position is decreased by a low control coefficient.")]
        [DtdSerializeField]
        public float defaultBrakingControlRatio;
        [Tooltip("The maximum ratio [0;1] of the control coefficient that is linked to the braking when the vehicle is in a curve." +
                 "The higher the value, the more the steering position is decreased by a low control coefficient.")]
        [DtdSerializeField]
        public float maxDefaultBrakingControlRatio;

        /// <summary>
        /// Min and max ends of the default-mode steering ratio blend; despite the tooltip text,
        /// they scale the steering position.
        /// </summary>
        [Tooltip("The minimum ratio [0;1] of the control coefficient that is linked to the braking when the vehicle is in a curve." +
                 "The higher the value, the more the steering position is decreased by a low control coefficient.")]
        [DtdSerializeField]
        public float defaultSteeringControlRatio;
        [Tooltip("The maximum ratio [0;1] of the control coefficient that is linked to the braking when the vehicle is in a curve." +
                 "The higher the value, the more the steering position is decreased by a low control coefficient.")]
        [DtdSerializeField]
        public float maxDefaultSteeringControlRatio;

        [Tooltip("The time (in s) to reach the target velocity in a braking zone.")]
        [DtdSerializeField]
        public float defaultTimeToReachVelocity;

        /// <summary>
        /// Only the three min ratios and the time are required; the max ratios default to 1.0.
        /// </summary>
        public DefaultDrivingData(float defaultThrottleControlRatio, float defaultBrakingControlRatio, float defaultSteeringControlRatio, float defaultTimeToReachVelocity, float maxDefaultThrottleControlRatio = 1.0f,
                                  float maxDefaultBrakingControlRatio = 1.0f, float maxDefaultSteeringControlRatio = 1.0f)
        {
            this.defaultThrottleControlRatio    = defaultThrottleControlRatio;
            this.defaultBrakingControlRatio     = defaultBrakingControlRatio;
            this.defaultSteeringControlRatio    = defaultSteeringControlRatio;
            this.defaultTimeToReachVelocity     = defaultTimeToReachVelocity;
            this.maxDefaultThrottleControlRatio = maxDefaultThrottleControlRatio;
            this.maxDefaultBrakingControlRatio  = maxDefaultBrakingControlRatio;
            this.maxDefaultSteeringControlRatio = maxDefaultSteeringControlRatio;
        }
    }

    /// <summary>
    /// Requests scheduling the path-following algorithm components.
    /// </summary>
    public static class PathFollowingRequests
    {
        /// <summary>
        /// Add path following system components to an entity.
        /// </summary>
        public static void AddPathFollowingComponentsToEntity(EntityCommandBuffer entityCommandBuffer, Entity entity, BlobAssetReference<RacingLineToPathParametersBlob> blobReference= default, bool isSteeringClampToRacingLimits = true)
        {
            // Components are queued on the command buffer, so they exist on the entity only after
            // the buffer is played back.
            entityCommandBuffer.AddComponent<ClampedVelocityData>(entity);
            entityCommandBuffer.AddComponent<PathFollowingControlTargets>(entity);
            // A default blob reference is not created, so callers that omit it get no
            // RacingLineToPathParametersBlobContainer.
            if(blobReference.IsCreated)
            {
                entityCommandBuffer.AddComponent<RacingLineToPathParametersBlobContainer>(entity, new RacingLineToPathParametersBlobContainer{ blobReference = blobReference });
            }
            entityCommandBuffer.AddComponent(entity, new SteeringTargetData());
            entityCommandBuffer.AddComponent<ClosestZoneData>(entity);
            entityCommandBuffer.AddComponent<TrackCurvatureRadius>(entity);
            entityCommandBuffer.AddComponent<BroadVelocityTarget>(entity);
            // The clamp flag defaults to true when the caller does not pass it.
            entityCommandBuffer.AddComponent(entity, new SteeringTargetClampSettings{ clampToRacingLimits = isSteeringClampToRacingLimits });
        }

        /// <summary>
        /// Builds a steering position offset from the slip angle, scaled down at speed by the grip
        /// safety coefficient. The result is added after grip scaling by the compute methods that
        /// take steeringPositionOffset.
        /// </summary>
        public static float ComputeSteeringTargetOffset(in float slipAngle, ref DrivingSettingsBlob drivingSettingsBlob,in VehicleDynamicsComponentData vehicleDynamicsComponentData,  
                                                         in float gripSafetyCoefficient, float aiLongitudinalVelocity)
        {
            var steeringPositionOffset = 0.0f;
            // With a zero ratio, the offset stays 0 and the vehicle dynamics are not queried at
            // all.
            if (drivingSettingsBlob.steeringSlipAngleOffsetRatio != 0.0f)
            {
                var nativeVehicleDynamics = vehicleDynamicsComponentData.NativeVehicleDynamics;
                // Converts the slip angle to a steering position through the steering control,
                // then scales it by the configured ratio.
                steeringPositionOffset = nativeVehicleDynamics.SteeringControl.GetPositionFromAngle(slipAngle) * drivingSettingsBlob.steeringSlipAngleOffsetRatio;
            }

            // At or below maxSlowVelocity, the adjustment is 1, so only
            // counterSteeringControlRatio reduces the offset.
            var controlCounterAdjustment = aiLongitudinalVelocity > drivingSettingsBlob.maxSlowVelocity ? gripSafetyCoefficient : 1.0f;

            // For example, a ratio of 0.5 and a coefficient of 0.6 multiply the offset by 1 - 0.3
            // = 0.7.
            steeringPositionOffset *=  1.0f - controlCounterAdjustment*drivingSettingsBlob.counterSteeringControlRatio;

            return steeringPositionOffset;
        }

        /// <summary>
        /// Curve mode: it grip-limits steering, then chooses throttle or braking from the velocity
        /// error and the steering angle of the adjusted steering.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static ControlsPosition ComputeCurvePathFollowingControlTargets(in ControlsPosition rawControlsPosition, in NativeVehicleDynamics nativeVehicleDynamics,
                                                                                 ref DrivingSettingsBlob drivingSettingsBlob, float velocityTarget, 
                                                                                 float gripCoefficient, float steeringPositionOffset, float aiLongitudinalVelocity)
        {
            // Works on a copy so the caller's raw controls stay unchanged.
            var controlsPosition = new ControlsPosition(rawControlsPosition.steeringPosition, rawControlsPosition.throttlePosition, rawControlsPosition.brakingPosition);
            ref CurveDrivingData  curveDrivingData = ref drivingSettingsBlob.curveDrivingData;
            var steeringControlRatio     = ComputeControlRatio(gripCoefficient, curveDrivingData.curveSteeringControlRatio, curveDrivingData.maxCurveSteeringControlRatio);
            // Steering is clamped to ±(1 - r + r·g), then the offset is added and the result is
            // clamped to [-1, 1]. For example, r = 0.5 and g = 0.6 give a limit of ±0.8.
            controlsPosition.steeringPosition = AdjutSteeringWithGrip(controlsPosition.steeringPosition, gripCoefficient, steeringPositionOffset, steeringControlRatio, maxSteeringRatio: 1.0f);

            // The angle comes from the adjusted steering position, not a target angle, so grip
            // clamping and the offset affect the branch choice.
            var absSteeringAngle = nativeVehicleDynamics.SteeringControl.GetAngleFromPosition(math.abs(controlsPosition.steeringPosition));
            // Positive means the vehicle is faster than the velocity target.
            var deltaLongitudinalVelocity = aiLongitudinalVelocity - velocityTarget;

            if (deltaLongitudinalVelocity <= curveDrivingData.maxDeltaVelocityToUseThrottle && absSteeringAngle <= curveDrivingData.minAbsSteeringAngleToLimitThrottleInCurve)
            {
                // The raw throttle is replaced by the relative velocity error. For example, a
                // target of 20 and a current speed of 15 give 5 / 20 = 0.25, clamped to [0, 1].
                var deltaThrottle = math.clamp(math.abs(deltaLongitudinalVelocity) / velocityTarget, 0.0f, 1.0f);
                var throttleControlRatio = ComputeControlRatio(gripCoefficient, curveDrivingData.curveThrottleControlRatio, curveDrivingData.maxCurveThrottleControlRatio);
                controlsPosition.throttlePosition = AdjustThrottleWithGrip(deltaThrottle, gripCoefficient, throttleControlRatio);
                controlsPosition.brakingPosition  = 0.0f;
            }
            else if (deltaLongitudinalVelocity > curveDrivingData.minDeltaVelocityToUseBraking && absSteeringAngle <= curveDrivingData.minAbsSteeringAngleToLimitBrakingInCurve)
            {
                // Caps braking by the steering angle with a 5.0 wheelbase, so harder steering
                // allows less braking.
                var brakingForceActivationThreshold = GetMaxBrakingPedalPositionFromAbsSteeringAngle(absSteeringAngle, 5.0f);
                var brakingPosition                 = math.min(controlsPosition.brakingPosition, brakingForceActivationThreshold);
                var brakingControlRatio             = ComputeControlRatio(gripCoefficient, curveDrivingData.curveBrakingControlRatio, curveDrivingData.maxCurveBrakingControlRatio);
                controlsPosition.brakingPosition    = AdjustBrakingWithGrip(brakingPosition, gripCoefficient, brakingControlRatio);
                // Throttle is cleared whenever braking is applied in a curve.
                controlsPosition.throttlePosition   = 0.0f;
            }
            
            // When neither branch matches, the raw throttle and braking pass through without grip
            // scaling.
            return controlsPosition;
        }

        /// <summary>
        /// Older curve variant. It uses the absolute steering angle target and fixed min ratios
        /// instead of grip-blended ones, and it caps pedals only above the angle limits.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [System.Obsolete("You should use the other method ComputeCurvePathFollowingControlTargets to get better behaviour in zone exit.")]
        public static ControlsPosition ComputeCurvePathFollowingControlTargets(in ControlsPosition rawControlsPosition, ref DrivingSettingsBlob drivingSettingsBlob, float steeringAngleTarget, float velocityTarget, float gripCoefficient, float steeringPositionOffset, float aiLongitudinalVelocity)
        {
            var controlsPosition = new ControlsPosition(rawControlsPosition.steeringPosition, rawControlsPosition.throttlePosition, rawControlsPosition.brakingPosition);
            // Copies the curve data rather than taking a ref, so nothing in the blob is modified.
            var curveDrivingData = drivingSettingsBlob.curveDrivingData;
            var absSteeringAngle = math.abs(steeringAngleTarget);
            var deltaLongitudinalVelocity = aiLongitudinalVelocity - velocityTarget;
            // The vehicle is above the target: throttle is cut, and braking is kept only if the
            // excess passes minDeltaVelocityToUseBraking.
            if (deltaLongitudinalVelocity > 0.0f)
            {
                controlsPosition.throttlePosition = 0.0f;

                if (deltaLongitudinalVelocity > curveDrivingData.minDeltaVelocityToUseBraking)
                {
                    if(absSteeringAngle > curveDrivingData.minAbsSteeringAngleToLimitBrakingInCurve)
                    {
                        // Above the steering angle limit, braking is capped by
                        // GetMaxBrakingPedalPositionFromAbsSteeringAngle.
                        controlsPosition.brakingPosition = math.min(controlsPosition.brakingPosition, GetMaxBrakingPedalPositionFromAbsSteeringAngle(absSteeringAngle, 5.0f));
                    }
                }
                else
                {
                    controlsPosition.brakingPosition = 0.0f;
                }

                var brakingControlRatio = curveDrivingData.curveBrakingControlRatio;
                // Braking is scaled by 1 - r + r·g with the min ratio only; at grip 1 it is
                // unchanged.
                controlsPosition.brakingPosition *= (1.0f -brakingControlRatio + brakingControlRatio * gripCoefficient);

            }
            else
            {
                controlsPosition.brakingPosition = 0.0f;
                if (deltaLongitudinalVelocity < curveDrivingData.maxDeltaVelocityToUseThrottle)
                {
                    if (absSteeringAngle > curveDrivingData.minAbsSteeringAngleToLimitThrottleInCurve)
                    {
                        // Throttle is capped at 0.9·cap + 0.1. Since the cap is at least 0.05, the
                        // allowed throttle is never below 0.145.
                        controlsPosition.throttlePosition = math.min(controlsPosition.throttlePosition, GetMaxBrakingPedalPositionFromAbsSteeringAngle(absSteeringAngle, 5.0f) * 0.9f + 0.1f);
                    }


                    var accelerationControlRatio = curveDrivingData.curveThrottleControlRatio;
                    controlsPosition.throttlePosition *= (1.0f - accelerationControlRatio + accelerationControlRatio * gripCoefficient);
                }
                else
                {
                    // At or below the target but past maxDeltaVelocityToUseThrottle, no throttle
                    // is given.
                    controlsPosition.throttlePosition = 0.0f;
                }
            }

            var steeringControlRatio = curveDrivingData.curveSteeringControlRatio;
            // Steering is scaled, not clamped as in the newer method, and then the offset is added
            // and the result is clamped to [-1, 1].
            controlsPosition.steeringPosition *= (1.0f - steeringControlRatio + steeringControlRatio * gripCoefficient);
            controlsPosition.steeringPosition  = math.clamp(controlsPosition.steeringPosition + steeringPositionOffset, -1.0f, 1.0f);

            return controlsPosition;
        }

        /// <summary>
        /// Default mode: it scales all three raw controls by grip with no branching, then adds the
        /// steering offset.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static ControlsPosition ComputeDefaultPathFollowingControlTargets(in ControlsPosition rawControlsPosition, ref DrivingSettingsBlob drivingSettingsBlob, float gripCoefficient, float steeringPositionOffset)
        {
            var controlsPosition     = new ControlsPosition(rawControlsPosition.steeringPosition, rawControlsPosition.throttlePosition, rawControlsPosition.brakingPosition);
            ref DefaultDrivingData defaultDrivingData = ref drivingSettingsBlob.defaultDrivingData;

            var throttleControlRatio = ComputeControlRatio(gripCoefficient, defaultDrivingData.defaultThrottleControlRatio, defaultDrivingData.maxDefaultThrottleControlRatio);
            // The ratio is lerp(max, min, grip). For example, min 0.2, max 1.0 and grip 0.5 give
            // 0.6, so throttle is multiplied by 1 - 0.6 + 0.3 = 0.7.
            controlsPosition.throttlePosition *= 1.0f - throttleControlRatio + throttleControlRatio * gripCoefficient;

            var brakingControlRatio = ComputeControlRatio(gripCoefficient, defaultDrivingData.defaultBrakingControlRatio, defaultDrivingData.maxDefaultBrakingControlRatio);
            controlsPosition.brakingPosition *= 1.0f - brakingControlRatio + brakingControlRatio * gripCoefficient;

            var steeringControlRatio = ComputeControlRatio(gripCoefficient, defaultDrivingData.defaultSteeringControlRatio, defaultDrivingData.maxDefaultSteeringControlRatio);
            controlsPosition.steeringPosition *= 1.0f - steeringControlRatio + steeringControlRatio*gripCoefficient;
            // The offset is added after grip scaling, so it can push steering past the scaled
            // range up to ±1.
            controlsPosition.steeringPosition  = math.clamp(controlsPosition.steeringPosition + steeringPositionOffset, -1.0f, 1.0f);
            return controlsPosition;
        }

#region BRAKING ZONE
        /// <summary>
        /// Compute the wanted control using the lateral deviation, the steering angle target, the brakingPosition target (this function is used when the agent is in a braking zone).
        /// </summary>
        /// <param name="pathLateralDeviation">The lateral deviation</param>
        /// <param name="steeringAngleTarget">The steering angle target computed by <see cref="SteeringTargetPositionUpdateSystem"/></param>
        /// <param name="gripCoefficient">The grip coefficient</param>
        /// <param name="steeringPositionOffset">The offset applied to the steering position</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static ControlsPosition ComputeBrakingZonePathFollowingControlTargets(in ControlsPosition rawControlsPosition, ref DrivingSettingsBlob drivingSettingsBlob, in PathLateralDeviation pathLateralDeviation,
                                                                                     in NativeVehicleDynamics nativeVehicleDynamics, in float aiSpeed, in float brakingTargetSpeed, in float curvatureRadius, in float steeringAngleTarget,
                                                                                     float gripCoefficient, float steeringPositionOffset, bool isMovingSlowly)
        {
            // Taken by ref from the blob, so the tuning struct is read in place.
            ref BrakingZoneDrivingData brakingZoneDrivingData = ref drivingSettingsBlob.brakingZoneDrivingData;

            var controlsPosition     = new ControlsPosition(rawControlsPosition.steeringPosition, rawControlsPosition.throttlePosition, rawControlsPosition.brakingPosition);


            // Absolute values make the logic independent of turn direction and deviation side.
            var lateralDeviation   = math.abs(pathLateralDeviation.value);
            var steeringAngle      = math.abs(steeringAngleTarget);
            var absCurvatureRadius = math.abs(curvatureRadius);

            // Slow vehicles get the raw controls back with no grip scaling or braking changes.
            if (isMovingSlowly)
            {
                return controlsPosition;
            }

            // Only large steering targets are grip-limited here, and only they cut the throttle;
            // otherwise the raw throttle and steering are kept.
            if (steeringAngle >= brakingZoneDrivingData.minSteeringAngleToSteeringDuringBraking)
            {
                var maxSteeringRatio    = brakingZoneDrivingData.trajectoryBrakingMaxSteeringRatio;
                var steeringControlRatio= ComputeControlRatio(gripCoefficient, brakingZoneDrivingData.trajectoryBrakingSteeringControlRatio, brakingZoneDrivingData.maxTrajectoryBrakingSteeringControlRatio);
                var newSteeringPosition = AdjutSteeringWithGrip(controlsPosition.steeringPosition, gripCoefficient, steeringPositionOffset, steeringControlRatio, maxSteeringRatio);
                controlsPosition.steeringPosition = newSteeringPosition;
                controlsPosition.throttlePosition = 0.0f;
            }

            //Brake if the agent has a high lateral max and cannot stick to its trajectory
            var brakingBaseOnLateralDeviation = 0.0f;
            // The deviation threshold shrinks on tight curves. For example, with speed at or above
            // the target and a radius of 1000, the speed factor is 0.01 and the curvature factor
            // is 0.406, so the threshold is min·0.01·grip·0.406.
            var brakingLateralDeviationThreshold = ComputeDeviationThreshold(aiSpeed, brakingTargetSpeed, absCurvatureRadius, gripCoefficient, brakingZoneDrivingData.minTrajectoryBrakingLateralDeviationRange);
            if (lateralDeviation >= brakingLateralDeviationThreshold)
            {
                var nativeVehicleDynamics2 = nativeVehicleDynamics;
                // Recomputes the angle from the possibly clamped steering position, so the braking
                // cap matches the steering actually sent.
                steeringAngle = nativeVehicleDynamics2.SteeringControl.GetAngleFromPosition(math.abs(controlsPosition.steeringPosition));
                // The raw braking is capped by how hard the vehicle steers.
                brakingBaseOnLateralDeviation = math.min(controlsPosition.brakingPosition, GetMaxBrakingPedalPositionFromAbsSteeringAngle(steeringAngle, 5.0f));
            }

            //Brake if the agent has a high speed and should break to reach the target speed before the end of the zone

            var brakingBaseOnDetectedCurve = 0.0f;
            // The curvature radius is passed signed here. A negative radius gives a factor of 0
            // and a threshold of 1, and a radius of 100000 or more reaches 1.2 once speed is at or
            // above the target.
            var speedThreshold = ComputeSpeedThreshold(aiSpeed, brakingTargetSpeed, curvatureRadius, 1.0f, 1.2f); //Brake closer to the curve if the curve is not sharp
            if (aiSpeed >= brakingTargetSpeed*speedThreshold)
            {
                // Braking follows speed and curve factors only once speed is over
                // target·threshold.
                brakingBaseOnDetectedCurve = ComputeBrakingStrength(aiSpeed, brakingTargetSpeed, lateralDeviation, absCurvatureRadius);
            }

            // The stronger of the two braking reasons wins; if neither applies, braking is 0.
            var brakingPosition       = math.max(brakingBaseOnLateralDeviation, brakingBaseOnDetectedCurve);
            var brakingControlRatio = ComputeControlRatio(gripCoefficient, brakingZoneDrivingData.trajectoryBrakingPedalControlRatio, brakingZoneDrivingData.maxTrajectoryBrakingPedalControlRatio);
            // Braking is always grip-scaled here, even in the branch where steering was left raw.
            controlsPosition.brakingPosition = AdjustBrakingWithGrip(brakingPosition, gripCoefficient, brakingControlRatio);

            return controlsPosition;
        }
        /// <summary>
        /// Forwards to the newer overload with zero AI speed, braking target speed and curvature
        /// radius. Note that nativeVehicleDynamics comes before pathLateralDeviation in this
        /// signature.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [System.Obsolete("You should use the other method ComputeBrakingZonePathFollowingControlTargets to get better braking behaviour.")]
        public static ControlsPosition ComputeBrakingZonePathFollowingControlTargets(in ControlsPosition rawControlsPosition, ref DrivingSettingsBlob drivingSettingsBlob, in NativeVehicleDynamics nativeVehicleDynamics,
                                                                                     in PathLateralDeviation pathLateralDeviation, in float steeringAngleTarget,
                                                                                     float gripCoefficient, float steeringPositionOffset, bool isMovingSlowly)
        {
            return ComputeBrakingZonePathFollowingControlTargets(rawControlsPosition, 
                                                                ref drivingSettingsBlob, 
                                                                pathLateralDeviation, 
                                                                nativeVehicleDynamics, 
                                                                0.0f /*aiSpeed, in float brakingTargetSpeed, in float curvatureRadius*/, 
                                                                0.0f, 
                                                                0.0f, 
                                                                steeringAngleTarget, 
                                                                gripCoefficient, 
                                                                steeringPositionOffset, 
                                                                isMovingSlowly); 
        }

        /// <param name="wheelBase">The wheel base to compute the turn radius</param>
        /// <returns>The braking force ratio needed to reach max speed and follow the perfect trajectory if the wheelbase stay on the trajectory if the steering remains the same</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float GetMaxBrakingPedalPositionFromAbsSteeringAngle(float absSteeringAngle, float wheelBase = 5.0f)
        {
            // For example, 0.1 rad with a wheelbase of 5 gives 5 / 0.0998 ≈ 50.1. An angle of 0
            // divides by zero, giving an infinite radius and, after clamping, a cap of 1.
            var curveRadiusToFollowPerfectTrajectoryAndPreventLateralDeviation = wheelBase/math.sin(absSteeringAngle);
            return GetMaxBrakingPedalPositionFromAbsCurvatureRadius(curveRadiusToFollowPerfectTrajectoryAndPreventLateralDeviation);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float GetMaxBrakingPedalPositionFromAbsCurvatureRadius(float absCurvatureRadius)
        {
            // log(r / 80 + 1) clamped to [0.05, 1]. A radius of 50.1 gives ≈ 0.486, a radius of at
            // least about 137.5 gives 1, and a radius of 4 gives the floor of 0.05.
            return math.clamp(math.log(absCurvatureRadius / 80.0f + 1.0f), 0.05f, 1f);
        }

        /// <summary>
        /// Averages a speed factor and a deviation-to-radius factor, then maps the result between
        /// 0.05 and the curvature cap. For example, speed 30 with target 20, deviation 1 and radius
        /// 100 give combined 0.505 and cap 0.811, so strength ≈ 0.434.
        /// </summary>
        static float ComputeBrakingStrength(float aiSpeed, float maxExpectedSpeed, float absLateralDeviation, float absCurvatureRadius)
        {
            var speedFactor = math.saturate(aiSpeed / maxExpectedSpeed);
            var curveFactor = math.saturate(absLateralDeviation / absCurvatureRadius);
            var combinedWeight = 0.5f;
            var combinedFactor = math.lerp(speedFactor, curveFactor, combinedWeight);

            var maxBrakingPedalPositionFromAbsSteeringAngle = GetMaxBrakingPedalPositionFromAbsCurvatureRadius(absCurvatureRadius);
            var strength = math.lerp(0.05f, maxBrakingPedalPositionFromAbsSteeringAngle, combinedFactor);

            return strength;
        }

        /// <summary>
        /// Returns a value between min and an intensity that rises with speed toward max. Radii
        /// below 100000 pull it toward min, so tight curves use a threshold near min.
        /// </summary>
        static float ComputeSpeedThreshold(float aiSpeed, float maxExpectedSpeed, float curvatureRadius, float min, float max)
        {
            var speedFactor = math.saturate(aiSpeed / maxExpectedSpeed);
            var intensity = math.lerp(min, max, speedFactor);

            var factor = math.saturate(curvatureRadius/100000.0f);
            var threshold = math.lerp(min, intensity, factor);
            return threshold;
        }

        /// <summary>
        /// Uses ComputeSpeedThreshold with [0, 1] as a speed factor, then scales it by grip, the
        /// minimum deviation and a curvature factor in [0.4, 1].
        /// </summary>
        static float ComputeDeviationThreshold(float aiSpeed, float maxExpectedSpeed, float curvatureRadius, float gripCoefficient, float minLateralDeviation)
        {
            var speedFactor = ComputeSpeedThreshold(aiSpeed, maxExpectedSpeed, curvatureRadius, 0.0f, 1.0f);

            //adjust using the curvature radius
            var curvatureRadiusFactor = math.saturate(curvatureRadius / 100000.0f);
            var adjustCurvatureRadiusFactor = math.lerp(0.4f, 1f, curvatureRadiusFactor);

            var threshold = minLateralDeviation * speedFactor * gripCoefficient * adjustCurvatureRadiusFactor;
            return threshold;
        }

        /// <summary>
        /// Clamps steering to the grip limit first, then adds the offset, so the offset can exceed
        /// that limit; only the final [-1, 1] clamp bounds it.
        /// </summary>
        static float AdjutSteeringWithGrip(float steeringPosition, float gripCoefficient, float steeringPositionOffset, float steeringControlRatio, float maxSteeringRatio)
        {
            var ratio = maxSteeringRatio * (1.0f - steeringControlRatio + steeringControlRatio*gripCoefficient);
            var clampedLowSideSteeringPosition = math.clamp(steeringPosition, -ratio, ratio);
            var newSteeringPosition = math.clamp(clampedLowSideSteeringPosition + steeringPositionOffset, -1.0f, 1.0f);
            return newSteeringPosition;
        }

        /// <summary>
        /// With factor 1 - r + r·g, grip 1 leaves braking unchanged and grip 0 scales it by 1 - r.
        /// </summary>
        static float AdjustBrakingWithGrip(float brakingPosition, float gripCoefficient, float brakingControlRatio)
        {
            return brakingPosition * (1.0f - brakingControlRatio + brakingControlRatio * gripCoefficient);
        }

        /// <summary>
        /// Same scaling as braking. For example, r = 0.4 and g = 0.5 multiply the throttle by 0.8.
        /// </summary>
        static float AdjustThrottleWithGrip(float throttlePosition, float gripCoefficient, float throttleControlRatio)
        {
            return throttlePosition * (1.0f - throttleControlRatio + throttleControlRatio * gripCoefficient);
        }

        /// <summary>
        /// lerp(max, min, grip): grip 0 gives the max ratio and grip 1 the min. For example, min
        /// 0.3, max 0.8 and grip 0.5 give 0.55. Grip outside [0, 1] extrapolates beyond the two
        /// ends.
        /// </summary>
        static float ComputeControlRatio(float gripCoefficient, float minControlRatio, float maxControlRatio)
        {
            var controlRatio = math.lerp(maxControlRatio, minControlRatio, gripCoefficient);
            return controlRatio;
        }
        #endregion
    }
}

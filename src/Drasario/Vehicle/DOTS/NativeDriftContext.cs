/*
 * Assists drifting while the driver counter-steers and the body slip angle is large. It scales
 * three effects by curves of slip angle, speed and steering, then applies them as impulses. Each
 * Update first advances NativeContext, then acts on the current state: Disabled clears every
 * output, and any other state recomputes the ratios and optionally applies them. Only afterward
 * does it request Activation or Deactivation for the next step. ComputeDriftRatios fills the
 * public fields, and TryApplyImpulses turns them into a rear lateral friction impulse, a front
 * assisting impulse and a forward velocity gain, writing the changed contact patches back into the
 * car dynamics.
 */
using System.Runtime.CompilerServices;
using Drasario.Common;
using Drasario.DOTS;

using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Vehicle.DOTS
{
    public struct NativeDriftContext
    {
        /// <summary>
        /// Chooses which steering test IsCounterSteering applies.
        /// </summary>
        CounterSteeringTriggeringCondition _counterSteeringTriggeringCondition;

        /// <summary>
        /// Hysteresis pair on absolute slip angle in degrees: strictly above the first the context
        /// may activate, and at or below the second it may deactivate.
        /// </summary>
        float _activationAbsSlipAngleInDeg;
        float _deactivationAbsSlipAngleInDeg;

        /// <summary>
        /// Each effect has a slip-angle curve and a speed curve whose values are multiplied; the
        /// ratio curves are capped at 1 when read.
        /// </summary>
        NativeCurve _assistanceRatioVersusSlipAngleInDegCurve;
        NativeCurve _assistanceRatioVersusVelocityInKmph;

        NativeCurve _oversteeringReductionRatioVersusSlipAngleInDegCurve;
        NativeCurve _oversteeringReductionRatioVersusVelocityInKmph;

        NativeCurve _extraLongitudinalAccelerationInKmphpsVersusSlipAngleInDegCurve;
        NativeCurve _extraLongitudinalAccelerationRatioVersusVelocityInKmphCurve;

        /// <summary>
        /// Maps the steering-versus-yaw measure to a weight, clamped to 0..1, that scales all three
        /// effects.
        /// </summary>
        NativeCurve _driftRatioVersusSteeringCurve;

        /// <summary>
        /// When true, any handbrake pedal input stops counter-steering from being detected.
        /// </summary>
        bool _handBrakeDeactivatesContext;

        public NativeContext NativeContext;

        /// <summary>
        /// OversteeringReductionRatio, AssistanceRatio and ExtraLongitudinalAcceleration are the
        /// final values passed to TryApplyImpulses; the FromSlipAngle and FromVelocity fields keep
        /// their separate factors.
        /// </summary>
        public float OversteeringReductionRatio;

        public float OversteeringReductionRatioFromSlipAngle;
        public float OversteeringReductionRatioFromVelocity;

        public float AssistanceRatio;

        public float AssistanceRatioFromSlipAngle;
        public float AssistanceRatioFromVelocity;

        public float ExtraLongitudinalAcceleration;

        public float ExtraLongitudinalAccelerationInKmphpsFromSlipAngle;
        public float ExtraLongitudinalAccelerationRatioFromVelocity;

        /// <summary>
        /// Rear sliding minus front sliding from the last ComputeDriftRatios, floored at zero.
        /// </summary>
        public float MaxDeltaVelocity;

        public NativeDriftContext(in DriftContextData driftContextData)
        {
            NativeContext = new NativeContext(driftContextData.ActivationTime, driftContextData.DeactivationTime);

            _activationAbsSlipAngleInDeg = driftContextData.ActivationAbsSlipAngleInDeg;
            _deactivationAbsSlipAngleInDeg = driftContextData.DeactivationAbsSlipAngleInDeg;
            _counterSteeringTriggeringCondition = driftContextData.CounterSteeringTriggeringCondition;

            _assistanceRatioVersusSlipAngleInDegCurve = driftContextData.AssistanceRatioVersusSlipAngleInDegNativeCurve;
            _assistanceRatioVersusVelocityInKmph = driftContextData.AssistanceRatioVersusVelocityInKmphNativeCurve;

            _oversteeringReductionRatioVersusSlipAngleInDegCurve = driftContextData.OversteeringReductionRatioVersusSlipAngleInDegNativeCurve;
            _oversteeringReductionRatioVersusVelocityInKmph = driftContextData.OversteeringReductionRatioVersusVelocityInKmphNativeCurve;

            _extraLongitudinalAccelerationInKmphpsVersusSlipAngleInDegCurve = driftContextData.ExtraLongitudinalAccelerationInKmphpsVersusSlipAngleInDegNativeCurve;
            _extraLongitudinalAccelerationRatioVersusVelocityInKmphCurve = driftContextData.ExtraLongitudinalAccelerationRatioVersusVelocityInKmphNativeCurve;

            _driftRatioVersusSteeringCurve = driftContextData.DriftRatioVersusSteeringNativeCurve;

            _handBrakeDeactivatesContext = driftContextData.HandBrakeDeactivatesContext;

            AssistanceRatio = 0f;
            OversteeringReductionRatio = 0f;
            ExtraLongitudinalAcceleration = 0f;

            OversteeringReductionRatioFromSlipAngle = 0f;
            OversteeringReductionRatioFromVelocity = 0f;

            AssistanceRatioFromSlipAngle = 0f;
            AssistanceRatioFromVelocity = 0f;

            ExtraLongitudinalAccelerationInKmphpsFromSlipAngle = 0f;
            ExtraLongitudinalAccelerationRatioFromVelocity = 0f;

            MaxDeltaVelocity = 0f;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Update(ref NativeCarDynamics nativeCarDynamics, ref NativeVehicleDynamics nativeVehicleDynamics, float deltaTime, bool applyForces = true)
        {
            // IsActive is not checked here. IsCounterSteering checks it instead, so an inactive
            // vehicle steers the context toward Deactivation.
            if (!nativeVehicleDynamics.CanUpdateCarDynamics())
                return;

            ContextUpdateHelper.UpdateState(ref NativeContext, deltaTime);

            // The effect runs on the state reached by UpdateState, before this step's transition
            // request below.
            switch (NativeContext.State)
            {
                case ContextState.Disabled:
                    ResetValues();
                    break;
                case ContextState.Deactivation:
                // The ramp states still apply their effects; GetRatio inside ComputeDriftRatios
                // scales them by ramp progress.
                case ContextState.Activation:
                case ContextState.Activated:
                    UpdateActive(ref nativeCarDynamics, ref nativeVehicleDynamics, deltaTime, applyForces);
                    break;
            }

            var isCounterSteering = IsCounterSteering(nativeVehicleDynamics);

            // Example with thresholds of 10 and 5 degrees: counter-steering at 12 requests
            // Activation, and counter-steering at 7 requests nothing, so the state stays.
            // Counter-steering at 3, or no counter-steering at any slip angle, requests
            // Deactivation.
            if (isCounterSteering && IsActivatable(nativeVehicleDynamics))
                ContextUpdateHelper.TrySetState(ref NativeContext, ContextState.Activation);
            else if (!isCounterSteering || IsDeactivatable(nativeVehicleDynamics))
                ContextUpdateHelper.TrySetState(ref NativeContext, ContextState.Deactivation);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void UpdateActive(ref NativeCarDynamics nativeCarDynamics, ref NativeVehicleDynamics nativeVehicleDynamics, float deltaTime, bool applyForces)
        {
            ComputeDriftRatios(nativeCarDynamics, nativeVehicleDynamics);

            // With applyForces false, the ratios are still computed and stored for reading, but
            // nothing touches the dynamics.
            if (applyForces)
            {
                TryApplyImpulses(ref nativeCarDynamics, ref nativeVehicleDynamics, deltaTime,
                OversteeringReductionRatio,
                AssistanceRatio, ExtraLongitudinalAcceleration);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal bool IsActivatable(in NativeVehicleDynamics nativeVehicleDynamics)
        {
            return math.abs(nativeVehicleDynamics.SlipAngleInDeg) > _activationAbsSlipAngleInDeg;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal bool IsDeactivatable(in NativeVehicleDynamics nativeVehicleDynamics)
        {
            return math.abs(nativeVehicleDynamics.SlipAngleInDeg) <= _deactivationAbsSlipAngleInDeg;
        }

        bool IsHandBrakeActive(in NativeVehicleDynamics nativeVehicleDynamics)
        {
            if (!_handBrakeDeactivatesContext)
                return false;

            // Any pedal position above zero counts.
            return nativeVehicleDynamics.BrakingControl.HandBrakePedalPosition > 0;
        }

        bool IsCounterSteering(in NativeVehicleDynamics nativeVehicleDynamics)
        {
            if (IsHandBrakeActive(nativeVehicleDynamics))
                return false;

            var isOn = nativeVehicleDynamics.IsActive;
            var longitudinalVelocity = nativeVehicleDynamics.LongitudinalVelocity;
            var yawVelocity = nativeVehicleDynamics.YawVelocity;

            // Every mode needs the vehicle active and a signed longitudinal velocity above 1,
            // which excludes reversing; an unlisted mode returns false.
            switch (_counterSteeringTriggeringCondition)
            {
                case CounterSteeringTriggeringCondition.POSITION:
                    var steeringPosition = nativeVehicleDynamics.SteeringControl.Position;
                    // math.sign of zero is zero, so centred steering while yawing counts as
                    // counter-steering: yaw 0.5 and position 0 give signs 1 and 0.
                    return isOn && longitudinalVelocity > 1f && math.sign(yawVelocity) != math.sign(steeringPosition);
                case CounterSteeringTriggeringCondition.POSITION_AND_VELOCITY:
                    var _steeringPosition = nativeVehicleDynamics.SteeringControl.Position;
                    var steeringVelocity = nativeVehicleDynamics.SteeringControl.Velocity;

                    // A steering velocity or a steering position opposite to the yaw is enough on
                    // its own.
                    return isOn && longitudinalVelocity > 1f
                        && (math.sign(yawVelocity) != math.sign(steeringVelocity) || math.sign(yawVelocity) != math.sign(_steeringPosition));
                    case CounterSteeringTriggeringCondition.IGNORED:
                    return isOn && longitudinalVelocity > 1f;
            }

            return false;
        }

        void ComputeDriftRatios(in NativeCarDynamics nativeCarDynamics, in NativeVehicleDynamics nativeVehicleDynamics)
        {
            var frontAxle = nativeCarDynamics.NativeFrontAxle;
            var frontAxleHub = frontAxle.NativeHub;
            var frontAxleContactPatch = frontAxleHub.NativeContactPatch;

            var rearAxle = nativeCarDynamics.NativeRearAxle;
            var rearAxleHub = rearAxle.NativeHub;
            var rearAxleContactPatch = rearAxleHub.NativeContactPatch;

            float kmph = nativeVehicleDynamics.LongitudinalVelocity * Constants.MpsToKmph;
            float slipAngle = math.abs(nativeVehicleDynamics.SlipAngleInDeg);

            var frontLateralVelocity = frontAxleContactPatch.LateralVelocity;
            var rearLateralVelocity = rearAxleContactPatch.LateralVelocity;

            // Front lateral velocity is signed relative to the rear's direction: positive when
            // both slide the same way, negative when they slide opposite ways.
            var rearSign = math.sign(rearLateralVelocity);
            var frontSliding = math.sign(frontLateralVelocity) * rearSign * math.abs(frontLateralVelocity);
            var rearSliding = math.abs(rearLateralVelocity);
            // Positive when the steering position has the same sign as the yaw velocity.
            var oversteering = math.sign(nativeVehicleDynamics.YawVelocity) * nativeVehicleDynamics.SteeringControl.Position;

            // Multiplying by GetRatio scales every effect by ramp progress, so all effects are 0
            // while Disabled.
            var driftRatio = math.clamp(_driftRatioVersusSteeringCurve.Evaluate(oversteering), 0f, 1f) * NativeContext.GetRatio();

            // Example: rear -3 and front +1 give rearSign -1, frontSliding -1, rearSliding 3 and
            // MaxDeltaVelocity 4. With the front at -2 instead, frontSliding is 2 and the delta is
            // 1.
            MaxDeltaVelocity = math.max(rearSliding - frontSliding, 0f);

            // Effects are computed only while the rear slides more than the front; otherwise every
            // output is cleared.
            if (rearSliding > frontSliding)
            {
                OversteeringReductionRatioFromSlipAngle = math.min(_oversteeringReductionRatioVersusSlipAngleInDegCurve.Evaluate(
                    slipAngle
                ), 1f);

                OversteeringReductionRatioFromVelocity = math.min(_oversteeringReductionRatioVersusVelocityInKmph.Evaluate(
                    kmph
                ), 1f);

                OversteeringReductionRatio = OversteeringReductionRatioFromSlipAngle * OversteeringReductionRatioFromVelocity * driftRatio;

                AssistanceRatioFromSlipAngle = math.min(_assistanceRatioVersusSlipAngleInDegCurve.Evaluate(
                    slipAngle
                ), 1f);

                AssistanceRatioFromVelocity = math.min(_assistanceRatioVersusVelocityInKmph.Evaluate(
                    kmph
                ), 1f);

                AssistanceRatio = AssistanceRatioFromSlipAngle * AssistanceRatioFromVelocity * driftRatio;

                // The curve gives km/h per second and is converted here with Constants.KmphToMps;
                // unlike the ratio factors, this one is not capped at 1.
                ExtraLongitudinalAccelerationInKmphpsFromSlipAngle = _extraLongitudinalAccelerationInKmphpsVersusSlipAngleInDegCurve.Evaluate(
                    slipAngle
                ) * Constants.KmphToMps;

                ExtraLongitudinalAccelerationRatioFromVelocity = _extraLongitudinalAccelerationRatioVersusVelocityInKmphCurve.Evaluate(
                    kmph
                );

                ExtraLongitudinalAcceleration = ExtraLongitudinalAccelerationInKmphpsFromSlipAngle * ExtraLongitudinalAccelerationRatioFromVelocity * driftRatio;
            }
            else
            {
                ResetValues();
            }
        }

        /// <summary>
        /// Reads no instance fields, so all inputs come from parameters. It recomputes the sliding
        /// values from the current contact patches rather than using MaxDeltaVelocity, and returns
        /// true if any of the three effects reports applying.
        /// </summary>
        public static bool TryApplyImpulses(ref NativeCarDynamics nativeCarDynamics, ref NativeVehicleDynamics nativeVehicleDynamics, float deltaTime,
            float oversteeringReductionRatio, float assistanceRatio,
            float extraLongitudinalAcceleration)
        {
            var support = false;

            if (!nativeVehicleDynamics.CanUpdateCarDynamics())
                return support;

            // Kept to detect a yaw direction flip caused by the impulses.
            var old_yawVelocity = nativeVehicleDynamics.YawVelocity;

            NativeAxle frontAxle = nativeCarDynamics.NativeFrontAxle;
            NativeHub frontAxleHub = frontAxle.NativeHub;
            NativeContactPatch frontAxleContactPatch = frontAxleHub.NativeContactPatch;

            NativeAxle rearAxle = nativeCarDynamics.NativeRearAxle;
            NativeHub rearAxleHub = rearAxle.NativeHub;
            NativeContactPatch rearAxleContactPatch = rearAxleHub.NativeContactPatch;

            var frontLateralVelocity = frontAxleContactPatch.LateralVelocity;
            var rearLateralVelocity = rearAxleContactPatch.LateralVelocity;

            var rearSign = math.sign(rearLateralVelocity);

            var frontSliding = math.sign(frontLateralVelocity) * rearSign * math.abs(frontLateralVelocity);
            var rearSliding = math.abs(rearLateralVelocity);
            var maxDeltaVelocity = math.max(rearSliding - frontSliding, 0f);

            float targetImpulse = 0f;
            bool appliedEffect = false;

            if (oversteeringReductionRatio != 0f)
            {
                // Pushes the rear against its sliding direction. Example: rearSign -1, ratio 0.5
                // and maxDeltaVelocity 4 give a target of 2.
                targetImpulse = -rearSign * oversteeringReductionRatio * maxDeltaVelocity;
                appliedEffect = NativeContactPatch.TrySimulateLateralFrictionImpulse(deltaTime, ref nativeVehicleDynamics, nativeCarDynamics.NativeRearAxle.ContactInfos, targetImpulse, ref rearAxleContactPatch);
            }

            // The front assistance uses the sliding left after the rear correction, whether or not
            // that impulse reported success. Continuing the example, rearSliding 3 drops to 1, and
            // with frontSliding -1 the delta is 2.
            rearSliding -= math.abs(targetImpulse);
            var frontAssistanceApplied = false;

            if (assistanceRatio != 0f)
            {
                var deltaDrifting = rearSliding - frontSliding;
                var assistance = rearSign * assistanceRatio * deltaDrifting;

                frontAssistanceApplied = NativeContactPatch.TrySimulateLateralFrictionImpulse(deltaTime, ref nativeVehicleDynamics, nativeCarDynamics.NativeFrontAxle.ContactInfos, assistance, ref frontAxleContactPatch);
            }

            var applyExtraLongitudinalAcceleration = false;

            if (extraLongitudinalAcceleration != 0f)
            {
                // Adds along the vehicle's local Z axis scaled by deltaTime, so the value acts as
                // an acceleration.
                nativeVehicleDynamics.Velocity += nativeVehicleDynamics.GetAxis(Axis.Z) * extraLongitudinalAcceleration * deltaTime;
                applyExtraLongitudinalAcceleration = true;
            }

            // Writes back in nested order: patch into hub, hub into axle, then axle into the car
            // dynamics.
            frontAxleHub.NativeContactPatch = frontAxleContactPatch;
            frontAxle.NativeHub = frontAxleHub;
            nativeCarDynamics.NativeFrontAxle = frontAxle;

            rearAxleHub.NativeContactPatch = rearAxleContactPatch;
            rearAxle.NativeHub = rearAxleHub;
            nativeCarDynamics.NativeRearAxle = rearAxle;

            // If the impulses reversed the yaw direction, yaw is zeroed instead, so one step can
            // stop the rotation but not reverse it.
            if (old_yawVelocity * nativeVehicleDynamics.YawVelocity < 0)
            {
                nativeVehicleDynamics.SetLocalAngularVelocity(Axis.Y, 0);
            }

            support = appliedEffect | frontAssistanceApplied | applyExtraLongitudinalAcceleration;

            return support;
        }

        /// <summary>
        /// Clears every output and factor; NativeContext is left as it is.
        /// </summary>
        void ResetValues()
        {
            OversteeringReductionRatio = 0f;
            OversteeringReductionRatioFromSlipAngle = 0f;
            OversteeringReductionRatioFromVelocity = 0f;

            AssistanceRatio = 0f;
            AssistanceRatioFromSlipAngle = 0f;
            AssistanceRatioFromVelocity = 0f;

            ExtraLongitudinalAcceleration = 0f;
            ExtraLongitudinalAccelerationInKmphpsFromSlipAngle = 0f;
            ExtraLongitudinalAccelerationRatioFromVelocity = 0f;

            MaxDeltaVelocity = 0f;
        }
    }
}

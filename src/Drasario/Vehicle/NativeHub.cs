/*
 * Holds the state of a hub that drives a left and a right wheel through one contact patch. Init
 * and ApplyData set it up. Each step, PreSimulate refreshes the contact velocities and clears the
 * one-step extra friction ratios. SimulateAfterWheels then sets the patch's angular velocity or
 * slip ratio from engine torque, brakes, handbrake, ABS or traction control. Next it computes
 * friction coefficients and runs the longitudinal friction impulse, then copies the resulting
 * angular velocity to both wheels. The AngularVelocityControlled flag records whether this step
 * pinned the wheel speed, and the friction solver reads and may change it.
 */
using System;
using System.Runtime.CompilerServices;
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Vehicle.DOTS;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Vehicle
{
    internal struct NativeHub
    {
        /// <summary>
        /// Bit set indexed by HubFlag. Only the AngularVelocityControlled bit is used here.
        /// </summary>
        private BitArray _flags;

        public bool IsAngularVelocityControlled
        {
            get => _flags.GetBit((int)HubFlag.AngularVelocityControlled);
            internal set => _flags.SetBit((int)HubFlag.AngularVelocityControlled, value);
        }

        /// <summary>
        /// A value of zero or below marks an undriven hub. Such a hub skips SimulateEngine and
        /// takes its inverse inertia from the shaft's output anchor instead of the whole shaft.
        /// </summary>
        private float _drivenCoefficient;

        public bool IsDriven => _drivenCoefficient > 0;

        public float DrivenCoefficient => _drivenCoefficient;

        /// <summary>
        /// Slip ratio applied at full brake pedal, in the range -1 to 0. SimulateBraking scales it
        /// by the pedal position.
        /// </summary>
        private float _brakingSlipRatio;
        /// <summary>
        /// Written by the longitudinal friction impulse solver through a ref argument.
        /// </summary>
        private float _brakingAcceleration;

        private NativeContactPatch _nativeContactPatch;
        private FrictionState _frictionState;

        /// <summary>
        /// Reset to 1 at the start of every SimulateBraking. It takes _brakingFrictionScale only
        /// while the brake pedal is pressed, then feeds the friction coefficient and the impulse.
        /// </summary>
        private float _currentBrakingFrictionScale;
        private bool _isHandbrakeEnable;
        public bool IsHandbrakeEnabled => _isHandbrakeEnable;

        /// <summary>
        /// Set true in Init and never cleared in this struct.
        /// </summary>
        private bool _isBrakingControlEnabled;
        public bool IsBrakingControlEnabled => _isBrakingControlEnabled;

        private bool _isAbsControlEnabled;
        public bool IsAbsControlEnabled => _isAbsControlEnabled;

        private bool _isTractionControlEnabled;
        public bool IsTractionControlEnabled => _isTractionControlEnabled;

        /// <summary>
        /// Set through ApplyDynamicSettings, from the brakingSlipRatioScale argument of ApplyData.
        /// </summary>
        private float _brakingFrictionScale;

        public float BrakingSlipRatio
        {
            get => _brakingSlipRatio;
            // Clamped on write, so 0.5 becomes 0 and -1.5 becomes -1.
            internal set => _brakingSlipRatio = Mathf.Clamp(value, -1, 0);
        }

        /// <summary>
        /// Thresholds for IsSlippingLongitudinally and IsSlippingLaterally. Both tests also require
        /// the wheel to spin at least MIN_ANGULAR_VELOCITY_TO_SLIP in magnitude.
        /// </summary>
        private const float MIN_ANGULAR_VELOCITY_TO_SLIP = 10;
        private const float MIN_DRIFT_COEFFICIENT_TO_SLIP_LATERALLY = 0.3f;
        private const float MIN_SLIP_RATIO_TO_SLIP_LONGITUDINALLY = 1f;

        /// <summary>
        /// Curve of braking slip ratio against speed in km/h. Below
        /// _brakingSlipRatioCurveMinVelocityInKmph, GetBrakingSlipRatioFromCurve interpolates
        /// instead of reading the curve.
        /// </summary>
        private NativeCurve _brakingSlipRatioNativeCurve;
        private float _brakingSlipRatioCurveMinVelocityInKmph;

        internal NativeJointConstraint NativeJointConstraint => _nativeContactPatch.NativeJointConstraint;

        internal NativeContactPatch NativeContactPatch
        {
            get => _nativeContactPatch;
            set => _nativeContactPatch = value;
        }

        internal FrictionState FrictionState
        {
            get => _frictionState;
            set => _frictionState = value;
        }

        /// <summary>
        /// These forward to the stored contact patch copy, so writes change this hub's patch.
        /// </summary>
        public float DriftCoefficient => _nativeContactPatch.DriftCoefficient;
        public float SlipRatio { get => _nativeContactPatch.SlipRatio; set => _nativeContactPatch.SlipRatio = value; }
        public float SlipAngle { get => _nativeContactPatch.SlipAngle; set => _nativeContactPatch.SlipAngle = value; }
        public float LongitudinalVelocity { get => _nativeContactPatch.LongitudinalVelocity; set => _nativeContactPatch.LongitudinalVelocity = value; }
        public float LateralVelocity { get => _nativeContactPatch.LateralVelocity; set => _nativeContactPatch.LateralVelocity = value; }

        public float BrakingAcceleration => _brakingAcceleration;

        /// <summary>
        /// Besides zeroing the braking values and friction state, this is the only place that
        /// enables braking control and creates a fresh flag set. Reset does neither.
        /// </summary>
        internal void Init()
        {
            _flags = new BitArray();
            _isBrakingControlEnabled = true;

            _brakingSlipRatio = 0;
            _brakingAcceleration = 0;

            _nativeContactPatch.Init();

            _frictionState = new FrictionState
            {
                LateralFrictionImpulse = 0,
                CombinedLateralFrictionImpulse = 0,
                LateralFrictionCoef = 0,
                LateralSlippingCoef = 0,

                LongitudinalFrictionImpulse = 0,
                CombinedLongitudinalFrictionImpulse = 0,
                LongitudinalFrictionCoef = 0,
                LongitudinalSlippingCoef = 0,
            };
        }

        /// <summary>
        /// Copies the hub's handbrake, ABS and traction control toggles, and configures the contact
        /// patch with wheel radius, friction curves and scales. It stores the braking slip ratio
        /// curve and driven share, then routes the scales through ApplyDynamicSettings.
        /// </summary>
        internal void ApplyData(
            HubMechanismData hubData,
            NativeCurve lateralFrictionCurve,
            NativeCurve longitudinalFrictionCurve,
            NativeCurve brakingSlipRatioCurveNative,
            float lateralFrictionScale,
            float longitudinalFrictionScale,
            float brakingSlipRatioCurveMinVelocityInKmph,
            float brakingSlipRatioScale,
            float drivenCoefficient)
        {
            _isHandbrakeEnable = hubData.IsHandbrakeEnabled;
            _isAbsControlEnabled = hubData.IsAbsControlEnabled;
            _isTractionControlEnabled = hubData.IsTractionControlEnabled;
            _nativeContactPatch.ApplyData(hubData.Radius, lateralFrictionCurve, longitudinalFrictionCurve, lateralFrictionScale, longitudinalFrictionScale);
            _brakingSlipRatioNativeCurve = brakingSlipRatioCurveNative;
            _brakingSlipRatioCurveMinVelocityInKmph = brakingSlipRatioCurveMinVelocityInKmph;
            _drivenCoefficient = drivenCoefficient;
            ApplyDynamicSettings(lateralFrictionScale, longitudinalFrictionScale, brakingSlipRatioScale);
        }

        /// <summary>
        /// Can be called alone to change friction scales at runtime without touching curves or
        /// toggles.
        /// </summary>
        internal void ApplyDynamicSettings(float lateralFrictionScale, float longitudinalFrictionScale, float brakingFrictionScale)
        {
            _brakingFrictionScale = brakingFrictionScale;
            _nativeContactPatch.ApplyDynamicSettings(lateralFrictionScale, longitudinalFrictionScale);
        }

        internal void PostSetMotion()
        {
            _nativeContactPatch.PostSetMotion();
        }

        /// <summary>
        /// Overwrites the patch and friction state in full with values computed elsewhere,
        /// discarding the current copies.
        /// </summary>
        public void UpdateNativeHubValues(NativeContactPatch nativeContactPatch, FrictionState frictionState)
        {
            _nativeContactPatch = nativeContactPatch;
            _frictionState = frictionState;
        }

        /// <summary>
        /// Clears both extra friction ratios every step. SetOneStepExtra...FrictionScale therefore
        /// only affects the step if called after this.
        /// </summary>
        public void PreSimulate(
            float deltaTime,
            DynamicsSimulationMode dynamicsSimulationMode,
            NativeVehicleDynamics nativeDynamics,
            ContactInfos contactInfos,
            NativeSuspension nativeSuspension)
        {
            _nativeContactPatch.UpdateLinearVelocities(nativeDynamics, contactInfos, IsDriven);
            _nativeContactPatch.SetExtraLateralFrictionCoefRatio(0);
            _nativeContactPatch.SetExtraLongitudinalFrictionCoefRatio(0);
        }

        /// <summary>
        /// Order matters here. The flag is cleared first, then the engine and braking may pin the
        /// wheel speed. The friction coefficients are then computed with this step's braking
        /// friction scale, and the impulse solver runs last. Its final angular velocity goes to
        /// both wheels.
        /// </summary>
        public void SimulateAfterWheels(
            float timeStep,
            DynamicsSimulationMode dynamicsSimulationMode,
            NativeShaft inputShaft,
            ContactInfos contactInfos,
            float loadImpulse,
            float frictionImpulsesCombination,
            ref NativeVehicleDynamics nativeDynamics,
            ref NativeWheel leftWheel,
            ref NativeWheel rightWheel)
        {
            _nativeContactPatch.UpdateResistantTorqueCoefficient(
                nativeDynamics.ResistantTorqueCoefficientAgainstAbsSlipRatioCurve,
                nativeDynamics.ResistantTorqueCoefficientAgainstAbsSlipAngleInDegCurve);

            // Cleared so that only a controlling action in this step, such as a brake or a locked
            // transmission, leaves it set.
            IsAngularVelocityControlled = false;

            SimulateEngine(timeStep, inputShaft, nativeDynamics.EngineTorque, nativeDynamics.GearboxEfficiency, contactInfos.IsInTheAir);
            SimulateBraking(nativeDynamics.BrakingControl, nativeDynamics.LongitudinalVelocity, contactInfos.IsInTheAir);

            // Computed after SimulateBraking, so _currentBrakingFrictionScale already reflects the
            // current pedal state.
            _frictionState.LateralFrictionCoef = _nativeContactPatch.ComputeLateralFrictionCoef(nativeDynamics.IsMovingVerySlowly, nativeDynamics.ExtraLateralFriction);
            _frictionState.LongitudinalFrictionCoef = _nativeContactPatch.ComputeLongitudinalFrictionCoef(nativeDynamics.IsMovingVerySlowly, nativeDynamics.ExtraLongitudinalFriction, _currentBrakingFrictionScale);

            // The use of the local variable is to avoir aliasing.
            bool isAngularVelocityControlled = IsAngularVelocityControlled;

            _nativeContactPatch.TrySimulateLongitudinalFrictionImpulse(timeStep, ref nativeDynamics, GetInvInertia(inputShaft), contactInfos, loadImpulse, frictionImpulsesCombination, nativeDynamics.ExtraLongitudinalFriction,
                _currentBrakingFrictionScale,
                ref isAngularVelocityControlled, ref _frictionState, ref _brakingAcceleration);

            // Stores whatever the friction solver decided about velocity control back into the
            // flag bits.
            IsAngularVelocityControlled = isAngularVelocityControlled;

            // Both wheels receive the same angular velocity, so they always spin together.
            leftWheel.SetAngularVelocity(_nativeContactPatch.AngularVelocity, contactInfos.IsInTheAir);
            rightWheel.SetAngularVelocity(_nativeContactPatch.AngularVelocity, contactInfos.IsInTheAir);
        }

        public float GetOutputVelocity()
        {
            return 0;
        }

        public float GetInputVelocity()
        {
            return 0;
        }

        /// <summary>
        /// Driven hubs only. The angular velocity gain is DrivenCoefficient × ratio × torque ×
        /// efficiency × timeStep × inverse inertia. For example, 0.5 × 3 × 200 × 0.9 × 0.01 = 2.7,
        /// which at inverse inertia 0.5 adds 1.35. The result is left uncontrolled.
        /// </summary>
        private void SimulateEngine(float timeStep,
            NativeShaft inputShaft,
            float engineTorque,
            float gearboxEfficiency,
            bool isInTheAir)
        {
            if (IsDriven)
            {
                var velocityOffset = DrivenCoefficient * inputShaft.Ratio * engineTorque * gearboxEfficiency * timeStep;
                var angularVelocity = _nativeContactPatch.AngularVelocity + velocityOffset * GetInvInertia(inputShaft);
                SetAngularVelocity(angularVelocity, isInTheAir, false);
            }
        }

        /// <summary>
        /// A driven hub accelerates the whole shaft inertia. An undriven hub uses only the output
        /// anchor's inertia.
        /// </summary>
        private float GetInvInertia(NativeShaft inputShaft)
        {
            return IsDriven ? inputShaft.InvInertia : inputShaft.OutputNativeShaftAnchor.InvInertia;
        }

        /// <summary>
        /// At or above the minimum speed the curve is read directly. Below it, Utils.IntervalLerp
        /// maps the speed range from 0 to the minimum onto slip ratios from -1 to the curve's value
        /// at the minimum.
        /// </summary>
        internal float GetBrakingSlipRatioFromCurve(float absVelocityInKmph)
        {
            if (absVelocityInKmph < _brakingSlipRatioCurveMinVelocityInKmph)
            {
                var valueAtLimit = _brakingSlipRatioNativeCurve.Evaluate(_brakingSlipRatioCurveMinVelocityInKmph);
                return Utils.IntervalLerp(absVelocityInKmph, 0, _brakingSlipRatioCurveMinVelocityInKmph, -1, valueAtLimit);
            }
            return _brakingSlipRatioNativeCurve.Evaluate(absVelocityInKmph);
        }

        internal void SetBrakingSlipRatioFromCurve(float absVelocityInKmph)
        {
            // Goes through the BrakingSlipRatio setter, so curve values outside -1 to 0 are
            // clamped.
            BrakingSlipRatio = GetBrakingSlipRatioFromCurve(absVelocityInKmph);
        }

        /// <summary>
        /// Lasts one step only, because PreSimulate resets it to 0.
        /// </summary>
        internal void SetOneStepExtraLateralFrictionScale(float oneStepExtraLateralFrictionScale)
        {
             _nativeContactPatch.SetExtraLateralFrictionCoefRatio(oneStepExtraLateralFrictionScale);
        }

        internal void SetOneStepExtraLongitudinalFrictionScale(float oneStepExtraLongitudinalFrictionScale)
        {
            _nativeContactPatch.SetExtraLongitudinalFrictionCoefRatio(oneStepExtraLongitudinalFrictionScale);
        }

        /// <summary>
        /// Priority order: the handbrake, when allowed on this hub and active, wins and returns. A
        /// locked transmission forces a pinned zero wheel speed and returns. Otherwise a pressed
        /// pedal sets a pinned slip ratio that ABS may then ease. An undriven hub with no brake is
        /// set to zero slip and left free. Traction control is checked after either of the last two
        /// branches.
        /// </summary>
        private void SimulateBraking(BrakingControl brakingControl,
            float longitudinalVelocity,
            bool isInTheAir)
        {
            _currentBrakingFrictionScale = 1;

            if (IsHandbrakeEnabled && brakingControl.IsHandBrakeActive)
            {
                SimulateHandBrake(brakingControl, isInTheAir);
                return;
            }

            if (brakingControl.IsTransmissionLocked)
            {
                SetAngularVelocity(0, isInTheAir, true);
                return;
            }

            var brakePosition = brakingControl.Position;

            if (IsBrakingControlEnabled && brakePosition != 0)
            {
                // Example: a pedal position of 0.5 with _brakingSlipRatio -0.2 gives a target slip
                // ratio of -0.1.
                var slipRatio = brakePosition * _brakingSlipRatio;
                SetSlipRatio(slipRatio, true, isInTheAir);
                _currentBrakingFrictionScale = _brakingFrictionScale;

                if (IsAbsControlEnabled && brakingControl.IsAbsControlActive(longitudinalVelocity))
                {
                    SimulateAbsControl(brakingControl, isInTheAir);
                }
            }
            else if (!IsDriven)
            {
                // Zero slip, not controlled: an unbraked, undriven hub just follows the ground
                // speed before friction acts.
                SetSlipRatio(0, false, isInTheAir);
            }

            if (IsTractionControlEnabled && brakingControl.IsTractionControlActive(longitudinalVelocity))
            {
                SimulateTractionControl(brakingControl, isInTheAir);
            }
        }

        /// <summary>
        /// Applies the handbrake slip only when the target is zero or has the same sign as the
        /// current spin, so the handbrake never reverses the wheel.
        /// </summary>
        private void SimulateHandBrake(BrakingControl brakingControl, bool isInTheAir)
        {
            var angularVelocity = _nativeContactPatch.ComputeAngularVelocityFromSlipRatio(brakingControl.HandBrakeSlipRatio);

            if (angularVelocity == 0 || Mathf.Sign(angularVelocity) == Mathf.Sign(_nativeContactPatch.AngularVelocity))
            {
                SetAngularVelocity(angularVelocity, isInTheAir, true);
            }
        }

        /// <summary>
        /// Combines two contact patches into this hub's own patch.
        /// </summary>
        internal void MergeContactPath(NativeContactPatch nativeContactPatch1, NativeContactPatch nativeContactPatch2)
        {
            _nativeContactPatch.Merge(nativeContactPatch1, nativeContactPatch2);
        }

        internal void MergeFrictionState(FrictionState frictionState1, FrictionState frictionState2)
        {
            _frictionState.Merge(frictionState1, frictionState2);
        }

        /// <summary>
        /// ABS only raises the wheel speed magnitude toward its slip target, and only without a
        /// sign change. It marks IsAbsControlApplied when it acts and leaves the wheel
        /// uncontrolled.
        /// </summary>
        private void SimulateAbsControl(BrakingControl brakingControl, bool isInTheAir)
        {
            var absSlipRatio = brakingControl.AbsControlSlipRatio;
            var angularVelocity = _nativeContactPatch.ComputeAngularVelocityFromSlipRatio(absSlipRatio);

            if (Mathf.Sign(angularVelocity) == Mathf.Sign(_nativeContactPatch.AngularVelocity) &&
                Mathf.Abs(angularVelocity) > Mathf.Abs(_nativeContactPatch.AngularVelocity))
            {
                brakingControl.IsAbsControlApplied = true;
                SetAngularVelocity(angularVelocity, isInTheAir, false);
            }
        }

        /// <summary>
        /// Traction control mirrors ABS: it only lowers the wheel speed magnitude, keeps the sign,
        /// and marks IsTractionControlApplied.
        /// </summary>
        private void SimulateTractionControl(BrakingControl brakingControl, bool isInTheAir)
        {
            var tcSlipRatio = brakingControl.TractionControlSlipRatio;
            var angularVelocity = _nativeContactPatch.ComputeAngularVelocityFromSlipRatio(tcSlipRatio);

            if (Mathf.Sign(angularVelocity) == Mathf.Sign(_nativeContactPatch.AngularVelocity) &&
                Mathf.Abs(angularVelocity) < Mathf.Abs(_nativeContactPatch.AngularVelocity))
            {
                brakingControl.IsTractionControlApplied = true;
                SetAngularVelocity(angularVelocity, isInTheAir, false);
            }
        }

        /// <summary>
        /// Always overwrites the control flag with the given value, including false.
        /// </summary>
        internal void SetAngularVelocity(float angularVelocity, bool isInTheAir, bool isAngularVelocityControlled)
        {
            _nativeContactPatch.SetAngularVelocity(angularVelocity, isInTheAir);
            IsAngularVelocityControlled = isAngularVelocityControlled;
        }

        /// <summary>
        /// Argument order differs from SetAngularVelocity: here the control flag comes before
        /// isInTheAir.
        /// </summary>
        internal void SetSlipRatio(float slipRatio, bool isAngularVelocityControlled, bool isInTheAir)
        {
            _nativeContactPatch.SetSlipRatio(slipRatio, isInTheAir);
            IsAngularVelocityControlled = isAngularVelocityControlled;
        }

        /// <summary>
        /// Unlike Init, this keeps the flags, braking control state, toggles, curves and scales. It
        /// clears only the braking values, the contact patch and the friction state.
        /// </summary>
        internal void Reset()
        {
            _brakingSlipRatio = 0;
            _brakingAcceleration = 0;

            _nativeContactPatch.Reset();

            _frictionState = new FrictionState
            {
                LateralFrictionImpulse = 0,
                CombinedLateralFrictionImpulse = 0,
                LateralFrictionCoef = 0,
                LateralSlippingCoef = 0,

                LongitudinalFrictionImpulse = 0,
                CombinedLongitudinalFrictionImpulse = 0,
                LongitudinalFrictionCoef = 0,
                LongitudinalSlippingCoef = 0,
            };
        }

        /// <summary>
        /// Example: a spin of 12 with slip ratio 1.0 counts as slipping, but a spin of 8 does not,
        /// whatever the slip ratio.
        /// </summary>
        public bool IsSlippingLongitudinally()
        {
            return Math.Abs(NativeContactPatch.AngularVelocity) >= MIN_ANGULAR_VELOCITY_TO_SLIP && SlipRatio >= MIN_SLIP_RATIO_TO_SLIP_LONGITUDINALLY;
        }

        /// <summary>
        /// Requires a drift coefficient of at least 0.3 in magnitude, on top of the spin threshold.
        /// </summary>
        public bool IsSlippingLaterally()
        {
            return Math.Abs(NativeContactPatch.AngularVelocity) >= MIN_ANGULAR_VELOCITY_TO_SLIP && math.abs(DriftCoefficient) >= MIN_DRIFT_COEFFICIENT_TO_SLIP_LATERALLY;
        }
    }
}

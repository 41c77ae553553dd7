/*
 * Holds the tyre contact state of one wheel and turns it into friction impulses. That state is the
 * body velocity at the contact split into lateral and longitudinal parts, the wheel spin, the slip
 * angle, the slip ratio and the contact-point slip speed. UpdateLinearVelocities and
 * SetAngularVelocity feed measured velocities in, and each setter recomputes the derived values,
 * so longitudinal velocity must be current before wheel spin is set. The lateral path builds a
 * joint constraint per contact and solves one, two (front and rear) or four (merged per axle) of
 * them together through NativeJointConstraint.TryCompute, then limits each result with
 * CombineFrictionImpulses before applying it to NativeVehicleDynamics. The longitudinal path
 * computes the impulse that cancels contact slip, limits it the same way and feeds the applied
 * part back into wheel spin. ApplyData must run before anything that divides by the radius or
 * reads the friction curves.
 */
namespace Drasario.Vehicle
{
    using Drasario.Common;
    using Drasario.DOTS;
    using Drasario.Vehicle.DOTS;
    using Unity.Collections;
    using Unity.Mathematics;

    /// <summary>
    /// Contact patch information.
    /// </summary>
    public struct NativeContactPatch
    {
        /// <summary>
        /// Per-step kinematic state: velocities are in the contact frame, slip angle is in radians,
        /// and slip ratio is wheel surface speed over longitudinal speed minus one, as computed by
        /// GetSlipRatioFromAngularVelocity.
        /// </summary>
        private float _lateralVelocity;
        private float _longitudinalVelocity;
        private float _slipAngle;
        private float _angularVelocity;
        private float _contactLongitudinalVelocity;
        private float _slipRatio;
        /// <summary>
        /// Extra friction ratios are used as (1 + ratio) multipliers in the friction coefficient
        /// methods; their setters keep them at -1 or above, and averaging in Merge keeps that
        /// bound, so the factor never goes negative.
        /// </summary>
        private float _extraLateralFrictionCoefRatio;
        private float _extraLongitudinalFrictionCoefRatio;
        /// <summary>
        /// Resistant torque ratio is kept in [0, 1] by UpdateResistantTorqueCoefficient and scales
        /// how much of the longitudinal friction impulse is fed back into wheel spin.
        /// </summary>
        private float _resistantTorqueRatio;
        /// <summary>
        /// Last lateral friction constraint built and solved for this contact; Init clears it,
        /// Reset and Merge leave it.
        /// </summary>
        private NativeJointConstraint _nativeJointConstraint;

        /// <summary>
        /// Configuration set by ApplyData and ApplyDynamicSettings; Init, Reset and Merge never
        /// touch these, so a merged patch keeps its own radius, curves and friction scales.
        /// </summary>
        private float _lateralFrictionCoefRatio;
        private float _longitudinalFrictionCoefRatio;
        /// <summary>
        /// Wheel radius; it is a divisor in ComputeAngularVelocityFromSlipRatio and in the
        /// longitudinal impulse, so it must be set non-zero through ApplyData before those run.
        /// </summary>
        private float _radius;
        private NativeCurve _lateralFrictionCoefNativeCurve;
        private NativeCurve _longitudinalFrictionCoefNativeCurve;

        /// <summary>
        /// Velocity thresholds below which a component is treated as zero or replaced by the
        /// threshold, so nothing is divided by a near-zero speed.
        /// </summary>
        public static readonly float MIN_LONGITUDINAL_VELOCITY = 0.001f;
        public static readonly float MIN_LATERAL_VELOCITY = 0.001f;
        public static readonly float MIN_ANGULAR_VELOCITY = 0.001f;
        public static readonly float MIN_VELOCITY_ON_MIN_ANGULAR_VELOCITY = 0.01f;
        public static readonly float MIN_ANGULAR_VELOCITY_TO_SLIP = 10.0f;
        public static readonly float MIN_DRIFT_COEFFICIENT_TO_SLIP_LATERALLY = 0.3f;
        public static readonly float MIN_SLIP_RATIO_TO_SLIP_LONGITUDINALLY = 1.0f;
        /// <summary>
        /// Lower bound on the slip ratio in ComputePhysicalSlipRatio: 1 + slip ratio is a divisor
        /// there, and clamping at -0.995 keeps that divisor at 0.005 or more.
        /// </summary>
        public static readonly float MIN_SLIP_RATIO_FOR_PHYSICAL_SLIP_RATIO_COMPUTATION = -0.995f;
        /// <summary>
        /// Slip-angle tangents smaller than this are zeroed by ComputeThresholdedTangent.
        /// </summary>
        public static readonly float MIN_SLIP_ANGLE_TANGENT_THRESHOLD = 0.001f;
        /// <summary>
        /// Impulse magnitude at or below which CombineFrictionImpulses skips the friction ellipse
        /// and clamps each axis on its own.
        /// </summary>
        private const float MIN_FRICTION_IMPULSE = 0.1f;

        /// <summary>
        /// Get the current lateral velocity.
        /// </summary>
        public float LateralVelocity
        {
            // The public setter only stores the value; unlike SetLateralVelocity it does not
            // refresh the slip angle, so derived values stay as last computed.
            get
            {
                return _lateralVelocity;
            }

            set
            {
                _lateralVelocity = value;
            }
        }

        /// <summary>
        /// Get the current longitudinal velocity.
        /// </summary>
        public float LongitudinalVelocity
        {
            // The public setter only stores the value; slip angle and contact longitudinal
            // velocity are not refreshed, unlike SetLongitudinalVelocity.
            get
            {
                return _longitudinalVelocity;
            }

            set
            {
                _longitudinalVelocity = value;
            }
        }

        /// <summary>
        /// Get the current lateral friction coef ratio.
        /// </summary>
        public float LateralFrictionCoefRatio { get { return _lateralFrictionCoefRatio; } }

        /// <summary>
        /// Get the current longitudinal friction coef ratio.
        /// </summary>
        public float LongitudinalFrictionCoefRatio { get { return _longitudinalFrictionCoefRatio; } }

        /// <summary>
        /// Get the current contact longitudinal velocity.
        /// </summary>
        public float ContactLongitudinalVelocity
        {
            // Contact longitudinal velocity is longitudinal velocity minus radius times wheel
            // spin, the slip speed of the tread against the ground; the internal setters refresh
            // it whenever either input changes.
            get
            {
                return _contactLongitudinalVelocity;
            }

            internal set
            {
                _contactLongitudinalVelocity = value;
            }
        }

        /// <summary>
        /// Get the current resistant torque ratio.
        /// </summary>
        public float ResistantTorqueRatio
        {
            get
            {
                return _resistantTorqueRatio;
            }

            internal set
            {
                _resistantTorqueRatio = value;
            }
        }

        /// <summary>
        /// Get the current slip angle.
        /// </summary>
        public float SlipAngle
        {
            // On the ground the slip angle stays in (-pi/2, pi/2), because ComputeSlipAngle uses
            // the absolute longitudinal speed.
            get
            {
                return _slipAngle;
            }

            internal set
            {
                _slipAngle = value;
            }
        }

        /// <summary>
        /// Get the current angular velocity.
        /// </summary>
        public float AngularVelocity
        {
            get
            {
                return _angularVelocity;
            }

            internal set
            {
                _angularVelocity = value;
            }
        }

        /// <summary>
        /// Get the current slip ratio.
        /// </summary>
        public float SlipRatio
        {
            // Setting the slip ratio here leaves angular velocity unchanged; SetSlipRatio converts
            // it to wheel spin and refreshes everything derived from it.
            get
            {
                return _slipRatio;
            }

            set
            {
                _slipRatio = value;
            }
        }

        /// <summary>
        /// Get the current extra lateral friction coef ratio.
        /// </summary>
        public float ExtraLateralFrictionCoefRatio { get { return _extraLateralFrictionCoefRatio; } }

        /// <summary>
        /// Get the current extra longitudinal friction coef ratio.
        /// </summary>
        public float ExtraLongitudinalFrictionCoefRatio { get { return _extraLongitudinalFrictionCoefRatio; } }

        /// <summary>
        /// Lateral friction constraint for this contact; the TrySimulate methods copy it out, pass
        /// it to the solver and assign the solved copy back.
        /// </summary>
        internal NativeJointConstraint NativeJointConstraint
        {
            get
            {
                return _nativeJointConstraint;
            }

            set
            {
                _nativeJointConstraint = value;
            }
        }

        /// <summary>
        /// Get the current drift coefficient (positive to the right).
        /// </summary>
        public float DriftCoefficient
        {
            // Slip angle divided by Constants.Pi_2, so its sign follows the slip angle and
            // therefore the lateral velocity.
            get
            {
                return SlipAngle / Constants.Pi_2;
            }
        }

        /// <summary>
        /// Clears all dynamic state and the lateral constraint; radius, curves and friction scales
        /// from ApplyData are kept.
        /// </summary>
        internal void Init()
        {
            _lateralVelocity = 0.0f;
            _longitudinalVelocity = 0.0f;
            _slipAngle = 0.0f;
            _angularVelocity = 0.0f;
            _contactLongitudinalVelocity = 0.0f;
            _slipRatio = 1.0f; // spin tyres taken as initial state, as this is the long slip coefficient only (requiring angular velocity only)
            _extraLateralFrictionCoefRatio = 0.0f;
            _extraLongitudinalFrictionCoefRatio = 0.0f;
            // Resistant torque ratio starts at its upper bound of 1.
            _resistantTorqueRatio = 1.0f;
            _nativeJointConstraint = default(NativeJointConstraint);
        }

        /// <summary>
        /// Stores wheel geometry and friction curves, then sets the friction scales through
        /// ApplyDynamicSettings, so the scales can later be changed alone without supplying the
        /// curves again.
        /// </summary>
        internal void ApplyData(float radius, NativeCurve lateralFrictionCurve, NativeCurve longitudinalFrictionCurve, float lateralFrictionScale, float longitudinalFrictionScale)
        {
            _radius = radius;
            _lateralFrictionCoefNativeCurve = lateralFrictionCurve;
            _longitudinalFrictionCoefNativeCurve = longitudinalFrictionCurve;

            ApplyDynamicSettings(lateralFrictionScale, longitudinalFrictionScale);
        }

        internal void ApplyDynamicSettings(float lateralFrictionScale, float longitudinalFrictionScale)
        {
            _lateralFrictionCoefRatio = lateralFrictionScale;
            _longitudinalFrictionCoefRatio = longitudinalFrictionScale;
        }

        /// <summary>
        /// Same values as Init, except that the lateral joint constraint is kept.
        /// </summary>
        internal void Reset()
        {
            _lateralVelocity = 0.0f;
            _longitudinalVelocity = 0.0f;
            _slipAngle = 0.0f;
            _angularVelocity = 0.0f;
            _contactLongitudinalVelocity = 0.0f;
            _slipRatio = 1.0f; // spin tyres taken as initial state, as this is the long slip coefficient only (requiring angular velocity only)
            _extraLateralFrictionCoefRatio = 0.0f;
            _extraLongitudinalFrictionCoefRatio = 0.0f;
            _resistantTorqueRatio = 1.0f;
        }

        ///<summary>
        /// To call at the end of the step, but after the AnimationJob 
        /// (so that its data is still there to be overwritten).
        ///</summary> 
        internal void PostSetMotion()
        {
            // Rebuilds wheel spin from the kept slip ratio and the current longitudinal velocity,
            // so the wheel follows the body speed at constant slip. Example: slip ratio 0.05,
            // longitudinal velocity 10 and radius 0.35 give 1.05 * 10 / 0.35 = 30.
            _angularVelocity = ComputeAngularVelocityFromSlipRatio(_slipRatio);
        }

        private void SetLateralVelocity(float lateralVelocity, bool isInTheAir)
        {
            // Derived values are refreshed only when the velocity changes; an unchanged velocity
            // passed with a different isInTheAir keeps the previous slip angle.
            if (_lateralVelocity != lateralVelocity)
            {
                _lateralVelocity = lateralVelocity;
                UpdateSlipAngle(isInTheAir);
            }
        }

        private void SetLongitudinalVelocity(float longitudinalVelocity, bool isInTheAir)
        {
            if (_longitudinalVelocity != longitudinalVelocity)
            {
                _longitudinalVelocity = longitudinalVelocity;
                // Both slip angle and contact slip speed depend on longitudinal velocity, so both
                // are refreshed; slip ratio is not refreshed until the next SetAngularVelocity.
                UpdateSlipAngle(isInTheAir);
                UpdateContactLongitudinalVelocity();
            }
        }

        internal void SetAngularVelocity(float angularVelocity, bool isInTheAir)
        {
            // Stored unconditionally; slip ratio (zero in the air) and contact slip speed are then
            // rebuilt from it and the current longitudinal velocity.
            _angularVelocity = angularVelocity;

            UpdateSlipRatio(isInTheAir);
            UpdateContactLongitudinalVelocity();
        }

        internal void SetSlipRatio(float slipRatio, bool isInTheAir)
        {
            // Goes through angular velocity so that all derived values stay consistent; in the air
            // the stored slip ratio ends up 0 rather than the given value.
            float angularVelocity = ComputeAngularVelocityFromSlipRatio(slipRatio);

            SetAngularVelocity(angularVelocity, isInTheAir);
        }

        internal void SetExtraLateralFrictionCoefRatio(float extraLateralFrictionCoefRatio)
        {
            // Clamped at -1 so the (1 + ratio) factor in ComputeLateralFrictionCoef is never
            // negative; -1 removes that friction entirely.
            _extraLateralFrictionCoefRatio = math.max(-1.0f, extraLateralFrictionCoefRatio);
        }

        internal void SetExtraLongitudinalFrictionCoefRatio(float extraLongitudinalFrictionCoefRatio)
        {
            // Same -1 floor for the longitudinal factor in ComputeLongitudinalFrictionCoef.
            _extraLongitudinalFrictionCoefRatio = math.max(-1.0f, extraLongitudinalFrictionCoefRatio);
        }

        internal void UpdateLinearVelocities(NativeVehicleDynamics nativeDynamics, ContactInfos contactInfos, bool isDriven)
        {
            // A vehicle that is undriven and not moving gets exact zero velocities, which also
            // sets the slip angle to zero.
            if (!isDriven && nativeDynamics.NotMoving)
            {
                SetLateralVelocity(0.0f, contactInfos.IsInTheAir);
                SetLongitudinalVelocity(0.0f, contactInfos.IsInTheAir);
                return;
            }

            // Body velocity at the contact anchor is split by projection onto the contact's
            // lateral and longitudinal directions; lateral is set first, and each setter refreshes
            // the slip angle.
            float3 linearVelocity = nativeDynamics.GetVelocityAtLocalAnchor(contactInfos.ContactLocalAnchor);

            SetLateralVelocity(math.dot(linearVelocity, contactInfos.ContactLateral), contactInfos.IsInTheAir);
            SetLongitudinalVelocity(math.dot(linearVelocity, contactInfos.ContactLongitudinal), contactInfos.IsInTheAir);
        }

        private void UpdateSlipAngle(bool isInTheAir)
        {
            _slipAngle = ComputeSlipAngle(isInTheAir, _longitudinalVelocity, _lateralVelocity);
        }

        private static float ComputeSlipAngle(bool isInTheAir, float longitudinalVelocity, float lateralVelocity)
        {
            float slipAngle = 0.0f;

            // In the air, or when both speeds are under their thresholds, the slip angle stays 0.
            if (!isInTheAir)
            {
                float absLongitudinalVelocity = math.abs(longitudinalVelocity);
                if (absLongitudinalVelocity > MIN_LONGITUDINAL_VELOCITY)
                {
                    // The absolute longitudinal speed keeps the angle in (-pi/2, pi/2) whether the
                    // wheel rolls forward or backward. Example: lateral 1 and longitudinal 10 give
                    // atan2(1, 10), about 0.0997 rad or 5.7 degrees.
                    slipAngle = math.atan2(lateralVelocity, absLongitudinalVelocity);
                }
                else if (math.abs(lateralVelocity) > MIN_LATERAL_VELOCITY)
                {
                    // A near-zero longitudinal speed is replaced by the threshold, so any real
                    // sideways motion gives nearly ±pi/2: lateral 0.5 gives atan2(0.5, 0.001),
                    // about 1.5688 rad.
                    slipAngle = math.atan2(lateralVelocity, MIN_LONGITUDINAL_VELOCITY);
                }
            }

            return slipAngle;
        }

        ///<summary>
        /// Returns the physical long and lat slip ratios when computing
        /// the forces using the Pacejka magic formula.
        ///</summary> 
        public static float2 ComputePhysicalSlipRatio(float oppositeOfSlipRatioSAE, float slipAngle, bool isInTheAir)
        {
            if (isInTheAir)
            {
                return float2.zero;
            }
            else if (oppositeOfSlipRatioSAE > MIN_SLIP_RATIO_FOR_PHYSICAL_SLIP_RATIO_COMPUTATION)
            {
                // With s the slip ratio, returns (-s / (1 + s), tan(slip angle) / (1 + s)).
                // Example: s = 0.1 and a slip angle of 0.1 rad give about (-0.0909, 0.0912). A
                // wheel spinning faster than the ground makes x negative, and a slower one makes
                // it positive.
                return new float2(-oppositeOfSlipRatioSAE / (1.0f + oppositeOfSlipRatioSAE), ComputeThresholdedTangent(slipAngle, MIN_SLIP_ANGLE_TANGENT_THRESHOLD) / (1.0f + oppositeOfSlipRatioSAE));
            }
            else
            {
                // Slip ratios at or below -0.995 (wheel nearly stopped while the ground moves) use
                // the bound instead, which caps x at 0.995 / 0.005 = 199 and scales the tangent by
                // 200.
                return new float2(-MIN_SLIP_RATIO_FOR_PHYSICAL_SLIP_RATIO_COMPUTATION / (1.0f + MIN_SLIP_RATIO_FOR_PHYSICAL_SLIP_RATIO_COMPUTATION), ComputeThresholdedTangent(slipAngle, MIN_SLIP_ANGLE_TANGENT_THRESHOLD) / (1.0f + MIN_SLIP_RATIO_FOR_PHYSICAL_SLIP_RATIO_COMPUTATION));
            }
        }

        private static float ComputeThresholdedTangent(float slipAngle, float tangentThreshold)
        {
            // Near-straight rolling gets exactly zero lateral physical slip: tan of 0.0005 rad is
            // below 0.001, so 0 is returned.
            float thresholdedTangent = math.tan(slipAngle);
            if (math.abs(thresholdedTangent) < tangentThreshold)
            {
                return 0.0f;
            }
            return thresholdedTangent;
        }

        internal static float2 ComputeCosSinPhysicalSlipAngle(in NativeContactPatch nativeContactPatch, bool isInTheAir)
        {
            float2 cosSinPhysicalSlipAngle;
            // On the ground, with both slip speed and lateral speed under their thresholds, there
            // is no sliding direction, so a zero vector is returned.
            if (!isInTheAir && math.abs(nativeContactPatch.ContactLongitudinalVelocity) <= MIN_LONGITUDINAL_VELOCITY && math.abs(nativeContactPatch.LateralVelocity) <= MIN_LATERAL_VELOCITY)
            {
                return float2.zero;
            }

            // Direction of the tread sliding: x comes from the contact longitudinal velocity and y
            // from the lateral velocity, and components under their thresholds are zeroed before
            // normalizing.
            cosSinPhysicalSlipAngle = new float2(nativeContactPatch.ContactLongitudinalVelocity, nativeContactPatch.LateralVelocity);

            if (math.abs(nativeContactPatch.ContactLongitudinalVelocity) <= MIN_LONGITUDINAL_VELOCITY)
            {
                cosSinPhysicalSlipAngle.x = 0.0f;
            }

            if (math.abs(nativeContactPatch.LateralVelocity) <= MIN_LATERAL_VELOCITY)
            {
                cosSinPhysicalSlipAngle.y = 0.0f;
            }

            // normalizesafe returns a zero vector when the length is too small to normalize, which
            // covers an airborne contact with both parts zeroed. Example: (3, 4) becomes (0.6,
            // 0.8).
            cosSinPhysicalSlipAngle = math.normalizesafe(cosSinPhysicalSlipAngle);

            return cosSinPhysicalSlipAngle;
        }

        ///<summary>
        /// Returns the psi function computed using using opposite of SAE, 
        /// that is slipRatio is now 
        /// ((Wheel Surface Speed / Tire Longitudinal Speed) - 1), 
        /// slipAngle is still using (Lateral / LongitudinalSpeed) with the same doc convention (tangent(SAE)).  
        /// As we are using a tangent, there is no sign it the following equations.
        /// Dividing by tire longitudinal speed (0 when static), so we limit the tangent at 
        /// math.abs(nativeContactPatch.NativeJointConstraint.VelocityAtAnchor.z) < RacingConstants.MIN_LONGITUDINAL_VELOCITY, which will also
        /// keep the tangent within the [-PI/2:PI/2] interval (else it gets unbounded when LongitudinalSpeed > LateralSpeed).
        /// For extra low speed that keeps non null forces but has no CPU cost (reduces computations to constant values) 
        /// it is possible to increase this threshold.
        /// ATTENTION: MATH FORMULAS WITH [0,1) INTERVALS, which is consistent with the actual mathematical definition 
        /// (no derivable function is available is 1 not in it), but slightly different from what we do with clamped functions...
        /// 
        /// </summary>
        public float ComputePsiFunction(float normalizedLongitudinalPhysicalSlipWithoutFriction, float normalizedLateralPhysicalSlipWithoutFriction, float longitudinalStaticFrictionCoefficient, float lateralStaticFrictionCoefficient, bool isInTheAir, out float2 physicalSlipRatio, out float2 cosSinPhysicalSlipAngle)
        {
            // Both outputs are filled before the airborne check, so callers get defined values in
            // every case: a zero slip ratio in the air and the normalized slip direction.
            physicalSlipRatio = ComputePhysicalSlipRatio(_slipRatio, _slipAngle, isInTheAir);
            cosSinPhysicalSlipAngle = ComputeCosSinPhysicalSlipAngle(this, isInTheAir);

            if (isInTheAir)
            {
                return 0.0f;
            }

            // The result is the combined slip as a fraction of its friction limit, capped at 1.
            return ComputePsiFunctionInternal(physicalSlipRatio, normalizedLongitudinalPhysicalSlipWithoutFriction, normalizedLateralPhysicalSlipWithoutFriction, longitudinalStaticFrictionCoefficient, lateralStaticFrictionCoefficient);
        }

        /// Same as <see cref="ComputePsiFunction(float, float, float, float, bool, out float2, out float2)"/> without taking into account braking.
        public float ComputePsiFunctionNoBraking(float normalizedLongitudinalPhysicalSlipWithoutFriction, float normalizedLateralPhysicalSlipWithoutFriction, float longitudinalStaticFrictionCoefficient, float lateralStaticFrictionCoefficient, bool isInTheAir, out float2 physicalSlipRatio, out float2 cosSinPhysicalSlipAngle)
        {
            physicalSlipRatio = ComputePhysicalSlipRatio(_slipRatio, _slipAngle, isInTheAir);
            cosSinPhysicalSlipAngle = ComputeCosSinPhysicalSlipAngle(this, isInTheAir);

            if (isInTheAir)
            {
                return 0.0f;
            }

            // Positive x is the braking side (wheel slower than the ground, slip ratio between -1
            // and 0); clamping it to 0 keeps only the driving side, and the caller also receives
            // the clamped value.
            physicalSlipRatio.x = math.min(physicalSlipRatio.x, 0.0f);
            return ComputePsiFunctionInternal(physicalSlipRatio, normalizedLongitudinalPhysicalSlipWithoutFriction, normalizedLateralPhysicalSlipWithoutFriction, longitudinalStaticFrictionCoefficient, lateralStaticFrictionCoefficient);
        }

        public static float ComputePsiFunctionInternal(float2 slipRatio, float normalizedLongitudinalPhysicalSlipWithoutFriction, float normalizedLateralPhysicalSlipWithoutFriction, float longitudinalStaticFrictionCoefficient, float lateralStaticFrictionCoefficient)
        {
            // Each slip component is divided by its static friction coefficient times its
            // normalized slip, then the length is capped at 1. Example: x 0.05 over 1 * 0.1 gives
            // 0.5, y 0.12 over 1 * 0.2 gives 0.6, and the length is sqrt(0.25 + 0.36), about
            // 0.781.
            return (math.min(math.length(new float2(slipRatio.x / (longitudinalStaticFrictionCoefficient * normalizedLongitudinalPhysicalSlipWithoutFriction), slipRatio.y / (lateralStaticFrictionCoefficient * normalizedLateralPhysicalSlipWithoutFriction))), 1f));
        }

        private void UpdateSlipRatio(bool isInTheAir)
        {
            float slipRatio = 0.0f;
            if (!isInTheAir)
            {
                // Slip ratio is forced to 0 in the air, so airborne spin does not count as
                // longitudinal slip.
                slipRatio = GetSlipRatioFromAngularVelocity(_angularVelocity);
            }

            _slipRatio = slipRatio;
        }

        private void UpdateContactLongitudinalVelocity()
        {
            // Example: longitudinal 10, radius 0.35 and spin 30 give 10 - 10.5 = -0.5, the tread
            // moving 0.5 faster than the ground.
            _contactLongitudinalVelocity = _longitudinalVelocity - (_radius * _angularVelocity);
        }

        internal void UpdateResistantTorqueCoefficient(NativeCurve resistantTorqueCoefficientAgainstAbsSlipRatioCurve, NativeCurve resistantTorqueCoefficientAgainstAbsSlipAngleInDegCurve)
        {
            // Product of a curve over absolute slip ratio and a curve over absolute slip angle in
            // degrees, clamped to [0, 1]; for example, curve values 0.8 and 0.5 give 0.4.
            _resistantTorqueRatio = math.clamp(resistantTorqueCoefficientAgainstAbsSlipRatioCurve.Evaluate(math.abs(_slipRatio)) * resistantTorqueCoefficientAgainstAbsSlipAngleInDegCurve.Evaluate(math.abs(_slipAngle * Constants.RadToDeg)), 0.0f, 1.0f);
        }

        private void UpdateLateralFrictionConstraint(NativeVehicleDynamics nativeDynamics, ContactInfos contactInfos)
        {
            // The friction constraint has no restitution and is active only on the ground.
            _nativeJointConstraint.BouncinessCoefficient = 0.0f;

            _nativeJointConstraint.Valid = !contactInfos.IsInTheAir;

            // Anchor and lateral axis are converted with GetVector, and the body velocity at that
            // anchor is stored with them.
            float3 anchor = nativeDynamics.GetVector(contactInfos.ContactLocalAnchor);
            _nativeJointConstraint.Anchor = anchor;

            float3 lateral = nativeDynamics.GetVector(contactInfos.ContactLocalLateral);
            _nativeJointConstraint.Vector = lateral;

            float3 velocity = nativeDynamics.GetVelocityAtAnchor(anchor);
            _nativeJointConstraint.Velocity = velocity;

            // The target offset is the negative of the current lateral speed along the axis, so
            // the solved impulse aims to cancel sideways sliding at the contact.
            _nativeJointConstraint.VelocityOffset = math.dot(-velocity, lateral);

            // The solver impulse is unbounded here; the friction limit is applied afterwards by
            // CombineFrictionImpulses in ApplyLateralFrictionContraint.
            _nativeJointConstraint.MaxImpulse = float.MaxValue;
        }

        private void UpdateLateralFrictionConstraint(NativeVehicleDynamics nativeDynamics, ContactInfos contactInfos, float lateralVelocity)
        {
            _nativeJointConstraint.BouncinessCoefficient = 0.0f;

            // In the air the constraint is only marked invalid; anchor, axis and offset keep their
            // previous values.
            if (contactInfos.IsInTheAir)
            {
                _nativeJointConstraint.Valid = false;
                return;
            }

            _nativeJointConstraint.Valid = true;

            float3 anchor = nativeDynamics.GetVector(contactInfos.ContactLocalAnchor);
            _nativeJointConstraint.Anchor = anchor;

            float3 localNormal = contactInfos.ContactLocalNormal;
            float3 localAxleAxis = nativeDynamics.GetAxis(Axis.X);
            // The sideways axis is the body's X axis with its component along the contact normal
            // removed, then normalized. Example: axle (1, 0, 0) and normal (0.6, 0.8, 0) give
            // (0.64, -0.48, 0), normalized to (0.8, -0.6, 0).
            float3 localSidewayAxis = math.normalize(localAxleAxis - localNormal * math.dot(localAxleAxis, localNormal));
            _nativeJointConstraint.Vector = localSidewayAxis;

            // Here the offset is the caller's lateral velocity as given, not recomputed from the
            // body.
            _nativeJointConstraint.VelocityOffset = lateralVelocity;

            _nativeJointConstraint.MaxImpulse = float.MaxValue;
        }

        private float GetSlipRatioFromAngularVelocity(float angularVelocity)
        {
            // Slip ratio is wheel surface speed over longitudinal speed minus one. Example: spin
            // 30, radius 0.35 and speed 10 give 10.5 / 10 - 1 = 0.05; a locked wheel gives -1.
            if (math.abs(_longitudinalVelocity) > MIN_LONGITUDINAL_VELOCITY)
            {
                return ((angularVelocity * _radius) / _longitudinalVelocity) - 1.0f;
            }
            else
            {
                // Near standstill, a wheel that is also still has no slip.
                if (math.abs(angularVelocity) <= MIN_ANGULAR_VELOCITY)
                {
                    return 0.0f;
                }
                else
                {
                    // A spinning wheel at near-zero speed divides by the threshold instead, which
                    // gives a large slip. math.sign flips the result when moving backward and
                    // makes it 0 when longitudinal velocity is exactly 0.
                    return math.sign(_longitudinalVelocity) * (((angularVelocity * _radius) / MIN_LONGITUDINAL_VELOCITY) - 1.0f);
                }
            }
        }

        internal float ComputeLateralFrictionCoef(bool moveVerySlowly, float extraLateralFrictionCoefRatio)
        {
            float lateralFrictionCoef = 0.0f;
            // Very slow motion uses a fixed coefficient of 1, ignoring the curve, the scales and
            // the extras.
            if (moveVerySlowly)
            {
                lateralFrictionCoef = 1.0f;
            }
            else
            {
                float absSlipAngleInDeg = math.abs(_slipAngle) * Constants.RadToDeg;
                // Curve at absolute slip angle in degrees, times the friction scale and both extra
                // factors. Example: curve 0.9, scale 1.2, argument 0.1 and stored -0.5 give 0.9 *
                // 1.2 * 1.1 * 0.5 = 0.594.
                lateralFrictionCoef = _lateralFrictionCoefNativeCurve.Evaluate(absSlipAngleInDeg) * _lateralFrictionCoefRatio * (1.0f + extraLateralFrictionCoefRatio) * (1.0f + _extraLateralFrictionCoefRatio);
            }
            return lateralFrictionCoef;
        }

        internal float ComputeLongitudinalFrictionCoef(bool moveVerySlowly, float extraLongitudinalFrictionCoefRatio, float currentBrakingFrictionScale)
        {
            float longitudinalFrictionCoef = 0.0f;
            if (moveVerySlowly)
            {
                longitudinalFrictionCoef = 1.0f;
            }
            else
            {
                // Same pattern as the lateral coefficient, with the curve read at absolute slip
                // ratio and an extra braking friction scale.
                longitudinalFrictionCoef = _longitudinalFrictionCoefNativeCurve.Evaluate(math.abs(_slipRatio)) * currentBrakingFrictionScale * _longitudinalFrictionCoefRatio * (1.0f + extraLongitudinalFrictionCoefRatio) * (1.0f + _extraLongitudinalFrictionCoefRatio);
            }
            return longitudinalFrictionCoef;
        }

        internal float ComputeAngularVelocityFromSlipRatio(float slipRatio)
        {
            // Above the threshold this is the inverse of GetSlipRatioFromAngularVelocity: (s + 1)
            // * v / r.
            const float minLongitudinalVelocity = 0.001f;
            float currentLongitudinalVelocity = _longitudinalVelocity;
            if (math.abs(currentLongitudinalVelocity) > minLongitudinalVelocity)
            {
                return (slipRatio + 1.0f) * currentLongitudinalVelocity / _radius;
            }
            else
            {
                // Near standstill the threshold speed is used in place of v, and math.sign keeps
                // the direction; an exactly zero speed gives zero spin whatever the slip ratio.
                return math.sign(currentLongitudinalVelocity) * ((slipRatio + 1.0f) * minLongitudinalVelocity / _radius);
            }
        }

        internal void CombineFrictionImpulses(float loadImpulse, float frictionImpulsesCombinationRatio, ref FrictionState frictionState)
        {
            // Magnitudes are compared against limits of coefficient times load impulse, and the
            // original signs are restored on the results.
            float absLateralFrictionImpulse = math.abs(frictionState.LateralFrictionImpulse);
            float absLongitudinalFrictionImpulse = math.abs(frictionState.LongitudinalFrictionImpulse);
            float lateralMaxFrictionImpulse = frictionState.LateralFrictionCoef * loadImpulse;
            float longitudinalMaxFrictionImpulse = frictionState.LongitudinalFrictionCoef * loadImpulse;

            // Slipping coefficients default to 0 and stay 0 wherever a limit is at or below
            // Constants.Epsilon.
            frictionState.LateralSlippingCoef = 0.0f;
            frictionState.LongitudinalSlippingCoef = 0.0f;

            // Without combination, or when any impulse or limit is at or below
            // MIN_FRICTION_IMPULSE, each axis is clamped on its own, a rectangle instead of an
            // ellipse.
            if (frictionImpulsesCombinationRatio == 0.0f || absLateralFrictionImpulse <= MIN_FRICTION_IMPULSE || absLongitudinalFrictionImpulse <= MIN_FRICTION_IMPULSE || lateralMaxFrictionImpulse <= MIN_FRICTION_IMPULSE || longitudinalMaxFrictionImpulse <= MIN_FRICTION_IMPULSE)
            {
                if (lateralMaxFrictionImpulse > Constants.Epsilon)
                {
                    // The slipping coefficient is the fraction by which the requested impulse
                    // exceeds its limit: 15 against a limit of 10 gives 0.5, and anything within
                    // the limit gives 0.
                    frictionState.LateralSlippingCoef = math.max(0.0f, absLateralFrictionImpulse / lateralMaxFrictionImpulse - 1.0f);
                }

                absLateralFrictionImpulse = math.min(absLateralFrictionImpulse, lateralMaxFrictionImpulse);
                // Clamped magnitude with the original sign; a zero requested impulse gives 0
                // through math.sign.
                frictionState.CombinedLateralFrictionImpulse = math.sign(frictionState.LateralFrictionImpulse) * absLateralFrictionImpulse;

                if (longitudinalMaxFrictionImpulse > Constants.Epsilon)
                {
                    frictionState.LongitudinalSlippingCoef = math.max(0.0f, absLongitudinalFrictionImpulse / longitudinalMaxFrictionImpulse - 1.0f);
                }

                absLongitudinalFrictionImpulse = math.min(absLongitudinalFrictionImpulse, longitudinalMaxFrictionImpulse);
                frictionState.CombinedLongitudinalFrictionImpulse = math.sign(frictionState.LongitudinalFrictionImpulse) * absLongitudinalFrictionImpulse;
            }
            else
            {
                // Friction ellipse: the smaller limit is the minor semi-axis, the larger one the
                // major, and the direction angle from the major axis comes from slip speeds
                // weighted by the friction coefficients. Each branch gives both axes their
                // component of the ellipse radius in that direction.
                if (lateralMaxFrictionImpulse < longitudinalMaxFrictionImpulse)
                {
                    // ellipse formula with x = lateralMaxFrictionImpulse, y = longitudinalMaxFrictionImpulse, rotationTheta = atan2(lateralVelocity, longitudinalVelocity)
                    // x = a cos theta; y = b sin theta; a and b being the respective axis lengths
                    // -------v1v1v1
                    // ------vv---vv
                    // ----vv0+++++vv2
                    // ----vvv++++vvv
                    // ------vv---vv
                    // -------v3v3v3
                    // -----x
                    // ---y
                    // 
                    // x = 0 -> theta = 0 (on 0+)
                    // x = xmax -> theta = PI / 2 (on 1-)
                    // y = 0 -> theta = PI (on 2+)
                    // y = ymax -> theta = 3 * PI / 2 (on 3-)
                    // the ellipse angle is the rotation of the new ellipse and can be computed from the original ellipse angle theta =  atan2(sin theta, cos theta), where cos theta = x/a, and sin theta = y /b;

                    float rotationTheta = math.atan2(math.abs(_lateralVelocity * frictionState.LateralFrictionCoef), math.abs(_contactLongitudinalVelocity * frictionState.LongitudinalFrictionCoef));

                    // The polar radius of the ellipse from its centre is minor / sqrt(1 - e^2
                    // cos^2 theta), with theta measured from the major axis. Example: limits of 6
                    // lateral and 10 longitudinal give e = 0.8, and theta 0 gives 10, pi/2 gives
                    // 6, and pi/4 about 7.28, split into about 5.15 on each axis.
                    float ellipseEccentricity = math.sqrt(longitudinalMaxFrictionImpulse.Square() - lateralMaxFrictionImpulse.Square()) / longitudinalMaxFrictionImpulse;
                    float hypotheticEllipseAxis = lateralMaxFrictionImpulse / math.sqrt(1.0f - ellipseEccentricity.Square() * math.cos(rotationTheta).Square());
                    lateralMaxFrictionImpulse = math.sin(rotationTheta) * hypotheticEllipseAxis;
                    longitudinalMaxFrictionImpulse = math.cos(rotationTheta) * hypotheticEllipseAxis;
                }
                else
                {
                    // ellipse formula with x = lateralMaxFrictionImpulse, y = longitudinalMaxFrictionImpulse, rotationTheta = atan2(longitudinalVelocity, lateralVelocity)
                    // x = a cos theta; y = b sin theta; a and b being the respective axis lengths
                    // 
                    // x = 0 -> theta = 0 (on 0+)
                    // x = xmax -> theta = PI / 2 (on 1-)
                    // y = 0 -> theta = PI (on 2+)
                    // y = ymax -> theta = 3 * PI / 2 (on 3-)

                    float rotationTheta = math.atan2(math.abs(_contactLongitudinalVelocity * frictionState.LongitudinalFrictionCoef), math.abs(_lateralVelocity * frictionState.LateralFrictionCoef));
                    // Mirror of the other branch with lateral as the major axis; equal limits fall
                    // here and give e = 0, a circle of that radius.
                    float ellipseEccentricity = math.sqrt(lateralMaxFrictionImpulse.Square() - longitudinalMaxFrictionImpulse.Square()) / lateralMaxFrictionImpulse;
                    float hypotheticEllipseAxis = longitudinalMaxFrictionImpulse / math.sqrt(1.0f - ellipseEccentricity.Square() * math.cos(rotationTheta).Square());
                    lateralMaxFrictionImpulse = math.cos(rotationTheta) * hypotheticEllipseAxis;
                    longitudinalMaxFrictionImpulse = math.sin(rotationTheta) * hypotheticEllipseAxis;
                }

                if (lateralMaxFrictionImpulse > Constants.Epsilon)
                {
                    // Slipping is measured against the ellipse component, before the magnitude is
                    // clamped below.
                    frictionState.LateralSlippingCoef = math.max(0.0f, absLateralFrictionImpulse / lateralMaxFrictionImpulse - 1.0f);
                }

                absLateralFrictionImpulse = math.min(absLateralFrictionImpulse, lateralMaxFrictionImpulse);
                // Blends between the raw solver impulse and the ellipse-clamped one by the
                // combination ratio. Example: raw 8, clamped 5.15 and ratio 0.5 give about 6.57;
                // ratio 1 gives the fully clamped value.
                frictionState.CombinedLateralFrictionImpulse = math.lerp(frictionState.LateralFrictionImpulse, math.sign(frictionState.LateralFrictionImpulse) * absLateralFrictionImpulse, frictionImpulsesCombinationRatio);

                if (longitudinalMaxFrictionImpulse > Constants.Epsilon)
                {
                    frictionState.LongitudinalSlippingCoef = math.max(0.0f, absLongitudinalFrictionImpulse / longitudinalMaxFrictionImpulse - 1.0f);
                }

                absLongitudinalFrictionImpulse = math.min(absLongitudinalFrictionImpulse, longitudinalMaxFrictionImpulse);
                // Same blend for the longitudinal impulse.
                frictionState.CombinedLongitudinalFrictionImpulse = math.lerp(frictionState.LongitudinalFrictionImpulse, math.sign(frictionState.LongitudinalFrictionImpulse) * absLongitudinalFrictionImpulse, frictionImpulsesCombinationRatio);
            }
        }

        /// <summary>
        /// Overwrites this patch's dynamic state with the average of two patches; configuration
        /// fields and the lateral constraint stay as they were.
        /// </summary>
        internal void Merge(NativeContactPatch nativeContactPatch1, NativeContactPatch nativeContactPatch2)
        {
            _lateralVelocity = (nativeContactPatch1._lateralVelocity + nativeContactPatch2._lateralVelocity) * 0.5f;
            _longitudinalVelocity = (nativeContactPatch1._longitudinalVelocity + nativeContactPatch2._longitudinalVelocity) * 0.5f;
            _slipAngle = (nativeContactPatch1._slipAngle + nativeContactPatch2._slipAngle) * 0.5f;
            _angularVelocity = (nativeContactPatch1._angularVelocity + nativeContactPatch2._angularVelocity) * 0.5f;
            _contactLongitudinalVelocity = (nativeContactPatch1._contactLongitudinalVelocity + nativeContactPatch2._contactLongitudinalVelocity) * 0.5f;
            _slipRatio = (nativeContactPatch1._slipRatio + nativeContactPatch2._slipRatio) * 0.5f;
            _extraLateralFrictionCoefRatio = (nativeContactPatch1._extraLateralFrictionCoefRatio + nativeContactPatch2._extraLateralFrictionCoefRatio) * 0.5f;
            _extraLongitudinalFrictionCoefRatio = (nativeContactPatch1._extraLongitudinalFrictionCoefRatio + nativeContactPatch2._extraLongitudinalFrictionCoefRatio) * 0.5f;
            _resistantTorqueRatio = (nativeContactPatch1._resistantTorqueRatio + nativeContactPatch2._resistantTorqueRatio) * 0.5f;
        }

        private void ApplyLateralFrictionContraint(float loadImpulse, float frictionImpulsesCombinationRatio, ref NativeVehicleDynamics nativeDynamics, ref FrictionState frictionState, out float3 angularImpulse, float antiPitchCoefficient = -1.0f, float antiRollCoefficient = -1.0f)
        {
            // Recombination runs only when the solver impulse differs from the cached one;
            // otherwise the combined impulse from the last combination is reused. The lateral
            // coefficient recomputed here uses the current slip angle.
            if (frictionState.LateralFrictionImpulse != _nativeJointConstraint.ImpulseNorm)
            {
                frictionState.LateralFrictionImpulse = _nativeJointConstraint.ImpulseNorm;
                frictionState.LateralFrictionCoef = ComputeLateralFrictionCoef(nativeDynamics.IsMovingVerySlowly, nativeDynamics.ExtraLateralFriction);
                CombineFrictionImpulses(loadImpulse, frictionImpulsesCombinationRatio, ref frictionState);
            }

            // The constraint carries the friction-limited impulse when it is applied to the
            // dynamics.
            _nativeJointConstraint.ImpulseNorm = frictionState.CombinedLateralFrictionImpulse;
            nativeDynamics.ApplyConstraint(_nativeJointConstraint, out angularImpulse, antiPitchCoefficient, antiRollCoefficient);
        }

        internal static bool TrySimulateLateralFrictionImpulse(float timeStep, ref NativeVehicleDynamics nativeDynamics, ContactInfos contactInfos, float lateralVelocity, ref NativeContactPatch nativeContactPatch, float antiPitchCoefficient = -1.0f, float antiRollCoefficient = -1.0f)
        {
            // Single-contact form: it uses the axle-based sideways axis and the given lateral
            // velocity, and applies the solved impulse directly, without friction limiting.
            nativeContactPatch.UpdateLateralFrictionConstraint(nativeDynamics, contactInfos, lateralVelocity);

            NativeJointConstraint frontNativeConstraint = nativeContactPatch.NativeJointConstraint;
            if (NativeJointConstraint.TryCompute(timeStep, nativeDynamics, ref frontNativeConstraint))
            {
                // The solved constraint is stored back only on success; on failure the patch keeps
                // the unsolved constraint built above.
                nativeContactPatch.NativeJointConstraint = frontNativeConstraint;

                nativeDynamics.ApplyConstraint(frontNativeConstraint, out float3 angularImpulse, antiPitchCoefficient, antiRollCoefficient);

                return true;
            }

            return false;
        }

        internal static bool TrySimulateLateralFrictionImpulse(float timeStep, ref NativeVehicleDynamics nativeDynamics, ContactInfos frontContactInfos, ContactInfos rearContactInfos, float frontLoadImpulse, float rearLoadImpulse, float frontfrictionImpulsesCombinationRatio, float rearFrictionImpulsesCombinationRatio, ref FrictionState frontFrictionState, ref FrictionState rearFrictionState, ref NativeContactPatch frontNativeContactPatch, ref NativeContactPatch rearNativeContactPatch, out float3 angularImpulse)
        {
            angularImpulse = float3.zero;

            // Front and rear constraints are both built from the same body state before either is
            // applied, then solved together so each accounts for the other.
            frontNativeContactPatch.UpdateLateralFrictionConstraint(nativeDynamics, frontContactInfos);
            rearNativeContactPatch.UpdateLateralFrictionConstraint(nativeDynamics, rearContactInfos);

            NativeJointConstraint frontNativeConstraint = frontNativeContactPatch.NativeJointConstraint;
            NativeJointConstraint rearNativeConstraint = rearNativeContactPatch.NativeJointConstraint;
            if (NativeJointConstraint.TryCompute(timeStep, nativeDynamics, ref frontNativeConstraint, ref rearNativeConstraint))
            {
                frontNativeContactPatch.NativeJointConstraint = frontNativeConstraint;
                // Front is limited and applied before rear, each through its own friction state,
                // and their angular impulses are summed for the caller.
                frontNativeContactPatch.ApplyLateralFrictionContraint(frontLoadImpulse, frontfrictionImpulsesCombinationRatio, ref nativeDynamics, ref frontFrictionState, out float3 localAngularImpulse);
                angularImpulse += localAngularImpulse;

                rearNativeContactPatch.NativeJointConstraint = rearNativeConstraint;
                rearNativeContactPatch.ApplyLateralFrictionContraint(rearLoadImpulse, rearFrictionImpulsesCombinationRatio, ref nativeDynamics, ref rearFrictionState, out localAngularImpulse);
                angularImpulse += localAngularImpulse;

                return true;
            }

            return false;
        }

        internal static bool TrySimulateLateralFrictionImpulse(float timeStep, ref NativeVehicleDynamics nativeDynamics, ContactInfos frontLeftContactInfos, ContactInfos frontRightContactInfos, ContactInfos rearLeftContactInfos, ContactInfos rearRightContactInfos, float frontLeftLoadImpulse, float frontRightLoadImpulse, float rearLeftLoadImpulse, float rearRightLoadImpulse, float frontLeftFrictionImpulsesCombinationRatio, float frontRightFrictionImpulsesCombinationRatio, float rearLeftFrictionImpulsesCombinationRatio, float rearRightFrictionImpulsesCombinationRatio, ref FrictionState frontLeftFrictionState, ref FrictionState frontRightFrictionState, ref FrictionState rearLeftFrictionState, ref FrictionState rearRightFrictionState, ref NativeContactPatch frontLeftNativeContactPatch, ref NativeContactPatch frontRightNativeContactPatch, ref NativeContactPatch rearLeftNativeContactPatch, ref NativeContactPatch rearRightNativeContactPatch, out float3 angularImpulse)
        {
            // All four constraints are built from the same body state before anything is applied.
            frontLeftNativeContactPatch.UpdateLateralFrictionConstraint(nativeDynamics, frontLeftContactInfos);
            frontRightNativeContactPatch.UpdateLateralFrictionConstraint(nativeDynamics, frontRightContactInfos);
            rearLeftNativeContactPatch.UpdateLateralFrictionConstraint(nativeDynamics, rearLeftContactInfos);
            rearRightNativeContactPatch.UpdateLateralFrictionConstraint(nativeDynamics, rearRightContactInfos);

            angularImpulse = float3.zero;

            NativeJointConstraint frontLeftNativeConstraint = frontLeftNativeContactPatch.NativeJointConstraint;
            NativeJointConstraint frontRightNativeConstraint = frontRightNativeContactPatch.NativeJointConstraint;
            NativeJointConstraint rearLeftNativeConstraint = rearLeftNativeContactPatch.NativeJointConstraint;
            NativeJointConstraint rearRightNativeConstraint = rearRightNativeContactPatch.NativeJointConstraint;

            // Left and right are merged into one constraint per axle, and the two axle constraints
            // are solved together.
            NativeJointConstraint mergedFrontNativeConstraint = NativeJointConstraint.Merge(frontLeftNativeConstraint, frontRightNativeConstraint);
            NativeJointConstraint mergedRearNativeConstraint = NativeJointConstraint.Merge(rearLeftNativeConstraint, rearRightNativeConstraint);

            if (NativeJointConstraint.TryCompute(timeStep, nativeDynamics, ref mergedFrontNativeConstraint, ref mergedRearNativeConstraint))
            {
                // Each wheel keeps its own anchor and axis but takes the axle's solved validity,
                // impulse and impulse error, which its own load and friction then limit before
                // application. Wheels are applied in the order front left, front right, rear left,
                // rear right.
                frontLeftNativeConstraint.Valid = mergedFrontNativeConstraint.Valid;
                frontLeftNativeConstraint.ImpulseNorm = mergedFrontNativeConstraint.ImpulseNorm;
                frontLeftNativeConstraint.ImpulseErrorNorm = mergedFrontNativeConstraint.ImpulseErrorNorm;
                frontLeftNativeContactPatch.NativeJointConstraint = frontLeftNativeConstraint;
                frontLeftNativeContactPatch.ApplyLateralFrictionContraint(frontLeftLoadImpulse, frontLeftFrictionImpulsesCombinationRatio, ref nativeDynamics, ref frontLeftFrictionState, out float3 localAngularImpulse);
                angularImpulse += localAngularImpulse;

                frontRightNativeConstraint.Valid = mergedFrontNativeConstraint.Valid;
                frontRightNativeConstraint.ImpulseNorm = mergedFrontNativeConstraint.ImpulseNorm;
                frontRightNativeConstraint.ImpulseErrorNorm = mergedFrontNativeConstraint.ImpulseErrorNorm;
                frontRightNativeContactPatch.NativeJointConstraint = frontRightNativeConstraint;
                frontRightNativeContactPatch.ApplyLateralFrictionContraint(frontRightLoadImpulse, frontRightFrictionImpulsesCombinationRatio, ref nativeDynamics, ref frontRightFrictionState, out localAngularImpulse);
                angularImpulse += localAngularImpulse;

                rearLeftNativeConstraint.Valid = mergedRearNativeConstraint.Valid;
                rearLeftNativeConstraint.ImpulseNorm = mergedRearNativeConstraint.ImpulseNorm;
                rearLeftNativeConstraint.ImpulseErrorNorm = mergedRearNativeConstraint.ImpulseErrorNorm;
                rearLeftNativeContactPatch.NativeJointConstraint = rearLeftNativeConstraint;
                rearLeftNativeContactPatch.ApplyLateralFrictionContraint(rearLeftLoadImpulse, rearLeftFrictionImpulsesCombinationRatio, ref nativeDynamics, ref rearLeftFrictionState, out localAngularImpulse);
                angularImpulse += localAngularImpulse;

                rearRightNativeConstraint.Valid = mergedRearNativeConstraint.Valid;
                rearRightNativeConstraint.ImpulseNorm = mergedRearNativeConstraint.ImpulseNorm;
                rearRightNativeConstraint.ImpulseErrorNorm = mergedRearNativeConstraint.ImpulseErrorNorm;
                rearRightNativeContactPatch.NativeJointConstraint = rearRightNativeConstraint;
                rearRightNativeContactPatch.ApplyLateralFrictionContraint(rearRightLoadImpulse, rearRightFrictionImpulsesCombinationRatio, ref nativeDynamics, ref rearRightFrictionState, out localAngularImpulse);
                angularImpulse += localAngularImpulse;

                return true;
            }

            return false;
        }

        internal bool TrySimulateLongitudinalFrictionImpulse(float timeStep, ref NativeVehicleDynamics nativeDynamics, float invInertia, ContactInfos contactInfos, float loadImpulse, float frictionImpulsesCombination, float extralongitudinalFriction, float brakingFrictionScale, ref bool isAngularVelocityControlled, ref FrictionState frictionState, ref float brakingAcceleration)
        {
            // No longitudinal friction in the air; the reference parameters are left unchanged.
            if (contactInfos.IsInTheAir)
            {
                return false;
            }

            float3 localAnchor = nativeDynamics.GetVector(contactInfos.ContactLocalAnchor);
            // Once wheel spin is already controlled in this step, the wheel counts as having no
            // inverse inertia, so the whole impulse acts on the body.
            invInertia = isAngularVelocityControlled ? 0.0f : invInertia;
            // Effective inverse mass of the body along the longitudinal direction at the anchor.
            float velocityInverseMass = nativeDynamics.GetImpulseToVelocityCoefficient(localAnchor, contactInfos.ContactLongitudinal, localAnchor, contactInfos.ContactLongitudinal);
            // Impulse that brings the contact slip speed to zero, shared between wheel spin
            // (radius squared times inverse inertia) and body (velocityInverseMass). Example: slip
            // speed -0.5, radius 0.35, inverse inertia 1 and inverse mass 0.01 give 0.5 / 0.1325,
            // about 3.77.
            float coefficientToApply = -_contactLongitudinalVelocity / (_radius.Square() * invInertia + velocityInverseMass); // _contactLongitudinalVelocity is the velocity to apply (should be equal to velocity at anchor constraint)
            // Friction coefficient and combination are recomputed only when this impulse differs
            // from the one cached in the friction state.
            if (frictionState.LongitudinalFrictionImpulse != coefficientToApply)
            {
                frictionState.LongitudinalFrictionImpulse = coefficientToApply;
                frictionState.LongitudinalFrictionCoef = ComputeLongitudinalFrictionCoef(nativeDynamics.IsMovingVerySlowly, extralongitudinalFriction, brakingFrictionScale);
                CombineFrictionImpulses(loadImpulse, frictionImpulsesCombination, ref frictionState);
            }

            if (!isAngularVelocityControlled)
            {
                float angularVelocity = _angularVelocity;

                // Multiplied by the radius, this factor equals the denominator above. So if the
                // lerp yields the full appliedImpulse and the impulse was not limited,
                // SetAngularVelocity brings the contact slip speed to zero; the resistant torque
                // ratio sets how much of that spin change is applied.
                float appliedImpulse = frictionState.CombinedLongitudinalFrictionImpulse * (_radius * invInertia + velocityInverseMass / _radius);
                angularVelocity -= Utils.ClampedIntervalLerp(_resistantTorqueRatio, 0.0f, 1.0f, 0.0f, appliedImpulse);

                SetAngularVelocity(angularVelocity, contactInfos.IsInTheAir);

                // Marks spin as handled, so later calls in the same step with this flag take the
                // body-only path.
                isAngularVelocityControlled = true;

                brakingAcceleration = 0.0f;
            }
            else
            {
                // Braking acceleration uses the unlimited impulse: inverse mass times impulse over
                // the time step.
                brakingAcceleration = nativeDynamics.InvMass * frictionState.LongitudinalFrictionImpulse / timeStep;
            }

            // Apply impulse
            float3 impulse = contactInfos.ContactLongitudinal * frictionState.CombinedLongitudinalFrictionImpulse;
            // In both branches the body receives the friction-limited impulse along the contact
            // longitudinal direction.
            nativeDynamics.AddImpulseAtAnchor(impulse, localAnchor, out float3 angularImpulse, -1.0f, -1.0f);

            return true;
        }
    }
}

/*
 * Runs an in-air assist as a small state machine held in NativeContext. Each Update advances the
 * state timers, then requests activation while the car or either axle is off the ground, and
 * deactivation otherwise. It then acts on the resulting state. In Activated and Deactivation, a
 * car fully in the air gets a speed-dependent extra gravity coefficient, and its local roll and
 * pitch angular velocities are steered back toward the averaged ground plane. Roll, pitch and yaw
 * rates are also clamped to configured limits. Entering Disabled undoes the gravity and
 * anti-roll/anti-pitch changes once. The roll and pitch fields are public outputs left by the last
 * Update and zeroed whenever no correction runs.
 */
using System.Runtime.CompilerServices;
using Drasario.Common;
using Drasario.DOTS;

using UnityEngine;

using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Vehicle.DOTS
{
    public struct NativeAirContext
    {
        /// <summary>
        /// State machine plus activation and deactivation durations; Update advances it first and
        /// then reads State to decide what to do.
        /// </summary>
        public NativeContext NativeContext;

        /// <summary>
        /// Maps absolute longitudinal speed in km/h to the extra gravity coefficient applied while
        /// the car is fully in the air.
        /// </summary>
        NativeCurve _extraGravityCoefficientCurve;

        /// <summary>
        /// Dead zone: the roll or pitch angle relative to the ground must exceed this before
        /// restoring starts. The constructor scales it and the two restore speeds below by
        /// Constants.DegToRad.
        /// </summary>
        public float MinAngleToGroundToActivateRestore;
        public float MinAngularVelocityToRestoreAngle;
        public float MaxAngularVelocityToRestoreAngle;

        /// <summary>
        /// Per-axis caps on local angular velocity; the constructor replaces a negative configured
        /// value with float.MaxValue, which turns that cap off.
        /// </summary>
        public float MaxYawAngularVelocity;
        public float MaxRollAngularVelocity;
        public float MaxPitchAngularVelocity;

        /// <summary>
        /// Roll output: the last measured angle to the ground and the roll rate written or observed
        /// in that same step.
        /// </summary>
        public float RollAngleRelativeToGround;
        public float RollAngularVelocity;

        /// <summary>
        /// Pitch counterparts of the roll outputs, measured about the vehicle's right axis.
        /// </summary>
        public float PitchAngleRelativeToGround;
        public float PitchAngularVelocity;

        /// <summary>
        /// Configured degree values are scaled by Constants.DegToRad, the outputs start at zero,
        /// and the context starts Disabled through the NativeContext constructor.
        /// </summary>
        internal NativeAirContext(AirContextData airContextData)
        {
            NativeContext = new NativeContext(airContextData.ActivationTime, airContextData.DeactivationTime);

            _extraGravityCoefficientCurve = airContextData.ExtraGravityCoefficientNativeCurve;

            MinAngleToGroundToActivateRestore = airContextData.MinAngleToGroundToActivateRestore * Constants.DegToRad;
            MinAngularVelocityToRestoreAngle = airContextData.MinAngularVelocityToRestoreAngle * Constants.DegToRad;
            MaxAngularVelocityToRestoreAngle = airContextData.MaxAngularVelocityToRestoreAngle * Constants.DegToRad;

            MaxYawAngularVelocity = airContextData.MaxYawAngularVelocity * Constants.DegToRad;
            MaxRollAngularVelocity = airContextData.MaxRollAngularVelocity * Constants.DegToRad;
            MaxPitchAngularVelocity = airContextData.MaxPitchAngularVelocity * Constants.DegToRad;

            RollAngleRelativeToGround = 0f;
            RollAngularVelocity = 0f;

            PitchAngleRelativeToGround = 0f;
            PitchAngularVelocity = 0f;

            // Example: a configured MaxYawAngularVelocity of -1 stays negative after scaling, so
            // it is replaced by float.MaxValue, and the yaw clamp in UpdateActivated then never
            // triggers for a finite rate.
            if (MaxYawAngularVelocity < 0f)
                MaxYawAngularVelocity = float.MaxValue;

            if (MaxRollAngularVelocity < 0f)
                MaxRollAngularVelocity = float.MaxValue;

            if (MaxPitchAngularVelocity < 0f)
                MaxPitchAngularVelocity = float.MaxValue;
        }

        /// <summary>
        /// Does nothing unless the dynamics allow a car update and the vehicle is active, so the
        /// state timers freeze while either is false.
        /// </summary>
        internal void Update(ref NativeCarDynamics nativeCarDynamics, ref NativeVehicleDynamics nativeDynamics, float deltaTime)
        {
            if (nativeDynamics.CanUpdateCarDynamics() && nativeDynamics.IsActive)
            {
                // Captured before UpdateState so UpdateDisabled can tell the first Disabled step
                // from later ones.
                ContextState previousContextState = NativeContext.State;
                ContextUpdateHelper.UpdateState(ref NativeContext, deltaTime);

                // IsDeactivable is the exact negation of IsActivable, so every update issues
                // exactly one state request.
                if (IsActivable(nativeCarDynamics))
                {
                    // With a zero or negative ActivationTime the ramp phase is skipped and
                    // Activated is requested directly; DeactivationTime is handled the same way
                    // below.
                    if (NativeContext.ActivationTime > 0f)
                    {
                        ContextUpdateHelper.TrySetState(ref NativeContext, ContextState.Activation);
                    }
                    else
                    {
                        ContextUpdateHelper.TrySetState(ref NativeContext, ContextState.Activated);
                    }
                }
                else if (IsDeactivable(nativeCarDynamics))
                {
                    if (NativeContext.DeactivationTime > 0f)
                    {
                        ContextUpdateHelper.TrySetState(ref NativeContext, ContextState.Deactivation);
                    }
                    else
                    {
                        ContextUpdateHelper.TrySetState(ref NativeContext, ContextState.Disabled);
                    }
                }

                // The switch reads State after the TrySetState requests, so whatever they changed
                // takes effect in this same step.
                switch (NativeContext.State)
                {
                    case ContextState.Deactivation:
                    // Deactivation still runs the full correction. Activation only zeroes the
                    // outputs, so no correction is applied while the activation ramp runs.
                    case ContextState.Activated:
                        UpdateActivated(ref nativeCarDynamics, ref nativeDynamics, nativeCarDynamics.ComputeAverageGround(nativeDynamics), deltaTime);
                        break;
                    case ContextState.Disabled:
                        UpdateDisabled(ref nativeDynamics, previousContextState);
                        CleanOutput();
                        break;
                    case ContextState.Activation:
                        CleanOutput();
                        break;
                }
            }
        }

        /// <summary>
        /// Only a car entirely in the air is corrected; with one axle still grounded, the outputs
        /// are zeroed and the anti-pitch coefficient is forced to 1.
        /// </summary>
        void UpdateActivated(ref NativeCarDynamics nativeCarDynamics, ref NativeVehicleDynamics nativeDynamics, Plane ground, float deltaTime)
        {
            if (nativeCarDynamics.IsInTheAir())
            {
                // Uses speed magnitude, so moving backward through the air reads the same gravity
                // curve point as moving forward.
                float kmph = math.abs(nativeDynamics.LongitudinalVelocity * Constants.MpsToKmph);
                var angularVelocity = nativeDynamics.GetLocalAngularVelocity();

                nativeDynamics.SetExtraGravityCoefficient(_extraGravityCoefficientCurve.Evaluate(kmph));

                RollAngleRelativeToGround = ComputeRollAngleRelativeToGround(nativeDynamics, ground);

                var absoluteRollAngleRelativeToGround = math.abs(RollAngleRelativeToGround);
                // Outside the dead zone the roll rate is set to turn the car back toward the
                // ground; inside it, the existing rate is only clamped.
                if (absoluteRollAngleRelativeToGround > MinAngleToGroundToActivateRestore)
                {
                    // Example: dead zone 0.1, angle -0.5 and deltaTime 0.02 give an excess of 0.4
                    // and an excess/deltaTime rate of 20. The result is the smallest of that rate,
                    // the LerpInterval cap and MaxRollAngularVelocity, signed positive to oppose
                    // the negative angle. Near the dead-zone edge the excess/deltaTime term keeps
                    // one step from overshooting. A zero deltaTime makes that term infinite, so
                    // the other two bounds decide.
                    var adjustedRollAngleRelativeToGround = absoluteRollAngleRelativeToGround - MinAngleToGroundToActivateRestore;
                    var maxModuleAngularVelocity = LerpInterval.Lerp(adjustedRollAngleRelativeToGround, 0f, Constants.Pi_2, MinAngularVelocityToRestoreAngle, MaxAngularVelocityToRestoreAngle);

                    RollAngularVelocity = -math.sign(RollAngleRelativeToGround) * math.min(MaxRollAngularVelocity, math.min(adjustedRollAngleRelativeToGround / deltaTime, maxModuleAngularVelocity));

                    nativeDynamics.SetLocalAngularVelocity(Axis.Z, RollAngularVelocity);
                }
                else if (math.abs(angularVelocity.z) > MaxRollAngularVelocity)
                {
                    // The clamp keeps the direction of rotation and limits only its magnitude.
                    RollAngularVelocity = math.sign(angularVelocity.z) * MaxRollAngularVelocity;

                    nativeDynamics.SetLocalAngularVelocity(Axis.Z, RollAngularVelocity);
                }
                else
                {
                    // Recorded unchanged so the output still reflects the rate in effect this
                    // step.
                    RollAngularVelocity = angularVelocity.z;
                }

                // Pitch mirrors the roll logic on the local X axis, with the angle measured about
                // the vehicle's right axis.
                PitchAngleRelativeToGround = ComputePitchAngleRelativeToGround(nativeDynamics, ground);

                var absolutePitchAngleRelativeToGround = math.abs(PitchAngleRelativeToGround);
                if (absolutePitchAngleRelativeToGround > MinAngleToGroundToActivateRestore)
                {
                    var adjustedPitchAngleRelativeToGround = absolutePitchAngleRelativeToGround - MinAngleToGroundToActivateRestore;
                    var maxModuleAngularVelocity = LerpInterval.Lerp(adjustedPitchAngleRelativeToGround, 0f, Constants.Pi_2, MinAngularVelocityToRestoreAngle, MaxAngularVelocityToRestoreAngle);

                    PitchAngularVelocity = -math.sign(PitchAngleRelativeToGround) * math.min(MaxPitchAngularVelocity, math.min(adjustedPitchAngleRelativeToGround / deltaTime, maxModuleAngularVelocity));

                    nativeDynamics.SetLocalAngularVelocity(Axis.X, PitchAngularVelocity);
                }
                else if (math.abs(angularVelocity.x) > MaxPitchAngularVelocity)
                {
                    PitchAngularVelocity = math.sign(angularVelocity.x) * MaxPitchAngularVelocity;

                    nativeDynamics.SetLocalAngularVelocity(Axis.X, PitchAngularVelocity);
                }
                else
                {
                    PitchAngularVelocity = angularVelocity.x;
                }

                // Yaw is never restored, only clamped, and it has no output field.
                if (math.abs(angularVelocity.y) > MaxYawAngularVelocity)
                {
                    nativeDynamics.SetLocalAngularVelocity(Axis.Y, math.sign(angularVelocity.y) * MaxYawAngularVelocity);
                }
            }
            else
            {
                CleanOutput();

                // Partly in the air: anti-pitch is pinned to 1 here and goes back to its default
                // only when the context next enters Disabled.
                if (nativeCarDynamics.NativeFrontAxle.IsInTheAir || nativeCarDynamics.NativeRearAxle.IsInTheAir)
                {
                    nativeDynamics.CurrentAntiPitchCoefficient = 1f;
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void UpdateDisabled(ref NativeVehicleDynamics nativeDynamics, ContextState previsouState)
        {
            // Runs only on the step that enters Disabled, so later disabled steps leave these
            // coefficients as they find them.
            if (previsouState != ContextState.Disabled)
            {
                nativeDynamics.SetExtraGravityCoefficient(0f);

                nativeDynamics.CurrentAntiPitchCoefficient = nativeDynamics.DefaultAntiPitchCoefficient;
                nativeDynamics.CurrentAntiRollCoefficient = nativeDynamics.DefaultAntiRollCoefficient;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool IsActivable(in NativeCarDynamics nativeCarDynamics)
        {
            // True when the whole car or either single axle is off the ground.
            return nativeCarDynamics.IsInTheAir()
            || nativeCarDynamics.NativeFrontAxle.IsInTheAir
            || nativeCarDynamics.NativeRearAxle.IsInTheAir;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool IsDeactivable(in NativeCarDynamics nativeCarDynamics)
        {
            return !IsActivable(nativeCarDynamics);
        }

        float ComputeRollAngleRelativeToGround(NativeVehicleDynamics nativeDynamics, Plane ground)
        {
            var rollAngleRelativeToGround = 0f;

            // A zero-length ground normal falls back to world up, so the angle is still measured
            // against a real direction.
            if (ground.normal.sqrMagnitude > 0)
            {
                // Roll is the angle between the ground normal and the vehicle's up vector, taken
                // around the forward axis.
                ground.normal.TryGetAngle(nativeDynamics.Up, nativeDynamics.Forward, out rollAngleRelativeToGround);
            }
            else
            {
                Vector3.up.TryGetAngle(nativeDynamics.Up, nativeDynamics.Forward, out rollAngleRelativeToGround);
            }

            return rollAngleRelativeToGround;
        }

        float ComputePitchAngleRelativeToGround(NativeVehicleDynamics nativeDynamics, Plane ground)
        {
            var pitchAngleRelativeToGround = 0f;

            if (ground.normal.sqrMagnitude > 0)
            {
                ground.normal.TryGetAngle(nativeDynamics.Up, nativeDynamics.Right, out pitchAngleRelativeToGround);
            }
            else
            {
                Vector3.up.TryGetAngle(nativeDynamics.Up, nativeDynamics.Right, out pitchAngleRelativeToGround);
            }

            return pitchAngleRelativeToGround;
        }

        /// <summary>
        /// Zeroes only the roll and pitch outputs; the dynamics are not touched.
        /// </summary>
        void CleanOutput()
        {
            RollAngleRelativeToGround = 0f;
            RollAngularVelocity = 0f;

            PitchAngleRelativeToGround = 0f;
            PitchAngularVelocity = 0f;
        }
    }
}

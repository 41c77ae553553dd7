/*
 * Computes a per-wheel self-aligning steering torque from tyre contact-patch size and slip, and
 * shapes the force values sent to a racing-wheel device. ComputeSelfAligningTorque is static but
 * reads its slip thresholds, counter-steer limits and psi-to-trail curve from the scene-wide
 * ForceFeedbackManager instance, so that instance must have run OnEnable before torques are
 * computed. Intermediate values are written into the caller's ForceFeedbackWheelOutput. A
 * preventer set, filled by pausing or by ToggleForceFeedback(false), forces GetFilteredValue and
 * GetFilteredRatio to return zero while it is non-empty. ApplySpecificForceFeedbackSettings then
 * remaps and scales the final integer forces per device type.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Core.Inputs;
using Drasario.DOTS;
using Drasario.Physics.DOTS;
using Drasario.Vehicle.DOTS;
using Unity.Mathematics;
using UnityEngine;
using AnimationCurve = UnityEngine.AnimationCurve;

namespace Drasario.Racing.Game
{
    [UseVisualElements]
    public class ForceFeedbackManager : IGenericManager<ForceFeedbackManager>, IPausable
    {
        /// <summary>
        /// OnEnable divides 3 by this ratio to get the normalized longitudinal slip passed to the
        /// psi function, so the default gives about 3 / 6.2 ≈ 0.484, and zero would give an
        /// infinite value.
        /// </summary>
        [SerializeField] [Header("Relevant data to compute the sliding function")]
        private float _brakingStiffnessToLoadRatio = 6.2f;

        /// <summary>
        /// Divided into 3 in OnEnable to get the normalized lateral slip. ComputeSelfAligningTorque
        /// then lowers that value by a camber term before computing psi.
        /// </summary>
        [SerializeField]
        private float _corneringStiffnessToLoadRatio = 29.7f / Constants.Pi;

        /// <summary>
        /// Maps psi to the value used in GetSlipTrailContribution. The default is the identity line
        /// from (0,0) to (1,1) with slope 1, so psi passes through unchanged.
        /// </summary>
        [SerializeField]
        private AnimationCurve _filteredSlipValueToSlipValue = new AnimationCurve(new Keyframe(0.0f, 0.0f, 1f, 1f),
            new Keyframe(1.0f, 1.0f, 1f, 1f));

        /// <summary>
        /// Final multiplier in GetFilteredValue and GetFilteredRatio, applied both to
        /// passed-through values and to the minimum-force floor.
        /// </summary>
        [SerializeField] [Header("Settings")] private float _intensityRatio = 1f;

        /// <summary>
        /// Multiplies all three outputs of ApplySpecificForceFeedbackSettings. On the matched path
        /// it is applied before the ±10000 clamp.
        /// </summary>
        [SerializeField]
        [Range(0.0f, float.MaxValue)]
        private float _gain = 1f;

        /// <summary>
        /// Stored in degrees per second; the MinCounterSteeringYawAngularVelocity property converts
        /// it with Constants.DegToRad before it is compared with the yaw rate.
        /// </summary>
        [SerializeField] [Header("Trail contribution")]
        private float _minCounterSteeringYawAngularVelocityInDegPerSecond = 10f;
        
        /// <summary>
        /// Upper bound on psi while counter-steering is detected. A lower psi keeps more of the
        /// trail, and so more aligning torque.
        /// </summary>
        [SerializeField]
        [Range(0f,1f)]
        private float _maximumNormalizedPsiFunctionOnCounterSteering = 0.9f;
        
        /// <summary>
        /// Checked in list order; the first entry whose WheelTypeName equals the device's runtime
        /// type string is used.
        /// </summary>
        [SerializeField] [Header("Specific settings")]
        private List<SpecificForceFeedbackSettings> _specificForceFeedbackSettings =
            new List<SpecificForceFeedbackSettings>();

        [SerializeField] private float _constantForceFilteringDuration = 0.15f;

        /// <summary>
        /// Ratios at or above the low-value filter but below this value are raised to this floor.
        /// If _lowValueFilterRatio is at or above this value, the floor can never apply, because
        /// those ratios are already zeroed.
        /// </summary>
        [SerializeField] private float _minimumForceRatio = 0f;

        /// <summary>
        /// Magnitude ratio below which filtered outputs become exactly zero. It is checked before
        /// the minimum-force floor.
        /// </summary>
        [SerializeField] private float _lowValueFilterRatio = 0f;

        [SerializeField] [Header("Effects")] private ConstantForceFeedbackEffect _constantForceFeedbackEffect;

        [SerializeField] private ConstantForceRumbleFeedbackEffect _constantForceRumbleFeedbackEffect;

        [SerializeField] [Header("Hardware device control")]
        private FrictionForceFeedbackEffect _frictionForceFeedbackEffect;

        [SerializeField] private SpringForcefeedbackEffect _springForceFeedbackEffect;

        [SerializeField] [Header("Reset wheel")] private ResetWheelPositionEffect _resetWheelPositionEffect;

        /// <summary>
        /// Set only in OnEnable from the two stiffness ratios. Serialized edits to those ratios
        /// take effect on the next enable.
        /// </summary>
        private float _normalizedLongitudinalPhysicalSlipWithoutFriction;
        private float _normalizedLateralPhysicalSlipWithoutFriction;

        public AnimationCurve FilteredSlipValueToSlipValue
        {
            get => _filteredSlipValueToSlipValue;
        }

        public float IntensityRatio
        {
            get => _intensityRatio;
            set => _intensityRatio = value;
        }

        public float MinimumForceRatio
        {
            get => _minimumForceRatio;
            set => _minimumForceRatio = value;
        }

        public float LowValueFilterRatio
        {
            get => _lowValueFilterRatio;
            set => _lowValueFilterRatio = value;
        }

        public float Gain
        {
            get => _gain;
            set => _gain = value;
        }

        public float MinCounterSteeringYawAngularVelocity
        {
            get => _minCounterSteeringYawAngularVelocityInDegPerSecond * Common.Constants.DegToRad;
        }

        public float MaximumNormalizedPsiFunctionOnCounterSteering
        {
            get => _maximumNormalizedPsiFunctionOnCounterSteering;
        }

        public float NormalizedLongitudinalPhysicalSlipWithoutFriction
        {
            get => _normalizedLongitudinalPhysicalSlipWithoutFriction;
        }

        public float NormalizedLateralPhysicalSlipWithoutFriction
        {
            get => _normalizedLateralPhysicalSlipWithoutFriction;
        }

        public ConstantForceFeedbackEffect ConstantForceFeedbackEffect => _constantForceFeedbackEffect;

        public ConstantForceRumbleFeedbackEffect ConstantForceRumbleFeedbackEffect => _constantForceRumbleFeedbackEffect;

        public FrictionForceFeedbackEffect FrictionForceFeedbackEffect => _frictionForceFeedbackEffect;

        public SpringForcefeedbackEffect SpringForcefeedbackEffect => _springForceFeedbackEffect;

        public ResetWheelPositionEffect ResetWheelPositionEffect => _resetWheelPositionEffect;

        public float ConstantForceFilteringDuration
        {
            get => _constantForceFilteringDuration;
        }

        /// <summary>
        /// Replaced with new instances on every OnEnable, so references obtained before a re-enable
        /// point to the old objects.
        /// </summary>
        private ForceFeedbackWheelOutput _leftWheelOutput;
        private ForceFeedbackWheelOutput _rightWheelOutput;

        public ForceFeedbackWheelOutput LeftWheelOutput
        {
            get => _leftWheelOutput;
            set => _leftWheelOutput = value;
        }

        public ForceFeedbackWheelOutput RightWheelOutput
        {
            get => _rightWheelOutput;
            set => _rightWheelOutput = value;
        }


        /// <summary>
        /// Holds every reason force feedback is blocked: this manager itself (toggled off) and the
        /// PauseManager instance (paused). Any entry zeroes the filtered outputs.
        /// </summary>
        private Preventer<object> _preventer;

        public bool IsPreventerNonEmpty => !((IPreventer<object>)_preventer).IsEmpty();

        protected override void Initialized()
        {
            // Created lazily here and released in OnDestroy. ToggleForceFeedback and the pause
            // callbacks use it directly, so they rely on Initialized having run.
            if (_preventer == null)
            {
                _preventer = new Preventer<object>();
            }


            if (PauseManager.HasInstance)
            {
                PauseManager.Instance.RegisterPausable(this);
                // Seeds the paused state when the manager starts during a pause. Without it,
                // output would stay live until the next pause event.
                if (PauseManager.Instance.IsPaused)
                {
                    _preventer.Add(PauseManager.Instance);
                }
            }

            if (GameModeManager.Instance != null)
            {
                GameModeManager.Instance.GameModeStarted += OnGameModeStarted;
                GameModeManager.Instance.GameModeStopped += OnGameModeStopped;
            }

            base.Initialized();
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            // With the default 6.2 this is about 0.484. The lateral value uses 3 divided by 29.7 /
            // Constants.Pi.
            _normalizedLongitudinalPhysicalSlipWithoutFriction = 3.0f / _brakingStiffnessToLoadRatio;
            _normalizedLateralPhysicalSlipWithoutFriction = 3.0f / _corneringStiffnessToLoadRatio;
            _leftWheelOutput = new ForceFeedbackWheelOutput();
            _rightWheelOutput = new ForceFeedbackWheelOutput();
        }

        protected override void OnDisable()
        {
            if (PauseManager.HasInstance)
            {
                PauseManager.Instance.UnregisterPausable(this);
            }

            if (GameModeManager.HasInstance)
            {
                GameModeManager.Instance.GameModeStarted -= OnGameModeStarted;
                GameModeManager.Instance.GameModeStopped -= OnGameModeStopped;
            }


            base.OnDisable();
        }

        protected override void OnDestroy()
        {
            if (_preventer != null)
            {
                ((IPreventer<object>)_preventer).Delete();
                _preventer = null;
            }

            base.OnDestroy();
        }


        /// <summary>
        /// Returns 0 when the fixed step is zero, which avoids the divisions by the step below.
        /// Otherwise it derives half the contact patch, computes psi, caps psi when
        /// counter-steering, and turns the trail into a torque.
        /// </summary>
        public static float ComputeSelfAligningTorque(float velocity, NativeWheel nativeWheel,
            ForceFeedbackWheelOutput wheelOutput, float steeringPosition = 0, float yawAngularVelocity = 0)
        {
            float fixedDeltaTime = CommonDOTSManager.Instance.FixedDeltaTime;
            if (fixedDeltaTime == 0)
                return 0;

            //-Fz/k = 2*Rn*xd
            var gravityImpulseFoxRoundWheel =
                math.abs(UnityEngine.Physics.gravity.y) * fixedDeltaTime;

            float k = nativeWheel.ComputeVerticalStiffness(nativeWheel.PressureInBars, nativeWheel.AspectRatio);
            // Half patch = sqrt(2·Radius·LoadImpulse / (g·dt·k)). For example, Radius 0.3,
            // LoadImpulse 60, g·dt 0.2 and k 2000 give sqrt(36 / 400) = 0.3.
            wheelOutput.HalfContactPatch = math.sqrt(2 * nativeWheel.Radius * nativeWheel.LoadImpulse /
                                                (gravityImpulseFoxRoundWheel * k));

            wheelOutput.SlipAngleInDeg = nativeWheel.SlipAngleInDeg;
            // Multipliers start at 1 and only gain the material's velocity-dependent extra scale
            // when the blob is valid.
            float extraLongFriction = 1.0f;
            float extraLateralFriction = 1.0f;
            if (nativeWheel.PhysicsMaterialExtraInfosBlob.IsValid())
            {
                extraLongFriction += nativeWheel.PhysicsMaterialExtraInfosBlob.GetLongitudinalExtraFrictionScaleFromVelocity(velocity);
                extraLateralFriction += nativeWheel.PhysicsMaterialExtraInfosBlob.GetLateralExtraFrictionScaleFromVelocity(velocity);
            }
            
            // Camber term, signed like the slip angle and divided by the lateral friction
            // multiplier. It is subtracted from the normalized lateral slip threshold below.
            var slipAngleInRad =
                wheelOutput.HalfContactPatch * nativeWheel.CamberAngle * math.sign(nativeWheel.SlipAngle) /
                extraLateralFriction;
            float psi = nativeWheel.ComputePsiFunctionNoBraking(
                BaseSceneSingleton<ForceFeedbackManager, SingletonNotAutoCreatable>.Instance.NormalizedLongitudinalPhysicalSlipWithoutFriction,
                BaseSceneSingleton<ForceFeedbackManager, SingletonNotAutoCreatable>.Instance.NormalizedLateralPhysicalSlipWithoutFriction -
                slipAngleInRad, extraLongFriction, extraLateralFriction,
                out float2 physicalSlipRatio, out _);

            wheelOutput.PhysicalSlipRatio = physicalSlipRatio;
            
            // Counter-steering means the yaw rate and the steering position have opposite signs,
            // so their product is negative, and the yaw rate exceeds the threshold. With the
            // default zero arguments, the sign of the product is 0, so the cap never applies.
            if (math.abs(yawAngularVelocity) > BaseSceneSingleton<ForceFeedbackManager, SingletonNotAutoCreatable>.Instance.MinCounterSteeringYawAngularVelocity 
                && math.sign(yawAngularVelocity*steeringPosition) < 0
                )
            {
                psi = math.min(psi, BaseSceneSingleton<ForceFeedbackManager, SingletonNotAutoCreatable>.Instance.MaximumNormalizedPsiFunctionOnCounterSteering);
            }

            wheelOutput.Psi = psi;
            // At psi 0 with the identity curve the contribution is 1, so the trail is one third of
            // the half patch. It falls to 0 as the filtered value reaches 1.
            wheelOutput.Trail = 1f / 3f * wheelOutput.HalfContactPatch *
                                GetSlipTrailContribution(psi);

            // Trail times the lateral force, which is the lateral impulse divided by the step.
            wheelOutput.SelfAligningTorque = wheelOutput.Trail * nativeWheel.LateralImpulse / fixedDeltaTime;
            return wheelOutput.SelfAligningTorque;
        }

        /// <summary>
        /// With f the curve value, returns (1−f)³ / (1−f+f²/3). For f = 0 this is 1, for f = 0.5 it
        /// is 0.125 / 0.5833 ≈ 0.214, and for f = 1 it is 0.
        /// </summary>
        public static float GetSlipTrailContribution(float psi)
        {
            float filteredSlipValue =
                BaseSceneSingleton<ForceFeedbackManager, SingletonNotAutoCreatable>.Instance.FilteredSlipValueToSlipValue.Evaluate(psi);
            return (math.pow(1.0f - filteredSlipValue, 3) /
                    (1.0f - filteredSlipValue + math.square(filteredSlipValue) / 3.0f));
        }

        /// <summary>
        /// Example with maxValue 10000, low filter 0.02 and minimum 0.1: a value of 100 (ratio
        /// 0.01) gives 0, and −500 (ratio 0.05) gives −1000 × intensity. A maxValue of zero makes
        /// the ratio infinite or NaN, which fails both tests, so the value passes through scaled.
        /// </summary>
        public float GetFilteredValue(float unfilteredValue, float maxValue)
        {
            if (!((IPreventer<object>)_preventer).IsEmpty())
                return 0.0f;

            float unfilteredRatio = math.abs(unfilteredValue) / maxValue;
            if (unfilteredRatio < _lowValueFilterRatio)
            {
                return 0.0f;
            }

            if (unfilteredRatio < _minimumForceRatio)
            {
                return math.sign(unfilteredValue) * _minimumForceRatio * maxValue * _intensityRatio;
            }

            return unfilteredValue * _intensityRatio;
        }

        /// <summary>
        /// Same gating as GetFilteredValue, but on an already normalized ratio, so the floor is
        /// _minimumForceRatio × intensity with no max scaling.
        /// </summary>
        public float GetFilteredRatio(float unfilteredRatio)
        {
            if (!((IPreventer<object>)_preventer).IsEmpty())
                return 0.0f;

            float absValue = math.abs(unfilteredRatio);
            if (absValue < _lowValueFilterRatio)
            {
                return 0.0f;
            }


            if (absValue < _minimumForceRatio)
            {
                return math.sign(unfilteredRatio) * _minimumForceRatio * _intensityRatio;
            }

            return unfilteredRatio * _intensityRatio;
        }


        /// <summary>
        /// Returns true when a device-specific entry matched. Each force is then remapped through
        /// its curve at the absolute value, re-signed, scaled by gain, truncated to int and clamped
        /// to ±10000. For example, gain 1.5 with −4000 on an identity curve gives −6000, and gain 3
        /// with 4000 gives 12000, clamped to 10000.
        /// </summary>
        public bool ApplySpecificForceFeedbackSettings(IRacingWheelDevice device, int constantForce,
            int filteredConstantForce, int frictionForce, int springForce,
            out int outputConstantForce, out int outputFrictionForce, out int outputSpringForce)
        {
            foreach (var specificForceFeedbackSetting in _specificForceFeedbackSettings)
            {
                // Type.ToString yields the namespace-qualified type name, so WheelTypeName must
                // include the namespace.
                if (device.GetType().ToString() == specificForceFeedbackSetting.WheelTypeName)
                {
                    // The entry decides whether the filtered or the raw constant force is
                    // remapped.
                    var forceToUse = specificForceFeedbackSetting.UseFilteredConstantForce
                        ? filteredConstantForce
                        : constantForce;

                    outputConstantForce = (int)(math.sign(forceToUse) *
                                         _gain *
                                         specificForceFeedbackSetting.ConstantForceAnimationCurve.Evaluate(
                                             math.abs(forceToUse)));

                    outputFrictionForce = (int)(math.sign(frictionForce) *
                                         _gain *
                                         specificForceFeedbackSetting.FrictionForceAnimationCurve.Evaluate(
                                             math.abs(frictionForce)));

                    outputSpringForce = (int)(math.sign(springForce) *
                                       _gain *
                                       specificForceFeedbackSetting.SpringForceAnimationCurve.Evaluate(
                                           math.abs(springForce)));

                    outputConstantForce = math.clamp(outputConstantForce, -10000, 10000);

                    outputFrictionForce = math.clamp(outputFrictionForce, -10000, 10000);

                    outputSpringForce = math.clamp(outputSpringForce, -10000, 10000);

                    return true;
                }
            }

            // Without a matching entry, forces are only scaled by gain. No curve or clamp is
            // applied here.
            outputConstantForce = (int)(constantForce * _gain);
            outputFrictionForce = (int)(frictionForce * _gain);
            outputSpringForce = (int)(springForce * _gain);
            return false;
        }


        private void OnGameModeStopped(IGameMode mode)
        {
        }

        private void OnGameModeStarted(IGameMode mode)
        {
        }

        /// <summary>
        /// Uses the manager itself as the preventer key, separate from the pause key, so resuming a
        /// game does not re-enable feedback that was toggled off.
        /// </summary>
        public void ToggleForceFeedback(bool activateForceFeedback)
        {
            if (activateForceFeedback)
            {
                _preventer.Remove(this);
            }
            else
            {
                _preventer.Add(this);
            }
        }

        /// <summary>
        /// Pause and resume add and remove the same PauseManager key, so output returns when
        /// resuming unless the toggle key is also present.
        /// </summary>
        void IPausable.OnGamePaused()
        {
            _preventer.Add(PauseManager.Instance);
        }

        void IPausable.OnGameResumed()
        {
            _preventer.Remove(PauseManager.Instance);
        }
    }
}

/*
 * Tracks the service brake, handbrake, ABS and traction-control state of a vehicle and derives
 * their slip-ratio limits from curves in a native configuration copy. Init creates the flag
 * storage, and ApplyData must store the configuration before Update or ClearVelocity evaluate any
 * curve. Each step, SetControlFromInput records the pedal and lever positions. Update then
 * converts the signed longitudinal velocity from m/s to absolute km/h and refreshes the ABS,
 * handbrake and traction-control slip ratios, in that order. Activation thresholds stay in m/s,
 * while every curve is sampled in km/h.
 */
using UnityEngine;
using Drasario.Common;

namespace Drasario.Vehicle
{
    public struct BrakingControl
    {
        /// <summary>
        /// Value copy of the configuration set by ApplyData; Reset leaves it untouched, so the
        /// configuration survives a state reset.
        /// </summary>
        private BrakingControlDataNative _brakingControlDataNative;
        public BrakingControlDataNative BrakingControlDataNative => _brakingControlDataNative;

        /// <summary>
        /// Packed boolean state for the transmission-lock, ABS-applied and traction-control-applied
        /// flags; Reset clears them together by zeroing Data.
        /// </summary>
        private BitArray _flags;

        public bool IsTransmissionLocked
        {
            get => _flags.GetBit(1);
            set => _flags.SetBit(1, value);
        }

        public bool IsAbsControlEnabled => BrakingControlDataNative.IsAbsControlEnabled;

        public bool IsAbsControlApplied
        {
            get => _flags.GetBit(4);
            set => _flags.SetBit(4, value);
        }

        /// <summary>
        /// Activation thresholds are stored in m/s; this converts to km/h, while IsAbsControlActive
        /// compares the raw m/s value.
        /// </summary>
        public float AbsControlVelocityActivationInKmph => BrakingControlDataNative.AbsControlVelocityActivation * Constants.MpsToKmph;

        private float _absControlSlipRatio;
        public float AbsControlSlipRatio
        {
            get => _absControlSlipRatio;
            // Kept at or below zero: a curve value of 0.2 is stored as 0, while -0.15 stays -0.15.
            private set => _absControlSlipRatio = Mathf.Min(value, 0.0f);
        }

        public float HandBrakeDampingCoefficient => BrakingControlDataNative.HandBrakeDampingCoefficient;

        private float _handBrakePedalPosition;
        public float HandBrakePedalPosition { get => _handBrakePedalPosition;
            set => _handBrakePedalPosition = Mathf.Clamp01(value);
        }

        private float _handBrakePosition;
        public float HandBrakePosition => _handBrakePosition;

        private float _handBrakeSlipRatio;
        public float HandBrakeSlipRatio
        {
            get => _handBrakeSlipRatio;
            // Limited to [-1, 0]; a handbrake position of 0.5 with a curve value of -0.8 gives
            // -0.4, and a curve value of -3 at full position is stored as -1.
            private set => _handBrakeSlipRatio = Mathf.Clamp(value, -1.0f, 0.0f);
        }

        /// <summary>
        /// Reads the eased handbrake position, not the lever, so after the lever is released this
        /// turns false on the next Update.
        /// </summary>
        public bool IsHandBrakeActive => _handBrakePosition > 0.0f;

        /// <summary>
        /// When true, UpdateHandBrakeSlipRatio treats the lever as fully pulled, whatever
        /// HandBrakePedalPosition holds.
        /// </summary>
        public bool IsHandBrakeForced { get => _isHandBrakeForced;
            set => _isHandBrakeForced = value;
        }

        public float AbsControlVelocityActivation => BrakingControlDataNative.AbsControlVelocityActivation;

        public float TractionControlVelocityActivation => BrakingControlDataNative.TractionControlVelocityActivation;

        public bool IsTractionControlEnabled => BrakingControlDataNative.IsTractionControlEnabled;
        public bool IsTractionControlApplied { get => _flags.GetBit(16);
            set => _flags.SetBit(16, value);
        }

        private float _tractionControlRatio;
        public float TractionControlRatio { get => _tractionControlRatio;
            set => _tractionControlRatio = Mathf.Clamp01(value);
        }

        public float TractionControlVelocityActivationInKmph => BrakingControlDataNative.TractionControlVelocityActivation * Constants.MpsToKmph;

        private float _tractionControlSlipRatio;
        public float TractionControlSlipRatio
        {
            get => _tractionControlSlipRatio;
            // Kept at or above zero, so a negative interpolated value becomes 0.
            private set => _tractionControlSlipRatio = Mathf.Max(0.0f, value);
        }

        public bool IsPressed => _position > 0.0f;
        public bool IsReleased => !IsPressed;

        private float _position;
        /// <summary>
        /// Update copies TargetPosition here each step, so the brake has no easing, and a value set
        /// directly is overwritten on the next Update.
        /// </summary>
        public float Position { get => _position;
            set => _position = Mathf.Clamp01(value);
        }

        private float _targetPosition;
        public float TargetPosition { get => _targetPosition;
            set => _targetPosition = Mathf.Clamp01(value);
        }

        private bool _isHandBrakeForced;

        private float _pedalPosition;
        public float PedalPosition { get => _pedalPosition;
            set => _pedalPosition = Mathf.Clamp01(value);
        }

        public bool IsPedalPressed => _pedalPosition > 0.0f;

        public bool IsActive => _position > 0.0f;

        /// <summary>
        /// Creates the flag storage before Reset writes to it.
        /// </summary>
        internal void Init()
        {
            _flags = new BitArray();
            Reset();
        }

        /// <summary>
        /// Zeroes every runtime value, including the handbrake force flag, but keeps the
        /// configuration from ApplyData.
        /// </summary>
        internal void Reset()
        {
            _flags.Data = 0;
            _absControlSlipRatio = 0.0f;
            _handBrakePedalPosition = 0.0f;
            _handBrakePosition = 0.0f;
            _handBrakeSlipRatio = 0.0f;
            _tractionControlRatio = 0.0f;
            _tractionControlSlipRatio = 0.0f;
            _isHandBrakeForced = false;
            _position = 0.0f;
            _targetPosition = 0.0f;
            _pedalPosition = 0.0f;
        }

        internal void ApplyData(BrakingControlData brakingControlData)
        {
            _brakingControlDataNative = brakingControlData.BrakingControlDataNative;
        }

        /// <summary>
        /// Zeroes only the applied position; the target, pedal and handbrake values keep their last
        /// inputs.
        /// </summary>
        internal void Start()
        {
            _position = 0.0f;
        }

        /// <summary>
        /// Recomputes all three slip ratios as at standstill; the handbrake ratio still scales by
        /// the current handbrake position, and the traction-control ratio still blends by
        /// TractionControlRatio.
        /// </summary>
        internal void ClearVelocity()
        {
            SetAbsControlSlipRatioFromCurve(0.0f);
            SetHandBrakeSlipRatioFromCurve(0.0f);
            SetTractionControlSlipRatioFromCurve(0.0f);
        }

        internal void SetControlFromInput(float pedalInputPosition, float handBrakePedalInputPosition)
        {
            _pedalPosition = pedalInputPosition;
            _targetPosition = pedalInputPosition;
            _handBrakePedalPosition = handBrakePedalInputPosition;
        }

        /// <summary>
        /// Longitudinal velocity arrives as signed m/s, and its absolute value in km/h feeds every
        /// curve, so forward and reverse motion at the same speed give the same ratios.
        /// </summary>
        internal void Update(float deltaTime, float longitudinalVelocity)
        {
            _position = _targetPosition;

            float absLongitudinalVelocityInKmph = Mathf.Abs(longitudinalVelocity) * Constants.MpsToKmph;

            SetAbsControlSlipRatioFromCurve(absLongitudinalVelocityInKmph);

            UpdateHandBrakeSlipRatio(absLongitudinalVelocityInKmph, deltaTime);

            SetTractionControlSlipRatioFromCurve(absLongitudinalVelocityInKmph);
        }

        private float GetAbsControlSlipRatioFromCurve(float absLongitudinalVelocityInKmph)
        {
            return _brakingControlDataNative.AbsControlSlipRatioNativeCurve.Evaluate(absLongitudinalVelocityInKmph);
        }

        private void SetAbsControlSlipRatioFromCurve(float absLongitudinalVelocityInKmph)
        {
            AbsControlSlipRatio = GetAbsControlSlipRatioFromCurve(absLongitudinalVelocityInKmph);
        }

        /// <summary>
        /// Compares the absolute m/s velocity with the m/s threshold; with a threshold of 2, both 3
        /// and -3 activate ABS when it is enabled.
        /// </summary>
        internal bool IsAbsControlActive(float longitudinalVelocity)
        {
            return IsAbsControlEnabled && Mathf.Abs(longitudinalVelocity) >= AbsControlVelocityActivation;
        }

        private float GetHandBrakeSlipRatioFromCurve(float absLongitudinalVelocityInKmph)
        {
            // Scaling by the handbrake position makes the slip ratio zero while the handbrake is
            // released, whatever the curve returns.
            return _handBrakePosition * _brakingControlDataNative.HandBrakeSlipRatioNativeCurve.Evaluate(absLongitudinalVelocityInKmph);
        }

        private void SetHandBrakeSlipRatioFromCurve(float absLongitudinalVelocityInKmph)
        {
            HandBrakeSlipRatio = GetHandBrakeSlipRatioFromCurve(absLongitudinalVelocityInKmph);
        }

        private void UpdateHandBrakeSlipRatio(float absLongitudinalVelocityInKmph, float deltaTime)
        {
            float handBrakePedalForBraking = _handBrakePedalPosition;

            if (IsHandBrakeForced)
            {
                handBrakePedalForBraking = 1.0f;
            }

            // Starting from zero means a released, unforced lever drops the handbrake position to
            // 0 at once, with no easing on release.
            float handBrakePosition = 0.0f;

            if (handBrakePedalForBraking > 0.0f)
            {
                float difference = Mathf.Abs(handBrakePedalForBraking - _handBrakePosition);
                // Blend is 1 - exp(-k * diff * dt). For example, k = 10, diff = 0.5 and dt = 0.02 give
                // a blend near 0.095, so the position moves about 10% of the way toward the lever.
                // Larger gaps, a larger k or a longer step give a larger blend and so a faster approach. With no
                // gap the blend is 1.
                float blendCoefficient = difference > float.Epsilon ? 1.0f - Mathf.Exp(-HandBrakeDampingCoefficient * difference * deltaTime) : 1.0f;
                handBrakePosition = Mathf.Lerp(_handBrakePosition, handBrakePedalForBraking, blendCoefficient);
            }

            SetHandbrakePosition(handBrakePosition, absLongitudinalVelocityInKmph);
        }

        /// <summary>
        /// Stores the position without clamping and at once recomputes the handbrake slip ratio, so
        /// the two stay in step.
        /// </summary>
        internal void SetHandbrakePosition(float value, float absLongitudinalVelocityInKmph)
        {
            _handBrakePosition = value;
            SetHandBrakeSlipRatioFromCurve(absLongitudinalVelocityInKmph);
        }

        public void SetTractionControlRatio(float tractionControlRatio)
        {
            TractionControlRatio = tractionControlRatio;
        }

        internal float GetMinTractionControlSlipRatio(float absLongitudinalVelocityInKmph)
        {
            return _brakingControlDataNative.MinTractionControlSlipRatioNativeCurve.Evaluate(absLongitudinalVelocityInKmph);
        }

        internal float GetMaxTractionControlSlipRatio(float absLongitudinalVelocityInKmph)
        {
            return _brakingControlDataNative.MaxTractionControlSlipRatioNativeCurve.Evaluate(absLongitudinalVelocityInKmph);
        }

        internal float GetTractionControlSlipRatioFromCurve(float absLongitudinalVelocityInKmph)
        {
            float minSlipRatio = GetMinTractionControlSlipRatio(absLongitudinalVelocityInKmph);
            float maxSlipRatio = GetMaxTractionControlSlipRatio(absLongitudinalVelocityInKmph);

            // Blends the minimum and maximum curve values at this speed by TractionControlRatio,
            // which its setter keeps in [0, 1]; the TractionControlSlipRatio setter then lifts
            // negative results to 0.
            return Utils.Lerp(minSlipRatio, maxSlipRatio, _tractionControlRatio);
        }

        private void SetTractionControlSlipRatioFromCurve(float absVelocityInKmph)
        {
            TractionControlSlipRatio = GetTractionControlSlipRatioFromCurve(absVelocityInKmph);
        }

        internal bool IsTractionControlActive(float longitudinalVelocity)
        {
            return IsTractionControlEnabled && Mathf.Abs(longitudinalVelocity) >= TractionControlVelocityActivation;
        }
    }
}

/*
 * Runs gear selection for one vehicle. Each frame UpdateControl turns pedal, handbrake and speed
 * inputs into flags, picks a Neutral, Reverse or Drive state and, for non-manual boxes, a target
 * ratio. UpdateShifting then moves the selected ratio toward that target through the clutch and a
 * shift timer, and UpdateControlConfiguration rewrites the engine and braking pedal targets to
 * match. PostSetMotion clears the per-frame requests afterwards. A separate velocity-driven path
 * snaps the ratio directly with the clutch forced engaged. The ratio tables come from blob assets
 * given to ApplyData, which must run before any lookup.
 */
using Drasario.Common;
using Drasario.DOTS;
using System;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Drasario.Vehicle
{
    [GenerateTestsForBurstCompatibility]
    public struct GearBoxControl
    {
        /// <summary>
        /// _selectedRatio is the ratio in use; _targetRatio is the requested one, and the shifting
        /// code copies it into _selectedRatio only when the clutch path allows.
        /// </summary>
        private GearBoxRatio _selectedRatio;
        /// <summary>
        /// Driving mode set by TrySetState or UpdateState; it can differ from the selected ratio
        /// while a shift is pending.
        /// </summary>
        private GearBoxState _state;

        private GearBoxRatio _maxRatio;
        private float _shiftTimeUp;
        private float _shiftTimeDown;
        /// <summary>
        /// True while the automatic clutch is between engaged and disengaged, or while motion is
        /// locked; UpdateControlConfiguration uses it to cut throttle in Drive.
        /// </summary>
        private bool _isShifting;

        private float _autoShiftUpCoefficient;
        private float _autoShiftDownCoefficient;

        /// <summary>
        /// Time spent with the clutch disengaged, waiting for the shift time; it is zeroed when the
        /// shift completes or the wait is interrupted.
        /// </summary>
        private float _shifingTimer;

        private GearBoxRatio _targetRatio;
        private GearBoxType _gearBoxType;

        private bool _shiftDown;
        private bool _shiftUp;

        /// <summary>
        /// Runs up toward _neutralToHandBrakeActivationTime; UpdateNeutralToHandBrakeStateTimer
        /// decides when it is pinned, cleared or accumulated.
        /// </summary>
        private float _neutralToHandBrakeActivationStateTimer;

        /// <summary>
        /// Ratio table, and the longitudinal velocity each ratio reaches at red line indexed by the
        /// ratio's integer value.
        /// </summary>
        private BlobAssetReference<NativeArray<float>> _ratiosAssetReference;
        private BlobAssetReference<NativeArray<float>> _longitudinalVelocityAtRedLineArray;
        private float _neutralToHandBrakeActivationTime;

        #region Property

        public GearBoxState State => _state;

        public float ShiftTimeUp { get => _shiftTimeUp; internal set => _shiftTimeUp = value; }
        public float ShiftTimeDown { get => _shiftTimeDown; internal set => _shiftTimeDown = value; }
        public bool ShiftDown => _shiftDown;
        public bool ShiftUp => _shiftUp;
        public bool IsShifting => _isShifting;
        public NativeArray<float> Ratios => _ratiosAssetReference.Value;
        public NativeArray<float> LongitudinalVelocityAtRedLineArray => _longitudinalVelocityAtRedLineArray.Value;

        public GearBoxRatio SelectedRatio { get => _selectedRatio; internal set => _selectedRatio = value; }
        public GearBoxRatio MaxRatio { get => _maxRatio; internal set => _maxRatio = value; }

        public float AutoShiftUpCoefficient { get => _autoShiftUpCoefficient; internal set => _autoShiftUpCoefficient = value; }
        public float AutoShiftDownCoefficient { get => _autoShiftDownCoefficient; internal set => _autoShiftDownCoefficient = value; }

        public GearBoxType GearBoxType { get => _gearBoxType; set => _gearBoxType = value; }

        public GearBoxRatio TargetRatio => _targetRatio;

        #endregion Property

        #region Initialisation

        /// <summary>
        /// Starts in Neutral with an automatic box and no pending shift; unlike Reset it also
        /// clears the handbrake-to-neutral timer. Values from ApplyData are left as they are.
        /// </summary>
        internal void Init()
        {
            _selectedRatio = GearBoxRatio.Neutral;
            _state = GearBoxState.Neutral;
            _isShifting = false;
            _shifingTimer = 0.0f;

            _targetRatio = GearBoxRatio.Neutral;
            _gearBoxType = GearBoxType.Automatic;
            _shiftDown = false;
            _shiftUp = false;

            _neutralToHandBrakeActivationStateTimer = 0.0f;
        }

        /// <summary>
        /// Copies limits and coefficients from the mechanism data and keeps both blob references;
        /// Ratios and the red-line lookups read through them, so this must run before UpdateControl
        /// or the velocity-based ratio methods.
        /// </summary>
        internal void ApplyData(GearBoxMechanismData gearBoxData, BlobAssetReference<NativeArray<float>> gearBoxRatioBlobAssetReference, BlobAssetReference<NativeArray<float>> longitudinalVelocityAtRedLineArrayBlobAssetReference, DynamicSettings settings)
        {
            _maxRatio = gearBoxData.MaxRatioId;

            _autoShiftUpCoefficient = gearBoxData.AutoShiftUpCoefficient;
            _autoShiftDownCoefficient = gearBoxData.AutoShiftDownCoefficient;

            _neutralToHandBrakeActivationTime = gearBoxData.NeutralToHandBrakeActivationTime;

            _ratiosAssetReference = gearBoxRatioBlobAssetReference;
            _longitudinalVelocityAtRedLineArray = longitudinalVelocityAtRedLineArrayBlobAssetReference;

            ApplyDynamicSettings(settings, gearBoxData);
        }

        /// <summary>
        /// Recomputes only the up and down shift times from the settings' shifting level, so it can
        /// be called again after a settings change without reapplying the rest.
        /// </summary>
        internal void ApplyDynamicSettings(DynamicSettings settings, GearBoxMechanismData gearBoxData)
        {
            _shiftTimeUp = gearBoxData.ParamsDataContainer.ComputeShiftTimeUp(settings.GearBoxShiftingLevel);
            _shiftTimeDown = gearBoxData.ParamsDataContainer.ComputeShiftTimeDown(settings.GearBoxShiftingLevel);
        }

        #endregion Initialisation

        #region Interface with Gameplay

        /// <summary>
        /// Only non-manual boxes change state here; a manual box returns false and keeps
        /// everything. Asking for the current state returns true without touching the target.
        /// Otherwise the state switches at once, while the ratio follows later through
        /// UpdateShifting.
        /// </summary>
        internal bool TrySetState(GearBoxState state)
        {
            if (_gearBoxType == GearBoxType.Manual)
            {
                return false;
            }

            if (_state == state)
            {
                return true;
            }

            switch (state)
            {
                case GearBoxState.Neutral:
                    TrySetTargetRatio(GearBoxRatio.Neutral);
                    break;
                case GearBoxState.Reverse:
                    TrySetTargetRatio(GearBoxRatio.Reverse);
                    break;
                case GearBoxState.Drive:
                    // Drive keeps the selected ratio if it is already a forward one; from Neutral
                    // or Reverse it targets First.
                    TrySetTargetRatio(_selectedRatio < GearBoxRatio.First ? GearBoxRatio.First : _selectedRatio);
                    break;
            }

            // Set even when TrySetTargetRatio rejected the ratio, so state and target can
            // disagree.
            _state = state;

            return true;
        }


        #endregion Interface with Gameplay

        #region Interface with Control

        /// <summary>
        /// Runs after UpdateShifting, so _isShifting reflects the current frame.
        /// </summary>
        private void UpdateControlConfiguration(ref EngineControl engineControl, ref BrakingControl brakingControl, bool activateHandBrake, bool desactivateEnginePedal)
        {
            brakingControl.IsHandBrakeForced = activateHandBrake;

            // In Reverse the pedal roles swap: the engine pedal's position becomes the braking
            // target and the brake pedal's position becomes the engine target. Both positions are
            // read before either target is written.
            if (_state == GearBoxState.Reverse)
            {
                var engineControlPedalPosition = engineControl.PedalPosition;
                var brakingControlPedalPosition = brakingControl.PedalPosition;

                brakingControl.TargetPosition = engineControlPedalPosition;
                engineControl.TargetPosition = brakingControlPedalPosition;
            }
            else if (_state == GearBoxState.Drive)
            {
                // In Drive, throttle is cut to 0 while a shift is in progress; Neutral leaves both
                // pedals alone.
                if (desactivateEnginePedal)
                {
                    engineControl.TargetPosition = 0.0f;
                }
            }
        }

        /// <summary>
        /// Stores the raw shift requests and the box type; UpdateControl consumes the requests and
        /// PostSetMotion clears them.
        /// </summary>
        internal void SetControlFromInput(bool shiftDown, bool shiftUp, GearBoxType gearBoxType)
        {
            _shiftDown = shiftDown;
            _shiftUp = shiftUp;
            _gearBoxType = gearBoxType;
        }

        #endregion Interface with Control

        /// <summary>
        /// With an automatic clutch a ratio change runs as disengage, wait the shift time, swap the
        /// ratio, engage. A manual clutch swaps the ratio as soon as the driver has it disengaged.
        /// Locked motion resets the clutch and reports shifting without changing the ratio.
        /// </summary>
        private void UpdateShifting(ref ClutchControl clutchControl, float deltaTime, bool isMotionLocked, bool isHandBrakeRequested)
        {
            if (!isMotionLocked)
            {
                if (clutchControl.Type == ClutchType.Automatic)
                {
                    // A pending change or a handbrake request asks the clutch to open again on
                    // every frame.
                    if (_selectedRatio != _targetRatio || isHandBrakeRequested)
                    {
                        clutchControl.TrySetState(ClutchState.Disengaging);
                    }

                    // The swap waits for a fully disengaged clutch and no handbrake request; while
                    // the handbrake is requested the clutch stays open and the timer stays at 0.
                    if (clutchControl.State == ClutchState.Disengaged && !isHandBrakeRequested)
                    {
                        if (_selectedRatio != _targetRatio)
                        {
                            // Upshifts wait _shiftTimeUp and downshifts wait _shiftTimeDown; e.g.
                            // with 0.25 s and 0.1 s frames the timer reaches 0.1, 0.2 and then
                            // 0.3, so the ratio switches on the third disengaged frame.
                            var gearBoxShiftingTime = _targetRatio > _selectedRatio ? _shiftTimeUp : _shiftTimeDown;
                            
                            _shifingTimer += deltaTime;
                            
                            if (_shifingTimer >= gearBoxShiftingTime)
                            {
                                _selectedRatio = _targetRatio;
                                _shifingTimer = 0.0f;

                                clutchControl.TrySetState(ClutchState.Engaging);
                            }
                        }
                        else
                        {
                            // With nothing left to change, the clutch is engaged again.
                            _shifingTimer = 0.0f;

                            clutchControl.TrySetState(ClutchState.Engaging);
                        }
                    }
                    else
                    {
                        _shifingTimer = 0.0f;
                    }

                    // Only transitional clutch states count as shifting; a clutch held Disengaged
                    // by a handbrake request does not.
                    _isShifting = clutchControl.State != ClutchState.Engaged && clutchControl.State != ClutchState.Disengaged;
                }
                else if (clutchControl.Type == ClutchType.Manual)
                {
                    // This path uses no timer and makes no clutch request, and it does not update
                    // _isShifting.
                    if (_targetRatio != _selectedRatio && clutchControl.State == ClutchState.Disengaged)
                    {
                        _selectedRatio = _targetRatio;

                        return;
                    }
                }
            }
            else
            {
                clutchControl.Reset();

                _shifingTimer = 0.0f;
                _isShifting = true;
            }
        }

        /// <summary>
        /// Accepts ratios from 0 up to _maxRatio inclusive; any other value leaves the previous
        /// target and returns false.
        /// </summary>
        private bool TrySetTargetRatio(GearBoxRatio ratio)
        {
            if (ratio >= 0 && ratio <= _maxRatio)
            {
                _targetRatio = ratio;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Caps at _maxRatio, so an upshift request in top gear targets the current ratio and
        /// changes nothing.
        /// </summary>
        private GearBoxRatio GetNextRatio(GearBoxRatio ratio)
        {
            if (ratio < _maxRatio)
            {
                return ratio + 1;
            }

            return ratio;
        }

        /// <summary>
        /// Steps down by one for any in-range ratio; a result below 0 is then rejected by
        /// TrySetTargetRatio. The callers here only pass ratios above First.
        /// </summary>
        private GearBoxRatio GetPreviousRatio(GearBoxRatio ratio)
        {
            if (ratio >= 0 && ratio <= _maxRatio)
            {
                return ratio - 1;
            }

            return ratio;
        }

        /// <summary>
        /// Per-frame entry point, run in this order: the handbrake timer and the flags, then state
        /// and target for non-manual boxes, then UpdateShifting, then the pedal rewrite, then the
        /// clutch mixing flag. Each step reads what the earlier ones set.
        /// </summary>
        internal void UpdateControl(bool isMovingSlowly, bool isLongitudinalMovingSlowly, bool isLongitudinalMovingVerySlowly, float deltaTime, float gearBoxVelocity, float redLineWithRpmScale, bool engineAtRedLine, float longitudinalVelocity, bool isEngineVelocityNotGreaterThanIdleVelocity, bool isMotionLocked, ref EngineControl engineControl, ref ClutchControl clutchControl, ref BrakingControl brakingControl)
        {
            // Locked motion suppresses the handbrake neutral request, but the timer is still
            // updated.
            var engineNeutralRequested = UpdateNeutralToHandBrakeStateTimer(isLongitudinalMovingSlowly, brakingControl.HandBrakePedalPosition > 0.0f, engineControl.IsPedalPressed, brakingControl.IsPedalPressed, deltaTime)
                                        && !isMotionLocked;

            UpdateRealisticControlFlags(isMovingSlowly, isLongitudinalMovingSlowly, isLongitudinalMovingVerySlowly, engineControl.IsPedalPressed, brakingControl.IsPedalPressed, brakingControl.HandBrakePedalPosition > 0.0f, _gearBoxType != GearBoxType.Manual, _state, _selectedRatio, longitudinalVelocity, isEngineVelocityNotGreaterThanIdleVelocity,
                                        out var isLocked, out var isFree, out var isEngaging, out var isReverseStarting, out var isReverseEnding, out var isNeutralRequired);

            if (GearBoxType != GearBoxType.Manual)
            {
                // The checks run in priority order: any reason for Neutral beats a reverse start,
                // which beats engaging or leaving Reverse. Ratio changes within Drive happen only
                // when no state change was asked for.
                if (isLocked || isFree || isMotionLocked || isNeutralRequired)
                {
                    TrySetState(GearBoxState.Neutral);
                }
                else if (isReverseStarting)
                {
                    TrySetState(GearBoxState.Reverse);
                }
                else if (isEngaging || isReverseEnding)
                {
                    TrySetState(GearBoxState.Drive);
                }
                else if (_state == GearBoxState.Drive)
                {
                    if (GearBoxType == GearBoxType.Automatic)
                    {
                        // NaN means no downshift check; in First or below the engine velocity is
                        // never computed, so only the upshift branch can apply.
                        var engineVelocity = float.NaN;

                        if (_selectedRatio > GearBoxRatio.First)
                        {
                            // Engine velocity is the gearbox velocity times the table entry one
                            // below the selected ratio's integer value, times the entry at index
                            // 11.
                            engineVelocity = Ratios[(int)_selectedRatio - 1] * Ratios[11] * gearBoxVelocity;
                        }

                        if (!float.IsNaN(engineVelocity) && engineVelocity < _autoShiftDownCoefficient * redLineWithRpmScale)
                        {
                            TrySetTargetRatio(GetPreviousRatio(_selectedRatio));
                        }
                        else if (_selectedRatio >= GearBoxRatio.First && engineAtRedLine)
                        {
                            // Upshifts only at red line, and only once speed passes a fraction of
                            // this ratio's red-line speed; e.g. 0.95 × 20 = 19.
                            if (longitudinalVelocity > AutoShiftUpCoefficient * LongitudinalVelocityAtRedLineArray[(int)_selectedRatio])
                            {
                                TrySetTargetRatio(GetNextRatio(_selectedRatio));
                            }
                        }
                    }
                    else if (GearBoxType == GearBoxType.SemiAutomatic)
                    {
                        // Semi-automatic follows the driver's requests, one ratio per frame at
                        // most. The downshift is refused in First, so this path never drops Drive
                        // into Neutral or Reverse.
                        if (_shiftUp)
                        {
                            TrySetTargetRatio(GetNextRatio(_selectedRatio));
                        }
                        else if (_shiftDown && _selectedRatio > GearBoxRatio.First)
                        {
                            TrySetTargetRatio(GetPreviousRatio(_selectedRatio));
                        }
                    }
                }
            }

            // An engine-plus-handbrake lock is treated like locked motion, and the timed neutral
            // request or any handbrake pull counts as a handbrake request, so the clutch opens
            // without completing a shift.
            UpdateShifting(ref clutchControl, deltaTime, isMotionLocked || isLocked, engineNeutralRequested || brakingControl.HandBrakePedalPosition > 0.0f);
            // The handbrake is forced for a lock, for free rolling, for locked motion or for a
            // neutral request.
            UpdateControlConfiguration(ref engineControl, ref brakingControl, isLocked || isFree || isMotionLocked || engineNeutralRequested, _isShifting);

            // Mixing is turned on while a handbrake or neutral request holds, and turned off only
            // once the clutch is Engaged; in between the last value is kept.
            if (engineNeutralRequested || brakingControl.HandBrakePedalPosition > 0.0f)
            {
                clutchControl.AllowMixingInputOutputVelocities = true;
            }
            else if(clutchControl.State == ClutchState.Engaged)
            {
                clutchControl.AllowMixingInputOutputVelocities = false;
            }
        }

        /// <summary>
        /// Drops any target not yet reached, so UpdateControl has to ask for a change again each
        /// frame until the shift finishes; the shift timer is kept. A Neutral selected ratio pulls
        /// the state back to Neutral, which lets TrySetState(Drive) fire again on the next frame.
        /// </summary>
        internal void PostSetMotion()
        {
            _targetRatio = _selectedRatio;

            if (_selectedRatio == GearBoxRatio.Neutral)
            {
                _state = GearBoxState.Neutral;
            }
            
            _isShifting = false;

            _shiftDown = false;
            _shiftUp = false;
        }

        #region Realistic control
        /// <summary>
        /// Classifies the frame's inputs and has no side effects; manual boxes get only the lock,
        /// free and engaging flags.
        /// </summary>
        private static void UpdateRealisticControlFlags(bool isMovingSlowly, bool isLongitudinalMovingSlowly, bool isLongitudinalMovingVerySlowly, bool isEnginePedalPressedAndActive, bool isBrakingPedalPressedAndActive, bool isHandBrakeActive, bool isNotManual, GearBoxState state, GearBoxRatio ratio, float longitudinalVelocity, bool isEngineVelocityNotGreaterThanIdleVelocity,
                                                        out bool isLocked, out bool isFree, out bool isEngaging, out bool isReverseStarting, out bool isReverseEnding, out bool isNeutralRequired)
        {
            isLocked = isEnginePedalPressedAndActive && isHandBrakeActive;
            
            // Almost stopped, with neither pedal pressed.
            isFree = isLongitudinalMovingVerySlowly
                            && !isEnginePedalPressedAndActive && !isBrakingPedalPressedAndActive;

            isEngaging = state == GearBoxState.Neutral && isEnginePedalPressedAndActive;

            if (isNotManual)
            {
                // Reverse starts, with the handbrake off, either by braking without throttle while
                // almost stopped, or by rolling backwards above the slow threshold without
                // throttle.
                isReverseStarting = (state != GearBoxState.Reverse) && !isHandBrakeActive
                                        && (( isLongitudinalMovingVerySlowly && !isEnginePedalPressedAndActive && isBrakingPedalPressedAndActive)
                                             || (!isLongitudinalMovingSlowly && longitudinalVelocity < 0.0f  && !isEnginePedalPressedAndActive));

                // Reverse ends either by throttle without brake while almost stopped, or by
                // rolling forwards above the slow threshold without brake.
                isReverseEnding = (state == GearBoxState.Reverse)
                                        && ((isLongitudinalMovingVerySlowly && isEnginePedalPressedAndActive && !isBrakingPedalPressedAndActive)
                                            || (!isLongitudinalMovingSlowly && longitudinalVelocity > 0.0f && !isBrakingPedalPressedAndActive));

                // With the engine at or below idle, a pedal working against the engaged ratio asks
                // for Neutral: brake or handbrake in First, throttle or handbrake in Reverse.
                isNeutralRequired = isEngineVelocityNotGreaterThanIdleVelocity
                                    && ((isBrakingPedalPressedAndActive && ratio == GearBoxRatio.First)
                                        || (isHandBrakeActive && ratio == GearBoxRatio.First)
                                        || (isEnginePedalPressedAndActive && ratio == GearBoxRatio.Reverse)
                                        || (isHandBrakeActive && ratio == GearBoxRatio.Reverse));

                // A handbrake while almost stopped asks for Neutral whatever the ratio or engine
                // speed.
                isNeutralRequired = isNeutralRequired || (isHandBrakeActive && isLongitudinalMovingVerySlowly);
            }
            else
            {
                isReverseStarting = false;
                isReverseEnding = false;
                isNeutralRequired = false;
            }
        }

        /// <summary>
        /// Returns whether the handbrake-driven neutral request holds. The timer accumulates when
        /// no pedal or handbrake is active and the vehicle is slow or already in Neutral, and the
        /// request turns true once the timer exceeds the activation time.
        /// </summary>
        internal bool UpdateNeutralToHandBrakeStateTimer(bool isLongitudinalMovingSlowly, bool isHandbrakePressedAndActive, bool isEnginePedalPressedAndActive, bool isBrakingPedalPressedAndActive, float deltaTime)
        {
            if (isHandbrakePressedAndActive && !isEnginePedalPressedAndActive && !isBrakingPedalPressedAndActive && isLongitudinalMovingSlowly)
            {
                // Pinned at the full time, so if the handbrake is then released with no pedal
                // pressed, the next accumulation exceeds the limit and the request keeps holding.
                _neutralToHandBrakeActivationStateTimer = _neutralToHandBrakeActivationTime;

                return true;
            }
            else if((_state != GearBoxState.Neutral && !isLongitudinalMovingSlowly) || isEnginePedalPressedAndActive || isBrakingPedalPressedAndActive)
            {
                _neutralToHandBrakeActivationStateTimer = 0.0f;

                return false;
            }

            _neutralToHandBrakeActivationStateTimer += deltaTime;
            
            return IsNeutralToHandBrakeActivationStateTimerLongEnough();
        }

        internal bool IsNeutralToHandBrakeActivationStateTimerLongEnough()
        {
            // The test is strictly greater; the timer is then clamped back to the limit, so with a
            // positive delta time the next accumulation is above it again.
            if (_neutralToHandBrakeActivationStateTimer > _neutralToHandBrakeActivationTime)
            {
                _neutralToHandBrakeActivationStateTimer = _neutralToHandBrakeActivationTime;

                return true;
            }

            return false;
        }
        #endregion Realistic control

        #region Marketing mode

        /// <summary>
        /// Snaps straight to the ratio that suits the velocity, with no timer and no clutch
        /// opening. Returns false when a ratio change was applied and true when the selected ratio
        /// already matched.
        /// </summary>
        internal bool TryUpdateRatioIdFromVelocity(float longitudinalVelocity, ref ClutchControl clutchControl)
        {
            var ratioId = GetRatioIdFromVelocity(longitudinalVelocity);
            
            return TryApplyRatioId(ratioId, ref clutchControl);
        }

        private bool TryApplyRatioId(GearBoxRatio ratioId, ref ClutchControl clutchControl)
        {
            SetShiftedRatioId(ratioId);
            
            if (TryApplyShiftedRatioId(ref clutchControl))
            {
                UpdateState();

                return false;
            }

            return true;
        }

        /// <summary>
        /// Swaps the ratio at once and forces the clutch Engaged; returns whether anything changed.
        /// </summary>
        private bool TryApplyShiftedRatioId(ref ClutchControl clutchControl)
        {
            if (_selectedRatio == _targetRatio)
            {
                return false;
            }

            _selectedRatio = _targetRatio;

            clutchControl.TryForceState(ClutchState.Engaged);

            return true;
        }

        private void UpdateState()
        {
            if (_selectedRatio == GearBoxRatio.Reverse)
            {
                _state = GearBoxState.Reverse;
            }
            else if (_selectedRatio == GearBoxRatio.Neutral)
            {
                _state = GearBoxState.Neutral;
            }
            else
            {
                _state = GearBoxState.Drive;
            }
        }

        private void SetShiftedRatioId(GearBoxRatio shiftedRatioId)
        {
            // Clamps to 0 to _maxRatio, so unlike TrySetTargetRatio an out-of-range id is pulled
            // into range rather than ignored. Zeroing the shift timer stops a half-finished
            // automatic shift from carrying over.
            shiftedRatioId = (GearBoxRatio)Mathf.Clamp((int)shiftedRatioId, 0, (int)_maxRatio);
            _targetRatio = shiftedRatioId;
            _shifingTimer = 0.0f;
        }

        /// <summary>
        /// Walks up from Reverse and stops at the first ratio whose red-line velocity is at least
        /// the given velocity, or at _maxRatio; e.g. with red-line speeds 10 and 20 on two
        /// consecutive ratios, a velocity of 15 passes the first and stops on the second.
        /// </summary>
        internal GearBoxRatio GetRatioIdFromVelocity(float longitudinalVelocity)
        {
            var ratioId = GearBoxRatio.Reverse;

            while (ratioId < _maxRatio && GetLongitudinalVelocityAtRedLine(ratioId) < longitudinalVelocity)
            {
                ratioId++;
            }

            return ratioId;
        }

        #endregion Marketing mode

        internal float GetLongitudinalVelocityAtRedLine(GearBoxRatio ratioId)
        {
            return LongitudinalVelocityAtRedLineArray[(int)ratioId];
        }

        /// <summary>
        /// Same as Init, except the handbrake-to-neutral timer keeps its value.
        /// </summary>
        internal void Reset()
        {
            _selectedRatio = GearBoxRatio.Neutral;
            _state = GearBoxState.Neutral;
            _isShifting = false;
            _shifingTimer = 0.0f;
            _targetRatio = GearBoxRatio.Neutral;
            _gearBoxType = GearBoxType.Automatic;
            _shiftDown = false;
            _shiftUp = false;
        }
    }
}

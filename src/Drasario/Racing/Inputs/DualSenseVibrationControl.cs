/*
 * Drives a DualShockGamepad from car state each frame. ApplyVibration stores two motor amplitudes,
 * and Update tracks time since the last upshift and advances a looping LED timer. Update then
 * sends one combined state of motor speeds, adaptive trigger resistance and light bar color
 * through DualSenseGamepadState.SetGamepadState. While paused or with vibration disabled, a reset
 * state is sent instead. The constructor calls Create, which allocates the amplitude array that
 * the other members index.
 */
using Drasario.Common;
using Drasario.Core.Inputs.DualSense;
using Drasario.Racing.Vibrations;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.DualShock;

namespace Drasario.Racing.Inputs
{
    public class DualSenseVibrationControl : ICarVibrationControl
    {
        /// <summary>
        /// Index 0 is the low motor and index 1 the high one, in both ApplyVibration and Update.
        /// </summary>
        private const int ENGINE_COUNT = 2;

        private DualShockGamepad _gamepad;
        private CarVibrationGameModeModuleParameters _vibrationsParameters;
        private float[] _vibrationAmplitude;
        private float _elapsedTime = 0f;
        /// <summary>
        /// Zeroed on an upshift frame and accumulated otherwise, then compared with ShiftUpTimer to
        /// hold right trigger resistance.
        /// </summary>
        private float _timeSinceLastShiftUp;
        private bool _isPaused;
        private bool _isVibrationEnabled = true;


        public DualSenseVibrationControl(DualShockGamepad gamepad, CarVibrationGameModeModuleParameters vibrationsParameters)
        {
            _gamepad = gamepad;
            _vibrationsParameters = vibrationsParameters;

            Create(gamepad);
        }

        public override void Destroy()
        {
            StopVibration();

            base.Destroy();
        }

        public override void Create(InputDevice owner)
        {
            base.Create(owner);

            _vibrationAmplitude = new float[ENGINE_COUNT];
        }

        public override void Update(float deltaTime, float rpmScaled, bool isLimited, bool hasShiftUp, bool isReverse)
        {
            base.Update(deltaTime);

            UpdateTimeSinceLastShiftUp(deltaTime, hasShiftUp);

            // GetLedColor runs every frame, even while paused, because it also advances the LED
            // timer.
            UpdateGamepadState(_vibrationAmplitude[0], _vibrationAmplitude[1], GetLedColor(deltaTime, rpmScaled, isLimited), isReverse);
        }

        public override int GetNbEngine()
        {
            return ENGINE_COUNT;
        }

        protected override void ApplyVibration(int indexEngine, Core.Inputs.VibrationControlDesc vibrationControlDesc)
        {
            if(vibrationControlDesc != null)
            {
                // Null silences that motor; index 0 takes AmplitudeLow and any other index takes
                // AmplitudeHigh.
                _vibrationAmplitude[indexEngine] = indexEngine == 0 ? vibrationControlDesc.AmplitudeLow : vibrationControlDesc.AmplitudeHigh;
            }
            else
            {
                _vibrationAmplitude[indexEngine] = 0.0f;
            }
        }

        private void UpdateGamepadState(float leftMotorAmplitude, float rightMotorAmplitude, Color ledColor, bool isReverse)
        {
            if (_gamepad != null)
            {
                DualSenseGamepadState dualSenseInputState = new DualSenseGamepadState();
                if (!_isPaused && _isVibrationEnabled)
                {
                    dualSenseInputState.Motor = new DualSenseMotorSpeed(leftMotorAmplitude, rightMotorAmplitude);
                    // In reverse the trigger effects swap sides, so braking resistance moves to
                    // the right trigger and the upshift effect to the left.
                    dualSenseInputState.LeftTrigger = isReverse ? GetRightTriggerState() : GetLeftTriggerState();
                    dualSenseInputState.RightTrigger = isReverse ? GetLeftTriggerState() : GetRightTriggerState();
                    dualSenseInputState.LightBarColor = new Color(ledColor.r, ledColor.g, ledColor.b, ledColor.a);
                }
                else
                {
                    dualSenseInputState = DualSenseGamepadState.ResetGamepadState();
                }

                DualSenseGamepadState.SetGamepadState(_gamepad, dualSenseInputState);
            }
        }

        /// <summary>
        /// Motor output goes through UpdateGamepadState as part of the full pad state, and this
        /// override only logs an error.
        /// </summary>
        protected override void Vibrate(float leftMotorAmplitude, float rightMotorAmplitude, float leftMotorFrequency = 0, float rightMotorFrequency = 0)
        {
            IDrasarioLogger.LogError<Core.CoreTags.Inputs.Vibrations>("This function should not be called");
        }

        protected override void StopVibration()
        {
            if(_gamepad != null)
            {
                DualSenseGamepadState.SetGamepadState(_gamepad, DualSenseGamepadState.ResetGamepadState());
            }
        }

        public override void PauseStateChanged(bool paused)
        {
            Debug.Log($"Set paused state to {paused}");
            _isPaused = paused;
        }

        public override void SetVibrationEnabled(bool enabled)
        {
            _isVibrationEnabled = enabled;
        }

        private Color GetLedColor(float deltatTime, float rpmScaled, bool isLimited)
        {
            _elapsedTime += deltatTime;

            // Subtracting one period keeps the phase, e.g. period 1 and elapsed 1.2 become 0.2. A
            // delta longer than a whole period leaves the timer above the period until later
            // frames bring it down.
            if (_elapsedTime > _vibrationsParameters.LimitedPeriod)
            {
                _elapsedTime -= _vibrationsParameters.LimitedPeriod;
            }

            // Past RpmScaleFactor, or when limited, the LED pulses. Otherwise rpm is divided by
            // the factor for the gradient, e.g. factor 0.9 and rpm 0.45 give 0.5.
            if (rpmScaled > _vibrationsParameters.RpmScaleFactor | isLimited)
            {
                return GetLimitedLedColor();
            }
            else
            {
                return GetNormalLedColor(rpmScaled / _vibrationsParameters.RpmScaleFactor);
            }
        }

        private Color GetNormalLedColor(float rpmScaled)
        {
            return _vibrationsParameters.RpmColorGradient.Evaluate(rpmScaled);
        }

        private Color GetLimitedLedColor()
        {
            // Triangle wave: 2*elapsed/period rises from 0 to 2, and values above 1 fold back. For
            // example, a quarter period gives 0.5 and three quarters gives 2 - 1.5 = 0.5, so the
            // color sweeps along the gradient and back.
            float gradientTimeStep = 2 * _elapsedTime / _vibrationsParameters.LimitedPeriod;

            if (gradientTimeStep > 1)
            {
                gradientTimeStep = 2 - gradientTimeStep;
            }
            return _vibrationsParameters.LimitedColorGradient.Evaluate(gradientTimeStep);
        }

        private DualSenseTriggerState GetLeftTriggerState()
        {
            // BrakingIntensity times 255, truncated to a byte, sets the force, e.g. 0.5 gives 127;
            // resistance begins at position 25.
            return new DualSenseTriggerState
            {
                EffectType = DualSenseTriggerEffectType.ContinuousResistance,
                Continuous = new DualSenseContinuousResistanceProperties
                {
                    Force = (byte)(_vibrationsParameters.BrakingIntensity * 255),
                    StartPosition = 25
                }
            };
        }

        private DualSenseTriggerState GetRightTriggerState()
        {
            DualSenseTriggerState dualSenseTriggerState = new DualSenseTriggerState();
            // Resistance holds while the time since the last upshift is at most ShiftUpTimer, with
            // ShiftUpIntensity scaled like braking; after that the effect is off.
            if (_timeSinceLastShiftUp <= _vibrationsParameters.ShiftUpTimer)
            {
                dualSenseTriggerState.EffectType = DualSenseTriggerEffectType.ContinuousResistance;
                dualSenseTriggerState.Continuous = new DualSenseContinuousResistanceProperties
                {
                    Force = (byte)(_vibrationsParameters.ShiftUpIntensity * 255),
                    StartPosition = 25
                };
            }
            else
            {
                dualSenseTriggerState.EffectType = DualSenseTriggerEffectType.Off;
            }

            return dualSenseTriggerState;
        }

        private void UpdateTimeSinceLastShiftUp(float deltaTime, bool hasShiftUp)
        {
            if (hasShiftUp)
            {
                _timeSinceLastShiftUp = 0;
            }
            else
            {
                _timeSinceLastShiftUp += deltaTime;
            }
        }
    }
}

/*
 * Converts raw racing wheel axis values into game inputs, using a runtime settings object copied
 * from the inspector defaults at initialization. Steering can be recentred, is cut by a dead zone
 * and is shaped by a response curve. Brake and throttle can be inverted and are rescaled from the
 * dead zone to the max value into the range 0 to 1. The wheel angle is synced with each
 * DorvoliaRevosimRacingWheelInputDevice, and a timed check adds or removes that device to match
 * what DorvoliaRevosimRacingWheelSDK reports.
 */
using Drasario.Common;
using Drasario.Core.Inputs.Dorvolia;
using System.Linq;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Layouts;

namespace Drasario.Core.Inputs
{
    [UseVisualElements]
    public class RacingWheelManager : IGenericManager<RacingWheelManager>
    {
        [SerializeField]
        private float _cooldownBetweenTwoDeviceCheck = 0.15f;

        /// <summary>
        /// Counts down in unscaled time, so device checks keep running while the game's time scale
        /// is 0.
        /// </summary>
        private float _currentTimerBetweenTwoDeviceCheck;

        [SerializeField]
        private DefaultRacingWheelSettings _defaultRacingWheelSettings = new DefaultRacingWheelSettings();
        private RacingWheelSettings _internalRacingWheelSettings = new RacingWheelSettings();

        public DefaultRacingWheelSettings DefaultRacingWheelSettings => _defaultRacingWheelSettings;
        public RacingWheelSettings InternalRacingWheelSettings => _internalRacingWheelSettings;

        protected override void Initialized()
        {
            base.Initialized();

            _currentTimerBetweenTwoDeviceCheck = _cooldownBetweenTwoDeviceCheck;

            _internalRacingWheelSettings.SteeringDeadZone       = _defaultRacingWheelSettings.SteeringDeadZone;
            _internalRacingWheelSettings.MaxWheelAngleInDeg     = _defaultRacingWheelSettings.MaxWheelAngleInDeg;
            // This assigns the same AnimationCurve object, so edits to the curve show in both
            // settings objects.
            _internalRacingWheelSettings.SteeringResponseCurve  = _defaultRacingWheelSettings.SteeringResponseCurve;

            _internalRacingWheelSettings.BrakingDeadZone        = _defaultRacingWheelSettings.BrakingDeadZone;
            _internalRacingWheelSettings.BrakingMaxValue        = _defaultRacingWheelSettings.BrakingMaxValue;
            _internalRacingWheelSettings.BrakingSmartInvert     = _defaultRacingWheelSettings.BrakingSmartInvert;

            _internalRacingWheelSettings.ThrottleDeadZone       = _defaultRacingWheelSettings.ThrottleDeadZone;
            _internalRacingWheelSettings.ThrottleMaxValue       = _defaultRacingWheelSettings.ThrottleMaxValue;
            _internalRacingWheelSettings.ThrottleSmartInvert    = _defaultRacingWheelSettings.ThrottleSmartInvert;

            _internalRacingWheelSettings.MinLEDRPMRatio         = _defaultRacingWheelSettings.MinLEDRPMRatio;

            foreach(InputDevice device in InputSystem.devices)
            {
                SetDorvoliaRevosimWheelAngle(device);
            }

            InputManager.Instance.ActiveDeviceAttachedEvent += SetDorvoliaRevosimWheelAngle;
            InputManager.Instance.ActiveDeviceReconnectedEvent += SetDorvoliaRevosimWheelAngle;
        }

        private void Update()
        {
            _currentTimerBetweenTwoDeviceCheck -= Time.unscaledDeltaTime;

            if(_currentTimerBetweenTwoDeviceCheck < 0.0f)
            {
                // The timer resets to the full cooldown instead of carrying the overshoot, so
                // checks are at least one cooldown apart.
                _currentTimerBetweenTwoDeviceCheck = _cooldownBetweenTwoDeviceCheck;
                CheckDorvoliaRevosimDevicePC();
            }
        }

        protected override void OnDestroy()
        {
            // Unsubscribes only while the input manager still exists, so teardown does not touch a
            // missing singleton.
            if (BaseSceneSingleton<IInputManager, SingletonNotAutoCreatable>.HasInstance)
            {
                InputManager.Instance.ActiveDeviceAttachedEvent -= SetDorvoliaRevosimWheelAngle;
                InputManager.Instance.ActiveDeviceReconnectedEvent -= SetDorvoliaRevosimWheelAngle;
            }
        }

        public float ProcessSteeringInput(float steeringRawValue)
        {
            float output = steeringRawValue;

            if (_internalRacingWheelSettings.SteeringCentering)
            {
                // Maps a 0 to 1 axis to -1 to 1; for example, raw 0.75 becomes 0.5 and raw 0.25
                // becomes -0.5.
                output = (2 * steeringRawValue) - 1f;
            }

            float absInput = math.abs(output);

            // The dead zone is tested against the centered value, not the raw value.
            if (absInput < _internalRacingWheelSettings.SteeringDeadZone)
            {
                return 0f;
            }

            float sign = math.sign(output);

            // The curve shapes only the magnitude, and the sign is put back afterwards; with the
            // default linear curve, dead zone 0 and centering on, raw 0.75 returns 0.5.
            float responseMult = _internalRacingWheelSettings.SteeringResponseCurve.Evaluate(absInput);

            return sign * responseMult;
        }

        public float GetWheelAngleInDeg(float steeringValue)
        {
            // Half the configured range per side: steering 0.5 with 1080 degrees gives 270, and
            // steering 1 gives 540.
            return 0.5f * steeringValue * _internalRacingWheelSettings.MaxWheelAngleInDeg;
        }

        public float ProcessBrakingInput(float brakingRawValue)
        {
            float output = _internalRacingWheelSettings.BrakingSmartInvert ? 1f - brakingRawValue : brakingRawValue;
            // With dead zone 0.06 and max 1, raw 0.53 gives (0.53 - 0.06) / 0.94 = 0.5; the result
            // is clamped to 0 to 1.
            return math.clamp(math.unlerp(_internalRacingWheelSettings.BrakingDeadZone, _internalRacingWheelSettings.BrakingMaxValue, output), 0f, 1f);
        }

        public float ProcessThrottleInput(float throttleRawValue)
        {
            float output = _internalRacingWheelSettings.ThrottleSmartInvert ? 1f - throttleRawValue : throttleRawValue;
            // Same mapping as braking: with dead zone 0.03 and max 1, raw 0.515 gives 0.5, or raw
            // 0.485 does when smart invert is on.
            return math.clamp(math.unlerp(_internalRacingWheelSettings.ThrottleDeadZone, _internalRacingWheelSettings.ThrottleMaxValue, output), 0f, 1f);
        }

        private void SetDorvoliaRevosimWheelAngle(InputDevice inputDevice)
        {
            if (inputDevice is DorvoliaRevosimRacingWheelInputDevice dorvoliaRevosimRacingWheelInputDevice)
            {
                // The device's own angle replaces the configured one and is then written back to
                // the device as a short, which drops any fraction.
                _internalRacingWheelSettings.MaxWheelAngleInDeg = dorvoliaRevosimRacingWheelInputDevice.GetWheelAngle();
                dorvoliaRevosimRacingWheelInputDevice.SetWheelAngle((short)_internalRacingWheelSettings.MaxWheelAngleInDeg);
            }
        }

        private void CheckDorvoliaRevosimDevicePC()
        {
            bool isRegisteredInInput = InputSystem.devices.OfType<DorvoliaRevosimRacingWheelInputDevice>().Any();
            bool isWheelConnected = DorvoliaRevosimRacingWheelSDK.GetDevice() == 1;

            // The wheel counts as connected only when GetDevice returns exactly 1; when it is
            // gone, each registered device is disconnected from the SDK and removed.
            if (!isWheelConnected && isRegisteredInInput)
            {
                foreach (DorvoliaRevosimRacingWheelInputDevice device in InputSystem.devices.OfType<DorvoliaRevosimRacingWheelInputDevice>())
                {
                    DorvoliaRevosimRacingWheelSDK.Disconnect(device.DeviceHandle);
                    InputSystem.RemoveDevice(device);
                }
            }

            if (isWheelConnected && !isRegisteredInInput)
            {
                InputSystem.AddDevice(new InputDeviceDescription
                {
                    interfaceName = "RevosimRacingWheelSDK",
                    product = "Revosim"
                });
            }
        }
    }
}

/*
 * Designer-edited asset that maps input devices to preferred controller modes and holds the module
 * settings that GameController builds its modules from. GameController reads the module count and
 * each settings entry by index to create its modules. When a device is used, it asks
 * GetPrefferedControlModeForDevice for a mode, then TryGetControllerModuleSettingsForMode for the
 * settings that support that mode. The default flag list seeds a GameControllerConfig through its
 * settings-based constructor.
 */
using Drasario.Core.Inputs.DIRacingWheel;
using Drasario.Core.Inputs.Dorvolia;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Drasario.Game.Actor.Controller
{
    public class ActorControllerSettings : ScriptableObject
    {
        [Header("Preferred control mode")]
        [SerializeField] IControllerMode _prefferedGamepadControlMode;
        [SerializeField] IControllerMode _prefferedJoystickControlMode;
        [SerializeField] IControllerMode _prefferedKeyboardMouseControlMode;
        [SerializeField] IControllerMode _prefferedTouchControlMode;
        [SerializeField] IControllerMode _prefferedRacingWheelControlMode;
        [SerializeField] IControllerMode _prefferedDorvoliaRevosimControlMode;

        [Header("Modules")]
        [SerializeField] IControllerModuleSettings[] _gameControllerModulesSettings;

        [Header("Default Configuration Flags")]
        [SerializeField] List<IGameControllerConfigFlag> _defaultGameControllerConfigFlags;

        public IReadOnlyList<IGameControllerConfigFlag> DefaultGameControllerConfigFlags => _defaultGameControllerConfigFlags;

        protected IControllerMode PrefferedGamepadControlMode => _prefferedGamepadControlMode;

        protected IControllerMode PrefferedJoystickControlMode => _prefferedJoystickControlMode;

        protected IControllerMode PrefferedKeyboardMouseControlMode => _prefferedKeyboardMouseControlMode;

        protected IControllerMode PrefferedTouchControlMode => _prefferedTouchControlMode;

        protected IControllerMode PrefferedRacingWheelControlMode => _prefferedRacingWheelControlMode;

        protected IControllerMode PrefferedDorvoliaRevosimControlMode => _prefferedDorvoliaRevosimControlMode;

        /// <summary>
        /// Returns 0 when the array was never assigned, so the module creation loop in
        /// GameController runs zero times.
        /// </summary>
        public int GetGameControllerModulesCount()
        {
            if (_gameControllerModulesSettings == null)
            {
                return 0;
            }

            return _gameControllerModulesSettings.Length;
        }

        /// <summary>
        /// Has no bounds check, so the index must lie in [0, GetGameControllerModulesCount()).
        /// </summary>
        public IControllerModuleSettings GetGameControllerModuleSettings(int settingsIndex)
        {
            return _gameControllerModulesSettings[settingsIndex];
        }

        /// <summary>
        /// Scans in array order and stops at the first non-null settings whose supported-mode list
        /// contains the mode. If two entries list the same mode, the earlier one always wins.
        /// </summary>
        public bool TryGetControllerModuleSettingsForMode(IControllerMode controllerMode, out IControllerModuleSettings controllerModuleSettings)
        {
            controllerModuleSettings = null;

            foreach (IControllerModuleSettings gameControllerModuleSettings in _gameControllerModulesSettings)
            {
                if (gameControllerModuleSettings != null && gameControllerModuleSettings.SupportsControllerMode(controllerMode))
                {
                    controllerModuleSettings = gameControllerModuleSettings;

                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Virtual, so subclasses can replace the mapping. The order of the tests matters because
        /// Mouse and Pen derive from Pointer in the Unity Input System. A Mouse therefore reaches
        /// the Mouse/Keyboard test first and gets the keyboard-mouse mode, while a touchscreen,
        /// which is only a Pointer, falls through to the touch mode. A device that matches none of
        /// the types, null included, throws.
        /// </summary>
        public virtual IControllerMode GetPrefferedControlModeForDevice(InputDevice inputDevice)
        {  
            if (inputDevice is Gamepad)
            {
                return _prefferedGamepadControlMode;
            }
            // The Dorvolia wheel is tested before the generic DirectInput wheel so it gets its own
            // mode.
            if(inputDevice is DorvoliaRevosimRacingWheelInputDevice)
            {
                return _prefferedDorvoliaRevosimControlMode;
            }
            if (inputDevice is DIRacingWheelDevice)
            {
                return _prefferedRacingWheelControlMode;
            }
            if (inputDevice is Joystick)  // Needs to be after the RacingWheel because Wheels are sents as Joystiks as well.
            {
                return _prefferedJoystickControlMode;
            }
            if (inputDevice is Mouse || inputDevice is Keyboard)
            {
                return _prefferedKeyboardMouseControlMode;
            }
            if (inputDevice is Pen || inputDevice is Pointer)
            {
                return _prefferedTouchControlMode;
            }

            // Callers such as GameController.SetGameControllerMode do not catch this, so an
            // unrecognised device raises the exception out of the input callback.
            throw new Exception($"No valid ControlMode for inputDevice: {inputDevice}");
        }
    }
}

/*
 * Keeps exactly one vehicle gamepad profile action map enabled on a PlayerInput, chosen by the
 * profile index stored in the options save data. Init reads the options save module, so it waits
 * until the save strategy reports Started, either already at Awake or later through StateChanged.
 * Init enables the default vehicle map, applies the saved profile, then subscribes to profile
 * changes, input-manager device updates, InputSystem device changes and InputUser pairing changes.
 * Each device callback reapplies the saved profile when a gamepad arrives for this player.
 * OnDestroy detaches from each of these sources.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Users;
using Drasario.Common;
using Drasario.Game.Save;
using Drasario.Game;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;
using Drasario.Core.Inputs;
using Drasario.Core.UI;
using Drasario.CoreUI.Popup;

namespace Drasario.GCU3.Inputs
{

    public partial class DeviceProfileHandler : MonoBehaviour
    {
        /// <summary>
        /// The saved int is cast straight to this enum: 0 through 4 give Profile_1 through
        /// Profile_5, 99 gives Profile_JoyCon, and any other value reaches the default case in
        /// ApplyProfile.
        /// </summary>
        public enum GamepadProfile
        {
            Profile_1,
            Profile_2,
            Profile_3,
            Profile_4,
            Profile_5,
            Profile_JoyCon = 99
        }



        [SerializeField] private PlayerInput _playerInput;
        /// <summary>
        /// These map names go to FindActionMap on the player's action asset. Each must name an
        /// existing map, because FindActionMap returns null for an unknown name and the Enable or
        /// Disable call that follows would then throw.
        /// </summary>
        [SerializeField] private string DefautlActionMap = "VehicleProfile_default";
        [SerializeField] private string GamepadProfile1ActionMap = "VehicleGamepadProfile_1";
        [SerializeField] private string GamepadProfile2ActionMap = "VehicleGamepadProfile_2";
        [SerializeField] private string GamepadProfile3ActionMap = "VehicleGamepadProfile_3";
        [SerializeField] private string GamepadProfile4ActionMap = "VehicleGamepadProfile_4";
        [SerializeField] private string GamepadProfile5ActionMap = "VehicleGamepadProfile_5";

        [Header("Nintendo Joy Con Profile")]
        [SerializeField] private string VehicleJoyConProfileActionMap = "VehicleGamepadProfile_joycon";

        
        /// <summary>
        /// Both fields stay null until Init, and the device callbacks read _optionsSaveData; those
        /// callbacks are attached only in Init, after the field is assigned.
        /// </summary>
        private GCU3OptionsSaveModule _optionsSaveModule = null;
        private GCU3OptionsSaveData _optionsSaveData = null;

        void OnDestroy()
        {
            // The StateChanged handler added in Awake is never detached by
            // OnSaveStrategyStateChanged, so it is removed here.
            if (TrueSingleton<GCU3SaveStrategy>.HasInstance)
            {
                TrueSingleton<GCU3SaveStrategy>.Instance.StateChanged -= OnSaveStrategyStateChanged;
            }

            // The field is null if Init never ran, and in that case there is no profile
            // subscription to remove.
            if (_optionsSaveData != null)
            {
                _optionsSaveData.ControlSaveData.GamepadProfileChanged -= OnGamepadProfileChanged;
                _optionsSaveData = null;
            }

            if (BaseSceneSingleton<IInputManager, SingletonNotAutoCreatable>.HasInstance)
            {
                GCU3InputManager.Instance.PlayerInputDeviceUpdated -= OnPlayerInputDeviceUpdated;
            }

                

            // These are static InputSystem events, so they would keep calling into this component
            // after it is destroyed unless removed here.
            InputSystem.onDeviceChange -= OnDeviceChange;
            InputUser.onChange -= OnChange;

            _optionsSaveModule = null;
        }

        /// <summary>
        /// The event fires for every InputUser. Only a gamepad newly paired to this component's
        /// user reapplies the profile, and that gamepad is passed along.
        /// </summary>
        private void OnChange(InputUser user, InputUserChange inputUserChange, InputDevice newDevice)
        {
            if (user != _playerInput.user)
            {
                return;
            }
                

            if (inputUserChange != InputUserChange.DevicePaired)
            {
                return;
            }

            if (newDevice is Gamepad)
            {
                ApplyGamepadProfile(_optionsSaveData.ControlSaveData.GamepadProfile, newDevice);
            }
        }

        /// <summary>
        /// A gamepad that is added, reconfigured, reconnected or enabled counts only if this
        /// player's user currently has it among its paired devices.
        /// </summary>
        private void OnDeviceChange(InputDevice inputDevice, InputDeviceChange inputDeviceChange)
        {
            bool isAddedOrConfigChange = inputDeviceChange == InputDeviceChange.Added ||
                                         inputDeviceChange == InputDeviceChange.ConfigurationChanged ||
                                         inputDeviceChange == InputDeviceChange.Reconnected ||
                                         inputDeviceChange == InputDeviceChange.Enabled;

            if (inputDevice is Gamepad && isAddedOrConfigChange)
            {
                foreach (InputDevice pairedDevice in _playerInput.user.pairedDevices)
                {
                    if (pairedDevice == inputDevice)
                    {
                        ApplyGamepadProfile(_optionsSaveData.ControlSaveData.GamepadProfile, inputDevice);
                    }
                }
            }
        }

        /// <summary>
        /// The input manager raises this through FirePlayerInputDeviceUpdate for any PlayerInput,
        /// so updates for other players and non-gamepad devices are dropped.
        /// </summary>
        private void OnPlayerInputDeviceUpdated(PlayerInput playerInput, InputDevice inputDevice)
        {
            if (_playerInput != playerInput || (inputDevice is not Gamepad))
            {
                return;
            }

            ApplyGamepadProfile(_optionsSaveData.ControlSaveData.GamepadProfile, inputDevice);
        }

        /// <summary>
        /// If the save system has not started, Init is deferred until StateChanged reports Started.
        /// </summary>
        private void Awake()
        {
            if (TrueSingleton<GCU3SaveStrategy>.Instance.CurrentState == SaveStrategy.State.Started)
            {
                Init();
            }
            else
            {
                TrueSingleton<GCU3SaveStrategy>.Instance.StateChanged += OnSaveStrategyStateChanged;
            }
        }

        private void OnSaveStrategyStateChanged(SaveStrategy.State newState, SaveStrategy.State oldState)
        {
            if (newState == SaveStrategy.State.Started)
            {
                Init();
            }
        }

        /// <summary>
        /// The saved data and the profile subscription are set up before the device callbacks are
        /// attached, so every callback can read _optionsSaveData. ApplyProfile never touches the
        /// default map, so once it is enabled here it stays on.
        /// </summary>
        private void Init()
        {
            _optionsSaveModule = TrueSingleton<GCU3SaveStrategy>.Instance.GetModule<GCU3OptionsSaveModule>();
            _optionsSaveData = _optionsSaveModule.OptionsSaveData;

            _optionsSaveData.ControlSaveData.GamepadProfileChanged += OnGamepadProfileChanged;
            _playerInput.actions.FindActionMap(DefautlActionMap).Enable();
            ApplyGamepadProfile(_optionsSaveData.ControlSaveData.GamepadProfile);

            // GCU3InputManager is a scene singleton that may be absent; in that case its device
            // updates are not received.
            if (BaseSceneSingleton<IInputManager, SingletonNotAutoCreatable>.HasInstance)
            {
                GCU3InputManager.Instance.PlayerInputDeviceUpdated += OnPlayerInputDeviceUpdated;
            }
                

            InputSystem.onDeviceChange += OnDeviceChange;
            InputUser.onChange += OnChange;
        }

        /// <summary>
        /// The argument is not used; the profile is read again from the save data.
        /// </summary>
        private void OnGamepadProfileChanged(int gamepadProfile)
        {
            ApplyGamepadProfile(_optionsSaveData.ControlSaveData.GamepadProfile);
        }

        private void ApplyGamepadProfile(int gamepadProfile, InputDevice inputDevice = null)
        {
            if (inputDevice == null)
            {
                inputDevice = _playerInput.GetDevice<Gamepad>();
            }
            
            ApplyProfile(gamepadProfile);
        }

        /// <summary>
        /// Each case enables one profile map and disables the other five, so switching profiles
        /// never leaves two profile maps active. For example, a saved 2 casts to Profile_3 and
        /// enables only the map named by GamepadProfile3ActionMap.
        /// </summary>
        private void ApplyProfile(int gamepadProfile)
        {
            IDrasarioLogger.Log<GCU3Tags.Input.GamepadProfileHandler>($"Applying control profile #{gamepadProfile}");
            switch ((GamepadProfile)gamepadProfile)
            {
                case GamepadProfile.Profile_1:
                    _playerInput.actions.FindActionMap(GamepadProfile1ActionMap).Enable();
                    _playerInput.actions.FindActionMap(GamepadProfile2ActionMap).Disable();
                    _playerInput.actions.FindActionMap(GamepadProfile3ActionMap).Disable();
                    _playerInput.actions.FindActionMap(GamepadProfile4ActionMap).Disable();
                    _playerInput.actions.FindActionMap(GamepadProfile5ActionMap).Disable();
                    _playerInput.actions.FindActionMap(VehicleJoyConProfileActionMap).Disable();
                    break;
                case GamepadProfile.Profile_2:
                    _playerInput.actions.FindActionMap(GamepadProfile1ActionMap).Disable();
                    _playerInput.actions.FindActionMap(GamepadProfile2ActionMap).Enable();
                    _playerInput.actions.FindActionMap(GamepadProfile3ActionMap).Disable();
                    _playerInput.actions.FindActionMap(GamepadProfile4ActionMap).Disable();
                    _playerInput.actions.FindActionMap(GamepadProfile5ActionMap).Disable();
                    _playerInput.actions.FindActionMap(VehicleJoyConProfileActionMap).Disable();
                    break;
                case GamepadProfile.Profile_3:
                    _playerInput.actions.FindActionMap(GamepadProfile1ActionMap).Disable();
                    _playerInput.actions.FindActionMap(GamepadProfile2ActionMap).Disable();
                    _playerInput.actions.FindActionMap(GamepadProfile3ActionMap).Enable();
                    _playerInput.actions.FindActionMap(GamepadProfile4ActionMap).Disable();
                    _playerInput.actions.FindActionMap(GamepadProfile5ActionMap).Disable();
                    _playerInput.actions.FindActionMap(VehicleJoyConProfileActionMap).Disable();
                    break;
                case GamepadProfile.Profile_4:
                    _playerInput.actions.FindActionMap(GamepadProfile1ActionMap).Disable();
                    _playerInput.actions.FindActionMap(GamepadProfile2ActionMap).Disable();
                    _playerInput.actions.FindActionMap(GamepadProfile3ActionMap).Disable();
                    _playerInput.actions.FindActionMap(GamepadProfile4ActionMap).Enable();
                    _playerInput.actions.FindActionMap(GamepadProfile5ActionMap).Disable();
                    _playerInput.actions.FindActionMap(VehicleJoyConProfileActionMap).Disable();
                    break;
                case GamepadProfile.Profile_5:
                    _playerInput.actions.FindActionMap(GamepadProfile1ActionMap).Disable();
                    _playerInput.actions.FindActionMap(GamepadProfile2ActionMap).Disable();
                    _playerInput.actions.FindActionMap(GamepadProfile3ActionMap).Disable();
                    _playerInput.actions.FindActionMap(GamepadProfile4ActionMap).Disable();
                    _playerInput.actions.FindActionMap(GamepadProfile5ActionMap).Enable();
                    _playerInput.actions.FindActionMap(VehicleJoyConProfileActionMap).Disable();
                    break;
                case GamepadProfile.Profile_JoyCon:
                    _playerInput.actions.FindActionMap(GamepadProfile1ActionMap).Disable();
                    _playerInput.actions.FindActionMap(GamepadProfile2ActionMap).Disable();
                    _playerInput.actions.FindActionMap(GamepadProfile3ActionMap).Disable();
                    _playerInput.actions.FindActionMap(GamepadProfile4ActionMap).Disable();
                    _playerInput.actions.FindActionMap(GamepadProfile5ActionMap).Disable();
                    _playerInput.actions.FindActionMap(VehicleJoyConProfileActionMap).Enable();
                    break;
                // An unknown index such as 7 logs an error and enables the same maps as Profile_1,
                // so one profile map is still active.
                default:
                    IDrasarioLogger.LogError<GCU3Tags.Input.GamepadProfileHandler>($"Couldn't find matching device profile for index {gamepadProfile}", this);
                    _playerInput.actions.FindActionMap(GamepadProfile1ActionMap).Enable();
                    _playerInput.actions.FindActionMap(GamepadProfile2ActionMap).Disable();
                    _playerInput.actions.FindActionMap(GamepadProfile3ActionMap).Disable();
                    _playerInput.actions.FindActionMap(GamepadProfile4ActionMap).Disable();
                    _playerInput.actions.FindActionMap(GamepadProfile5ActionMap).Disable();
                    _playerInput.actions.FindActionMap(VehicleJoyConProfileActionMap).Disable();
                    break;
            }
        }
    }
}

/*
 * Drives the gamepad options panel. It picks the controller scheme that matches the current main
 * input device, fills the preset selector with that scheme's profile names, and writes preset and
 * vibration choices into the control save data. Initialize loads the save data, subscribes to the
 * device-change events and to both selectors, then builds the scheme, and every device change
 * rebuilds it. OnDisable unsubscribes, saves the options module and clears the save references, so
 * Initialize must run again before any handler touches _controlSaveData. Only XInput and DualShock
 * devices get a visible scheme.
 */
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.Core.Inputs;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.DualShock;
using UnityEngine.InputSystem.XInput;

namespace Drasario.GCU3.UI
{
    public sealed class OptionPanelGamePad: IOptionPanel
    {
        
        #region Variables
        
        [SerializeField]
        private OptionSelector _presetSelector;
        [SerializeField]
        private GameObject _presetSelectorContainer;
        [SerializeField]
        private ToggleOptionSelector _toggleVibrationSelector;
        
        [Header("Xbox panel")]
        [SerializeField]
        private GamepadScheme _xboxPadScheme;
        
        [Header("Playstation panel")]
        [SerializeField]
        private GamepadScheme _psPadScheme;
        
        [Header("Nintendo panel")]
        [SerializeField]
        private GamepadScheme _proPadScheme;
        [SerializeField]
        private GamepadScheme _handheldPadScheme;
        [SerializeField]
        private GamepadScheme _joyDuoPadScheme;
        [SerializeField]
        private GamepadScheme _leftJoyConPadScheme;
        [SerializeField]
        private GamepadScheme _rightJoyConPadScheme;
        
        [Header("Default panel")]
        [SerializeField]
        private GamepadScheme _defaultPadScheme;
        
        private GCU3ControlSaveData _controlSaveData;
        /// <summary>
        /// This is the scheme last chosen by InitializeControllerScheme. OnSelectionChanged
        /// reinitializes it, so it must have been set before a preset selection arrives.
        /// </summary>
        private GamepadScheme        _currentGamepadScheme;
        #endregion
        
        #region Methods

        #region Unity Callbacks

        protected override void Initialize()
        {
            _optionsSaveModule = TrueSingleton<GCU3SaveStrategy>.Instance.GetModule<GCU3OptionsSaveModule>();
            // Selector handlers write straight into this object, and the changes are persisted
            // only by the TrySave call in OnDisable.
            _controlSaveData   = _optionsSaveModule.OptionsSaveData.ControlSaveData;
            
            // Both device events are routed to overloads that ignore their device arguments and
            // simply rebuild the scheme from InputManager's current main device.
            BaseSceneSingleton<InputActionSpriteManager>.Instance.RefreshForDeviceRequested += OnDeviceChanged;
            InputManager.Instance.MainDeviceChangedEvent += OnDeviceChanged;

            _presetSelector.SelectionChanged += OnSelectionChanged;
            _toggleVibrationSelector.valueChanged += OnValueChanged;
            
            InitializeControllerScheme();
            // The vibration toggle starts from the saved flag, and OnValueChanged keeps that flag
            // in step afterwards.
            _toggleVibrationSelector.Initialize(_controlSaveData.EnableGamepadVibrations);
        }

        private void OnSelectionChanged(int selection, string name)
        {
            // The selector index is stored as the profile number and then used to rebuild the
            // visible scheme, so it must stay a valid index into GamepadProfiles.
            _controlSaveData.GamepadProfile = selection;
            _currentGamepadScheme.InitializeScheme(_controlSaveData.GamepadProfile);
        }
        
        private void OnValueChanged(bool value)
        {
            _controlSaveData.EnableGamepadVibrations = value;
        }

        private void OnDeviceChanged(InputDevice newDevice)
        {
            InitializeControllerScheme();
        }
        
        /// <summary>
        /// This overload matches the two-argument MainDeviceChangedEvent. Both devices are ignored.
        /// </summary>
        private void OnDeviceChanged(InputDevice oldDevice, InputDevice newDevice)
        {
            InitializeControllerScheme();
        }
        
        
        private void OnDisable()
        {
            _presetSelector.SelectionChanged -= OnSelectionChanged;
            // The save runs before the references are cleared below, because TrySave still needs
            // the module.
            _optionsSaveModule.TrySave();  
            InputManager.Instance.MainDeviceChangedEvent -= OnDeviceChanged;
            BaseSceneSingleton<InputActionSpriteManager>.Instance.RefreshForDeviceRequested -= OnDeviceChanged;
            _toggleVibrationSelector.valueChanged -= OnValueChanged;
            _optionsSaveModule = null;
            _controlSaveData   = null;
        }
        
        #endregion

        private void RefreshSelector()
        {
            // A scheme with no profiles hides the preset selector and returns early, leaving the
            // selector's previous entries untouched.
            if (_currentGamepadScheme.GamepadProfiles.Count < 1)
            {
                _presetSelectorContainer.gameObject.SetActive(false);
                return;
            }
            _presetSelectorContainer.gameObject.SetActive(true);
            System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();

            foreach (var profile in _currentGamepadScheme.GamepadProfiles)
            {
                names.Add(profile.ProfileName);
            }
            // The names are added in GamepadProfiles order, so the saved GamepadProfile index
            // selects the matching entry.
            _presetSelector.Initialize(names,_controlSaveData.GamepadProfile);
        }

        private void InitializeControllerScheme()
        {
            // Every scheme is hidden first, so at most one is visible once this method finishes.
            DisableAllSchemes();
            if (!InputManager.Instance.HasMainDevice)
            {
                // With no main device, every scheme stays hidden and the preset container keeps
                // whatever visibility it had.
                return;
            }
            
            if ( InputManager.Instance.MainDevice is XInputController)
            {
                _currentGamepadScheme = _xboxPadScheme;
            }
            else if (InputManager.Instance.MainDevice is DualShockGamepad)
            {
                _currentGamepadScheme = _psPadScheme;
            }
            else
            {
                // Any other device type hides the selector and returns. _currentGamepadScheme
                // keeps its previous value, so a later preset selection reinitializes that hidden
                // scheme.
                _presetSelectorContainer.gameObject.SetActive(false);
                return;
            }
            
            // The scheme is initialized with the saved profile before the selector is filled and
            // before the scheme is shown.
            _currentGamepadScheme.InitializeScheme(_controlSaveData.GamepadProfile);
            RefreshSelector();
            _currentGamepadScheme.gameObject.SetActive(true);
        }

        private void DisableAllSchemes()
        {
            // This hides all eight slots, including the Nintendo and default ones that
            // InitializeControllerScheme never selects.
            _xboxPadScheme?.gameObject.SetActive(false);
            _psPadScheme?.gameObject.SetActive(false);
            _defaultPadScheme?.gameObject.SetActive(false);
            _handheldPadScheme?.gameObject?.SetActive(false);
            _joyDuoPadScheme?.gameObject?.SetActive(false);
            _leftJoyConPadScheme?.gameObject?.SetActive(false);
            _rightJoyConPadScheme?.gameObject?.SetActive(false);
            _proPadScheme?.gameObject?.SetActive(false);
        }
        
        #endregion
        
    }
}

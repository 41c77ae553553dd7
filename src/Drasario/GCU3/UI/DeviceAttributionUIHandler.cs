/*
 * Shows which device each player holds on the device attribution screen and controls when the Next
 * button unlocks. While the screen is shown, device button presses and active-device disconnects
 * both trigger RefreshDisplay. RefreshDisplay reads player 0 from PlayerInput, and player 1 when
 * more than one player is required. It updates each slot, records whether every required player
 * has a device, and updates the missing-device title with whether any usable device exists. Each
 * frame the canvas is active, UpdateNextButton turns that flag into a timed unlock of Next.
 */
using Drasario.Common;
using Drasario.Core.Inputs;
using Drasario.Core.UI;
using Drasario.CoreUI;
using Drasario.GCU3.Inputs;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Drasario.GCU3.UI
{
    [UseVisualElements]
    public sealed class DeviceAttributionUIHandler : IMenu
    {
        [SerializeField][Header("Device Attribution")] private DeviceAttributionUI[] _playersAttributionsUI;
        [SerializeField] private StateFulButton _nextButton;
        [SerializeField] private StateFulButton _ghostButton;
        [SerializeField] private MissingDevicePopupTitle _missingDevicePopupTitle;
        [SerializeField] private GameObject _player2DeviceAttributionWindow;
        
        [SerializeField]
        private float _delayBeforeNextButtonActivation = 0.106f;
        
        private GCU3InputManager _inputManager;
        private bool _allPlayerHaveDevice;
        private float _currentDelay;

        protected override void OnDestroy()
        {
            // Detaching here, as in Hide, stops the input manager from calling back into a
            // destroyed handler.
            if (_inputManager != null)
            {
                _inputManager.DeviceButtonPressed -= OnDevicePressed;
                _inputManager.ActiveDeviceDisconnectedEvent -= OnDevicePressed;
                _inputManager = null;
            }
            
            base.OnDestroy();
        }

        protected override void Awake()
        {
            base.Awake();

            _inputManager = GCU3InputManager.Instance;
            // Next starts locked; only UpdateNextButton unlocks it, after the delay.
            _nextButton.interactable = false;
        }

        protected override void OnEnable()
        {
            RefreshDisplay();
        }

        /// <inheritdoc />
        protected override void Update()
        {
            base.Update();
            if (Canvas.gameObject.activeSelf)
            {
                UpdateNextButton();
            }
        }

        public override void Show()
        {
            base.Show();

            // The player 2 slot is visible only when exactly two players are required.
            if (_inputManager.MinPlayerCount == 2)
            {
                _player2DeviceAttributionWindow.SetActive(true);
            }
            else
            {
                _player2DeviceAttributionWindow.SetActive(false);
            }
            
            RefreshDisplay();

            if (_inputManager != null)
            {
                _inputManager.DeviceButtonPressed += OnDevicePressed;
                _inputManager.ActiveDeviceDisconnectedEvent += OnDevicePressed;
            }

            // Reset after refreshing so the Next button locks, then refresh again so the delay
            // starts counting from the next frame.
            _allPlayerHaveDevice = false;
            UpdateNextButton();
            RefreshDisplay();
        }

        public override void Hide()
        {
            if (_inputManager != null)
            {
                _inputManager.DeviceButtonPressed -= OnDevicePressed;
                _inputManager.ActiveDeviceDisconnectedEvent -= OnDevicePressed;
            }
            
            base.Hide();
        }

        private void RefreshDisplay()
        {
            var playersInGame = PlayerInput.all;

            _allPlayerHaveDevice = true;
            // The flag starts true and is ANDed with each refreshed player, so a single missing
            // device makes it false.
            _allPlayerHaveDevice &= RefreshPlayer(0);
            if (_inputManager.MinPlayerCount > 1) // Means multitap
            {
                _allPlayerHaveDevice &= RefreshPlayer(1);
            }

            var devices = InputSystem.devices;
            var availableDevices = new System.Collections.Generic.List<InputDevice>();
            foreach (var device in devices)
            {

                if (!_inputManager.IsDeviceUsable(device)) // exclude not usable devices
                {
                    continue;
                }
                availableDevices.Add(device);
            }

            bool atLeastOneAvailableDevice = availableDevices.Count > 0;

            _missingDevicePopupTitle.RefreshTitle(_allPlayerHaveDevice , atLeastOneAvailableDevice);

        }

        private bool RefreshPlayer(int index)
        {
            var player = PlayerInput.GetPlayerByIndex(index);
            var device = player?.GetDevice<InputDevice>();
            // A player counts only with a PlayerInput, a device from GetDevice and at least one
            // paired device. Otherwise the slot shows Unknown and the method returns false.
            // _playersAttributionsUI needs an entry for index 0, and for index 1 when two players
            // are required.
            bool isPlayerValid = player != null && device != null;

            if (isPlayerValid)
            {
                if (player.devices.Count > 0)
                {
                    var inputStyle = InputStyleParser.GetInputStyleFromDevice(device);
                    _playersAttributionsUI[index].ShowDevice(inputStyle);
                    return true;
                }
            }

            _playersAttributionsUI[index].ShowDevice(InputStyle.Unknown);
            return false;

        }
        
        private void UpdateNextButton()
        {
            // The delay builds up only while every required player has a device. The unlock runs
            // once, because it also requires Next to still be non-interactable.
            if (_allPlayerHaveDevice)
            {
                _currentDelay += Time.unscaledDeltaTime;
                if (_currentDelay >= _delayBeforeNextButtonActivation && _nextButton.interactable == false)
                {
                    // The display is refreshed once more before unlocking. Next is then selected
                    // in every player's event system, so each player's navigation lands on it.
                    RefreshDisplay();
                    _nextButton.interactable = true;
                    foreach (var eventSystem in DrasarioPlayerInputManager.Instance.PlayerEventSystemMap)
                    {
                        eventSystem.Value.SetSelectedGameObject(
                            _nextButton.gameObject);
                    }
                }
            }
            else
            {
                // Acting only when the delay is nonzero makes the lock and the move to the ghost
                // button happen once per lost device, not every frame.
                if (_currentDelay != 0)
                {
                    _currentDelay = 0;
                    _nextButton.interactable = false;
                    foreach (var eventSystem in DrasarioPlayerInputManager.Instance.PlayerEventSystemMap)
                    {
                        eventSystem.Value.SetSelectedGameObject(
                            _ghostButton.gameObject);
                    }
                }
            }
        }
        
        private void OnDevicePressed(InputDevice device)
        {
            RefreshDisplay();
        }
    }
}
